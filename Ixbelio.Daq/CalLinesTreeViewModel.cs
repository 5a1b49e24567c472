/*
 * Builds one pressure node of a checked tree, with one scanner/leak-line child per supplied pair.
 * The node's name is the pressure's string form, and Dirty becomes true as soon as any child line
 * reports Dirty.
 */
namespace Ixbelio.Daq
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Ixbelio.DevicesAsync;
    using Ixbelio.Framework;
    using Ixbelio.Measurement;

    public class CalLinesTreeViewModel : CheckedTreeViewItemViewModel
    {
        #region METHODS

        public CalLinesTreeViewModel(Pressure pressure, IEnumerable<System.Tuple<Scanner, LeakTestLine>> lines, CheckedTreeViewItemViewModel parent)
        {
            Pressure = pressure;
            Name = string.Format("{0}", Pressure);
            _parent = parent;

            var outList = new List<CheckedTreeViewItemViewModel>();
            foreach (var line in lines)
            {
                // The object initializer runs after the child's constructor, so it replaces the
                // checked state that ScannerLineLeakTreeViewModel sets. Every line therefore
                // starts unchecked.
                var vm = new ScannerLineLeakTreeViewModel(line.Item1, line.Item2, this) { IsChecked = false };
                outList.Add(vm);
            }

            _children = new ReadOnlyCollection<CheckedTreeViewItemViewModel>(outList);
            // Runs only after _children has been assigned, with this node as every child's parent.
            RecurseCheckUp();
        }

        #endregion METHODS

        #region PROPERTIES

        public Pressure Pressure { get; private set; }

        public bool Dirty
        {
            get
            {
                // The cast holds because the constructor adds only ScannerLineLeakTreeViewModel
                // children.
                foreach (ScannerLineLeakTreeViewModel line in this.Children)
                    if (line.Dirty)
                        return true;

                return false;
            }
        }

        #endregion PROPERTIES
    }
}
