/*
 * Shows and switches the scanner's motor purge. Each position read from ScannerComm is turned into
 * display text with EnumHelper.GetEnumDescription and stored in MotorPurgeStatus. The open and
 * close commands show a temporary "Opening ..." or "Closing ..." text, send the command and then
 * show the position it returns, while Update polls the position. In those three methods an
 * InvalidOperationException, TimeoutException or IOException clears the status to an empty string,
 * and an empty status then triggers a reconnect of the ScannerComm stream.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Utilities;
using NLog;

namespace Ixbelio.Daq
{
    /// <summary>
    ///     View model for the motor purge hardware view.
    /// </summary>
    public class ScannerHWMotorPurgeViewModel : HWViewModel
    {
        #region Fields

        private string _motorPurgeStatus;

        // Commands
        private RelayCommand _openPurgeCommand;
        private RelayCommand _closePurgeCommand;
        #endregion Fields
        #region Construction

        public ScannerHWMotorPurgeViewModel(Scanner scanner)
        {
            Scanner = scanner;
        }

        #endregion Construction
        #region Methods

        public override async Task InitializeAsync()
        {
            // Unlike Update, loading has no exception handling, so a failed read propagates to the
            // caller. The field is also written without a change notification.
            var position = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.GetMotorPurgeStatus());
            _motorPurgeStatus = EnumHelper.GetEnumDescription(position);
        }

        #endregion Methods
        #region Properties

        /// <summary>
        ///     Gets the hardware scanner.
        /// </summary>
        public Scanner Scanner { get; private set; }

        /// <summary>
        ///     Gets the status of the Motor purge
        /// </summary>
        public string MotorPurgeStatus { get { return _motorPurgeStatus; } protected set { if (_motorPurgeStatus == value) { return;} _motorPurgeStatus = value; NotifyPropertyChanged(nameof(MotorPurgeStatus)); } }

        /// <summary>
        ///     Command to open Motor purge
        /// </summary>
        public ICommand OpenPurgeCommand
        {
            get
            {
                if (_openPurgeCommand == null)
                {
                    _openPurgeCommand = new RelayCommand(async x => await OpenMotorPurge());
                }
                return _openPurgeCommand;
            }
        }

        /// <summary>
        ///     Command to close Motor purge
        /// </summary>
        public ICommand ClosePurgeCommand
        {
            get
            {
                if(_closePurgeCommand == null)
                {
                    _closePurgeCommand = new RelayCommand(async x => await CloseMotorPurge());
                }
                return _closePurgeCommand;
            }
        }

        private async Task OpenMotorPurge()
        {
            try
            {
                // Set before the await so the view shows progress while the scanner answers.
                MotorPurgeStatus = "Opening ...";
                var position = await Scanner.ScannerComm
                    .RepeatAsync(() => Scanner.ScannerComm.OpenMotorPurge());
                MotorPurgeStatus = EnumHelper.GetEnumDescription(position);
            }
            catch (InvalidOperationException)
            {
                MotorPurgeStatus = "";
            }
            catch (TimeoutException)
            {
                MotorPurgeStatus = "";
            }
            catch (System.IO.IOException)
            {
                MotorPurgeStatus = "";
            }

            // This empty-string check is the only link from the catch blocks to the reconnect. Any
            // other exception type propagates without one, and the reconnect itself also runs
            // through RepeatAsync.
            if (MotorPurgeStatus == "")
            {
                await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.Stream.ReconnectAsync());
            }
        }

        private async Task CloseMotorPurge()
        {
            try
            {
                MotorPurgeStatus = "Closing ...";
                var position = await Scanner.ScannerComm
                    .RepeatAsync(() => Scanner.ScannerComm.CloseMotorPurge());
                MotorPurgeStatus = EnumHelper.GetEnumDescription(position);
            }
            catch (InvalidOperationException)
            {
                MotorPurgeStatus = "";
            }
            catch (TimeoutException)
            {
                MotorPurgeStatus = "";
            }
            catch (System.IO.IOException)
            {
                MotorPurgeStatus = "";
            }

            if(MotorPurgeStatus == "")
            {
                await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.Stream.ReconnectAsync());
            }
        }

        /// <summary>
        /// Polls the current position. A broken link during polling is handled the same way as in
        /// the open and close paths, so it also ends in a reconnect.
        /// </summary>
        public override async Task Update()
        {
            try
            {
                var position = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.GetMotorPurgeStatus());
                MotorPurgeStatus = EnumHelper.GetEnumDescription(position);
            }
            catch (InvalidOperationException)
            {
                MotorPurgeStatus = "";
            }
            catch (TimeoutException)
            {
                MotorPurgeStatus = "";
            }
            catch (System.IO.IOException)
            {
                MotorPurgeStatus = "";
            }

            if (MotorPurgeStatus == "")
            {
                await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.Stream.ReconnectAsync());
            }
        }
        #endregion Properties
    }
}
