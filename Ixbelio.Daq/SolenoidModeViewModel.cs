using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;


using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Meas = Ixbelio.Measurement;

namespace Ixbelio.Daq
    {
    /// <summary>
    /// Shows a modal dialog for placing the solenoid.
    /// </summary>
    public class SolenoidModeViewModel : OkCancelViewModel
        {
        #region Construction

        /// <summary>
        /// Create an instance of the selenoid solenoid dialog.
        /// </summary>
        /// <param name="scanner">Scanner with solenoid.</param>
        public SolenoidModeViewModel( Scanner scanner,
                                      OperationMode mode)
            {
            this.Scanner          = scanner;
            this.Mode             = mode;
            // With no position set, Go uses SetMode unless mode is PurgeMeasure.
            this.DesiredBlockPosotion = null;
            }

        /// <summary>
        /// Create an instance of the selenoid solenoid dialog to move block.
        /// </summary>
        /// <param name="scanner">Scanner with solenoid.</param>
        public SolenoidModeViewModel( Scanner scanner,
                                      BlockPosition position)
            {
            Scanner = scanner;
            // Block moves always use PurgeMeasure, which is the mode Go routes to MoveBlock.
            Mode = OperationMode.PurgeMeasure;
            DesiredBlockPosotion = position;
            
            }
        #endregion


        #region Status

        /// <summary>
        /// Scanner with solenoid.
        /// </summary>
        public Scanner Scanner { get; private set; }

        /// <summary>
        /// Operation being sent to scanner.
        /// </summary>
        public OperationMode Mode { get; private set; }

        /// <summary>
        /// Position the block is going to be set to.
        /// only valid if AMode is PurgeBlock.
        /// </summary>
        public BlockPosition? DesiredBlockPosotion { get; private set; }
        #endregion


        #region Status

        /// <summary>
        /// Current cal block position.
        /// </summary>
        public BlockPosition BlockPosition
            {
            get
                {
                return _blockPostion;
                }

            set
                {
                if ( _blockPostion == value)
                    return;
                _blockPostion = value;
                NotifyPropertyChanged("BlockPosition");
                }
            }

        /// <summary>
        /// Current solenoid position.
        /// </summary>
        public SolenoidPurgePosition SolenoidPosition
            {
            get
                {
                return _solenoidPosition;
                }

            set
                {
                if ( _solenoidPosition == value)
                    return;
                _solenoidPosition = value;
                NotifyPropertyChanged("SolenoidPosition");
                NotifyPropertyChanged("SolenoidPositionName");
                }
            }

        /// <summary>
        /// Current solenoid position name.
        /// </summary>
        public string SolenoidPositionName
            {
            get
                {
                // Indexes the name table by the enum's integer value, so the table needs an entry
                // for every SolenoidPurgePosition value.
                return ScannerComm.SolenoidPositions[ (int)SolenoidPosition];
                }
            }


        /// <summary>
        /// Current line pressure.
        /// </summary>
        public Meas.Pressure LinePressure
            {
            get
                {
                return _linePressure;
                }

            set
                {
                // Notifies on every set, with no equality check, so each progress report refreshes
                // the view.
                _linePressure = value;
                NotifyPropertyChanged("LinePressure");
                }
            }


        /// <summary>
        /// Current status.
        /// </summary>
        public string Status
            {
            get
                {
                return _status;
                } 

            set
                {
                // Also refreshes HasStatus, which derives from Status.
                _status = value;
                NotifyPropertyChanged("Status");
                NotifyPropertyChanged("HasStatus");
                }
            }
        
        /// <summary>
        /// Whether has any status to show.
        /// </summary>
        public bool HasStatus
            {
            get
                {
                return !String.IsNullOrWhiteSpace( Status);
                }
            }


        /// <summary>
        /// Whether move is done.
        /// </summary>
        public bool IsDone
            {
            get
                {
                return _isDone;
                }

            set
                {
                if ( _isDone == value)
                    return;
                _isDone = value;
                NotifyPropertyChanged("IsDone");
                }
            }
        #endregion

        #region Commands

        /// <summary>
        /// Continue with setting block and close dialog.
        /// </summary>
        protected override void Continue()
            {
            // Closes without cancelling _cts, unlike Close.
            CloseViewCommand.Execute(null);
            }

        /// <summary>
        /// Cancel moving block and close dialog.
        /// </summary>
        protected override void Close()
            {
            // Cancels any running mode change or block move before the dialog closes.
            _cts.Cancel();
            base.Close();
            }
        

        /// <summary>
        /// Start setting the block to mode.
        /// </summary>
        /// <returns></returns>
        public async Task Go()
            {
            if ( Mode == OperationMode.PurgeMeasure)
                 await MoveBlock();
            else
                await SetMode();
            }
        #endregion

        #region Acquistion

        /// <summary>
        /// Attempt to move solenoid to mode.
        /// </summary>
        private async Task SetMode()
            {
            // Cancels an earlier run before replacing its token source, so only the newest run can
            // be cancelled.
            if ( _cts != null)
                _cts.Cancel();

            _cts = new CancellationTokenSource();

            var progress = new Progress<SolenoidStatus>();
            // Progress<T> posts ProgressChanged to the context captured when it was created, so
            // the handler can set bound properties.
            progress.ProgressChanged += Progress_ProgressChanged;

            SolenoidModer moder = new SolenoidModer( this.Scanner.ScannerComm, progress);
            // On success IsDone becomes true and the dialog stays open until the user continues.
            this.IsDone = await moder.SetSolenoidMode( this.Mode, _cts.Token);

            if ( !IsDone)   // Only close if it failed, and user has to click to cancel
                Close();
            }


        /// <summary>
        /// Attempt to move solenoid to block.
        /// </summary>
        private async Task MoveBlock()
            {
            if ( _cts != null)
                _cts.Cancel();

            _cts = new CancellationTokenSource();

            var progress = new Progress<SolenoidStatus>();
            progress.ProgressChanged += Progress_ProgressChanged;
            SolenoidModer moder = new SolenoidModer( this.Scanner.ScannerComm, progress);

            // A null position compares unequal to Pressure, so anything other than Pressure, null
            // included, moves the block to measure.
            if ( this.DesiredBlockPosotion == BlockPosition.Pressure)
                this.IsDone = await moder.PurgeBlock2CalPurge( _cts.Token);
            else
                this.IsDone = await moder.PurgeBlock2Measure( _cts.Token);

            if ( !IsDone)   // Only close if it failed, and user has to click to cancel
                Close();
            }


        /// <summary>
        /// Modier is updating progress.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Progress_ProgressChanged( object sender, SolenoidStatus e)
            {
            // Each setter skips notification when the value is unchanged, except LinePressure and
            // Status.
            SolenoidPosition = e.SolenoidPosition;
            BlockPosition = e.BlockPosition;
            LinePressure = e.LinePressure;
            Status = e.Status;
            }

        #endregion

        
        #region Member Data

        private CancellationTokenSource _cts;

        private BlockPosition _blockPostion;
        private SolenoidPurgePosition _solenoidPosition;
        private Meas.Pressure _linePressure;
        private string _status;
        private bool _isDone;

        #endregion
        }
    }
