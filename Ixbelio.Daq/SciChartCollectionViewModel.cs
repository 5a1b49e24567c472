/*
 * Creates SciChart-based charts and sends each new device to the right one. Scanners and DAQ
 * devices each get a new chart of their own. Transducers share one temperature chart or one
 * pressure chart, which must first be made by CreateTransducersChart. The transducer charts are
 * looked up on MainViewModel, and the _has flags record that this collection created them.
 */
using Ixbelio.Measurement;
using System;

namespace Ixbelio.Daq
{
    public class SciChartCollectionViewModel : ChartCollectionViewModel
    {
        public SciChartCollectionViewModel(bool closeOnEmpty)
            : base(closeOnEmpty)
        {
        }

        /// <summary>
        /// Any dimension other than Temperature counts as pressure. Throws if MainViewModel already
        /// holds the matching transducer chart, so each kind exists only once.
        /// </summary>
        public override DevicesChartViewModel CreateTransducersChart(Unit unit, int timeRange)
        {
            if(
                (unit.Dimension == Dimension.Temperature &&  MainViewModel.TransducersTemperatureChart != null) ||
                (unit.Dimension != Dimension.Temperature && MainViewModel.TransducersPressureChart != null) )
            {
                throw new InvalidOperationException("The transducers chart already already exists");
            }

            var devicesView = new TransducersSciChartViewModel(unit, timeRange, true);
            Add(devicesView);

            if (unit.Dimension == Dimension.Temperature)
            {
                _hasTransducersTemperatureChart = true;
            }
            else
            {
                _hasTransducersPressureChart = true;
            }

            return devicesView;
        }

        public override DeviceDataViewModel AddDevice(DeviceViewModel deviceUT, int timeRange, Unit unit)
        {
            if(HasDevice(deviceUT, unit))
            {
                throw new ArgumentException("Device already exists", "deviceUT");
            }

            // Scanner and DAQ charts are added and made active before the device is attached, and
            // the device's data view model is returned.
            if (deviceUT is ScannerViewModel)
            {
                var chart = new ScannersSciChartViewModel(unit, timeRange, true);
                Add(chart);
                SetActiveItem(chart);
                return chart.AddDevice(deviceUT);
            }
            else if (deviceUT is TransducerViewModel)
            {
                TransducersSciChartViewModel chart;

                // The shared chart can be used only if this collection created it. The cast throws
                // InvalidCastException if MainViewModel holds a different chart type.
                if (unit.Dimension == Dimension.Temperature)
                {
                    if (!_hasTransducersTemperatureChart)
                    {
                        throw new InvalidOperationException("This collection does not have the transducers temperature chart");
                    }

                    chart = (TransducersSciChartViewModel)MainViewModel.TransducersTemperatureChart;
                }
                else
                {
                    if (!_hasTransducersPressureChart)
                    {
                        throw new InvalidOperationException("This collection does not have the transducers pressure chart");
                    }

                    chart = (TransducersSciChartViewModel)MainViewModel.TransducersPressureChart;
                }

                SetActiveItem(chart);
                return chart.AddDevice(deviceUT);
            }
            else if (deviceUT is DaqViewModel)
            {
                var chart = new DaqSciChartViewModel(unit, timeRange, true);
                Add(chart);
                SetActiveItem(chart);
                return chart.AddDevice(deviceUT);
            }

            // An unrecognized device type adds nothing and returns null.
            return null;
        }
    }
}
