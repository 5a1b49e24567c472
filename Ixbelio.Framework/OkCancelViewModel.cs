using System.Windows.Input;

namespace Ixbelio.Framework
{
    /// <summary>
    /// A dialog with OK (Continue) and Cancel (Close) buttons.
    /// </summary>
    public abstract class OkCancelViewModel : WindowViewModel
    {
        /// <summary>
        /// Commands are created on first read and then kept, so every binding gets the same
        /// instance.
        /// </summary>
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;

        /// <summary>
        /// Command of the OK button.
        /// </summary>
        public ICommand OKCommand => _okCommand ?? (_okCommand = new RelayCommand(x => Continue(), x => CanContinue));

        /// <summary>
        /// Command of the Cancel button.
        /// </summary>
        public ICommand CancelCommand => _cancelCommand ?? (_cancelCommand = new RelayCommand(x => Close(), x => CanClose));

        protected abstract void Continue();

        /// <summary>
        /// These enable the OK and Cancel buttons. They are re-read only when WPF requeries
        /// commands or RefreshCommandStatus runs.
        /// </summary>
        protected virtual bool CanContinue => true;

        protected virtual bool CanClose => true;

        /// <summary>
        /// Closes the dialog.
        /// </summary>
        protected virtual void Close()
        {
            CloseViewCommand.Execute(null);
        }
    }
}
