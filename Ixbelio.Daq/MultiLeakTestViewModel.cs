/*
 * Builds leak rate tests for a set of scanners and writes their results to report files. There is
 * one channel test per distinct sensor full scale among present modules, plus cal and purge line
 * tests for all scanners, and a reference line test when any scanner is differential. Dirty tracks
 * results not yet reported, and ContinueAsync asks whether to report before closing. Reports are
 * written either per module or per scanner, into a folder taken from user options or chosen in a
 * folder dialog. A cancelled folder choice stops the run and leaves the remaining results dirty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;

using Ixbelio.DevicesAsync;
using Ixbelio.Framework;
using Ixbelio.WpfControls;
using Meas = Ixbelio.Measurement;
using System.IO;
using System.Windows;


namespace Ixbelio.Daq
    {
    /// <summary>
    /// Run multiple leak tests
    /// </summary>
    public class MultiLeakTestViewModel: OkCancelAsyncViewModel
        {
        #region Construction

        static readonly Meas.Pressure _defLineTestPressure = new Meas.Pressure( 50.0,
                                                                               Meas.PressureUnit.Psi,
                                                                               Meas.PressureType.Gauge);

            public MultiLeakTestViewModel(IList<Scanner> scanners)
            {
            this.Name = "Leak Test";

            // Groups the present modules by the full scale of their first sensor. For example, two
            // 15 psi modules and one 100 psi module give two groups, and so two channel tests.
            Dictionary<Meas.Pressure, List<ScannerModule>> dict = new Dictionary<Meas.Pressure, List<ScannerModule>> ();
      
            foreach ( Scanner  scanner  in scanners)
                {
                // Only for present modules
                foreach (ScannerModule  module in scanner.Modules)
                    {
                        if (module.IsPresent)// Don't create ones we don't need
                        {
                            // Presumes all sensors in module have same full scalel
                            Meas.Pressure fullScale = module.Sensors[0].FullScale;
                            // Modules share a group only when their full-scale values compare
                            // equal as dictionary keys.
                            if (!dict.ContainsKey(fullScale))
                                dict.Add(fullScale, new List<ScannerModule>());
                            dict[fullScale].Add(module);
                        }
                }  
                }

            // One channel test per full-scale group, each covering only that group's modules.
            Tests = new List<LeakRateTestViewModel>();
            foreach (KeyValuePair<Meas.Pressure, List<ScannerModule>> kvp in dict)
            {
                LeakRateTestViewModel channelTest = new LeakRateTestViewModel(kvp.Key,
                                                                          kvp.Value);
                Tests.Add(  channelTest);
            }
            // Cal and purge line tests are created for every scanner passed in, whatever its
            // sensor type.
            LeakRateTestViewModel testview = new LeakRateTestViewModel( LeakTestLine.Cal, scanners);
            Tests.Add( testview);
            testview = new LeakRateTestViewModel( LeakTestLine.Purge, scanners);
            Tests.Add( testview);
            // A reference line test is added only for scanners whose first present module is
            // differential, and only when at least one such scanner exists.
            List<Scanner> differentialScanners = scanners.Where( s => IsDifferential( s)).ToList();

            if ( differentialScanners.Count() > 0)
                {
                testview = new LeakRateTestViewModel( LeakTestLine.Reference, differentialScanners);
                Tests.Add( testview);
                }
            }       
        #endregion


        #region Data

        /// <summary>
        /// Leak rate tests being performed.
        /// </summary>
        public List<LeakRateTestViewModel> Tests { get; private set; }


        ///// <summary>
        ///// Whether there is unreported data available.
        ///// </summary>
        public bool Dirty
            {
            // True as soon as any test reports unreported data.
            get
                {
                foreach ( var t in Tests)
                    if ( t.Dirty)
                        return true;
                return false;
                }
            }

        /// <summary>
        /// Clear out any old leak tests.
        /// </summary>
        public void ClearTest()
            {
            // Clears the results of every test, whether or not they were reported.
            foreach ( var t in Tests)
            {
                t.ClearTest();
                }
            }

        #endregion


        #region Commands

        /// <summary>
        /// Start stop leak testing.
        /// </summary>
        public ICommand ReportCommand
            {
            get
            {
                if ( _reportCommand == null)
                {
                    // The predicate always allows the command. The async lambda returns to the
                    // caller at its first await, before the report is finished.
                    _reportCommand = new RelayCommand(   async ( x) =>
                                                                {
                                                                await this.CreateReport();
                                                                },  // Action
                                                            ( x) => true);    // Predicate
                    }
                return _reportCommand;
                }
        
            }
        #endregion       


        // Completion


        protected override async Task ContinueAsync()
            {
            // With unreported data, the user is asked whether to create reports before the window
            // closes.
            if (this.Dirty)
            {
                MessageViewModel dialog = new MessageViewModel(string.Format("There is unreported data.{0}Create reports now?", Environment.NewLine),
                                                  "Report",
                                                   MessageButtons.YesNoCancel,
                                                   MessageIcon.Question,
                                                   true);
                WindowController.Show(dialog, true);
                switch (dialog.ButtonNum)
                {
                    case 0:    // Yes 
                        await this.CreateReport();
                        // After reporting, the window closes only if no data is left unreported.
                        // If a folder dialog was cancelled, the window stays open.
                        if (!this.Dirty)
                            this.CloseViewCommand.Execute(null);
                        break;
                    case 1: // no 
                        this.CloseViewCommand.Execute(null);
                        break;
                    default:
                        break;  // canceled ; do nothing
                }
                // Returning here keeps the close below from running after a No or Cancel answer.
                return;

            }
            // No unreported data, so the window closes without asking.
            this.CloseViewCommand.Execute( null);
            }
        // Create differential and line reports
        private async Task CreateReport()
            {
                // We only want a channel sheet if it is not linesonly
                var channelLeakData = Tests.SelectMany(t => t.Scanners).Where(s => s.HasData);
                // We only want a line sheet if it has line data, 1 sheet per scanner
                List<ScannerLineLeakTreeViewModel> lineLeakData = Tests.SelectMany(t => t.Lines).Where(l => l.HasData).ToList();
                // Each cal line entry holds its results as child nodes. The children are flattened
                // into the line list and filtered by HasData like the other lines.
                lineLeakData.AddRange(Tests.SelectMany(t => t.CalLines).SelectMany(c => c.Children.Cast<ScannerLineLeakTreeViewModel>()).Where(l=>l.HasData));
                // ModuleBook writes one file per module. ModuleSheet, ScannerSheet and any other
                // value go through the per-scanner path.
                switch(UserOptions.LeakReportBy)
                    {
                    case ScannerReportBy.ModuleBook:                        
                        CreateLeakReportsByModule(channelLeakData, lineLeakData);
                        break;
                    case ScannerReportBy.ModuleSheet:
                    case ScannerReportBy.ScannerSheet:
                    default:
                        CreateLeakReportsByScanner(channelLeakData, lineLeakData);
                        break;
                    }
                await Task.Delay(500); // Just so user may think we are doing something
                // Dirty is recomputed from the tests, so the tests are cleared only when every
                // result was written.
                if (!this.Dirty)    // a cancelled report location leaves the unreported results
                    ClearTest();
            }
        #region Methods: Excel Reports

        /// <summary>
        /// Create file per module
        /// </summary>
        /// <param name="channelLeakData"></param>
        /// <param name="lineLeakData"></param>
        private void CreateLeakReportsByModule(IEnumerable<ScannerLeakTreeViewModel> channelLeakData, List<ScannerLineLeakTreeViewModel> lineLeakData)
            {
            // One timestamp is taken for the whole run and passed to every report it writes.
            DateTime now = DateTime.Now;
            string prefix;
            string folderName;

            // Writes one report per module with data, across all scanners with channel data.
            foreach (ScannerLeakTreeViewModel scannerLeak in channelLeakData)
                {
                foreach (ModuleLeakTreeViewModel module in scannerLeak.Children.OfType<ModuleLeakTreeViewModel>())
                    {
                    if (module.HasData)
                        {
                        // With lines reported separately, channel files use the channel prefix and
                        // folder options. Otherwise they use the general leak prefix and folder.
                        if (UserOptions.LeakLinesSeparate)
                            {
                            prefix = UserOptions.LeakChanPrefix;
                            // When no default folder is set, the user is asked for a folder again
                            // for each module.
                            if (UserOptions.LeakChanSetDefaultDir)
                                folderName = UserOptions.LeakChanDefaultDir;
                            else
                                folderName = GetDir(prefix, null);
                            }
                        else
                            {
                            prefix = UserOptions.LeakPrefix;
                            if (UserOptions.LeakSetDefaultDir)
                                folderName = UserOptions.LeakDefaultDir;
                            else
                                folderName = GetDir(prefix, null);
                            }
                        // A null folder means the dialog was cancelled. The whole run stops, so
                        // later modules and all line results stay dirty.
                        if (folderName == null)
                            return;

                        ScannerLeakReport.CreateModuleReport(module, folderName, prefix, now);
                        // Clearing the module's dirty state is what lets Dirty turn false after
                        // reporting.
                        module.ClearDirty();
                        }
                    }
                }

            // Line results are grouped by scanner, giving one report pass per scanner.
            foreach (IGrouping<Scanner, ScannerLineLeakTreeViewModel> scannerLines in lineLeakData.GroupBy(l => l.Scanner))
                {
                if (UserOptions.LeakLinesSeparate)
                    {
                    // CalA and CalB results count as cal lines. These are deferred queries, so
                    // each Count and loop runs the filter again over the group.
                    var calLines = scannerLines.Where(l => l.Line == LeakTestLine.Cal || l.Line == LeakTestLine.CalA || l.Line == LeakTestLine.CalB);
                    var purgeLines = scannerLines.Where(l => l.Line == LeakTestLine.Purge);
                    var refLines = scannerLines.Where(l => l.Line == LeakTestLine.Reference);

                    // Each line kind gets its own file only when that scanner has results of that
                    // kind.
                    if (calLines.Count() > 0)
                        {
                        prefix = UserOptions.LeakCalPrefix;
                        if (UserOptions.LeakCalSetDefaultDir)
                            folderName = UserOptions.LeakCalDefaultDir;
                        else
                            folderName = GetDir(prefix, null);
                        if (folderName == null)
                            return;

                        ScannerLeakReport.CreateLinesReport(calLines, folderName, now, UserOptions.LeakCalPrefix);
                        foreach (ScannerLineLeakTreeViewModel l in calLines)
                            l.Dirty = false;
                        }
                    if (purgeLines.Count() > 0)
                        {
                        prefix = UserOptions.LeakPurgePrefix;
                        if (UserOptions.LeakPurgeSetDefaultDir)
                            folderName = UserOptions.LeakPurgeDefaultDir;
                        else
                            folderName = GetDir(prefix, null);
                        if (folderName == null)
                            return;

                        ScannerLeakReport.CreateLinesReport(purgeLines, folderName, now, UserOptions.LeakPurgePrefix);
                        foreach (ScannerLineLeakTreeViewModel l in purgeLines)
                            l.Dirty = false;
                        }
                    if (refLines.Count() > 0)
                        {
                        prefix = UserOptions.LeakRefPrefix;
                        if (UserOptions.LeakRefSetDefaultDir)
                            folderName = UserOptions.LeakRefDefaultDir;
                        else
                            folderName = GetDir(prefix, null);
                        if (folderName == null)
                            return;

                        ScannerLeakReport.CreateLinesReport(refLines, folderName, now, UserOptions.LeakRefPrefix);
                        foreach (ScannerLineLeakTreeViewModel l in refLines)
                            l.Dirty = false;
                        }
                    }
                else
                    {
                    // Without separate lines, all of the scanner's line results go into one file
                    // under the general prefix.
                    prefix = UserOptions.LeakPrefix;
                    if (UserOptions.LeakSetDefaultDir)
                        folderName = UserOptions.LeakDefaultDir;
                    else
                        folderName = GetDir(prefix, null);
                    if (folderName == null)
                        return;

                    ScannerLeakReport.CreateAllLinesReport(scannerLines, folderName, now, UserOptions.LeakPrefix);
                    foreach (ScannerLineLeakTreeViewModel l in scannerLines)
                        l.Dirty = false;
                    }
                }
            }

            /// <summary>
            /// Create file and sheet per scanner
            /// </summary>
            /// <param name="channelLeakData"></param>
            /// <param name="lineLeakData"></param>
            private void CreateLeakReportsByScanner(IEnumerable<ScannerLeakTreeViewModel> channelLeakData, List<ScannerLineLeakTreeViewModel> lineLeakData)
        {
            // One timestamp is shared by every file written in this run.
            DateTime now = DateTime.Now;
            string prefix;
            string folderName;

            // Takes scanners from both channel and line results. Distinct ensures each scanner is
            // handled once, even if it has both kinds or appears in several tests.
            foreach (Scanner scanner in channelLeakData.Select(cl => cl.Scanner).Concat(lineLeakData.Select(ll=> ll.Scanner)).Distinct())
                {
                // A scanner can appear in several channel tests, one per full-scale group, so its
                // modules with data are gathered from all of them.
                List<ModuleLeakTreeViewModel> modules = new List<ModuleLeakTreeViewModel>();
                foreach (ScannerLeakTreeViewModel cl in channelLeakData.Where(cl => cl.Scanner == scanner))
                    {
                    modules.AddRange(cl.Children.OfType<ModuleLeakTreeViewModel>().Where(m => m.HasData));
                    }
                // A deferred query, run again each time it is enumerated below.
                var lines = lineLeakData.Where(l => l.Scanner == scanner);

                // With lines separate, a scanner gets a channel file plus separate cal, purge and
                // reference files.
                if (UserOptions.LeakLinesSeparate)
                    {
                    prefix = UserOptions.LeakChanPrefix;
                    if (UserOptions.LeakChanSetDefaultDir)
                        folderName = UserOptions.LeakChanDefaultDir;
                    else
                        folderName = GetDir(prefix, null);
                    // The channel folder is chosen before modules are checked, so a scanner with
                    // only line data still prompts for it when no default is set.
                    if (folderName == null)
                        return;

                    if (modules.Count > 0)
                        {
                        // ModuleSheet selects the report that splits the scanner's file by module.
                        // Any other setting writes a single scanner report.
                        if (UserOptions.LeakReportBy == ScannerReportBy.ModuleSheet)
                            ScannerLeakReport.CreateScannerByModuleReport(modules, folderName, prefix, now);
                        else
                            ScannerLeakReport.CreateScannerReport(modules, folderName, prefix, now);
                        foreach (ModuleLeakTreeViewModel m in modules)
                            m.ClearDirty();
                        }

                    // CalA and CalB are reported together with Cal.
                    var calLines = lines.Where(l => l.Line == LeakTestLine.Cal || l.Line == LeakTestLine.CalA || l.Line == LeakTestLine.CalB);
                    var purgeLines = lines.Where(l => l.Line == LeakTestLine.Purge);
                    var refLines = lines.Where(l => l.Line == LeakTestLine.Reference);

                    if (calLines.Count() > 0)
                        {
                        prefix = UserOptions.LeakCalPrefix;
                        if (UserOptions.LeakCalSetDefaultDir)
                            folderName = UserOptions.LeakCalDefaultDir;
                        else
                            folderName = GetDir(prefix, null);
                        if (folderName == null)
                            return;

                        ScannerLeakReport.CreateLinesReport(calLines, folderName, now, prefix);
                        foreach (ScannerLineLeakTreeViewModel l in calLines)
                            l.Dirty = false;
                        }
                    if (purgeLines.Count() > 0)
                        {
                        prefix = UserOptions.LeakPurgePrefix;
                        if (UserOptions.LeakPurgeSetDefaultDir)
                            folderName = UserOptions.LeakPurgeDefaultDir;
                        else
                            folderName = GetDir(prefix, null);
                        if (folderName == null)
                            return;

                        ScannerLeakReport.CreateLinesReport(purgeLines, folderName, now, prefix);
                        foreach (ScannerLineLeakTreeViewModel l in purgeLines)
                            l.Dirty = false;
                        }
                    if (refLines.Count() > 0)
                        {
                        prefix = UserOptions.LeakRefPrefix;
                        if (UserOptions.LeakRefSetDefaultDir)
                            folderName = UserOptions.LeakRefDefaultDir;
                        else
                            folderName = GetDir(prefix, null);
                        if (folderName == null)
                            return;

                        ScannerLeakReport.CreateLinesReport(refLines, folderName, now, prefix);
                        foreach (ScannerLineLeakTreeViewModel l in refLines)
                            l.Dirty = false;
                        }
                    }
                else
                    {
                    // Without separate lines, one file per scanner holds both module and line
                    // results. It is written even when the scanner has no module data.
                    prefix = UserOptions.LeakPrefix;
                    if (UserOptions.LeakSetDefaultDir)
                        folderName = UserOptions.LeakDefaultDir;
                    else
                        folderName = GetDir(prefix, null);
                    if (folderName == null)
                        return;

                    // Same sheet layout choice as above, with the line results included in the
                    // file.
                    if (UserOptions.LeakReportBy == ScannerReportBy.ModuleSheet)
                        ScannerLeakReport.CreateScannerByModuleReport(modules, lines, folderName, prefix, now);
                    else
                        ScannerLeakReport.CreateScannerReport(modules, lines, folderName, prefix, now);
                    // All results written to the file are marked as reported.
                    foreach (ModuleLeakTreeViewModel m in modules)
                        m.ClearDirty();
                    foreach (ScannerLineLeakTreeViewModel l in lines)
                        l.Dirty = false;
                    }
                }
            }

        /// <summary>
        /// Determine if scanner is differential
        /// </summary>
        /// <param name="scanner"></param>
        /// <returns></returns>
        private bool IsDifferential(Scanner scanner)
            {
            // Only the first present module is checked, and only its first sensor. For example, if
            // module 0 is absent and module 1 is differential, the result is true. With no present
            // modules the result is false.
            foreach ( ScannerModule m in scanner.Modules)
                {
                if ( m.IsPresent)
                    {
                    ScannerSensor sensor = m.Sensors.First();
                    // Both differential and dual differential full scales count as differential.
                    return sensor.FullScale.Type == Meas.PressureType.Differential || sensor.FullScale.Type == Meas.PressureType.DualDifferential;
                    }
                }
            return false;
            }

       
        #endregion

        #region Fields

        private RelayCommand _reportCommand;

        #endregion

        /// <summary>
        /// Asks the user for a report folder through a save-type file dialog whose title names the
        /// report kind. Returns the chosen name, or null when the dialog does not return true.
        /// </summary>
        public static string GetDir(string name, string startingDir)
            {
            FileDialog fileDialog = WindowController.CreateFileDialog(FileDialogType.Save);
            fileDialog.Title = string.Format("{0} test report location", name);
            // Every call in this class passes null, so the dialog opens at its own default
            // location.
            if (startingDir != null)
                {
                // A missing starting directory is created first, so the dialog can open inside it.
                if (!Directory.Exists(startingDir))
                    {
                    try
                        {
                        Directory.CreateDirectory(startingDir);
                        // The initial directory is set only after the directory was created
                        // without error.
                        fileDialog.InitialDirectory = startingDir;
                        }
                    catch (Exception e)
                        {
                        WindowController.Show(new MessageViewModel(
                            string.Format("Invalid default directory.{0}{1}", Environment.NewLine, e.Message),
                            "", MessageButtons.OKCancel,
                            MessageIcon.Error, false), true);
                        // If the directory cannot be created, an error is shown and the dialog
                        // falls back to the user's documents folder.
                        fileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        }
                    }
                else
                    fileDialog.InitialDirectory = startingDir;
                }
            bool? result = WindowController.ShowFolderDialog(fileDialog);

            // A result of false or null, such as a cancelled dialog, returns null, and callers
            // treat that as stopping the report run.
            if (result == true)
                {
                return fileDialog.FileName;
                }
            return null;
            }
        }
    }
