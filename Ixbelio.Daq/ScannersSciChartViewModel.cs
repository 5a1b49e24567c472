/*
 * Charts one scanner in a given unit, with one line series named "Channel {id}" for each channel
 * whose sensor is checked when the scanner is added. AddDevice and RemoveDevice check membership
 * through FindDevice and then add or remove the scanner's data view model and its series. The
 * chart title comes from the scanner's serial number and the unit's dimension. Spectrum display is
 * not supported.
 */
using Ixbelio.Measurement;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace Ixbelio.Daq
{
    public class ScannersSciChartViewModel : DevicesSciChartViewModel
    {
        private ScannerViewModel _scannerUT;

        public ScannersSciChartViewModel(Unit unit, int timeRange, bool closeOnEmpty)
            : base(unit, timeRange, closeOnEmpty, new ObservableCollection<DeviceDataViewModel>())
        {
        }

        /// <summary>
        /// Single throws if more than one device data entry exists, so the chart holds at most one
        /// scanner. It returns null when no scanner is present.
        /// </summary>
        private ScannerDataViewModel ScannerData
        {
            get
            {
                if (DevicesData.Count > 0)
                {
                    return DevicesData.Single() as ScannerDataViewModel;
                }
                return null;
            }
        }

        /// <summary>
        /// For example, the serial number followed by a space and the dimension text. With no
        /// scanner it starts with "Scanner", and the suffix is omitted for Dimension.Other.
        /// </summary>
        public override string Name
        {
            get
            {
                StringBuilder sb = new StringBuilder();

                if(ScannerData == null)
                {
                    sb.Append("Scanner");
                }
                else
                {
                    sb.Append(ScannerData.ScannerUT.Scanner.SerialNumber);
                }

                if (Unit.Dimension != Dimension.Other)
                {
                    sb.AppendFormat(" {0}", Unit.DimensionDisplay);
                }
                return sb.ToString();
            }
        }

        public override bool SupportsSpectrum
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Throws ArgumentException if the scanner is already charted for this unit. It returns the
        /// data view model that was just added.
        /// </summary>
        public override DeviceDataViewModel AddDevice(DeviceViewModel deviceUT)
        {
            if (FindDevice(deviceUT, Unit) != null)
            {
                throw new ArgumentException("Device already exists", "deviceUT");
            }

            AddScanner(deviceUT as ScannerViewModel);

            return ScannerData;
        }

        public override void RemoveDevice(DeviceViewModel deviceUT, bool closing)
        {
            if (FindDevice(deviceUT, Unit) == null)
            {
                throw new ArgumentException("Device does not exists", "deviceUT");
            }

            RemoveScanner(deviceUT as ScannerViewModel);
            NotifyPropertyChanged("Name");
        }

        /// <summary>
        /// The data view model is added before the channel loop because ScannerData reads it from
        /// DevicesData. Only channels checked at this moment get a series.
        /// </summary>
        private void AddScanner(ScannerViewModel scannerUT)
        {
            Add(new ScannerDataViewModel(scannerUT, this, Unit));
            NotifyPropertyChanged("Name");
            for (int id = 0; id < scannerUT.Scanner.MaxChannels; id++)
            {
                var sensorUT = ScannerData.ScannerUT.SensorUnderTest(id);
                if (sensorUT != null && sensorUT.IsChecked)
                {
                    AddSeries($"Channel {id}");
                }
            }

            SetAxesLabels();

            _scannerUT = scannerUT;
        }

        /// <summary>
        /// Removes series for channels checked at removal time, so the checked set must match the
        /// one at add time, because RemoveSeries throws for a name it does not hold.
        /// </summary>
        private void RemoveScanner(ScannerViewModel scannerUT)
        {
            var data = (from t in DevicesData
                        where t.DeviceUT == scannerUT && t.Unit == Unit
                        select t).First();

            Remove(data);
            NotifyPropertyChanged("Name");

            for (int id = 0; id < scannerUT.Scanner.MaxChannels; id++)
            {
                var sensorUT = scannerUT.SensorUnderTest(id);
                if (sensorUT != null && sensorUT.IsChecked)
                {
                    RemoveSeries($"Channel {id}");
                }
            }       
            
            _scannerUT = null;
        }       

        public override void SetAxesLabels()
        {
            XTitle = "Time [s]";
            // Gives a Y title such as "<dimension> [<unit>]", using the unit's string form.
            YTitle = String.Format("{0} [{1}]", Unit.DimensionDisplay, Unit);
        }

        /// <summary>
        /// Does nothing, in line with SupportsSpectrum returning false.
        /// </summary>
        protected override void ShowSpectrums()
        {

        }
    }
}
