/*
 * Tracks whether a view model is open and lets it be closed through a bindable command:
 * CloseCommand calls OnClosed, which clears IsOpen and raises Closed. Awaiting WaitForCloseAsync
 * resumes once IsOpen turns false. Derived classes that override OnClosed must call the base
 * method to keep both in step.
 */
using Ixbelio.Framework;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ixbelio.Framework
{
    public class ClosableViewModel : BaseViewModel
    {
        private RelayCommand _closeCommand;

        public ClosableViewModel()
        {
            this.IsOpen = true;
        }

        public System.Boolean IsOpen { get; private set; }

        public ICommand CloseCommand
        {
            get
            {
                if (this._closeCommand == null)
                {
                    this._closeCommand = new RelayCommand(x =>
                    {
                        this.OnClosed();
                    });
                }
                return this._closeCommand;
            }
        }

        public async Task WaitForCloseAsync()
        {
            // Polls every 100 ms, so resumption can lag the close by up to that interval.
            while (this.IsOpen)
            {
                await Task.Delay(100);
            }
        }

        #region events
        public event EventHandler Closed;

        protected virtual void OnClosed()
        {
            this.IsOpen = false;

            if (this.Closed != null)
                this.Closed(this, EventArgs.Empty);
        }
        #endregion

    }
}
