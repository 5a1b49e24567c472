/*
 * Dialog that waits for a scanner's Hall-sensed block to reach the position a mode needs: Vacuum
 * for Leak, Pressure for Fill or Purge. InitializeAsync reads the position once and then starts a
 * one-second timer that rereads it. Every read refreshes command state. Continue is allowed only
 * while the current position matches the target, and Close only while it does not. The timer keeps
 * polling until Dispose stops it.
 */
namespace Ixbelio.Daq
{
    using System;
    using System.Threading.Tasks;
    using System.Windows.Threading;

    using Ixbelio.Framework;
    using Ixbelio.DevicesAsync;

    public class HallSensorModeViewModel : OkCancelViewModel
    {
        #region FIELDS

        private Scanner _scanner;
        private DispatcherTimer _timer;

        private BlockPosition _currentBlockPos;

        #endregion FIELDS

        #region METHODS

        public HallSensorModeViewModel(Scanner scanner, OperationMode mode)
        {
            _scanner = scanner;
            Name = "Setting mode";
            Mode = mode;

            switch(Mode)
            {
                case OperationMode.Leak:
                    TargetBlockPos = BlockPosition.Vacuum;
                    break;
                case OperationMode.Fill:
                case OperationMode.Purge:
                    TargetBlockPos = BlockPosition.Pressure;
                    break;
                case OperationMode.Other:
                default:
                    // Other and any unknown value throw, so every constructed instance has a
                    // Vacuum or Pressure target.
                    throw new ArgumentException("Cannot go to mode 'Other'", "mode");
            }

            // Created but not started here. InitializeAsync starts it after the first read, so
            // ticks never come before that read.
            _timer = new DispatcherTimer() { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += TimerTick;
        }

        public async Task InitializeAsync()
        {
            await ReadBlockPosition();
            _timer.Start();
        }

        #endregion METHODS

        #region METHODS Overriden

        protected override bool CanContinue
        {
            get { return this.CurrentBlockPos == this.TargetBlockPos; }
        }

        protected override bool CanClose
        {
            get { return this.CurrentBlockPos != this.TargetBlockPos; }
        }

        protected override void Continue()
        {
            CloseViewCommand.Execute(null);
        }

        #endregion METHODS Overriden

        #region PROPERTIES

        public bool Success
        {
            get
            {
                return TargetBlockPos == CurrentBlockPos;
            }
        }

        public OperationMode Mode { get; private set; }
        public BlockPosition TargetBlockPos { get; private set; }
        public BlockPosition CurrentBlockPos
        {
            get
            {
                return _currentBlockPos;
            }

            set
            {
                if (_currentBlockPos == value)
                    return;

                _currentBlockPos = value;
                // Raised only on a real change, because equal values return early above.
                NotifyPropertyChanged("CurrentBlockPos");
            }
        }

        #endregion PROPERTIES

        private async Task ReadBlockPosition()
        {
            // The awaited position goes through the CurrentBlockPos setter, so a tick that reads
            // the same position raises no change notification.
            CurrentBlockPos = await _scanner.ScannerComm.RepeatAsync(delegate()
            {
                return _scanner.ScannerComm.GetHallBlockPosition();
            });

            // Re-evaluates CanContinue and CanClose now that the position may have changed.
            WindowController.RefreshCommandStatus();
        }

        private async void TimerTick(object sender, EventArgs e)
        {
            try
            {
                // Errors on a tick are swallowed so polling continues, and CurrentBlockPos keeps
                // its last value.
                await ReadBlockPosition();
            }
            catch
            {
            }
        }
        
        public void Dispose()
        {
            _timer.Stop();
        }
    }
}
