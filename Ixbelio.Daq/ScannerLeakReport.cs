/*
 * Builds Excel leak-test reports with EPPlus by copying a template workbook and filling worksheets
 * with data from the scanner, module, sensor and line view models. Each public method follows the
 * same steps. It checks that all inputs come from one scanner, creates the output directory, and
 * builds a timestamped file name from the prefix, the scanner or module name and a separator. It
 * then copies the template to that path, makes one or more copies of the template's first
 * worksheet, fills each copy, deletes the source sheet and saves. The private overloads with the
 * same names fill one worksheet in the same order: a header block at fixed rows, one data row per
 * sensor or line starting at row 14, an optional pressure-controller block, and an optional
 * pass/fail block. Settings such as prefixes, tolerances and file-name options are read from the
 * static UserOptions. Exceptions thrown during the workbook stage are shown in a message window,
 * while validation errors are thrown to the caller.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Ixbelio.Framework;
using Ixbelio.WpfControls;
using Ixbelio.Measurement;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The class keeps no mutable state of its own; every method works only from its arguments,
    /// UserOptions and the template file. The public methods produce whole files, and the private
    /// overloads fill one worksheet each.
    /// </summary>
    public static class ScannerLeakReport
    {
        //
        //  The Excel template for the data
        const string LeakTemplateFile = "Module Leak Template.xlsx";

        /// <summary>
        /// Path.ChangeExtension puts this extension on the cleaned file name after CleanFileName
        /// has processed it.
        /// </summary>
        const string Extension = ".xlsx";

        //
        //  Row and column constants
        const int TitleRow = 1;
        const int TitleCol = 1;
        /// <summary>
        /// Rows 4 to 7 hold scanner serial, scanner user string, module serial and module user
        /// string. Each value goes in HeadersCol. When a row has no value, column 1 is also cleared
        /// so the whole row reads blank.
        /// </summary>
        const int ScannerSerialNumRow = 4;
        const int ScannerUserStringRow = 5;
        const int ModuleSerialNumRow = 6;
        const int ModuleUserStringRow = 7;
        const int FirstDateRow = 8;
        /// <summary>
        /// DateRow is the same row as FirstDateRow, row 8. The fill methods write the short test
        /// date there through DateRow.
        /// </summary>
        const int DateRow = FirstDateRow;
        /// <summary>
        /// Row 9 receives the pressure text of the first sorted sensor or line, and that pressure
        /// stands for the whole sheet.
        /// </summary>
        const int PressureRow = 9;
        const int HeadersCol = 4;
        /// <summary>
        /// Row 13, column 3 receives the leak-rate unit in brackets, for example "[unit]", above
        /// the rate column.
        /// </summary>
        const int HeadersRow = 13;
        /// <summary>
        /// Data starts at row 14 and grows downward by one row per entry, so with n entries the
        /// last data row is 13 + n.
        /// </summary>
        const int FirstDataRow = 14;
        /// <summary>
        /// Sensor sheets put channel, sensor number and rate in columns 1, 2 and 3. Line sheets put
        /// the short name in column 1 and leave column 2 empty.
        /// </summary>
        const int ChannelCol = 1;
        const int SensorCol = 2;
        const int FirstDataCol = 3;
        /// <summary>
        /// The controller and criteria blocks style their labels across columns 1 to
        /// ControllerValCol - 1 (that is, 1 to 3). Values go in column 4, and the styled value
        /// range ends at column 5, which also holds the unit text in the criteria block.
        /// </summary>
        const int ControllerHeaderCol = 1;
        const int ControllerValCol = 4;
        const int ControllerValColEnd = 5;
        const int ToleranceHeaderCol = 1;
        const int ToleranceValueCol = 4;
        const int ToleranceUnitCol = 5;

        //
        //  Creates the scanner and module reports
        public static void CreateScannerReport(IEnumerable<ModuleLeakTreeViewModel> modules, IEnumerable<ScannerLineLeakTreeViewModel> lines, string directory, string prefix, DateTime testDate)
        {
            //
            //  Get the scanner
            Scanner scanner = null;
            // Writes one workbook with a scanner-wide sheet for the modules and up to three line
            // sheets grouped by line kind. The first module's parent scanner becomes the
            // reference. Every later module is compared with it using !=, and a mismatch throws
            // ArgumentException naming "modules" before any directory or file is created.
            foreach (ModuleLeakTreeViewModel module in modules)
            {
                // Module.Parent is cast with as to ScannerLeakTreeViewModel, and its Scanner is
                // what gets compared, not the module's own Scanner property.
                if (scanner == null)
                    scanner = (module.Parent as ScannerLeakTreeViewModel).Scanner;
                else if (scanner != (module.Parent as ScannerLeakTreeViewModel).Scanner)
                    throw new ArgumentException("All modules and lines must be from the same scanner", "modules");
            }
            // Lines are checked against the same reference, so when modules is empty the first
            // line supplies the scanner. Modules and lines cannot both be empty, because the name
            // step below reads the scanner's UserString and SerialNumber.
            foreach (var line in lines)
            {
                if (scanner == null)
                    scanner = line.Scanner;
                else if (scanner != line.Scanner)
                    throw new ArgumentException("All modules and lines must be from the same scanner", "lines");
            }

            //
            //  Create all the directories
            Directory.CreateDirectory(directory);

            //
            //  Figure out the file name
            string serial = UserOptions.FileUserString && !String.IsNullOrWhiteSpace(scanner.UserString) ?
                scanner.UserString : scanner.SerialNumber;
            // DateTime.Now is read once so the date part and time part agree. It is the clock at
            // writing time, not testDate. Example: prefix "Leak", serial "S100" and separator "_"
            // give "Leak_S100_yyyy-MM-dd_HH-mm-ss" with the current values filled in. Two calls in
            // the same second with the same prefix and serial produce the same path.
            var now = DateTime.Now;
            // Index 4 is the separator and appears between each pair of parts. The serial is the
            // scanner user string only when FileUserString is on and that string is not blank;
            // otherwise it is the serial number.
            string fileName = String.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, serial, now.ToString("yyyy-MM-dd"), now.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            // Only the file-name part goes through CleanFileName; the directory is combined as
            // given.
            string file = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

            //
            //  Write data and close
            try
            {
                //  First create the file from the template
                CalReport.CreateFileFromTemplate(LeakTemplateFile, file);

                //  Setup the package
                using (var package = new ExcelPackage(new FileInfo(file)))
                {
                    // The template's first worksheet is the source for every Copy below. It must
                    // stay in the workbook until the last copy is made, and is deleted just before
                    // saving, so the saved file holds only filled sheets.
                    var workbook = package.Workbook;
                    // The scanner sheet is named by the same serial used in the file name and is
                    // only made when modules has elements, because its filler reads
                    // modules.First().
                    var sheet = workbook.Worksheets.First();

                    //  Create the scanner report
                    if (modules.Any()) CreateScannerReport(workbook.Worksheets.Copy(sheet.Name, serial), modules, testDate, prefix);

                    //
                    //  Create and copy worksheet for each kind of line
                    int calCount = 1;
                    // calCount and purgeCount start at 1 and count sheets already named by
                    // LeakCalPrefix and LeakPurgePrefix, so the first clashing sheet receives
                    // suffix 2.
                    int purgeCount = 1;
                    // Cal, CalA and CalB lines share one sheet named LeakCalPrefix. The Where is
                    // lazy, so Count() and then the filler each run the filter over lines again.
                    var calLines = lines.Where(l => l.Line == LeakTestLine.Cal || l.Line == LeakTestLine.CalA || l.Line == LeakTestLine.CalB);
                    if (calLines.Count() > 0)
                        CreateLinesReport(workbook.Worksheets.Copy(sheet.Name, UserOptions.LeakCalPrefix), calLines, testDate, UserOptions.LeakCalPrefix);
                    var purgeLines = lines.Where(l => l.Line == LeakTestLine.Purge);
                    if (purgeLines.Count() > 0)
                    {
                        //  Check if this name already exists
                        string name;
                        if (UserOptions.LeakPurgePrefix == UserOptions.LeakCalPrefix)
                            name = String.Format("{0} {1}", UserOptions.LeakPurgePrefix, ++calCount);
                        else
                            name = UserOptions.LeakPurgePrefix;

                        CreateLinesReport(workbook.Worksheets.Copy(sheet.Name, name), purgeLines, testDate, UserOptions.LeakPurgePrefix);
                    }
                    var refLines = lines.Where(l => l.Line == LeakTestLine.Reference);
                    if (refLines.Count() > 0)
                    {
                        //  Check if this name already exists
                        string name;
                        if (UserOptions.LeakRefPrefix == UserOptions.LeakCalPrefix)
                            name = String.Format("{0} {1}", UserOptions.LeakRefPrefix, ++calCount);
                        else if (UserOptions.LeakRefPrefix == UserOptions.LeakPurgePrefix)
                            name = String.Format("{0} {1}", UserOptions.LeakRefPrefix, ++purgeCount);
                        else
                            name = UserOptions.LeakRefPrefix;

                        CreateLinesReport(workbook.Worksheets.Copy(sheet.Name, name), refLines, testDate, UserOptions.LeakRefPrefix);
                    }

                    //  Delete the location worksheet and save
                    workbook.Worksheets.Delete(sheet);
                    package.Save();
                }
            }
            catch (Exception ex)
            {
                // Any exception from the template copy, sheet filling or save ends here. The
                // exception text is shown with an error icon, and the method returns normally, so
                // callers get no failure signal. Validation and directory creation sit outside the
                // try, so their exceptions reach the caller.
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error));
            }
        }

        //
        //  Creates the scanner and module reports by each module in a separate worksheet
        public static void CreateScannerByModuleReport(IEnumerable<ModuleLeakTreeViewModel> modules, IEnumerable<ScannerLineLeakTreeViewModel> lines, string directory, string prefix, DateTime testDate)
        {
            //
            //  Get the scanner
            Scanner scanner = null;
            // Same as the combined report above except that each module with data gets its own
            // sheet instead of one scanner-wide sheet. Scanner validation, file naming and line
            // sheets work the same way.
            foreach (ModuleLeakTreeViewModel module in modules)
            {
                if (scanner == null)
                    scanner = (module.Parent as ScannerLeakTreeViewModel).Scanner;
                else if (scanner != (module.Parent as ScannerLeakTreeViewModel).Scanner)
                    throw new ArgumentException("All modules and lines must be from the same scanner", "modules");
            }
            foreach (var line in lines)
            {
                if (scanner == null)
                    scanner = line.Scanner;
                else if (scanner != line.Scanner)
                    throw new ArgumentException("All modules and lines must be from the same scanner", "lines");
            }

            //
            //  Create all the directories
            Directory.CreateDirectory(directory);

            //
            //  Figure out the file name
            string serial = UserOptions.FileUserString && !String.IsNullOrWhiteSpace(scanner.UserString) ?
                scanner.UserString : scanner.SerialNumber;
            var now = DateTime.Now;
            string fileName = String.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, serial, now.ToString("yyyy-MM-dd"), now.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            string file = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

            //
            //  Write data and close
            try
            {
                //  First create the file from the template
                CalReport.CreateFileFromTemplate(LeakTemplateFile, file);

                //  Setup the package
                using (var package = new ExcelPackage(new FileInfo(file)))
                {
                    var workbook = package.Workbook;
                    var sheet = workbook.Worksheets.First();

                    //
                    //  Create worksheet for each module containing data
                    foreach (var module in modules)
                    {
                        // Modules whose HasData is false get no sheet. Each sheet is named by
                        // module serial number, so modules with data need distinct serials that
                        // also differ from the line sheet names. The title text comes from
                        // LeakChanPrefix; the prefix argument only feeds the file name.
                        if (module.HasData)
                            CreateModuleReport(workbook.Worksheets.Copy(sheet.Name, module.Module.SerialNumber), module, testDate, UserOptions.LeakChanPrefix);
                    }
                    //
                    //  Create and copy worksheet for each kind of line
                    int calCount = 1;
                    int purgeCount = 1;
                    // Line sheets are built exactly as in the combined report, including numbered
                    // names when prefixes clash.
                    var calLines = lines.Where(l => l.Line == LeakTestLine.Cal || l.Line == LeakTestLine.CalA || l.Line == LeakTestLine.CalB);
                    if (calLines.Count() > 0)
                        CreateLinesReport(workbook.Worksheets.Copy(sheet.Name, UserOptions.LeakCalPrefix), calLines, testDate, UserOptions.LeakCalPrefix);
                    var purgeLines = lines.Where(l => l.Line == LeakTestLine.Purge);
                    if (purgeLines.Count() > 0)
                    {
                        //  Check if this name already exists
                        string name;
                        if (UserOptions.LeakPurgePrefix == UserOptions.LeakCalPrefix)
                            name = String.Format("{0} {1}", UserOptions.LeakPurgePrefix, ++calCount);
                        else
                            name = UserOptions.LeakPurgePrefix;

                        CreateLinesReport(workbook.Worksheets.Copy(sheet.Name, name), purgeLines, testDate, UserOptions.LeakPurgePrefix);
                    }
                    var refLines = lines.Where(l => l.Line == LeakTestLine.Reference);
                    if (refLines.Count() > 0)
                    {
                        //  Check if this name already exists
                        string name;
                        if (UserOptions.LeakRefPrefix == UserOptions.LeakCalPrefix)
                            name = String.Format("{0} {1}", UserOptions.LeakRefPrefix, ++calCount);
                        else if (UserOptions.LeakRefPrefix == UserOptions.LeakPurgePrefix)
                            name = String.Format("{0} {1}", UserOptions.LeakRefPrefix, ++purgeCount);
                        else
                            name = UserOptions.LeakRefPrefix;

                        CreateLinesReport(workbook.Worksheets.Copy(sheet.Name, name), refLines, testDate, UserOptions.LeakRefPrefix);
                    }

                    //  Delete the location worksheet and save
                    workbook.Worksheets.Delete(sheet);
                    package.Save();
                }
            }
            catch (Exception ex)
            {
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error));
            }
        }

        //
        //  Creates the scanner and module reports
        public static void CreateScannerReport(IEnumerable<ModuleLeakTreeViewModel> modules, string directory, string prefix, DateTime testDate)
        {
            //
            //  Get the scanner
            Scanner scanner = null;
            // Modules-only form of the combined report. Modules must hold at least one element;
            // with none, scanner stays null and the name step cannot read it.
            foreach (ModuleLeakTreeViewModel module in modules)
            {
                if (scanner == null)
                    scanner = (module.Parent as ScannerLeakTreeViewModel).Scanner;
                else if (scanner != (module.Parent as ScannerLeakTreeViewModel).Scanner)
                    throw new ArgumentException("All modules and lines must be from the same scanner", "modules");
            }

            //
            //  Create all the directories
            Directory.CreateDirectory(directory);

            //
            //  Figure out the file name
            string serial = UserOptions.FileUserString && !String.IsNullOrWhiteSpace(scanner.UserString) ?
                scanner.UserString : scanner.SerialNumber;
            var now = DateTime.Now;
            string fileName = String.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, serial, now.ToString("yyyy-MM-dd"), now.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            string file = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

            //
            //  Write data and close
            try
            {
                //  First create the file from the template
                CalReport.CreateFileFromTemplate(LeakTemplateFile, file);

                //  Setup the package
                using (var package = new ExcelPackage(new FileInfo(file)))
                {
                    // The single copy is named serial, so with FileUserString on and a user string
                    // set, the sheet name is the user string rather than the serial number.
                    var workbook = package.Workbook;
                    var sheet = workbook.Worksheets.First();

                    //  Create the scanner report
                    CreateScannerReport(workbook.Worksheets.Copy(sheet.Name, serial), modules, testDate, prefix);

                    //  Delete the location worksheet and save
                    workbook.Worksheets.Delete(sheet);
                    package.Save();
                }
            }
            catch (Exception ex)
            {
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error));
            }
        }

        //
        //  Creates the scanner and module reports by each module in a separate worksheet
        public static void CreateScannerByModuleReport(IEnumerable<ModuleLeakTreeViewModel> modules, string directory, string prefix, DateTime testDate)
        {
            //
            //  Get the scanner
            Scanner scanner = null;
            // Modules-only form of the per-module report. As above, an empty modules sequence
            // leaves scanner null.
            foreach (ModuleLeakTreeViewModel module in modules)
            {
                if (scanner == null)
                    scanner = (module.Parent as ScannerLeakTreeViewModel).Scanner;
                else if (scanner != (module.Parent as ScannerLeakTreeViewModel).Scanner)
                    throw new ArgumentException("All modules and lines must be from the same scanner", "modules");
            }

            //
            //  Create all the directories
            Directory.CreateDirectory(directory);

            //
            //  Figure out the file name
            string serial = UserOptions.FileUserString && !String.IsNullOrWhiteSpace(scanner.UserString) ?
                scanner.UserString : scanner.SerialNumber;
            var now = DateTime.Now;
            string fileName = String.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, serial, now.ToString("yyyy-MM-dd"), now.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            string file = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

            //
            //  Write data and close
            try
            {
                //  First create the file from the template
                CalReport.CreateFileFromTemplate(LeakTemplateFile, file);

                //  Setup the package
                using (var package = new ExcelPackage(new FileInfo(file)))
                {
                    var workbook = package.Workbook;
                    var sheet = workbook.Worksheets.First();

                    //
                    //  Create worksheet for each module containing data
                    foreach (var module in modules)
                    {
                        // If no module has data, no copy is made, but the source sheet is still
                        // deleted before the save.
                        if (module.HasData)
                            CreateModuleReport(workbook.Worksheets.Copy(sheet.Name, module.Module.SerialNumber), module, testDate, UserOptions.LeakChanPrefix);
                    }

                    //  Delete the location worksheet and save
                    workbook.Worksheets.Delete(sheet);
                    package.Save();
                }
            }
            catch (Exception ex)
            {
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error));
            }
        }

        //
        //  Creates the single module report
        public static void CreateModuleReport(ModuleLeakTreeViewModel module, string directory, string prefix, DateTime testDate)
        {
            // Returns before touching the disk when the module has no data, so no directory or
            // file is created. Only one module is involved, so no scanner check is needed.
            if (!module.HasData)
                return;

            //
            //  Create all the directories
            Directory.CreateDirectory(directory);

            //
            //  Figure out the file name
            string serial = UserOptions.FileUserString && !String.IsNullOrWhiteSpace(module.Module.UserString) ?
                module.Module.UserString : module.Module.SerialNumber;
            // The file name uses the module's user string or serial number, not the scanner's.
            var now = DateTime.Now;
            string fileName = String.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, serial, now.ToString("yyyy-MM-dd"), now.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            string file = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

            //
            //  Write data and close
            try
            {
                //  First create the file from the template
                CalReport.CreateFileFromTemplate(LeakTemplateFile, file);

                //  Setup the package
                using (var package = new ExcelPackage(new FileInfo(file)))
                {
                    // Here the template sheet itself is renamed to the module serial and filled in
                    // place, so there is no copy and no delete.
                    var sheet = package.Workbook.Worksheets.First();

                    //  Create the module report
                    sheet.Name = module.Module.SerialNumber;
                    CreateModuleReport(sheet, module, testDate, prefix);
                    package.Save();
                }
            }
            catch (Exception ex)
            {
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error));
            }
        }

        //
        //  Creates the all-line report
        public static void CreateAllLinesReport(IEnumerable<ScannerLineLeakTreeViewModel> lines, string directory, DateTime testDate, string prefix)
        {
            //
            //  Get the scanner
            Scanner scanner = null;
            // Puts lines on separate sheets by kind, like the line part of the combined reports.
            // Lines must be non-empty, since scanner is read below. Note that testDate comes
            // before prefix in this parameter list, unlike the module methods.
            foreach (var line in lines)
            {
                if (scanner == null)
                    scanner = line.Scanner;
                else if (scanner != line.Scanner)
                    throw new ArgumentException("All lines must be from the same scanner", "lines");
            }

            //
            //  Create all the directories
            Directory.CreateDirectory(directory);

            //
            //  Figure out the file name
            string serial = UserOptions.FileUserString && !String.IsNullOrWhiteSpace(scanner.UserString) ?
                scanner.UserString : scanner.SerialNumber;
            var now = DateTime.Now;
            string fileName = String.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, serial, now.ToString("yyyy-MM-dd"), now.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            string file = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

            //
            //  Write data and close
            try
            {
                //  First create the file from the template
                CalReport.CreateFileFromTemplate(LeakTemplateFile, file);

                //  Setup the package
                using (var package = new ExcelPackage(new FileInfo(file)))
                {
                    var workbook = package.Workbook;
                    var sheet = workbook.Worksheets.First();

                    //
                    //  Create and copy worksheet for each kind of line
                    int calCount = 1;
                    int purgeCount = 1;
                    // Groups lines the same way as the combined reports: Cal, CalA and CalB
                    // together, then Purge, then Reference. Each group is made only when it has
                    // elements.
                    var calLines = lines.Where(l => l.Line == LeakTestLine.Cal || l.Line == LeakTestLine.CalA || l.Line == LeakTestLine.CalB);
                    if (calLines.Count() > 0)
                        CreateLinesReport(workbook.Worksheets.Copy(sheet.Name, UserOptions.LeakCalPrefix), calLines, testDate, UserOptions.LeakCalPrefix);
                    var purgeLines = lines.Where(l => l.Line == LeakTestLine.Purge);
                    if (purgeLines.Count() > 0)
                    {
                        //  Check if this name already exists
                        string name;
                        // Same clash numbering as above: a purge prefix equal to the cal prefix
                        // becomes "prefix 2".
                        if (UserOptions.LeakPurgePrefix == UserOptions.LeakCalPrefix)
                            name = String.Format("{0} {1}", UserOptions.LeakPurgePrefix, ++calCount);
                        else
                            name = UserOptions.LeakPurgePrefix;

                        CreateLinesReport(workbook.Worksheets.Copy(sheet.Name, name), purgeLines, testDate, UserOptions.LeakPurgePrefix);
                    }
                    var refLines = lines.Where(l => l.Line == LeakTestLine.Reference);
                    if (refLines.Count() > 0)
                    {
                        //  Check if this name already exists
                        string name;
                        // Reference clashes take the next cal number first, then the next purge
                        // number.
                        if (UserOptions.LeakRefPrefix == UserOptions.LeakCalPrefix)
                            name = String.Format("{0} {1}", UserOptions.LeakRefPrefix, ++calCount);
                        else if (UserOptions.LeakRefPrefix == UserOptions.LeakPurgePrefix)
                            name = String.Format("{0} {1}", UserOptions.LeakRefPrefix, ++purgeCount);
                        else
                            name = UserOptions.LeakRefPrefix;

                        CreateLinesReport(workbook.Worksheets.Copy(sheet.Name, name), refLines, testDate, UserOptions.LeakRefPrefix);
                    }

                    //  Delete the location worksheet and save
                    workbook.Worksheets.Delete(sheet);
                    package.Save();
                }
            }
            catch (Exception ex)
            {
                // Workbook-stage failures are reported by message only; the method returns
                // normally.
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error));
            }
        }

        //
        //  Creates the line specific report
        public static void CreateLinesReport(IEnumerable<ScannerLineLeakTreeViewModel> lines, string directory, DateTime testDate, string prefix)
        {
            //
            //  Get the scanner
            Scanner scanner = null;
            // All lines go on one sheet, named by prefix, whatever their kinds. The same prefix is
            // used for the title and the file name. Lines must be non-empty and come from one
            // scanner.
            foreach (var line in lines)
            {
                if (scanner == null)
                    scanner = line.Scanner;
                else if (scanner != line.Scanner)
                    throw new ArgumentException("All lines must be from the same scanner", "lines");
            }

            //
            //  Create all the directories
            Directory.CreateDirectory(directory);

            //
            //  Figure out the file name
            string serial = UserOptions.FileUserString && !String.IsNullOrWhiteSpace(scanner.UserString) ?
                scanner.UserString : scanner.SerialNumber;
            var now = DateTime.Now;
            string fileName = String.Format("{0}{4}{1}{4}{2}{4}{3}", prefix, serial, now.ToString("yyyy-MM-dd"), now.ToString("HH-mm-ss"), UserOptions.FileWordSeparator);
            string file = Path.ChangeExtension(Path.Combine(directory, CalReport.CleanFileName(fileName)), Extension);

            //
            //  Write data and close
            try
            {
                //  First create the file from the template
                CalReport.CreateFileFromTemplate(LeakTemplateFile, file);

                //  Setup the package
                using (var package = new ExcelPackage(new FileInfo(file)))
                {
                    var workbook = package.Workbook;
                    // The copy takes the name prefix, and the source sheet is deleted after
                    // filling, as in the other methods.
                    var sheet = workbook.Worksheets.First();

                    //  Create the line report
                    CreateLinesReport(workbook.Worksheets.Copy(sheet.Name, prefix), lines, testDate, prefix);

                    //  Delete the group worksheet and save
                    workbook.Worksheets.Delete(sheet);
                    package.Save();
                }
            }
            catch (Exception ex)
            {
                WindowController.Show(new MessageViewModel(ex.Message, "Error", MessageButtons.OK, MessageIcon.Error));
            }
        }

        //
        //  Creates the one scanner report
        private static void CreateScannerReport(ExcelWorksheet sheet, IEnumerable<ModuleLeakTreeViewModel> modules, DateTime testDate, string prefix)
        {
            // Fills one scanner-wide sheet from the sensors of all given modules. pass starts true
            // and becomes false at the first failing sensor. It only decides the Test Result row.
            bool pass = true;

            // Children of all modules are merged and cast to ScannerSensorLeakTreeViewModel; a
            // child of another type makes Cast throw. Entries without a leak rate are dropped and
            // the rest are sorted by channel number across modules. The query is lazy and runs
            // again at each First() and at the loop. If no sensor has a rate, First() throws
            // InvalidOperationException, which lands in the public caller's catch.
            var sensors = modules.SelectMany(m => m.Children).Cast<ScannerSensorLeakTreeViewModel>().Where(s => s.LeakRate != null).OrderBy(s => s.Sensor.ChannelNumber);

            // Controller and scanner come from the first module only; controllers of the other
            // modules are not written.
            var controller = modules.First().PSource;
            var scanner = modules.First().Module.Scanner;

            //  Title
            sheet.Cells[TitleRow, TitleCol].Value = String.Format("Ixbelio®  DAQ {0} Test Report", prefix);

            //  Scanner serial number
            sheet.Cells[ScannerSerialNumRow, HeadersCol].Value = scanner.SerialNumber;

            //  Scanner user string
            if (String.IsNullOrWhiteSpace(scanner.UserString))
            {
                // With a blank user string, row 5 is cleared in column 1 and in HeadersCol.
                // Otherwise only the value cell is written and column 1 keeps its template
                // content.
                sheet.Cells[ScannerUserStringRow, ChannelCol].Value = "";
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = "";
            }
            else
            {
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = scanner.UserString;
            }

            //  Module serial number
            sheet.Cells[ModuleSerialNumRow, 1].Value = "";
            // A scanner sheet covers several modules, so both module rows are cleared in column 1
            // and in HeadersCol rather than filled.
            sheet.Cells[ModuleSerialNumRow, HeadersCol].Value = "";

            //  Module user string
            sheet.Cells[ModuleUserStringRow, 1].Value = "";
            sheet.Cells[ModuleUserStringRow, HeadersCol].Value = "";

            //  Test date
            sheet.Cells[DateRow, HeadersCol].Value = testDate.ToShortDateString();

            //  Test pressure
            sheet.Cells[PressureRow, HeadersCol].Value = sensors.First().Pressure.ToString();

            //  Add header
            sheet.Cells[HeadersRow, FirstDataCol].Value = String.Format("[{0}]", sensors.First().LeakRateUnit);

            //  Add data
            int row = FirstDataRow;
            // Each sensor takes the next row from 14 down. With three sensors, rows 14 to 16 are
            // written and row is 17 after the loop. The blocks below start from that value.
            foreach (var sensor in sensors)
            {
                //
                //  Insert the data
                sheet.Cells[row, ChannelCol].Value = sensor.Sensor.ChannelNumber;
                // The right border on column 2 is set per row because data rows extend past the
                // rows the template has styled.
                sheet.Cells[row, SensorCol].Value = sensor.Sensor.SensorNumber;

                // LeakRate is nullable; the filter above ensures it has a value here.
                sheet.Cells[row, FirstDataCol].Value = sensor.LeakRate.Value;
                // SetNumberCellStyle receives the sensor's Fail flag, so failing rates are styled
                // differently from passing ones.
                CalReport.SetNumberCellStyle(sheet.Cells[row, FirstDataCol], sensor.Fail);
                // The overall result comes from the Fail flags computed elsewhere, not from the
                // tolerance figures printed in the criteria block.
                if (sensor.Fail)
                    pass = false;

                //  If chan/sens is off the template, we have to manually add border
                sheet.Cells[row, SensorCol].Style.Border.Right.Style = ExcelBorderStyle.Thin;

                //
                //  Advance
                row++;
            }

            //
            //  Controller data
            if (controller != null)
            {
                //  Add blank line
                row++;

                //  Header if necessary
                if (!String.IsNullOrWhiteSpace(controller.SerialNumber) ||
                    !String.IsNullOrWhiteSpace(controller.TrackingNumber) ||
                    controller.CalDue != null)
                {
                    // The controller block starts after one blank row. Its header appears only
                    // when at least one of serial, tracking number or due date is present, and
                    // each detail row appears only when its own value is present. Continuing the
                    // three-sensor example: row 17 is blank, the header is row 18 and the serial
                    // is row 19.
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValColEnd], true, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Pressure Controller";
                    row++;
                }

                //  Add if needed
                if (!String.IsNullOrWhiteSpace(controller.SerialNumber))
                {
                    // Each detail row styles the label across columns 1 to 3 and the value across
                    // columns 4 to 5. Detail rows pass false to SetMultiCellStyle, while the
                    // header and result rows pass true.
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Serial Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerValCol].Value = controller.SerialNumber;
                    row++;
                }

                //  Add if needed
                if (!String.IsNullOrWhiteSpace(controller.TrackingNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Tracking Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerValCol].Value = controller.TrackingNumber;
                    row++;
                }

                //  Add if needed
                if (controller.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Calibration Due:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.Left);
                    // CalDue is nullable; it is written as a short date string in the current
                    // culture, not as an Excel date value.
                    sheet.Cells[row, ControllerValCol].Value = controller.CalDue.Value.ToShortDateString();
                    row++;
                }
            }

            //
            //  Tolerance data
            if (UserOptions.LeakFlagFailed)
            {
                //  Add blank line
                row++;

                //  Header
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValColEnd], true, ExcelHorizontalAlignment.Left);
                // The criteria block is written only when LeakFlagFailed is set. It follows one
                // blank row after the controller block, or after the data if there is no
                // controller.
                sheet.Cells[row, ControllerHeaderCol].Value = "Pass/Fail Criteria";
                row++;

                //  Channel row tolerance
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                sheet.Cells[row, ControllerHeaderCol].Value = "Maximum rate:";
                // The tolerance is a per-second fraction shown as a percentage: 0.001 is written
                // as 0.1 with "%/s" beside it.
                sheet.Cells[row, ControllerValCol].Value = UserOptions.LeakChanFailTolerance * 100;
                sheet.Cells[row, ControllerValColEnd].Value = "%/s";
                row++;

                //  Absolute tolerance
                sheet.Cells[row, ControllerValCol].Value = UserOptions.LeakChanFailTolerance * sensors.First().Pressure.Value;
                // This row has no label. Its value is the tolerance times the first sensor's
                // pressure value, in the leak-rate unit. For example, 0.001 × 15 = 0.015.
                sheet.Cells[row, ControllerValColEnd].Value = sensors.First().LeakRateUnit;
                row++;

                //  Actual result
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], true, ExcelHorizontalAlignment.Left);
                sheet.Cells[row, ControllerHeaderCol].Value = "Test Result:";
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], true, ExcelHorizontalAlignment.Left);
                // PASS is written plainly. FAIL also fills columns 4 to 5 with solid red.
                if (pass)
                    sheet.Cells[row, ControllerValCol].Value = "PASS";
                else
                {
                    sheet.Cells[row, ControllerValCol].Value = "FAIL";
                    sheet.Cells[row, ControllerValCol, row, ControllerValColEnd].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    sheet.Cells[row, ControllerValCol, row, ControllerValColEnd].Style.Fill.BackgroundColor.SetColor(Color.Red);
                }
                row++;
            }
        }

        //
        //  Create the one module report
        private static void CreateModuleReport(ExcelWorksheet sheet, ModuleLeakTreeViewModel module, DateTime testDate, string prefix)
        {
            // Fills one module sheet with the same layout as the scanner sheet. The differences
            // are that sensors come from this module alone, the module serial and user-string rows
            // are filled, and the controller is the module's own PSource.
            bool pass = true;

            // The same cast, filter and channel sort as the scanner sheet, applied to one module's
            // children. First() below throws if none of them has a leak rate.
            var sensors = module.Children.Cast<ScannerSensorLeakTreeViewModel>().Where(s => s.LeakRate != null).OrderBy(s => s.Sensor.ChannelNumber);

            //  Title
            sheet.Cells[TitleRow, TitleCol].Value = String.Format("Ixbelio®  DAQ {0} Test Report", prefix);

            //  Scanner serial number
            sheet.Cells[ScannerSerialNumRow, HeadersCol].Value = module.Scanner.SerialNumber;

            //  Scanner user string
            if (String.IsNullOrWhiteSpace(module.Scanner.UserString))
            {
                sheet.Cells[ScannerUserStringRow, ChannelCol].Value = "";
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = "";
            }
            else
            {
                // The scanner is read from the module view model's own Scanner, not from its
                // parent.
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = module.Scanner.UserString;
            }

            //  Module serial number
            sheet.Cells[ModuleSerialNumRow, HeadersCol].Value = module.Module.SerialNumber;

            //  Module user string
            if (String.IsNullOrWhiteSpace(module.Module.UserString))
            {
                // A blank module user string clears row 7 in column 1 and in HeadersCol, the same
                // way as the scanner row above.
                sheet.Cells[ModuleUserStringRow, ChannelCol].Value = "";
                sheet.Cells[ModuleUserStringRow, HeadersCol].Value = "";
            }
            else
            {
                sheet.Cells[ModuleUserStringRow, HeadersCol].Value = module.Module.UserString;
            }

            //  Test date
            sheet.Cells[DateRow, HeadersCol].Value = testDate.ToShortDateString();

            //  Test pressure
            sheet.Cells[PressureRow, HeadersCol].Value = sensors.First().Pressure.ToString();

            //  Add header
            sheet.Cells[HeadersRow, FirstDataCol].Value = String.Format("[{0}]", sensors.First().LeakRateUnit);

            //  Add data
            int row = FirstDataRow;
            // Data rows start at 14, one per sensor in channel order. Each sets the right border
            // on column 2 and clears pass on a failing sensor.
            foreach (var sensor in sensors)
            {
                //
                //  Insert the data
                sheet.Cells[row, ChannelCol].Value = sensor.Sensor.ChannelNumber;
                sheet.Cells[row, SensorCol].Value = sensor.Sensor.SensorNumber;

                sheet.Cells[row, FirstDataCol].Value = sensor.LeakRate.Value;
                // The Fail flag drives both the cell style and the overall result.
                CalReport.SetNumberCellStyle(sheet.Cells[row, FirstDataCol], sensor.Fail);
                if (sensor.Fail)
                    pass = false;

                //  If chan/sens is off the template, we have to manually add border
                sheet.Cells[row, SensorCol].Style.Border.Right.Style = ExcelBorderStyle.Thin;

                //
                //  Advance
                row++;
            }

            //
            //  Controller data
            if (module.PSource != null)
            {
                //  Add blank line
                row++;

                //  Header if necessary
                if (!String.IsNullOrWhiteSpace(module.PSource.SerialNumber) ||
                    !String.IsNullOrWhiteSpace(module.PSource.TrackingNumber) ||
                    module.PSource.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValColEnd], true, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Pressure Controller";
                    row++;
                }

                //  Add if needed
                if (!String.IsNullOrWhiteSpace(module.PSource.SerialNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Serial Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerValCol].Value = module.PSource.SerialNumber;
                    row++;
                }

                //  Add if needed
                if (!String.IsNullOrWhiteSpace(module.PSource.TrackingNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Tracking Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerValCol].Value = module.PSource.TrackingNumber;
                    row++;
                }

                //  Add if needed
                if (module.PSource.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Calibration Due:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerValCol].Value = module.PSource.CalDue.Value.ToShortDateString();
                    row++;
                }
            }

            //
            //  Tolerance data
            if (UserOptions.LeakFlagFailed)
            {
                //  Add blank line
                row++;

                //  Header
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValColEnd], true, ExcelHorizontalAlignment.Left);
                sheet.Cells[row, ControllerHeaderCol].Value = "Pass/Fail Criteria";
                row++;

                //  Channel row tolerance
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                sheet.Cells[row, ControllerHeaderCol].Value = "Maximum rate:";
                // The per-channel tolerance is the same one used on scanner sheets: the fraction
                // times 100, shown in %/s.
                sheet.Cells[row, ControllerValCol].Value = UserOptions.LeakChanFailTolerance * 100;
                sheet.Cells[row, ControllerValColEnd].Value = "%/s";
                row++;

                //  Absolute tolerance
                sheet.Cells[row, ControllerValCol].Value = UserOptions.LeakChanFailTolerance * sensors.First().Pressure.Value;
                // The absolute limit uses the first sorted sensor's pressure and unit.
                sheet.Cells[row, ControllerValColEnd].Value = sensors.First().LeakRateUnit;
                row++;

                //  Actual result
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], true, ExcelHorizontalAlignment.Left);
                sheet.Cells[row, ControllerHeaderCol].Value = "Test Result:";
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], true, ExcelHorizontalAlignment.Left);
                if (pass)
                    sheet.Cells[row, ControllerValCol].Value = "PASS";
                else
                {
                    // A failed module gets the same red fill on columns 4 to 5 as a failed scanner
                    // sheet.
                    sheet.Cells[row, ControllerValCol].Value = "FAIL";
                    sheet.Cells[row, ControllerValCol, row, ControllerValColEnd].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    sheet.Cells[row, ControllerValCol, row, ControllerValColEnd].Style.Fill.BackgroundColor.SetColor(Color.Red);
                }
                row++;
            }
        }

        //
        //  Creates a leak line report
        private static void CreateLinesReport(ExcelWorksheet sheet, IEnumerable<ScannerLineLeakTreeViewModel> lines, DateTime testDate, string prefix)
        {
            // Fills one line sheet with one row per line. The criteria block shows both the
            // cal-line and purge-line limits.
            bool pass = true;

            // Lines are ordered by ShortName first and then filtered to those with a leak rate.
            // The First() calls below take the first remaining line in that order, so scanner,
            // pressure, unit and controller all come from it. If no line has a rate, First()
            // throws.
            var sortedLines = lines.OrderBy(l => l.ShortName).Where(s => s.LeakRate != null);

            // The scanner is taken from the first sorted line, not from the validated reference in
            // the public method; the public methods' checks make the two the same scanner.
            var scanner = sortedLines.First().Scanner;

            //  Title
            sheet.Cells[TitleRow, TitleCol].Value = String.Format("Ixbelio®  DAQ {0} Test Report", prefix);
            
            //  Scanner serial number
            sheet.Cells[ScannerSerialNumRow, HeadersCol].Value = scanner.SerialNumber;

            //  Scanner user string
            if (String.IsNullOrWhiteSpace(scanner.UserString))
            {
                sheet.Cells[ScannerUserStringRow, ChannelCol].Value = "";
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = "";
            }
            else
            {
                sheet.Cells[ScannerUserStringRow, HeadersCol].Value = scanner.UserString;
            }

            //  Module serial number
            sheet.Cells[ModuleSerialNumRow, 1].Value = "";
            // Line sheets are not tied to one module, so both module rows are cleared in column 1
            // and in HeadersCol.
            sheet.Cells[ModuleSerialNumRow, HeadersCol].Value = "";

            //  Module user string
            sheet.Cells[ModuleUserStringRow, 1].Value = "";
            sheet.Cells[ModuleUserStringRow, HeadersCol].Value = "";

            //  Test date
            sheet.Cells[DateRow, HeadersCol].Value = testDate.ToShortDateString();

            //  Test pressure
            sheet.Cells[PressureRow, HeadersCol].Value = sortedLines.First().Pressure.ToString();

            //  Add header
            sheet.Cells[HeadersRow, FirstDataCol].Value = String.Format("[{0}]", sortedLines.First().LeakRateUnit);

            //  Add data
            int row = FirstDataRow;
            foreach (var line in sortedLines)
            {
                //
                //  Insert the data
                CalReport.SetMultiCellStyle(sheet.Cells[row, ChannelCol, row, SensorCol], false, ExcelHorizontalAlignment.Left);
                // The short name goes in column 1, with columns 1 and 2 styled together. Column 2
                // gets no value but still receives the right border below.
                sheet.Cells[row, ChannelCol].Value = line.ShortName;
                
                sheet.Cells[row, FirstDataCol].Value = line.LeakRate.Value;
                CalReport.SetNumberCellStyle(sheet.Cells[row, FirstDataCol], line.Fail);
                // pass reflects the lines' own Fail flags; the printed tolerances are not compared
                // here.
                if (line.Fail)
                    pass = false;

                //  If chan/sens is off the template, we have to manually add border
                sheet.Cells[row, SensorCol].Style.Border.Right.Style = ExcelBorderStyle.Thin;

                //
                //  Advance
                row++;
            }

            //
            //  Controller data
            var controller = sortedLines.First().PSource;
            // The controller comes from the first sorted line only, and the block follows the same
            // optional header and detail rows as the sensor sheets.
            if (controller != null)
            {
                //  Add blank line
                row++;

                //  Header if necessary
                if (!String.IsNullOrWhiteSpace(controller.SerialNumber) ||
                    !String.IsNullOrWhiteSpace(controller.TrackingNumber) ||
                    controller.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValColEnd], true, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Pressure Controller";
                    row++;
                }

                //  Add if needed
                if (!String.IsNullOrWhiteSpace(controller.SerialNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Serial Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerValCol].Value = controller.SerialNumber;
                    row++;
                }

                //  Add if needed
                if (!String.IsNullOrWhiteSpace(controller.TrackingNumber))
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Tracking Number:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerValCol].Value = controller.TrackingNumber;
                    row++;
                }

                //  Add if needed
                if (controller.CalDue != null)
                {
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerHeaderCol].Value = "Calibration Due:";
                    CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], false, ExcelHorizontalAlignment.Left);
                    sheet.Cells[row, ControllerValCol].Value = controller.CalDue.Value.ToShortDateString();
                    row++;
                }
            }

            //
            //  Tolerance data
            if (UserOptions.LeakFlagFailed)
            {
                //  Add blank line
                row++;

                //  Header
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValColEnd], true, ExcelHorizontalAlignment.Left);
                sheet.Cells[row, ControllerHeaderCol].Value = "Pass/Fail Criteria";
                row++;

                //  Channel row tolerance
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                // The cal tolerance is shown as a percentage and as an absolute value. For
                // example, 0.002 with pressure 10 gives 0.2 %/s and 0.02 in the leak-rate unit.
                sheet.Cells[row, ControllerHeaderCol].Value = "Maximum cal-line rate:";
                sheet.Cells[row, ControllerValCol].Value = UserOptions.LeakCalFailTolerance * 100;
                sheet.Cells[row, ControllerValColEnd].Value = "%/s";
                row++;

                //  Absolute tolerance
                sheet.Cells[row, ControllerValCol].Value = UserOptions.LeakCalFailTolerance * sortedLines.First().Pressure.Value;
                sheet.Cells[row, ControllerValColEnd].Value = sortedLines.First().LeakRateUnit;
                row++;

                //  Channel row tolerance
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], false, ExcelHorizontalAlignment.Left);
                // The purge limit is printed on every line sheet, including cal-only and
                // reference-only sheets. No separate reference limit is written.
                sheet.Cells[row, ControllerHeaderCol].Value = "Maximum purge-line rate:";
                sheet.Cells[row, ControllerValCol].Value = UserOptions.LeakPurgeFailTolerance * 100;
                sheet.Cells[row, ControllerValColEnd].Value = "%/s";
                row++;

                //  Absolute tolerance
                sheet.Cells[row, ControllerValCol].Value = UserOptions.LeakPurgeFailTolerance * sortedLines.First().Pressure.Value;
                sheet.Cells[row, ControllerValColEnd].Value = sortedLines.First().LeakRateUnit;
                row++;

                //  Actual result
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerHeaderCol, row, ControllerValCol - 1], true, ExcelHorizontalAlignment.Left);
                sheet.Cells[row, ControllerHeaderCol].Value = "Test Result:";
                CalReport.SetMultiCellStyle(sheet.Cells[row, ControllerValCol, row, ControllerValColEnd], true, ExcelHorizontalAlignment.Left);
                // The result row follows the same rule as the sensor sheets: PASS, or FAIL with
                // solid red on columns 4 to 5.
                if (pass)
                    sheet.Cells[row, ControllerValCol].Value = "PASS";
                else
                {
                    sheet.Cells[row, ControllerValCol].Value = "FAIL";
                    sheet.Cells[row, ControllerValCol, row, ControllerValColEnd].Style.Fill.PatternType = ExcelFillStyle.Solid;
                    sheet.Cells[row, ControllerValCol, row, ControllerValColEnd].Style.Fill.BackgroundColor.SetColor(Color.Red);
                }
                row++;
            }
        }
    }
}
