using Ixbelio.Framework;
using System;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Ixbelio.Framework
{
    public abstract class WindowViewModel : ClosableViewModel
    {
        public Action CloseView { get; set; }
        private RelayCommand _closeViewCommand;

        /// <summary>
        /// Virtual so subclasses can tear down state before OnClosed. WindowCollectionViewModel
        /// clears its collection here.
        /// </summary>
        public virtual void CloseViewModel(object sender, EventArgs e)
        {
            this.OnClosed();
        }

        /// <summary>
        /// Command that causes the parent window to close.
        /// </summary>
        public ICommand CloseViewCommand
        {
            get
            {
                if (this._closeViewCommand == null)
                {
                    // Created once on first access. Later reads return the same command.
                    this._closeViewCommand = new RelayCommand(x =>
                    {
                        // CloseView must be assigned before this runs. If it is null, the call
                        // throws NullReferenceException.
                        this.CloseView();
                    });
                }
                return this._closeViewCommand;
            }
        }

        /// <summary>
        /// Calls a method on WindowController to hide the window for this ViewModel.
        /// </summary>
        public void Hide()
        {
            Ixbelio.Framework.WindowController.HideWindow(this);
        }

        /// <summary>
        /// Calls a method on WindowController to show the window for this ViewModel.
        /// </summary>
        public void Show()
        {
            Ixbelio.Framework.WindowController.ShowWindow(this);
        }
    }
}
