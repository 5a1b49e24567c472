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
                if (_fullScale == value)
                    return;
                _fullScale = value;
                NotifyPropertyChanged("FullScale");
            }
        }

        public Transducer Transducer { get; private set; }

        public TransducerComm TransducerComm => Transducer.TransducerComm;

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
#pragma warning disable 4014
            FullScale = await TransducerComm.RepeatAsync(() => TransducerComm.ReadFS());
#pragma warning restore 4014
        }

        public async Task InitializeAsync()
        {
#pragma warning disable 4014
            FullScale = await TransducerComm.RepeatAsync(() => TransducerComm.ReadFS());
#pragma warning restore 4014

            try
            {
                var manufactDate = await TransducerComm.RepeatAsync(() => TransducerComm.ReadManufactureDate());
                ManufactureDate = manufactDate;
            }
            catch (Ixbelio.DevicesAsync.DeviceResultException)
            {
                ManufactureDate = null;
            }
            try
            {
                var calDate = await TransducerComm.RepeatAsync(() => TransducerComm.ReadCalibrationDate());
                CalDate = calDate;
            }
            catch (Ixbelio.DevicesAsync.DeviceResultException)
            {
                CalDate = null;
            }
            try
            {
                var calDue = await TransducerComm.RepeatAsync(() => TransducerComm.ReadCalibrationDueDate());
                CalDueDate = calDue;
            }
            catch (Ixbelio.DevicesAsync.DeviceResultException)
            {
                CalDueDate = null;
            }

            PriorCalDate = CalDate;
        }
    }
}
