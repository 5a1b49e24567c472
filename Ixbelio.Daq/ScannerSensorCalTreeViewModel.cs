/*
 * Leaf calibration node for one scanner sensor channel. It is named by channel number, such as
 * "Channel 3", and reaches its module and scanner through the sensor.
 */
namespace Ixbelio.Daq
{
    public class ScannerSensorCalTreeViewModel : CalTreeViewModel
    {
        public ScannerSensorCalTreeViewModel(ScannerSensor sensor, CheckedTreeViewItemViewModel parent)
            : base(parent)
        {
            Sensor = sensor;

            Name = string.Format("Channel {0}", Sensor.ChannelNumber);
        }

        public ScannerSensor Sensor { get; private set; }
        public ScannerModule ScannerModule { get { return Sensor.ScannerModule; } }
        public Scanner Scanner { get { return Sensor.Scanner; } }
    }
}
