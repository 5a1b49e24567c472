/*
 * Builds a calibration window that groups connected devices into calibration view models and
 * writes calibration reports for them. InitializeAsync must be awaited before the view uses
 * DeviceCals. It puts each transducer, scanner and DAQ into program mode, then builds one shared
 * entry for all transducers, one entry per scanner and one per DAQ, and selects the first entry as
 * DeviceCal. ReportCommand asks for a save location and picks scanner, DAQ and transducer report
 * layouts from UserOptions. Each report writer gets the chosen file name and the coefficient
 * prefix.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using Ixbelio.Framework;
using Ixbelio.WpfControls;
using System.Threading.Tasks;
using System.Windows.Input;
using System.IO;
using System;
using Ixbelio.Measurement;

namespace Ixbelio.Daq.ViewModel
{
    public class MultiShowCalibrationViewModel : OkCancelViewModel
    {
        #region Fields

        /// <summary>
        /// Entry currently selected in the view; InitializeAsync sets it to the first of
        /// DeviceCals.
        /// </summary>
        private DeviceCalibrationViewModel _deviceCal;
        private string _deviceHeader;
        private RelayCommand _reportCommand;

        #endregion

        #region Constructors

        public MultiShowCalibrationViewModel()
        {
            this.Name = "Calibration";
            DeviceCals = new ObservableCollection<DeviceCalibrationViewModel>();
        }

        public async Task InitializeAsync(IEnumerable<CommDevice> devices)
        {
            // OfType filters lazily, so Count() below enumerates the device list once more before
            // the loop does.
            var transducers = devices.OfType<Transducer>();
            // All transducers go into a single entry, unlike scanners and DAQs. The block is
            // skipped when there are none, so no empty transducer entry is added. CreateReport
            // relies on there being at most one transducer entry.
            if (transducers.Count() > 0)
            {
                var trans_cals = new List<TransducerCalTreeViewModel>();
                foreach (Transducer transducer in transducers)
                {
                    //make sure we are in program mode for calibration
                    await transducer.Comm.RepeatAsync(() => transducer.Comm.SetProgramMode());

                    //create the transducer calibration
                    var trans_cal = new TransducerCalTreeViewModel(transducer, null);
                    trans_cals.Add(trans_cal);
                }

                // Created once after the loop, so every transducer prepared above shares this one
                // entry.
                DeviceCalibrationViewModel devCal = await DeviceCalibrationViewModel.Create(typeof(Transducer), trans_cals, new List<Pressure>(), null, true);
                devCal.ShowAfter = true;
                devCal.ShowGain = true;

                DeviceCals.Add(devCal);
            }

            foreach(Scanner scanner in devices.OfType<Scanner>())
            {
                // Only modules with IsPresent set are passed, so absent modules get no tree nodes
                // and no calibration rows.
                var scanner_cal = new ScannerCalTreeViewModel(scanner,
                    scanner.Modules.Where(m => m.IsPresent).ToList(), null);

                // Flattens the scanner → module → sensor tree into its sensor nodes. The query is
                // lazy, so the casts only run when Create enumerates it; any child of another type
                // throws InvalidCastException then.
                IEnumerable<ScannerSensorCalTreeViewModel> sensor_cals = scanner_cal.Children.Cast<ModuleCalTreeViewModel>().
                    SelectMany(x => x.Children).Cast<ScannerSensorCalTreeViewModel>();

                //make sure we are in program mode for calibration
                await scanner.Comm.RepeatAsync(() => scanner.Comm.SetProgramMode());


                DeviceCalibrationViewModel devCal = await DeviceCalibrationViewModel.Create(typeof(Scanner), sensor_cals, new List<Pressure>(), null, true);
                devCal.ShowAfter = true;
                devCal.ShowGain = true;

                DeviceCals.Add(devCal);
            }

            foreach (Daq daq in devices.OfType<Daq>())
            {
                // Only enabled sensors of the pressure class are calibrated; other DAQ sensors get
                // no nodes.
                var daq_cal = new DaqCalTreeViewModel(daq, daq.Sensors.Where(s => s.IsEnabled && s.Class == DevicesAsync.SensorClass.Pressure).ToList(), null);
                IEnumerable<DaqSensorCalTreeViewModel> sensor_cals = daq_cal.Children.Cast<DaqSensorCalTreeViewModel>();

                //make sure we are in program mode for calibration
                await daq.Comm.RepeatAsync(() => daq.Comm.SetProgramMode());


                DeviceCalibrationViewModel devCal = await DeviceCalibrationViewModel.Create(typeof(Daq), sensor_cals, new List<Pressure>(), null, true);
                devCal.ShowAfter = true;
                devCal.ShowGain = true;

                DeviceCals.Add(devCal);
            }

            // With no transducer, scanner or DAQ in the input, DeviceCal stays null.
            if (DeviceCals.Count > 0)
            {
                DeviceCal = DeviceCals.First();
            }
        }
        #endregion

        #region Properties

        public ObservableCollection<DeviceCalibrationViewModel> DeviceCals
        {
            get;
            private set;
        }

        public DeviceCalibrationViewModel DeviceCal
        {
            get
            {
                return _deviceCal;
            }
            set
            {
                _deviceCal = value;
                NotifyPropertyChanged("DeviceCal");
            }
        }

        public string DeviceHeader
        {
            get
            {
                return _deviceHeader;
            }
            set
            {
                _deviceHeader = value;
                NotifyPropertyChanged("DeviceHeader");
            }
        }

        #endregion

        #region OkCanelViewModel Overrides

        /// <summary>
        /// Continue only closes the window.
        /// </summary>
        protected override void Continue()
        {
            CloseViewCommand.Execute(null);
        }

        #endregion

        #region Report Handling

        /// <summary>
        /// The command is created on first access and reused afterwards.
        /// </summary>
        public ICommand ReportCommand
        {
            get
            {
                if (_reportCommand == null)
                {
                    _reportCommand = new RelayCommand(
                        x => CreateReport());
                }
                return _reportCommand;
            }
        }

        private void CreateReport()
        {
            var save = WindowController.CreateFileDialog(FileDialogType.Save);
            save.Title = "Calibration report location";

            // When a default directory is configured but missing, it is created first. If creation
            // fails, a warning is shown and the dialog starts in the user's Personal folder
            // instead. When no default is configured, InitialDirectory is left as the dialog sets
            // it.
            if (UserOptions.CoefsSetDefaultDir)
            {
                if (!Directory.Exists(UserOptions.CoefsDefaultDir))
                {
                    try
                    {
                        Directory.CreateDirectory(UserOptions.CoefsDefaultDir);
                        save.InitialDirectory = UserOptions.CoefsDefaultDir;
                    }
                    catch (Exception e)
                    {
                        WindowController.Show(new MessageViewModel(
                            $"Invalid default directory.{Environment.NewLine}{e.Message}",
                            "", MessageButtons.OK, MessageIcon.Warning), true);
                        save.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    }
                }
                else
                {
                    save.InitialDirectory = UserOptions.CoefsDefaultDir;
                }
            }

            // The result is a nullable bool; only an explicit true goes on to write reports.
            var result = WindowController.ShowFolderDialog(save);
            if (result.HasValue && result.Value)
            {
                // The default layout writes one report per module: sensor nodes are grouped by
                // their parent module node. For example, two modules with 16 sensors each give two
                // CreateModuleReport calls.
                if (UserOptions.ScannerCalReportBy == default(ScannerReportBy))
                {
                    foreach (var tm in DeviceCals.SelectMany(dc => dc.DeviceCals)
                        .OfType<ScannerSensorCalTreeViewModel>().GroupBy(sc => sc.Parent as ModuleCalTreeViewModel))
                    {
                        ScannerCalReport.CreateModuleReport(tm.Key, save.FileName, UserOptions.CoefsPrefix);
                    }
                }
                else
                {
                    // Sensors are grouped by their scanner tree node, and each group's key is
                    // kept. Those nodes are then grouped by Scanner, so each report call receives
                    // every tree node that belongs to one physical scanner.
                    foreach (var sg in DeviceCals.SelectMany(dc => dc.DeviceCals)
                        .OfType<ScannerSensorCalTreeViewModel>().GroupBy(sc => sc.Parent.Parent as ScannerCalTreeViewModel)
                        .Select(scg => scg.Key).GroupBy(x => x.Scanner))
                    {
                        if (UserOptions.ScannerCalReportBy == ScannerReportBy.ModuleSheet)
                        {
                            ScannerCalReport.CreateScannerByModuleReport(sg, save.FileName, UserOptions.CoefsPrefix);

                        }
                        else //one sheet per scanner
                        {
                            ScannerCalReport.CreateScannerReport(sg, save.FileName, UserOptions.CoefsPrefix);
                        }

                    }
                }
                // The default DAQ layout writes a separate report for each DAQ sensor node, with
                // no grouping.
                if (UserOptions.DaqCalReportBy == default(DaqReportBy))
                {
                    foreach (var sb in DeviceCals.SelectMany(dc => dc.DeviceCals)
                        .OfType<DaqSensorCalTreeViewModel>())
                    {
                            DaqSensorCalReport.CreateSensorReport(sb, save.FileName, UserOptions.CoefsPrefix);
                    }
                }
                else
                {
                    // As for scanners, sensor nodes are reduced to their DaqCalTreeViewModel
                    // parents, and those are grouped by Daq. This gives one report call per
                    // physical DAQ.
                    foreach (var kg in DeviceCals.SelectMany(dc => dc.DeviceCals)
                        .OfType<DaqSensorCalTreeViewModel>().GroupBy(sc => sc.Parent as DaqCalTreeViewModel)
                        .Select(kcg => kcg.Key).GroupBy(k => k.Daq))
                    {
                        if (UserOptions.DaqCalReportBy == DaqReportBy.SensorSheet)
                        {
                            DaqSensorCalReport.CreateDaqReport(kg, save.FileName, UserOptions.CoefsPrefix);

                        }
                        else
                        {
                            DaqCalReport.CreateDaqReport(kg, save.FileName, UserOptions.CoefsPrefix);
                        }
                    }
                }

                // SingleOrDefault would throw if there were more than one transducer entry;
                // InitializeAsync adds at most one.
                var tVm = DeviceCals.Where(dc => dc.T == typeof(Transducer)).SingleOrDefault();
                if (tVm != null)
                {
                    foreach (TransducerCalTreeViewModel ctvm in tVm.DeviceCals)
                    {
                        TransducerCalReport.CreateReport(ctvm, save.FileName, UserOptions.CoefsPrefix);
                    }
                }
            }
            else
            {
                // A cancelled or closed save dialog writes no reports.
                return;
            }
        }
        #endregion
    }
}
