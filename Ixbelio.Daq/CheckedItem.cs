using Ixbelio.Framework;
using System;
using System.Runtime.CompilerServices;

namespace Ixbelio.Daq
{
    /// <summary>
    /// View model view for any item. Adds IsChecked flag to allow items for view to be ckecked or
    /// un-checked.
    /// </summary>
    /// <typeparam name="T">Type parameter for any object / view model.</typeparam>
    public class CheckedItem<T> : BaseViewModel
    {

        #region Fields (2) 

        private T _item;
        private bool _isChecked;

        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Constructs a CheckedItem view model.
        /// </summary>
        /// <param name="item">The item under consideration.</param>
        /// <param name="isChecked">A flag indicating if the default state of item is checked.</param>
        public CheckedItem(T item, bool isChecked)
        {
            // Fields are set directly, so constructing raises no change notification.
            _item = item;
            _isChecked = isChecked;
        }

        #endregion Constructors 

        #region Properties (2) 

        /// <summary>
        /// Gets or sets the item associated with this checked view  model.
        /// </summary>
        public T Item
        {
            get { return _item; }
            set 
            { 
                // The static Equals also handles null items. Setting an equal value raises no
                // notification.
                if(Equals(_item, value))
                    return;

                _item = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets a flag indicating whether the item is checked or not.
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set 
            {
                // Notifies only on a real change, so a binding that writes back the same value
                // does not loop.
                if (_isChecked == value)
                    return;

                _isChecked = value; 
                NotifyPropertyChanged();
            }
        }

        #endregion Properties 
    }
}
