/*
 * Base view model for a scanner's solenoid hardware: it holds the hall block position and the
 * solenoid purge position and lets the UI move the solenoid. InitializeAsync loads both positions
 * and the pressure unit into fields without notifications. Update re-reads the positions through
 * protected setters that notify on change. Subclasses extend both methods and call the base
 * versions first.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.WpfControls;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ixbelio.Daq
{
    public class ScannerHWSolenoidViewModel : HWViewModel, IDisposable
    {
        /// <summary>
        /// These fields are protected so subclasses can read the positions, but the setters below
        /// are the only path that raises notifications.
        /// </summary>
        protected SolenoidPurgePosition _solenoidPosition;
        protected BlockPosition _blockPosition;
        private RelayCommand<SolenoidPurgePosition> _solenoidPositionCommand;


        public ScannerHWSolenoidViewModel(Scanner scanner)
        {
            Scanner = scanner;
        }

        public override async Task InitializeAsync()
        {
            _blockPosition = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.GetHallBlockPosition());
            _solenoidPosition = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.GetSolenoidPurgePosition());
            PressureUnit = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.ReadPressureUnit());
        }

        public Scanner Scanner { get; private set; }

        public SolenoidPurgePosition SolenoidPosition
        {
            get
            {
                return _solenoidPosition;
            }
            protected set
            {
                if (_solenoidPosition == value)
                    return;

                _solenoidPosition = value;
                NotifyPropertyChanged(nameof(SolenoidPosition));
                NotifyPropertyChanged(nameof(SolenoidPositionName));
            }
        }

        /// <summary>
        /// Looks up the display name by the enum's integer value, so every SolenoidPurgePosition
        /// value must be a valid index into ScannerComm.SolenoidPositions.
        /// </summary>
        public string SolenoidPositionName { get { return ScannerComm.SolenoidPositions[(int)SolenoidPosition]; } }

        public BlockPosition BlockPosition
        {
            get
            {
                return _blockPosition;
            }
            protected set
            {
                if (_blockPosition == value)
                    return;

                _blockPosition = value;
                NotifyPropertyChanged(nameof(BlockPosition));
            }
        }

        public ICommand SolenoidPositionCommand
        {
            get
            {
                if (_solenoidPositionCommand == null)
                    _solenoidPositionCommand = new RelayCommand<SolenoidPurgePosition>(async (x) => await SetSolenoidPosition(x));

                return _solenoidPositionCommand;
            }
        }

        /// <summary>
        /// Block position is read before solenoid position; each property notifies only if its
        /// value changed.
        /// </summary>
        public override async Task Update()
        {
            BlockPosition = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.GetHallBlockPosition());
            SolenoidPosition = await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.GetSolenoidPurgePosition());
        }

        /// <summary>
        /// When the device refuses the move it returns false, and an error message is shown; the
        /// positions are then refreshed in either case.
        /// </summary>
        protected async Task SetSolenoidPosition(SolenoidPurgePosition pos)
        {
            // InvalidOperationException and TimeoutException are swallowed here, which also skips
            // the refresh, so the shown positions stay as they were.
            try
            {
                if ((await Scanner.ScannerComm.RepeatAsync(() => Scanner.ScannerComm.SetSolenoidPurgePosition(pos))) == false)
                {
                    WindowController.Show(new MessageViewModel("Cannot change soleniods because the line pressure is too high", "Error", MessageButtons.OK, MessageIcon.Error, false), true);
                }

                // The refresh is skipped when an Update is already in progress, to avoid
                // overlapping device reads.
                if (!Updating)
                    await Update();
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.TimeoutException)
            {
            }
        }
    }
}
