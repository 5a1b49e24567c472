/*
 * Supplies a calibration grid's column headers: a device header text and the pressures list, both
 * set once in the constructor, plus three display switches for after values, gain and errors that
 * raise a property change when set.
 */
using System.Collections.Generic;
using Ixbelio.Framework;
using Ixbelio.Measurement;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The column headers of a calibration grid: the device column and the pressures.
    /// </summary>
    public class CalHeaderViewModel : BaseViewModel
    {
        bool _showAfter;
        bool _showGain;
        bool _showErrors;

        public CalHeaderViewModel(string deviceHeader, IList<Pressure> pressures)
        {
            DeviceHeader = deviceHeader;
            Pressures = pressures;
        }

        public string DeviceHeader { get; private set; }
        public IList<Pressure> Pressures { get; private set; }

        /// <summary>
        /// Each setter notifies even when the value is unchanged.
        /// </summary>
        public bool ShowAfter { get { return _showAfter; } set { _showAfter = value; NotifyPropertyChanged(); } }
        public bool ShowGain { get { return _showGain; } set { _showGain = value; NotifyPropertyChanged(); } }
        public bool ShowErrors { get { return _showErrors; } set { _showErrors = value; NotifyPropertyChanged(); } }
    }
}
