/*
 * Drives a pressure source to a setpoint and keeps polling it until the pressure counts as
 * reached, then closes the view with true. Create builds the instance and awaits InitializeAsync,
 * which sends the setpoint and takes a first reading. Start must then be called to begin the 500
 * ms polling in Timer_Tick. Each tick reads the pressure, converts it to the setpoint's unit and
 * asks the controller whether it is stable. With no stability answer, the code falls back to a
 * tolerance band plus a hold time. Dispose detaches and releases the timer.
 */
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.WpfControls;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Ixbelio.Daq
{
    public class AutoPressureControlViewModel : PressureControlViewModel
    {
        /// <summary>
        /// A factory is used because a constructor cannot await. Failures inside InitializeAsync
        /// are swallowed, so this returns a usable view model even when the controller cannot be
        /// reached.
        /// </summary>
        public static async Task<AutoPressureControlViewModel> Create(PressureSource controller, Pressure pressure, Pressure pressureTolerance, TimeSpan pressureHoldTime)
        {
            var vm = new AutoPressureControlViewModel(controller, pressure, pressureTolerance, pressureHoldTime);
            await vm.InitializeAsync();
            return vm;
        }

        #region Private fields

        private Timer _timer;
        private PressureSource _controller;
        private Pressure _pressureTolerance;
        private TimeSpan _pressureHoldTime;
        private static readonly TimeSpan _pressureReadingInterval = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Null means the pressure is not yet within tolerance. Otherwise it is the time of the
        /// first in-tolerance tick, and it is used only when the controller gives no stability
        /// answer.
        /// </summary>
        private DateTime? _atPressureTime = new DateTime();
        private Pressure _currentPressure;
        /// <summary>
        /// Set while a tick is running. The Windows Forms timer keeps firing on the UI thread while
        /// an async tick is awaiting the controller, so without this flag ticks could overlap.
        /// </summary>
        private bool _ticking;

        #endregion

        #region Constructor

        private AutoPressureControlViewModel(PressureSource controller, Pressure pressure, Pressure pressureTolerance, TimeSpan pressureHoldTime)
            : base(pressure)
        {
            Name = "Setting pressure";

            _controller = controller;
            _pressureTolerance = pressureTolerance;
            _pressureHoldTime = pressureHoldTime;

            _atPressureTime = null;
            Name = "Pressure Control";
        }

        private async Task InitializeAsync()
        {
            try
            {
                // send command to controller
                try
                {
                    await _controller.SetPressure(SetPressure);
                }
                catch (Exception e)
                {
                    // The dialog is shown and then the exception is rethrown. The catch-all below
                    // swallows it, so the first reading is skipped and CurrentPressure stays null.
                    WindowController.Show(new MessageViewModel(string.Format("Error communicating with the pressure controller:{0}{0}\t{1}", Environment.NewLine, e.Message), "Error", MessageButtons.OK, MessageIcon.Error), true);
                    throw;
                }

                // get our first pressure reading
                CurrentPressure = await _controller.ReadPressure();
            }
            catch (ObjectDisposedException)
            {

            }
            catch (IOException)
            {

            }
            catch (Exception)
            {
                // dont want to crash on this so ignore exceptions here.
            }

            // make sure they are in the same units.
            if (CurrentPressure != null) CurrentPressure = (Pressure)CurrentPressure.Convert(SetPressure.Unit);
        }

        #endregion

        #region Properties

        public Pressure CurrentPressure
        {
            get { return _currentPressure; }
            // Raises a change for CurrentPressureText as well, so a binding to the formatted text
            // refreshes with every new reading.
            set
            {
                _currentPressure = value;
                NotifyPropertyChanged("CurrentPressure");
                NotifyPropertyChanged("CurrentPressureText");
            }
        }

        public string CurrentPressureText
        {
            get
            {
                if (CurrentPressure != null) return CurrentPressure.ToString(4);
                else return string.Empty;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Polling starts only here, never in Create, so the caller decides when readings begin.
        /// </summary>
        public void Start()
        {
            // intialize timer
            _timer = new Timer() { Interval = (int)_pressureReadingInterval.TotalMilliseconds };
            _timer.Tick += Timer_Tick;
            _timer.Start();
        }
        #endregion

        #region Timer

        private async void Timer_Tick(object sender, EventArgs e)
        {
            // a tick that comes while the last one still waits on the controller is skipped
            if (_ticking)
                return;
            _ticking = true;
            try
            {
                // Captured before the read is awaited, so the hold time is measured from when the
                // tick started.
                var currentTime = DateTime.Now;
                try
                {
                    CurrentPressure = await _controller.ReadPressure();
                }
                catch (Exception)
                {
                    CurrentPressure = null;
                }

                // reading pressure failed
                if (CurrentPressure == null)
                {
                    // A failed read clears the recorded time, so the pressure must stay in
                    // tolerance for a whole new hold period.
                    _atPressureTime = null;
                    AtPressure = false;
                    return;
                }

                // Null means the controller gave no stability answer, or that it was disposed;
                // true or false is the controller's own verdict.
                bool? stable;
                try
                {
                    // make sure the units match.
                    CurrentPressure = (Pressure)CurrentPressure.Convert(SetPressure.Unit);

                    // read pressure stable
                    stable = await _controller.CheckStable();
                }
                catch (ObjectDisposedException)
                {
                    stable = null;
                }

                // check if device supports pressure stable
                if (stable == null)
                {
                    // check if at pressure 
                    if (Pressure.Abs(CurrentPressure - SetPressure) > _pressureTolerance)
                    {
                        // For example, with a setpoint of 100 and a tolerance of 0.5, a reading of
                        // 100.3 differs by 0.3 and passes, while 100.6 lands here and restarts the
                        // hold.
                        _atPressureTime = null;
                        AtPressure = false;
                        return;
                    }

                    // For example, with a 10 s hold, the first in-tolerance tick at t=0 records
                    // the time. Ticks up to t=9.5 fall through without closing, and the first tick
                    // at t≥10 closes the view.
                    if (_atPressureTime == null)
                    {
                        // record the time
                        _atPressureTime = currentTime;
                        return;
                    }

                    // check if hold time has been reached
                    if (currentTime - _atPressureTime.Value >= _pressureHoldTime)
                    {
                        // close dialog
                        _timer.Stop();
                        AtPressure = true;
                        CloseViewCommand.Execute(true);
                        return;
                    }
                }

                // check if device returned pressure stable
                else if (stable == true)
                {
                    // The timer is stopped before the 2 s wait so that no further ticks run while
                    // the close is pending.
                    _timer.Stop();
                    await Task.Delay(2000);
                    AtPressure = true;
                    CloseViewCommand.Execute(true);
                    return;
                }

                else if (stable == false)
                {
                    _atPressureTime = null;
                    AtPressure = false;
                }
            }
            catch (IOException)
            {

            }
            catch (ObjectDisposedException)
            {

            }
            catch (Exception)
            {
                // any other failure, e.g. a timeout, is tried again on the next tick
            }
            finally
            {
                // Cleared in finally so that an early return or an exception cannot block all
                // later ticks. _aborting is checked after every tick, including those that
                // returned early.
                _ticking = false;
                if (_aborting)
                {
                    _timer.Stop();
                    CloseViewCommand.Execute(true);
                }
            }
        }
        #endregion
        #region Overrides

        /// <summary>
        /// Closes with null, unlike the paths in Timer_Tick, which pass true once the pressure is
        /// reached.
        /// </summary>
        protected override void Continue()
        {
            CloseViewCommand.Execute(null);
        }

        protected override void OnClosed()
        {
            base.OnClosed();
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// The timer is null if Start was never called. Tick is detached first so that no handler
        /// runs against a disposed view model.
        /// </summary>
        public override void Dispose()
        {
            if (_timer != null)
            {
                _timer.Tick -= Timer_Tick;
                _timer.Stop();
                _timer.Dispose();
            }
        }
        #endregion
    }
}
