/*
 * Wraps a ScannerModule and one ScannerSensorViewModel per sensor, and keeps a tri-state IsChecked
 * in step with the sensors' check boxes. Create has to be used because setup awaits the creation
 * of each sensor view model. A count of checked sensors, kept up to date from each sensor's
 * CheckedChanged event, decides whether IsChecked is true, false or null. Setting IsChecked pushes
 * the value down to every sensor while those events are ignored.
 */
using Ixbelio.Framework;
using Ixbelio.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Ixbelio.Daq
{
    /// <summary>
    /// View model for a scanner module
    /// </summary>
    public class ScannerModuleViewModel : BaseViewModel
    {
        public ScannerModule ScannerModule { get; private set; }

        public List<ScannerSensorViewModel> SensorsUT { get; private set; }

        public bool IsPresent
        {
            get { return ScannerModule.IsPresent; }
        }

        public string ModuleName
        {
            get { return ScannerModule.ModuleName; }
        }

        private bool _showUser;
        public bool ShowUser
        {
            get
            {
                return _showUser;
            }
            set
            {
                _showUser = value;
                NotifyPropertyChanged("ShowUser");
            }
        }

        public static async Task<ScannerModuleViewModel> Create(ScannerModule scannerModule)
        {
            var moduleUT = new ScannerModuleViewModel(scannerModule);
            // A constructor cannot await, so setup runs here before the instance is handed out.
            await moduleUT.InitialiezAsync();
            return moduleUT;
        }
        /// <summary>
        /// Class Constructor
        /// </summary>
        /// <param name="scannerModule"></param>
        private ScannerModuleViewModel(ScannerModule scannerModule)
        {
            ScannerModule = scannerModule;

            SensorsUT = new List<ScannerSensorViewModel>();
        }

        private async Task InitialiezAsync()
        {
            _numChecked = 0;
            foreach (ScannerSensor sensor in ScannerModule.Sensors)
            {
                ScannerSensorViewModel scannerSensorViewModel = await ScannerSensorViewModel.Create(sensor);

                SensorsUT.Add(scannerSensorViewModel);

                scannerSensorViewModel.CheckedChanged += SensorCheckedChanged;

                // Seeds the checked count from each sensor's starting state.
                if (scannerSensorViewModel.IsChecked) _numChecked++;
            }

            // The module's own state starts as IsPresent, not as a value derived from the count.
            _isChecked = ScannerModule.IsPresent;

            NotifyPropertyChanged("IsChecked");
        }

        public bool CalExpired
        {
            get { return ScannerModule.CalExpired; }
        }

        private bool? _isChecked;
        public bool? IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                if (_isChecked == value)
                {
                    return;
                }

                // A null value is ignored by CheckAll, but the notification below still fires, so
                // a bound view re-reads the unchanged value.
                CheckAll(value);

                NotifyPropertyChanged("IsChecked");
            }
        }

        private int _numChecked;
        private bool _checking;
        private void SensorCheckedChanged(object sender, ParameterEventArgs<bool> e)
        {
            // Ignores events raised while CheckAll sets every sensor; CheckAll sets the count
            // itself.
            if (_checking)
            {
                return;
            }

            if (e.Parameter)
            {
                _numChecked++;
            }
            else
            {
                _numChecked--;
            }

            // With 16 sensors, 0 checked gives false, 16 gives true and 5 gives null.
            if (_numChecked == 0)
            {
                _isChecked = false;
            }
            else if (_numChecked == SensorsUT.Count)
            {
                _isChecked = true;
            }
            else
            {
                _isChecked = null;
            }

            NotifyPropertyChanged("IsChecked");
        }

        private void CheckAll(bool? isChecked)
        {
            // The indeterminate state cannot be pushed down to sensors.
            if (isChecked == null)
            {
                return;
            }

            _checking = true;
            foreach (ScannerSensorViewModel s in SensorsUT)
            {
                s.IsChecked = (bool)isChecked;
            }
            _checking = false;

            _isChecked = isChecked;
            NotifyPropertyChanged("IsChecked");

            // The count is set directly because the sensor events were skipped while _checking was
            // true.
            _numChecked = (bool)isChecked ? SensorsUT.Count : 0;
        }

        public void UpdateDates()
        {
            // Only the CalExpired binding is refreshed; the module's dates are read through
            // ScannerModule.
            NotifyPropertyChanged("CalExpired");
        }
    }
}
