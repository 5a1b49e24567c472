/*
 * Window view model holding a collection of closable items, where an item can be torn off into its
 * own window of the same type. The window can close itself when its collection empties. Closing
 * the window clears the collection behind a guard flag, so the clearing does not trigger a second
 * close.
 */
using Ixbelio.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Ixbelio.Framework
{
    public abstract class WindowCollectionViewModel<T> : WindowViewModel, ISpawner<T> where T : Ixbelio.Framework.ClosableViewModel
    {
        protected Ixbelio.Framework.CollectionViewModel<T> _collection;
        /// <summary>
        /// Set while closing so the Emptied handler does not run CloseViewCommand on a window that
        /// is already closing.
        /// </summary>
        private bool _closing;

        public WindowCollectionViewModel(bool closeOnEmpty, Ixbelio.Framework.CollectionViewModel<T> collection)
        {
            this._collection = collection;
            this._closing = false;

            if (closeOnEmpty)
            {
                this._collection.Emptied += new EventHandler(this.CollectionEmptied);
            }
        }

        public void CollectionEmptied(object sender, EventArgs e)
        {
            if (!this._closing)
            {
                this.CloseViewCommand.Execute(null);
            }
        }

        public Ixbelio.Framework.CollectionViewModel<T> Collection
        {
            get { return this._collection; }
        }

        public void Spawn(T item, bool closeOnEmpty, Point? p)
        {
            this.Collection.Remove(item);
            // Requires the runtime type to have a constructor taking one bool, and that
            // constructor must supply the new instance's collection.
            Ixbelio.Framework.WindowCollectionViewModel<T> wcv = Activator.CreateInstance(base.GetType(), new object[] { closeOnEmpty }) as Ixbelio.Framework.WindowCollectionViewModel<T>;
            wcv.Collection.Add(item);
            wcv.Collection.CollectionView.MoveCurrentTo(item);

            Ixbelio.Framework.WindowController.ShowAndDrag(wcv, p);
        }

        public bool TrySpawn(T item, bool closeOnEmpty, Point? p)
        {
            // Keeps at least one item here: with a single item, spawning would only empty this
            // window.
            if (this.Collection.Count <= 1)
                return false;

            this.Spawn(item, closeOnEmpty, p);
            return true;
        }

        public override void CloseViewModel(object sender, EventArgs e)
        {
            this._closing = true;
            this.Collection.Clear();
            base.OnClosed();
        }
    }
}
