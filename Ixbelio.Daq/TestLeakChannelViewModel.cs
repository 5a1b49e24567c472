using System.Threading.Tasks;
using Ixbelio.Framework;
using Ixbelio.Measurement;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Window of one leak test: the controller sets the test pressure, then holds it in measure mode and the fall of its
    /// reading over the test time gives the leak rate.
    /// </summary>
    public class TestLeakChannelViewModel : WindowViewModel
    {
        private readonly PressureSource _source;
        private int _counter;
        private bool _stopped;

        public TestLeakChannelViewModel(string name, PressureSource source, Pressure testPressure, int testTime)
        {
            Name = name;
            _source = source;
            TestPressure = testPressure;
            TestTime = testTime;
        }

        public Pressure TestPressure { get; private set; }

        public int TestTime { get; private set; }

        /// <summary>
        /// Seconds left of the test
        /// </summary>
        public int Counter { get { return _counter; } private set { _counter = value; NotifyPropertyChanged("Counter"); } }

        /// <summary>
        /// Fall of the pressure per second, in the unit of the test pressure; null when stopped
        /// </summary>
        public double? LeakRate { get; private set; }

        public bool Done { get; private set; }

        /// <summary>
        /// Runs the test (the view starts it when shown) and closes the window
        /// </summary>
        public async Task Go()
        {
            // The test pressure is set first, then the loop waits for it to be stable, polling
            // every 500 ms. Stop also ends this wait.
            await _source.SetPressure(TestPressure);
            while (!_stopped && await _source.CheckStable() == false)
                await Task.Delay(500);
            await _source.MeasureMode();
            // The start reading is taken after the switch to measure mode.
            double start = await ReadPressure();
            // Counts down one second per step, notifying the view. Stop ends it early.
            for (Counter = TestTime; Counter > 0 && !_stopped; Counter--)
                await Task.Delay(1000);
            // For example, 100.0 at start, 99.4 at the end and 60 s give 0.01 per second. A
            // stopped test leaves LeakRate null.
            if (!_stopped)
                LeakRate = (start - await ReadPressure()) / TestTime;
            // Done is set before closing so a waiting Stop returns.
            Done = true;
            if (IsOpen)
                CloseViewCommand.Execute(null);
        }

        /// <summary>
        /// Stops the test and waits until it has ended
        /// </summary>
        public async Task Stop()
        {
            // Polls every 100 ms until Go sets Done.
            _stopped = true;
            while (!Done)
                await Task.Delay(100);
        }

        private async Task<double> ReadPressure()
        {
            // Converted to the test pressure's unit so both readings, and the leak rate, are in
            // that unit.
            return (await _source.ReadPressure()).ConvertPressure(TestPressure.PressureUnit).Value;
        }
    }
}
