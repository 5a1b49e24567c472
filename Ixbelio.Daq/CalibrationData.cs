using System;
using System.Collections.Generic;
using System.Linq;
using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    /// <summary>
    /// One device's part of a calibration run: its readings at each pressure before and after, and its coefficients.
    /// </summary>
    public class CalibrationData : BaseViewModel
    {
        bool _isChecked;
        bool _showGain;
        bool _showAfter;
        bool _showErrors;
        double? _manualGain;
        double? _manualOffset;

        /// <summary>
        /// One CalValue per pressure, before and after, indexed by pressure number. With zero
        /// pressures both lists are empty.
        /// </summary>
        public CalibrationData(DeviceCalibrationViewModel cal, ICalibratable device, DateTime testDate, int numPressures)
        {
            Cal = cal;
            Device = device;
            TestDate = testDate;
            ValuesBefore = Enumerable.Range(0, numPressures).Select(i => new CalValue()).ToList();
            ValuesAfter = Enumerable.Range(0, numPressures).Select(i => new CalValue()).ToList();
        }

        public event EventHandler<bool?> CheckChanged;

        public DeviceCalibrationViewModel Cal { get; private set; }
        public ICalibratable Device { get; private set; }
        public DateTime TestDate { get; private set; }

        public IList<CalValue> ValuesBefore { get; private set; }
        public IList<CalValue> ValuesAfter { get; private set; }
        public CalValue OffsetBefore { get; } = new CalValue();
        public CalValue GainBefore { get; } = new CalValue();
        public CalValue OffsetAfter { get; } = new CalValue();
        public CalValue GainAfter { get; } = new CalValue();

        /// <summary>
        /// Gets or sets whether the coefficients are not to be applied (an impossible gain)
        /// </summary>
        public bool FatalError { get; set; }

        /// <summary>
        /// Gets or sets whether readings were taken since the last report
        /// </summary>
        public bool Dirty { get; set; }

        public double? ManualGain { get { return _manualGain; } set { _manualGain = value; NotifyPropertyChanged(); } }
        public double? ManualOffset { get { return _manualOffset; } set { _manualOffset = value; NotifyPropertyChanged(); } }
        public bool ShowGain { get { return _showGain; } set { _showGain = value; NotifyPropertyChanged(); } }
        public bool ShowAfter { get { return _showAfter; } set { _showAfter = value; NotifyPropertyChanged(); } }
        public bool ShowErrors { get { return _showErrors; } set { _showErrors = value; NotifyPropertyChanged(); } }

        /// <summary>
        /// CheckChanged is raised on every set, even when the value is unchanged. It fires after
        /// the property notification.
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                NotifyPropertyChanged();
                CheckChanged?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Sets the reading at a pressure and its error (a fraction); false when it is outside [min, max]
        /// </summary>
        public bool SetValueBefore(int pressureNum, double value, double percent, double min, double max)
        {
            // Dirty is set even when the reading turns out to be outside its limits.
            Dirty = true;
            return ValuesBefore[pressureNum].Set(value, percent, min, max);
        }

        /// <summary>
        /// A null reading clears the value, and a cleared value never fails.
        /// </summary>
        public bool SetValueAfter(int pressureNum, double? value, double? percent, double min, double max)
        {
            Dirty = true;
            return ValuesAfter[pressureNum].Set(value, percent, min, max);
        }

        /// <summary>
        /// Coefficients do not mark the data dirty; only readings do.
        /// </summary>
        public bool SetGainAfter(double? value, double min, double max)
        {
            return GainAfter.Set(value, null, min, max);
        }

        public bool SetOffsetAfter(double? value, double min, double max)
        {
            return OffsetAfter.Set(value, null, min, max);
        }
    }
}
