using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace Ixbelio.Framework
{
    /// <summary>
    /// A collection of closable view models; an item that closes removes itself.
    /// </summary>
    public class CollectionViewModel<T> : ClosableViewModel where T : ClosableViewModel
    {
        private readonly bool _closeOnEmpty;
        private readonly ObservableCollection<T> _items;

        public CollectionViewModel(bool closeOnEmpty, ObservableCollection<T> items)
        {
            _closeOnEmpty = closeOnEmpty;
            _items = items;
            // A read-only wrapper over the same list. Views see every change made through Add and
            // Remove but cannot change the list themselves.
            Collection = new ReadOnlyObservableCollection<T>(items);
        }

        public ReadOnlyObservableCollection<T> Collection { get; private set; }

        /// <summary>
        /// The default view of Collection, which keeps the current (active) item.
        /// </summary>
        public ICollectionView CollectionView => CollectionViewSource.GetDefaultView(Collection);

        public int Count => _items.Count;

        public virtual void Add(T item)
        {
            _items.Add(item);
            // This is subscribed after the item is in the list. An item that closes then removes
            // itself through Item_Closed.
            item.Closed += Item_Closed;
            ItemAdded?.Invoke(this, new CollectionEventArgs<T>(item));
        }

        /// <summary>
        /// Removes the item; when the collection gets empty, raises Emptied and closes if it was made to.
        /// </summary>
        public virtual void Remove(T item)
        {
            // Unsubscribing first means an item removed here no longer reaches Remove when it
            // later closes.
            item.Closed -= Item_Closed;
            _items.Remove(item);
            ItemRemoved?.Invoke(this, new CollectionEventArgs<T>(item));

            // Emptied is raised by every Remove that leaves the list empty, including the last
            // Remove made by Clear.
            if (_items.Count == 0)
            {
                Emptied?.Invoke(this, EventArgs.Empty);
                if (_closeOnEmpty)
                    OnClosed();
            }
        }

        public void Clear()
        {
            // Iterates a copy, because Remove changes _items during the loop.
            foreach (var item in _items.ToList())
                Remove(item);
        }

        public void SetActiveItem(T item)
        {
            CollectionView.MoveCurrentTo(item);
        }

        private void Item_Closed(object sender, EventArgs e)
        {
            Remove((T)sender);
        }

        #region events
        public event EventHandler<CollectionEventArgs<T>> ItemAdded;
        public event EventHandler<CollectionEventArgs<T>> ItemRemoved;
        public event EventHandler Emptied;
        #endregion
    }
}
