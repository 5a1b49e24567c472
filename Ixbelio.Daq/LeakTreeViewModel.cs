/*
 * Base view model for a leaf row in a checked tree that shows one leak result. It holds a
 * pressure, a leak rate and a fail flag, and it raises a change notification for each of them.
 * Children is null and IsExpanded stays false, so the row never expands. Dirty starts false and
 * becomes true once a leak rate value is assigned.
 */
using Ixbelio.Framework;
using Ixbelio.Measurement;
using System.Collections.ObjectModel;

namespace Ixbelio.Daq
{
    public abstract class LeakTreeViewModel : CheckedTreeViewItemViewModel
    {

        Pressure _pressure;
        double? _leakRate;
        public bool _fail;

        public LeakTreeViewModel()
        {
            Dirty = false;
        }

        public PressureUnit PressureUnit
        {
            get
            {

                // Reads through Pressure, so Pressure must be set before this is read, or before
                // LeakRateUnit is read while a leak rate exists.
                return Pressure.PressureUnit;

            }

        }

        public Pressure Pressure
        {
            get { return _pressure; }
            set
            {
                _pressure = value;
                NotifyPropertyChanged("Pressure");
                // PressureUnit and LeakRateUnit are derived from the pressure, so bindings to them
                // are told to refresh as well.
                NotifyPropertyChanged("PressureUnit");
                NotifyPropertyChanged("LeakRateUnit");
            }
        }

        /// <summary>
        /// Null while there is no leak rate; otherwise the pressure unit's text followed by "/s".
        /// </summary>
        public string LeakRateUnit => LeakRate.HasValue ? $"{PressureUnit}/s" : null;

        public double? LeakRate
        {
            get { return _leakRate; }
            set
            {
                _leakRate = value;
                NotifyPropertyChanged("LeakRate");
                NotifyPropertyChanged("LeakRateUnit");
                // Assigning null does not clear Dirty.
                if (value.HasValue)
                    Dirty = true;
            }
        }


        public bool Fail
        {
            get { return _fail; }
            set
            {
                _fail = value;
                NotifyPropertyChanged("Fail");
            }
        }

        public bool Dirty { get; set; }


        public override ReadOnlyCollection<CheckedTreeViewItemViewModel> Children
        {
            get { return null; }
        }

        public override bool IsExpanded
        {
            get { return false; }
            // Any attempt to expand is turned into collapsing the base item.
            set { base.IsExpanded = false; }
        }


    }
}
