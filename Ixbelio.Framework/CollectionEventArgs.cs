using System;

namespace Ixbelio.Framework
{
    /// <summary>
    /// The item added to or removed from a CollectionViewModel.
    /// </summary>
    public class CollectionEventArgs<T> : EventArgs
    {
        public CollectionEventArgs(T item)
        {
            Item = item;
        }

        /// <summary>
        /// Set once by the constructor; handlers can only read it.
        /// </summary>
        public T Item { get; private set; }
    }
}
