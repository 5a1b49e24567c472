/*
 * Builds a leak-test tree node for one scanner module, with one child node per sensor. The module
 * reads as dirty or as having data when any of its children does.
 */
namespace Ixbelio.Daq
{
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// A module in a leak test tree: its channels and the pressure controller that tested them.
    /// </summary>
    public class ModuleLeakTreeViewModel : CheckedTreeViewItemViewModel
    {
        public ModuleLeakTreeViewModel(ScannerModule module, CheckedTreeViewItemViewModel parent)
        {
            Module = module;
            Name = Module.HasUserString ? string.Format("{0}: {1} - {2}", Module.ModuleName, Module.SerialNumber, Module.UserString) : string.Format("{0}: {1}", Module.ModuleName, Module.SerialNumber);

            // The children are later cast to LeakTreeViewModel by Dirty, HasData and ClearDirty.
            _children = new ReadOnlyCollection<CheckedTreeViewItemViewModel>(Module.Sensors.Select(s => (CheckedTreeViewItemViewModel)new ScannerSensorLeakTreeViewModel(s, this)).ToList());
            _parent = parent;

            RecurseCheckUp();
        }

        public ScannerModule Module { get; private set; }

        public Scanner Scanner { get { return Module.Scanner; } }

        public PressureSourceInfo PSource { get; set; }

        public bool Dirty => Children.Cast<LeakTreeViewModel>().Any(s => s.Dirty);

        public bool HasData => Children.Cast<LeakTreeViewModel>().Any(s => s.LeakRate != null);

        /// <summary>
        /// Clears the flag on every child, so Dirty reads false until a child is marked again.
        /// </summary>
        public void ClearDirty()
        {
            foreach (LeakTreeViewModel sensor in Children)
                sensor.Dirty = false;
        }
    }
}
