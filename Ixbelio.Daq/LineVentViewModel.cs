using System;
using System.Threading.Tasks;
using System.Numerics;
using System.Windows.Input;
using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using NLog;
using PressureUnit = Ixbelio.Measurement.PressureUnit;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Polls the scanner's line pressure once a second and closes itself once the pressure has
    /// stayed at target for the given number of ticks.
    /// </summary>
    public class LineVentViewModel: OkCancelViewModel
    {
        #region Fields

        // The scanner communication
        private readonly ScannerComm _scanner;

        // The update timer
        private System.Timers.Timer _timer;

        // Is the scanner at the specified pressure
        private bool _atPressure;

        // State of the scanner
        private string _status;

        // Delay after we have achieved the pressure
        private int _delay;

        // Wait for the delay
        private int _wait;

        // The pressure in line
        private Pressure _linePressure;

        // Has the user chosen to continue venting
        private bool _venting;

        private RelayCommand _ventingCommand;

        #endregion

        #region Construction

        /// <summary>
		///     Construtor
        /// </summary>
        public LineVentViewModel(ScannerComm scanner, Pressure targetPressure, Pressure interPressure, Func<Task> interCallback, int delay)
        {
            // Set parameters
            _scanner = scanner;
            TargetPressure = targetPressure;
            InterPressure = interPressure;
            _interCallback = interCallback;
            // The intermediate step is armed only when both a pressure and a callback are given.
            if (InterPressure != null && interCallback != null)
                _aboveIntermediateP = true;
            _status = "Waiting";
            Cancelled = false;
            _delay = delay;
            _atPressure = false;
            


            // Set up the timer
            _timer = new System.Timers.Timer(1000) {AutoReset = false};
            _timer.Elapsed += _timer_Elapsed;
            // AutoReset is off: each tick restarts the timer only after its read ends, so reads
            // never overlap.
            _timer.Start();
        }

        #endregion

        #region Properties

        /// <summary>
        ///     Gets the status
        /// </summary>
        public string Status { get { return _status; } set { _status = value; NotifyPropertyChanged(nameof(Status)); } } // The status of the measurment

        /// <summary>
        ///     Gets the wait counter
        /// </summary>
        public int Wait { get { return _wait; } set { _wait = value; NotifyPropertyChanged(nameof(Wait)); } } // The target wait counter

        /// <summary>
        ///     Have we cancelled this operation
        /// </summary>
        public bool Cancelled { get; private set; }

        /// <summary>
        ///     Gets the line Pressure
        /// </summary>
        public Pressure LinePressure { get { return _linePressure; } set { _linePressure = value; NotifyPropertyChanged(nameof(LinePressure)); } }

        /// <summary>
        ///     Gets the target pressure
        /// </summary>
        public Pressure TargetPressure { get; private set; }

        /// <summary>
        ///     Gets the intermediate pressure
        /// </summary>
        public Pressure InterPressure { get; private set; }
        #endregion

        #region Override of OkCancelViewModel

        /// <summary>
        /// Method for a cancel command
        /// </summary>
        protected override void Close()
        {
            Cancelled = true;
            _timer.Stop();
            base.Close();
        }

        /// <summary>
        /// Method to determine whether or not to continue
        /// </summary>
        protected override bool CanContinue => LinePressure < TargetPressure;

        /// <summary>
        /// Method to choose which operations are to be followed.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031")]
        protected override void Continue()
        {
            _timer.Stop();
            CloseViewCommand.Execute(null);
        }
        
        #endregion Override

        #region Timer callback

        private bool _aboveIntermediateP;
        private readonly Func<Task> _interCallback;
        /// <summary>
        /// Runs on a timer thread; async void, so failures must be caught here.
        /// </summary>
        private async void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            _timer.Stop();

            try
            {
                await ReadLinePressure();
                WindowController.Dispatch(WindowController.RefreshCommandStatus);

                // The callback runs at most once, and only after the user has chosen to continue
                // venting.
                if (_venting && _aboveIntermediateP && LinePressure < InterPressure)
                {
                    await _interCallback();
                    _aboveIntermediateP = false;
                }
            }
            catch (Exception)
            {
                // The scanner did not answer: try again on the next tick
                if (IsOpen)
                    _timer.Start();
                return;
            }

            if (_atPressure)
            {
                // A 2 psi band on each side: for a 10 psi target, the pressure counts as reached
                // below 8 and as lost again above 12.
                if (LinePressure > TargetPressure + new Pressure(2, PressureUnit.Psi))
                {
                    _atPressure = false;
                    // Leaving the band restarts the countdown.
                    Wait = _delay;
                    Status = "Waiting";
                }
                else
                {
                    // The delay counts ticks; with delay 5 the view closes on the fifth tick after
                    // the pressure is reached.
                    if (_delay > 0)
                    {
                        Wait--;
                        if (Wait <= 0)
                        {
                            WindowController.Dispatch(() => CloseViewCommand.Execute(null));
                            return;
                        }
                        Status = $"Pressure Achieved -- {Wait}";
                    }
                    else
                        Status = "Pressure Achieved";
                }
            }
            else
            {
                if (LinePressure + new Pressure(2, PressureUnit.Psi) < TargetPressure)
                {
                    _atPressure = true;
                    Status = "Pressure Achieved";
                    // With no delay, the view closes about a second after the pressure is first
                    // reached.
                    if (_delay == 0)
                    {
                        await Task.Delay(1000);
                        WindowController.Dispatch(() => CloseViewCommand.Execute(null));
                        return;
                    }
                    Wait = _delay;
                }
            }
            // Closed (OK, Cancel or the window) while reading: poll no more
            if (IsOpen)
                _timer.Start();
        }
        #endregion
        #region Methods
        /// <summary>
        /// Read Line Pressure from device
        /// </summary>
        public async Task ReadLinePressure()
        {
            var value = await _scanner.ReadLinePressure();
            // The raw reading is taken to be in the target's unit.
            LinePressure = new Pressure(value, TargetPressure.PressureUnit);

        }

        /// <summary>
        /// Allow user to continue venting at any time
        /// </summary>
        public ICommand VentingCommand
        {
            get
            {
                if (_ventingCommand == null)
                {
                    // Once chosen, venting cannot be turned off again.
                    _ventingCommand = new RelayCommand(x => _venting = true, x => !_venting);
                }
                return _ventingCommand;
            }
        }
        #endregion Methods
    }
}
