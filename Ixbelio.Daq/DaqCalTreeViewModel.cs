/*
 * Tree node for one DAQ device, with one DaqSensorCalTreeViewModel child per given sensor. Name is
 * the serial number, with the user string appended when the device has one. ToString instead gives
 * the serial number and a sensor count. Dirty and ClearDirty fan out to the sensor nodes, which
 * check or clear their own CalibrationData lists.
 */
namespace Ixbelio.Daq
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ixbelio.Framework;
    using System.Collections.ObjectModel;
    using Ixbelio.Measurement;

    public class DaqCalTreeViewModel : CheckedTreeViewItemViewModel
    {
        #region PROPERTIES

        public Daq Daq { get; private set; }

        #endregion PROPERTIES

        #region METHODS

        public DaqCalTreeViewModel(Daq daq, List<DaqSensor> sensors, CheckedTreeViewItemViewModel parent)
        {
            this.Daq = daq;

            if(this.Daq.HasUserString)
                Name = string.Format("{0} - {1}", this.Daq.SerialNumber, this.Daq.UserString);
            else
                Name = this.Daq.SerialNumber;

            // Children are built before _parent is set and before RecurseCheckUp runs, and each
            // child gets this node as its parent.
            _children = new ReadOnlyCollection<CheckedTreeViewItemViewModel>(GenerateChildren(sensors));
            _parent = parent;
            RecurseCheckUp();
        }

        #endregion METHODS

        #region PROPERTIES

        public bool Dirty
        {
            get
            {
                // The cast holds because GenerateChildren creates only DaqSensorCalTreeViewModel
                // children. An empty sensor list gives false.
                foreach(DaqSensorCalTreeViewModel sensor in this.Children)
                    if (sensor.Dirty)
                        return true;

                return false;
            }
        }

        #endregion PROPERTIES

        #region METHODS

        public void ClearDirty()
        {
            foreach(DaqSensorCalTreeViewModel sensor in this.Children)
                sensor.ClearDirty();
        }

        /// <summary>
        /// Keeps the order of the given sensors. An empty list yields a node with no children.
        /// </summary>
        private List<CheckedTreeViewItemViewModel> GenerateChildren(List<DaqSensor> sensors)
        {
            List<CheckedTreeViewItemViewModel> outList = new List<CheckedTreeViewItemViewModel>();

            foreach (DaqSensor sensor in sensors)
            {
                DaqSensorCalTreeViewModel vm = new DaqSensorCalTreeViewModel(sensor, this);
                outList.Add(vm);
            }

            return outList;
        }

        public override string ToString()
        {
            // Example: serial X with one child gives "X - 1 sensor", and with three children gives
            // "X - 3 sensors".
            return string.Format("{0} - {1} sensor{2}", Daq.SerialNumber, Children.Count, Children.Count == 1 ? "" : "s");
        }

        #endregion METHODS
    }
}
