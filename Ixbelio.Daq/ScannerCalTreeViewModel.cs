/*
 * Tree node for one scanner in a calibration tree: it wraps each given module in a
 * ModuleCalTreeViewModel child and reports or clears their Dirty flags together.
 */
namespace Ixbelio.Daq
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    public class ScannerCalTreeViewModel : CheckedTreeViewItemViewModel
    {
        public ScannerCalTreeViewModel(Scanner scanner, IEnumerable<ScannerModule> modules, CheckedTreeViewItemViewModel parent)
        {
            Scanner = scanner;
            // Serial number alone, or e.g. "S1 - Wing" when the scanner has a user string.
            Name = Scanner.HasUserString ? string.Format("{0} - {1}", Scanner.SerialNumber, Scanner.UserString) : Scanner.SerialNumber;

            _children = new ReadOnlyCollection<CheckedTreeViewItemViewModel>(modules.Select(m => (CheckedTreeViewItemViewModel)new ModuleCalTreeViewModel(m, this)).ToList());
            _parent = parent;

            RecurseCheckUp();
        }

        public Scanner Scanner { get; private set; }

        /// <summary>
        /// The cast holds because the constructor makes every child a ModuleCalTreeViewModel.
        /// </summary>
        public bool Dirty => Children.Cast<ModuleCalTreeViewModel>().Any(m => m.Dirty);

        public void ClearDirty()
        {
            foreach (ModuleCalTreeViewModel module in Children)
                module.ClearDirty();
        }
    }
}
