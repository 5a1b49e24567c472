/*
 * Charts any number of transducers in one unit, with one line series per transducer keyed by its
 * serial number. The transducers are also kept in a list so ShowSpectrums can ask each one to plot
 * its FFT. Add and remove check membership through FindDevice and keep the data view models, the
 * series and the list in step.
 */
using Ixbelio.Measurement;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace Ixbelio.Daq
{
    public class TransducersSciChartViewModel : DevicesSciChartViewModel
    {
        /// <summary>
        /// Kept alongside DevicesData so ShowSpectrums can reach each transducer. The order matches
        /// the order they were added.
        /// </summary>
        private List<TransducerViewModel> _transducersUT = new List<TransducerViewModel>();

        public TransducersSciChartViewModel(Unit unit, int timeRange, bool closeOnEmpty)
            : base(unit, timeRange, closeOnEmpty, new ObservableCollection<DeviceDataViewModel>())
        {
        }

        public override bool SupportsSpectrum
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// For example, 1 gives "1 transducer", and 0 or 3 give "0 transducers" or "3 transducers",
        /// followed by the dimension text unless the dimension is Other.
        /// </summary>
        public override string Name
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(DevicesData.Count);
                sb.Append(" transducer");
                if (DevicesData.Count != 1)
                {
                    sb.Append("s");
                }

                if (Unit.Dimension != Dimension.Other)
                {
                    sb.Append(" ");
                    sb.Append(Unit.DimensionDisplay);
                }
                return sb.ToString();
            }
        }

        public override DeviceDataViewModel AddDevice(DeviceViewModel deviceUT)
        {
            if (FindDevice(deviceUT, Unit) != null)
            {
                throw new ArgumentException("Device already exists", "deviceUT");
            }

            return AddTransducer(deviceUT as TransducerViewModel);
        }

        public override void RemoveDevice(DeviceViewModel deviceUT, bool closing)
        {
            if (FindDevice(deviceUT, Unit) == null)
            {
                throw new ArgumentException("Device does not exists", "deviceUT");
            }

            RemoveTransducer(deviceUT as TransducerViewModel);
        }

        /// <summary>
        /// The series is named by serial number, so two transducers with the same serial would
        /// share one series: AddSeries would replace the first series and its data. Axis labels are
        /// set only when Count reads 1 after the add.
        /// </summary>
        private DeviceDataViewModel AddTransducer(TransducerViewModel transducerUT)
        {
            var deviceData = new TransducerDataViewModel(transducerUT, this, Unit);

            Add(deviceData);
            NotifyPropertyChanged("Name");
            AddSeries(deviceData.DeviceUT.Device.SerialNumber);

            if (Count == 1)
            {
                SetAxesLabels();
            }

            _transducersUT.Add(transducerUT);

            return deviceData;
        }
      

        /// <summary>
        /// FindDevice in RemoveDevice has already confirmed the entry, so First finds it. The
        /// series is removed under the same serial number used when it was added.
        /// </summary>
        private void RemoveTransducer(TransducerViewModel transducerUT)
        {
            var data = (from t in DevicesData
                        where t.DeviceUT == transducerUT && t.Unit == Unit
                        select t).First();

            Remove(data);
            NotifyPropertyChanged("Name");
            RemoveSeries(data.DeviceUT.Device.SerialNumber);   

            _transducersUT.Remove(transducerUT);
        }

        public override void SetAxesLabels()
        {
            XTitle = "Time [s]";
            YTitle = String.Format("{0} [{1}]", Unit.DimensionDisplay, Unit);
        }

        /// <summary>
        /// Calls PlotDeviceFft on each charted transducer in the order they were added.
        /// </summary>
        protected override void ShowSpectrums()
        {
            foreach(var transducerUT in _transducersUT)
            {
                transducerUT.PlotDeviceFft();
            }
        }
    }
}
