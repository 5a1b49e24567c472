/*
 * Tree node for one leak-test line on one scanner. Its name is built from the scanner's serial
 * number, its user string when there is one, and the line's enum description. ShortName holds only
 * that description. The node starts checked under the given parent, and HasData is true once
 * LeakRate holds a value.
 */
namespace Ixbelio.Daq
{
    using Ixbelio.Framework;
    using Ixbelio.Utilities;

    public class ScannerLineLeakTreeViewModel : LeakTreeViewModel
    {
        #region PROPERTIES

        public LeakTestLine Line { get; private set; }
        public PressureSourceInfo PSource { get; set; }
        public Scanner Scanner { get; private set; }
        public string ShortName { get; private set; }

        #endregion PROPERTIES

        #region CONSTRUCTOR

        public ScannerLineLeakTreeViewModel(Scanner scanner, LeakTestLine line, CheckedTreeViewItemViewModel parent)
        {
            Line = line;
            Scanner = scanner;
            ShortName = Line.GetEnumDescription();

            if (Scanner.HasUserString)
                Name = string.Format("{0} - {1}: {2}", scanner.SerialNumber, scanner.UserString, Line.GetEnumDescription());
            else
                Name = string.Format("{0}: {1}", Scanner.SerialNumber, Line.GetEnumDescription());

            _parent = parent;
            // Checked by default. CalLinesTreeViewModel overrides this with an object initializer,
            // which runs after this constructor.
            IsChecked = true;
            RecurseCheckUp();
        }

        #endregion CONSTRUCTOR

        #region PROPERTIES

        /// <summary>
        /// False until LeakRate is assigned, for example while no leak result exists for the line.
        /// </summary>
        public bool HasData { get { return LeakRate != null; } }

        #endregion PROPERTIES
    }
}
