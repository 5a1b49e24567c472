using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    /// <summary>
    /// View model of the Meaurements window.
    /// </summary>
    public class MeasurementsViewModel : WindowCollectionViewModel<DevicesMeasurementViewModel>
    {
        #region Fields

        private RelayCommand _unlockModbusCommand;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementsViewModel"/> class.
        /// </summary>
        /// <param name="closeOnEmpty">If <c>true</c>, close the window when the collection becomes empty.</param>
        public MeasurementsViewModel(bool closeOnEmpty)
            : base(closeOnEmpty, new MeasurementCollectionViewModel(closeOnEmpty))
        {
            this.Name = "Devices - Ixbelio DAQ";
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets the measurement collection.
        /// </summary>
        public MeasurementCollectionViewModel MeasurementCollection
        {
            get { return base.Collection as MeasurementCollectionViewModel; }
        }

        /// <summary>
        /// Unlocks the modbus.
        /// </summary>
        public System.Windows.Input.ICommand UnlockModbusCommand
        {
            get
            {
                if (_unlockModbusCommand == null)
                    _unlockModbusCommand = new RelayCommand(x => UnlockModbus(),
                                                            x => MeasurementCollection.SelectedDevicesMeasurement != null && MeasurementCollection.SelectedDevicesMeasurement.ModbusLockStatus);

                return _unlockModbusCommand;
            }
        }

        #endregion Properties

        #region Private Methods

        /// <summary>
        /// Unlocks the modbus.
        /// </summary>
        private void UnlockModbus()
        {
            if (MeasurementCollection.SelectedDevicesMeasurement == null)
            {
                return;
            }

            if (MeasurementCollection.SelectedDevicesMeasurement is ScannerMeasurementViewModel)
            {
                WindowController.Show(new UnlockModbusScannerViewModel((ScannerMeasurementViewModel)MeasurementCollection.SelectedDevicesMeasurement));
            }
        }

        #endregion Private Methods
    }
}
