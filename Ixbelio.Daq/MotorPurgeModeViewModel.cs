/*
 * Dialog that drives a scanner's motorised purge block to the position a mode needs: Pressure for
 * Fill or Purge, Vacuum for Leak. MoveBlock opens the purge for Pressure and closes it for Vacuum.
 * It then compares the reported position with the target to set Success, BlockFailed and a Status
 * text. While a move runs, the _moving flag disables Retry, Continue and Close, and command state
 * is refreshed when a move starts and ends. Continue opens only after a successful move, and Close
 * only while none has succeeded.
 */
namespace Ixbelio.Daq
{
    using System.Threading.Tasks;
    using System.Windows.Input;

    using Ixbelio.DevicesAsync;
    using Ixbelio.Framework;
    using Ixbelio.Utilities;

    public sealed class MotorPurgeModeViewModel : OkCancelViewModel
    {
        #region FIELDS

        private bool _moving;
        private string _status;
        private bool _blockFailed;

        private Scanner _scanner;

        private RelayCommand _retryCommand;

        #endregion FIELDS

        #region METHODS

        public MotorPurgeModeViewModel(Scanner scanner, OperationMode mode)
        {
            _scanner = scanner;
            Name = "Setting mode";
            Mode = mode;

            switch (Mode)
            {
                case OperationMode.Leak: TargetBlockPos = BlockPosition.Vacuum; break;
                case OperationMode.Fill:
                case OperationMode.Purge: TargetBlockPos = BlockPosition.Pressure; break;
                case OperationMode.Other:
                default: throw new System.ArgumentException("Cannot go to mode 'Other'", "mode");
            }
        }

        #endregion METHODS

        #region PROPERTIES

        /// <summary>
        /// Written only in the success path of MoveBlock. An exception leaves the previous value in
        /// place.
        /// </summary>
        public bool Success { get; private set; }

        public OperationMode Mode { get; private set; }
        public BlockPosition TargetBlockPos { get; private set; }
        public string Status
        {
            get { return _status; }
            set
            {
                if (_status == value)
                    return;

                _status = value;
                NotifyPropertyChanged("Status");
            }
        }

        public bool BlockFailed
        {
            get { return _blockFailed; }
            set
            {
                if (_blockFailed == value)
                    return;

                _blockFailed = value;
                NotifyPropertyChanged("BlockFailed");
            }
        }

        public ICommand RetryCommand
        {
            get
            {
                if (_retryCommand == null)
                {
                    // Retry reruns MoveBlock and is enabled only while no move is in progress.
                    _retryCommand = new RelayCommand(async x => await MoveBlock(), x => !_moving);
                }
                return _retryCommand;
            }
        }

        public async Task MoveBlock()
        {
            _moving = true;
            // Refreshed right after _moving is set, so the commands are disabled for the whole
            // move.
            WindowController.RefreshCommandStatus();

            Status = "Moving block";

            try
            {
                BlockPosition blockPos;
                if (TargetBlockPos == BlockPosition.Pressure)
                    blockPos = await _scanner.ScannerComm.OpenMotorPurge();
                else if (TargetBlockPos == BlockPosition.Vacuum)
                    blockPos = await _scanner.ScannerComm.CloseMotorPurge();
                else
                    throw new System.InvalidOperationException("Cannot move the block to intermediate position");


                Status = string.Format("Block - {0}", blockPos.GetEnumDescription());
                // Example: a Vacuum target with a reported Pressure position gives BlockFailed
                // true and Success false, so only Close and Retry stay usable.
                BlockFailed = blockPos != TargetBlockPos;
                Success = !BlockFailed;
            }
            catch (System.Exception ex)
            {
                // The exception message is shown, and Success keeps whatever the last completed
                // move set.
                Status = string.Format("Block not moved - {0}", ex.Message);
                BlockFailed = true;
            }
            finally
            {
                // Cleared on both success and failure, so the commands are always re-enabled after
                // a move attempt.
                _moving = false;
                WindowController.RefreshCommandStatus();
            }
        }

        #endregion PROPERTIES

        #region METHODS Overriden

        protected override bool CanClose
        {
            get { return !Success && !_moving; }
        }

        protected override bool CanContinue
        {
            get { return Success && !_moving; }
        }

        protected override void Continue()
        {
            CloseViewCommand.Execute(null);
        }

        #endregion METHODS Overriden
    }
}
