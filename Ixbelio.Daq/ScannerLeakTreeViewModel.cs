/*
 * Tree node for one scanner in a leak test tree: each given module becomes a
 * ModuleLeakTreeViewModel child, and Dirty and HasData are true when any module's is.
 */
namespace Ixbelio.Daq
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    /// <summary>
    /// A scanner in a leak test tree: its modules and their channels.
    /// </summary>
    public class ScannerLeakTreeViewModel : CheckedTreeViewItemViewModel
    {
        public ScannerLeakTreeViewModel(Scanner scanner, List<ScannerModule> modules)
        {
            Scanner = scanner;
            Name = Scanner.HasUserString ? string.Format("{0} - {1}", Scanner.SerialNumber, Scanner.UserString) : Scanner.SerialNumber;

            // Children get this node as their parent; unlike the calibration node, this
            // constructor takes no parent and does not assign _parent.
            _children = new ReadOnlyCollection<CheckedTreeViewItemViewModel>(modules.Select(m => (CheckedTreeViewItemViewModel)new ModuleLeakTreeViewModel(m, this)).ToList());

            RecurseCheckUp();
        }

        public Scanner Scanner { get; private set; }

        public bool Dirty => Children.Cast<ModuleLeakTreeViewModel>().Any(m => m.Dirty);

        public bool HasData => Children.Cast<ModuleLeakTreeViewModel>().Any(m => m.HasData);
    }
}
