/*
 * Calibration leaf node for one DAQ sensor, named "channel: serial" with " - user string" appended
 * when the sensor has one. Its Daq is read from the sensor on each access.
 */
namespace Ixbelio.Daq
{
    using Ixbelio.Framework;

    public class DaqSensorCalTreeViewModel : CalTreeViewModel
    {
        #region METHODS

        /// <summary>
        /// The base constructor sets the parent and the checked state before the name is built
        /// here.
        /// </summary>
        public DaqSensorCalTreeViewModel(DaqSensor sensor, CheckedTreeViewItemViewModel parent) : base(parent)
        {
            this.Sensor = sensor;

            if (Sensor.HasUserString)
                Name = string.Format("{0}: {1} - {2}", Sensor.ChannelNumber, Sensor.SerialNumber, Sensor.UserString);
            else
                Name = string.Format("{0}: {1}", Sensor.ChannelNumber, Sensor.SerialNumber);
        }

        #endregion METHODS
        #region PROPERTIES

        public DaqSensor Sensor { get; private set; }
        public Daq Daq { get { return Sensor.Daq; } }

        #endregion PROPERTIES
    }
}
