namespace Ixbelio.Daq
{
    /// <summary>
    /// A scanner channel in a leak test tree.
    /// </summary>
    public class ScannerSensorLeakTreeViewModel : LeakTreeViewModel
    {
        /// <summary>
        /// Leak-tree nodes are labelled by the scanner-wide channel number, not the sensor number,
        /// and start out checked.
        /// </summary>
        public ScannerSensorLeakTreeViewModel(ScannerSensor sensor, CheckedTreeViewItemViewModel parent)
        {
            Sensor = sensor;
            Name = string.Format("Channel {0}", Sensor.ChannelNumber);

            _parent = parent;
            IsChecked = true;
        }

        public ScannerSensor Sensor { get; private set; }
    }
}
