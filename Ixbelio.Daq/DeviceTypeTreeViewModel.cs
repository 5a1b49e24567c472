/*
 * Top-level tree node for one device type. The constructor builds the children according to the
 * kind of the first device: one node per transducer, one node per scanner grouping its modules, or
 * one node per DAQ grouping its sensors. It then derives its own check state from those children.
 * Dirty and ClearDirty go over the children by kind.
 */
namespace Ixbelio.Daq
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Ixbelio.Framework;

    public class DeviceTypeTreeViewModel : CheckedTreeViewItemViewModel
    {
        #region Constructor

        /// <summary>
        /// As a root this node has no parent. RecurseCheckUp has to run after _children is filled,
        /// because it reads Children to derive IsChecked.
        /// </summary>
        public DeviceTypeTreeViewModel(Type t, IEnumerable<Device> devices)
        {
            T = t;
            _parent = null;

            _children = new ReadOnlyCollection<CheckedTreeViewItemViewModel>(GenerateChildren(devices));

            RecurseCheckUp();
        }

        #endregion // Constructor

        #region Properties

        public Type T { get; private set; }

        /// <summary>
        /// KDaq and Kips have fixed plural labels. Any other type gets "s" appended to its type
        /// name, so a type named Scanner shows as "Scanners".
        /// </summary>
        public override string Name
        {
            get 
            {
                if (T == typeof(KDaq))
                {
                    return "KDAQs";
                }
                else if (T == typeof(Kips))
                {
                    return "KIPS";
                }

                return string.Format("{0}s", T.Name); 
            }
        }

        /// <summary>
        /// Children are checked kind by kind, and the first dirty child found makes the whole node
        /// dirty.
        /// </summary>
        public bool Dirty
        {
            get
            {
                foreach (CalTreeViewModel sensorVM in Children.OfType<CalTreeViewModel>())
                {
                    if (sensorVM.Dirty)
                    {
                        return true;
                    }
                }

                foreach (ScannerCalTreeViewModel scannerVM in Children.OfType<ScannerCalTreeViewModel>())
                {
                    if (scannerVM.Dirty)
                    {
                        return true;
                    }
                }

                foreach (DaqCalTreeViewModel daqVM in Children.OfType<DaqCalTreeViewModel>())
                {
                    if (daqVM.Dirty)
                    {
                        return true;
                    }
                }

                foreach (TransducerCalTreeViewModel transducerVM in Children.OfType<TransducerCalTreeViewModel>())
                {
                    if (transducerVM.Dirty)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        #endregion // Properties

        #region Methods

        /// <summary>
        /// Clears the dirty flags of sensor, scanner and DAQ children through their own ClearDirty.
        /// </summary>
        public void ClearDirty()
        {
            foreach (CalTreeViewModel sensorVM in Children.OfType<CalTreeViewModel>())
            {
                sensorVM.ClearDirty();
            }

            foreach (ScannerCalTreeViewModel scannerVM in Children.OfType<ScannerCalTreeViewModel>())
            {
                scannerVM.ClearDirty();
            }

            foreach (DaqCalTreeViewModel daqVM in Children.OfType<DaqCalTreeViewModel>())
            {
                daqVM.ClearDirty();
            }
        }

        /// <summary>
        /// An empty input gives an empty child list rather than null, so IsLeaf is false for this
        /// node. The kind of the first device decides the branch. A mismatched device raises
        /// ArgumentException, and a kind outside these three raises NotSupportedException.
        /// </summary>
        private List<CheckedTreeViewItemViewModel> GenerateChildren(IEnumerable<Device> devices)
        {
            List<CheckedTreeViewItemViewModel> children = new List<CheckedTreeViewItemViewModel>();

            if (devices.Count() == 0)
            {
                return children;
            }

            if (devices.First() is Transducer)
            {
                foreach (CommDevice device in devices)
                {
                    if (!(device is Transducer))
                    {
                        throw new ArgumentException("All devices must be of the same type.");
                    }

                    // Each transducer becomes its own child node, with this node as its parent.
                    TransducerCalTreeViewModel c = new TransducerCalTreeViewModel((Transducer)device, this);

                    children.Add(c);
                }
            }
            else if (devices.First() is ScannerModule)
            {
                var scannerModules = devices.OfType<ScannerModule>();
                // A count of OfType matches lower than the total means at least one device is of
                // another kind.
                if (scannerModules.Count() != devices.Count())
                {
                    throw new ArgumentException("All devices must be of the same type.");
                }

                // GroupBy keeps scanners in the order they first appear. For example, modules A1,
                // B1, A2 give a node for scanner A with [A1, A2] and then a node for scanner B
                // with [B1].
                IEnumerable<IGrouping<Scanner, ScannerModule>> scannerGroups = scannerModules.GroupBy(m => m.Scanner);

                foreach (var group in scannerGroups)
                {
                    ScannerCalTreeViewModel s = new ScannerCalTreeViewModel(group.Key, group.ToList(), this);

                    children.Add(s);
                }
            }
            else if (devices.First() is DaqSensor)
            {
                IEnumerable<DaqSensor> sensors = devices.OfType<DaqSensor>();
                if (sensors.Count() != devices.Count())
                {
                    throw new ArgumentException("All devices must be of the same type.");
                }

                // Gives one child per distinct DAQ, in first-appearance order, holding that DAQ's
                // sensors.
                IEnumerable<IGrouping<Daq, DaqSensor>> daqGroups = sensors.GroupBy(s => s.Daq);

                foreach (var group in daqGroups)
                {
                    DaqCalTreeViewModel daqVM = new DaqCalTreeViewModel(group.Key, group.ToList(), this);

                    children.Add(daqVM);
                }
            }
            else
            {
                throw new NotSupportedException("Unsupported device type");
            }

            return children;
        }

    #endregion // Methods
    }
}
