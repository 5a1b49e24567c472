/*
 * Wraps a Transducer as a sensor that can be calibrated. InitializeAsync reads full scale and the
 * three calibration dates through the transducer's comm, and the overrides read or write those
 * dates directly. FullScale raises a change notification only when its value changes.
 */
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using System;
using System.Threading.Tasks;

namespace Ixbelio.Daq
{
    public class TransducerSensor : CalDevice
    {
        private Pressure _fullScale;

        public TransducerSensor(Transducer transducer)
        {
            Transducer = transducer;
        }

        public Pressure FullScale
        {
            get { return _fullScale; }
            private set
            {
                // A value equal by == to the current one skips the notification.
                if (_fullScale == value)
                    return;
                _fullScale = value;
                NotifyPropertyChanged("FullScale");
            }
        }

        public Transducer Transducer { get; private set; }

        public TransducerComm TransducerComm => Transducer.TransducerComm;

        /// <summary>
        /// These overrides call TransducerComm without RepeatAsync, unlike InitializeAsync and
        /// SetFullScale, and let any exception reach the caller.
        /// </summary>
        public override async Task<DateTime> ReadManufactureDate()
        {
            return await TransducerComm.ReadManufactureDate();
        }
        public override async Task WriteCalibrationDate(DateTime date)
        {
            await TransducerComm.WriteCalibrationDate(date);
        }
        public override async Task<DateTime> ReadCalibrationDate()
        {
            return await TransducerComm.ReadCalibrationDate();
        }
        public override async Task WriteCalibrationDueDate(DateTime date)
        {
            await TransducerComm.WriteCalibrationDueDate(date);
        }
        public override async Task<DateTime> ReadCalibrationDueDate()
        {
            return await TransducerComm.ReadCalibrationDueDate();
        }

        public async Task SetFullScale()
        {
            FullScale = await TransducerComm.RepeatAsync(() => TransducerComm.ReadFS());
        }

        /// <summary>
        /// A full-scale read failure propagates and stops initialization before any date is read. A
        /// DeviceResultException on a date read leaves that date null, while other exceptions
        /// propagate. PriorCalDate then starts equal to the calibration date read.
        /// </summary>
        public async Task InitializeAsync()
        {
            FullScale = await TransducerComm.RepeatAsync(() => TransducerComm.ReadFS());

            try
            {
                ManufactureDate = await TransducerComm.RepeatAsync(() => TransducerComm.ReadManufactureDate());
            }
            catch (Ixbelio.DevicesAsync.DeviceResultException)
            {
                ManufactureDate = null;
            }
            try
            {
                CalDate = await TransducerComm.RepeatAsync(() => TransducerComm.ReadCalibrationDate());
            }
            catch (Ixbelio.DevicesAsync.DeviceResultException)
            {
                CalDate = null;
            }
            try
            {
                CalDueDate = await TransducerComm.RepeatAsync(() => TransducerComm.ReadCalibrationDueDate());
            }
            catch (Ixbelio.DevicesAsync.DeviceResultException)
            {
                CalDueDate = null;
            }

            PriorCalDate = CalDate;
        }
    }
}
