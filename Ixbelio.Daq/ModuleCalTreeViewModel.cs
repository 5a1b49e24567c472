/*
 * Tree node for one scanner module, with one channel child per module sensor. After the children
 * and parent are set, the node derives its check state from the children. Dirty and ClearDirty
 * pass through to each child.
 */
namespace Ixbelio.Daq
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    public class ModuleCalTreeViewModel : CheckedTreeViewItemViewModel
    {
        public ScannerModule Module { get; private set; }

        public ModuleCalTreeViewModel(ScannerModule module, CheckedTreeViewItemViewModel parent)
        {
            Module = module;
            if (Module.HasUserString)
            {
                // The user string is added only when HasUserString is set. For example, the name
                // reads "<module name>: <serial> - <user string>".
                Name = string.Format("{0}: {1} - {2}", Module.ModuleName, Module.SerialNumber, Module.UserString);
            }
            else
            {
                Name = string.Format("{0}: {1}", Module.ModuleName, Module.SerialNumber);
            }

            _children = new ReadOnlyCollection<CheckedTreeViewItemViewModel>(GenerateChildren());
            // _parent is set before RecurseCheckUp, so that call also recomputes the parent from
            // the parent's current Children.
            _parent = parent;

            RecurseCheckUp();
        }

        public Scanner Scanner { get { return Module.Scanner; } }

        public bool Dirty
        {
            get
            {
                // The foreach casts each child to CalTreeViewModel. This holds because
                // GenerateChildren only creates ScannerSensorCalTreeViewModel, which derives from
                // it.
                foreach (CalTreeViewModel calVM in Children)
                {
                    if (calVM.Dirty)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public void ClearDirty()
        {
            foreach (CalTreeViewModel calVM in Children)
            {
                calVM.ClearDirty();
            }
        }

        private List<CheckedTreeViewItemViewModel> GenerateChildren()
        {
            List<CheckedTreeViewItemViewModel> children = new List<CheckedTreeViewItemViewModel>();

            foreach (var sensor in Module.Sensors)
            {
                CheckedTreeViewItemViewModel c = new ScannerSensorCalTreeViewModel(sensor, this);

                children.Add(c);
            }

            return children;
        }

        /// <summary>
        /// For example, a module with 16 sensors gives "&lt;serial&gt; - 16 sensor".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} - {1} sensor", Module.SerialNumber, Children.Count);
        }
    }
}
