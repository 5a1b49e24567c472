/*
 * Groups the connected devices by full-scale range into calibration setups, runs calibrations that
 * those setups start, and writes reports for the results. The constructor sorts transducer
 * sensors, present scanner modules and enabled pressure or voltage DAQ sensors into one
 * CalibrationSetupViewModel per range key. Each setup's CalStarted event feeds one shared
 * CalibrationViewModel window, which is created on first use and dropped once it holds no range
 * calibrations. Dirty combines the setups' unreported state. ContinueAsync and ReportCommand both
 * lead to CreateReports, which first shows calibration-date dialogs, then writes reports into a
 * chosen folder and clears the dirty flags of what it wrote.
 */
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.WpfControls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Ixbelio.Daq
{
	public class MultiCalibrationSetupViewModel : OkCancelAsyncViewModel
   {

      /// <summary>
      /// Shared calibration window for every setup; null means none is open. CalStarted creates it,
      /// and _calVM_CalActiveChanged clears it once no range calibrations remain.
      /// </summary>
      private CalibrationViewModel _calVM;
		private bool calActive;

		public MultiCalibrationSetupViewModel(ICollection<CommDevice> devices)
		{
			Name = "Set up calibration";

			// Devices whose keys compare equal land in the same list and therefore in the same
			// setup. Transducers and scanner modules are keyed by pressure full scale, and DAQ
			// sensors by their range maximum.
			Dictionary<Ixbelio.Measurement.Measurement, List<CalDevice>> types = new Dictionary<Ixbelio.Measurement.Measurement, List<CalDevice>>();
			foreach (CommDevice device in devices)
			{
				Transducer tran = device as Transducer;
				if (tran != null)
				{
					Pressure key = tran.Sensor.FullScale;
					if (!types.ContainsKey(key))
					{
						types.Add(key, new List<CalDevice>());
					}

					types[key].Add(tran.Sensor);
				}
				else if (device is Scanner)
				{
					foreach (ScannerModule module in (device as Scanner).Modules)
					{
						if (module.IsPresent)
						{
							// A module is keyed by its first sensor only, so any present module
							// must have at least one sensor or this indexing throws.
							Pressure key = module.Sensors[0].FullScale;
							if (!types.ContainsKey(key))
							{
								types.Add(key, new List<CalDevice>());
							}

							types[key].Add(module);
						}
					}
				}
				else if (device is Daq)
				{
					foreach (DaqSensor sensor in (device as Daq).Sensors)
					{
						// Sensors that are disabled, or whose class is neither pressure nor
						// voltage, are skipped and never reach a setup.
						if (sensor.IsEnabled && (sensor.Class == DevicesAsync.SensorClass.Pressure || sensor.Class == DevicesAsync.SensorClass.Voltage))
						{
							Ixbelio.Measurement.Measurement key = sensor.Range.Max;

							// Every voltage sensor is mapped to the same zero-volt key, so all
							// voltage sensors share one setup whatever their range. Pressure
							// sensors stay split by range maximum.
							if (key.Unit.Dimension == Dimension.Voltage)
							{
								key = new Voltage(0, VoltageUnit.Volt);
							}

							if (!types.ContainsKey(key))
							{
								types.Add(key, new List<CalDevice>());
							}

							types[key].Add(sensor);
						}
					}
				}
				else
				{
					// Any other device kind aborts construction, so no partial set of setups is
					// built.
					throw new NotSupportedException($"{device.GetType()} is not a supported device type");
				}
			}

			// One setup is built per key, and each is wired to CalStarted so that any setup can
			// start a calibration in the shared window.
			CalSetups = new List<CalibrationSetupViewModel>();
			foreach (var pair in types)
			{
				var setupVM = new CalibrationSetupViewModel(pair.Key, pair.Value);
				setupVM.CalStarted += CalStarted;
				CalSetups.Add(setupVM);
			}
		}

		/// <summary>
		/// Asks the raising setup for a pressure source and returns quietly if none comes back. It
		/// then switches the source to the pressure type of the first requested pressure and adds a
		/// range calibration to the shared window.
		/// </summary>
		private async void CalStarted(object sender, EventArgs e)
		{
			var setup = sender as CalibrationSetupViewModel;
			var pSource = await setup.GetPressureSource();
			if (pSource != null)
			{
				var pressures = setup.GetPressures();
				var devices = setup.GetCheckedDeviceCals();
				// The first requested pressure decides the mode for the whole run, and
				// GetPressures must return at least one item or First throws.
				if (pressures.First().Type == PressureType.Absolute)
				{
					if (pSource.CanAbsolute)
					{
						await pSource.SetPressureType(PressureType.Absolute);
					}
					else
					{
						// When the mode is unsupported, the user is told and no calibration is
						// added. The window is also not created.
						WindowController.Show(new MessageViewModel("This pressure source does not support absolute pressure values", "Error", MessageButtons.OK, MessageIcon.Exclamation));
						return;
					}
				}
				else if (pSource.CanGauge)
				{
					await pSource.SetPressureType(PressureType.Gauge);
				}
				else
				{
					WindowController.Show(new MessageViewModel("This pressure source does not support gauge pressure values", "Error", MessageButtons.OK, MessageIcon.Exclamation));
					return;
				}

				// The handler is subscribed before the window is shown, so every later change of
				// active state reaches this class.
				if (_calVM == null)
				{
					_calVM = new CalibrationViewModel();
					_calVM.CalActiveChanged += _calVM_CalActiveChanged;

					WindowController.Show(_calVM, false);
				}

				// Later starts, from the same setup or another one, add further range calibrations
				// to the same window.
				await _calVM.AddCal(setup.FSPressure, devices, pSource, pressures);
			}
		}

		/// <summary>
		/// Runs on every change of the active state. An empty window is closed and forgotten, so
		/// the next CalStarted opens a fresh one and ReportCommand becomes unavailable.
		/// </summary>
		private void _calVM_CalActiveChanged(object sender, bool e)
		{
			if (_calVM.RangeCals.Count < 1)
			{
				_calVM.CloseViewCommand.Execute(null);
				_calVM = null;
			}

			// The property setter raises the change notification that the bindings depend on.
			CalActive = e;
		}

		public bool CalActive
		{
			get { return calActive; }
			set 
			{
				calActive = value;
				NotifyPropertyChanged("CalActive");
			}
		}

      public List<CalibrationSetupViewModel> CalSetups { get; private set; }

		/// <summary>
		/// Closes at once when there is no unreported data. Otherwise it asks the user first. A
		/// ButtonNum other than 0 or 1 matches no case and leaves the window open.
		/// </summary>
		protected override async Task ContinueAsync()
		{
			if (Dirty)
			{
				MessageViewModel message = new MessageViewModel(String.Format("There is unreported data.{0}Create reports now?", Environment.NewLine), "Report", MessageButtons.YesNo, MessageIcon.Question, true);
				WindowController.Show(message);
				switch (message.ButtonNum)
				{
					//yes
					case 0:
						await CreateReports();
						// reports not written (the location was not chosen): the data stays and so does the window
						if (!Dirty)
							CloseViewCommand.Execute(null);
						break;

					//no
					case 1:
						CloseViewCommand.Execute(null);
						break;
				}
			}
			else
			{
				CloseViewCommand.Execute(null);
			}
		}

      /// <summary>
      /// The calibration window is closed along with this one, so it does not outlive its setups.
      /// </summary>
      protected override void OnClosed()
      {
			if (_calVM != null)
			{
				_calVM.CloseViewCommand.Execute(null);
			}

         base.OnClosed();
      }

      private RelayCommand _reportCommand;
      /// <summary>
      /// Built lazily on first access. It can run only while no calibration is active and a
      /// calibration window exists.
      /// </summary>
      public ICommand ReportCommand
      {
         get
         {
            if (_reportCommand == null)
            {
               _reportCommand = new RelayCommand(
                  async x => await CreateReports(),
                  x => !CalActive && _calVM != null);
            }
            return _reportCommand;
         }
      }

		/// <summary>
		/// True as soon as any setup reports unreported data. An empty CalSetups gives false.
		/// </summary>
		public bool Dirty
		{
			get
			{
				foreach(CalibrationSetupViewModel vm in CalSetups)
				{
					if (vm.Dirty)
					{
						return true;
					}
				}

				return false;
			}
		}

      /// <summary>
      /// Sorts calibrated units into good and bad groups and shows one date dialog per scanner, one
      /// per DAQ, and one for all transducers. A scanner module or DAQ sensor counts once it has a
      /// data entry whose ValuesBefore are all set, while a transducer needs any data entry. A unit
      /// goes to the bad group if any ValuesAfter is set. For example, a module with two complete
      /// entries, one holding a single ValuesAfter value, is bad.
      /// </summary>
      private void SetCalDates()
      {
         // Grouping by Scanner gives one dialog per physical scanner, even when its modules fall
         // into several setups.
         foreach (var scanGroup in CalSetups.SelectMany(cs => cs.Devices).Where(dev => dev.T == typeof(Scanner)).SelectMany(dev => dev.Children).Cast<ScannerCalTreeViewModel>().GroupBy(sc => sc.Scanner))
         {
				List<CalDateDeviceGroup> groups = new List<CalDateDeviceGroup>();
				foreach (ScannerCalTreeViewModel scanCalVM in scanGroup)
				{
					List<CalDevice> calModules = new List<CalDevice>();
					List<CalDevice> calBadModules = new List<CalDevice>();
					foreach (ModuleCalTreeViewModel mod in scanCalVM.Children)
					{
						var datas = mod.Children.Cast<ScannerSensorCalTreeViewModel>().SelectMany(sc => sc.Datas).Where(d => d.ValuesBefore.All(x => x.HasValue));
						if (datas.Count() > 0)
						{
							if (datas.SelectMany(x => x.ValuesAfter).Where(x => x.HasValue).Count() > 0)
							{
								calBadModules.Add(mod.Module);
							}
							else
							{
								calModules.Add(mod.Module);
							}
						}
					}

					if (calModules.Count > 0)
					{
						// The group label is taken from the first module's full scale, because
						// modules sharing a setup share a key.
						groups.Add(new CalDateDeviceGroup(calModules, (calModules.First() as ScannerModule).FullScale, false));
					}

					if (calBadModules.Count > 0)
					{
						groups.Add(new CalDateDeviceGroup(calBadModules, (calBadModules.First() as ScannerModule).FullScale, true));
					}
				}

				// No dialog appears for a scanner with no calibrated modules.
				if (groups.Count() > 0)
				{
					WindowController.Show(new DeviceCalDateViewModel(groups, scanGroup.Key.SerialNumber, scanGroup.Key.UserString), true);
				}
         }

			// Same pass for DAQs, with each group labelled by the range maximum of its first
			// sensor.
			foreach (var daqGroup in CalSetups.SelectMany(cs => cs.Devices).Where(dev => dev.T == typeof(Daq)).SelectMany(dev => dev.Children).Cast<DaqCalTreeViewModel>().GroupBy(sc => sc.Daq))
			{
				List<CalDateDeviceGroup> groups = new List<CalDateDeviceGroup>();
				foreach (DaqCalTreeViewModel daq in daqGroup)
				{
					List<CalDevice> calSensors = new List<CalDevice>();
					List<CalDevice> calBadSensors = new List<CalDevice>();
					foreach(DaqSensorCalTreeViewModel sensor in daq.Children)
					{
						if (sensor.Datas.Where(d => d.ValuesBefore.All(x => x.HasValue)).Count() > 0)
						{
							if (sensor.Datas.SelectMany(x => x.ValuesAfter).Where(x => x.HasValue).Count() > 0)
							{
								calBadSensors.Add(sensor.Sensor);
							}
							else
							{
								calSensors.Add(sensor.Sensor);
							}
						}
					}

					if (calSensors.Count > 0)
					{
						groups.Add(new CalDateDeviceGroup(calSensors, (calSensors.First() as DaqSensor).Range.Max.ToString(), false));
					}

					if (calBadSensors.Count > 0)
					{
						groups.Add(new CalDateDeviceGroup(calBadSensors, (calBadSensors.First() as DaqSensor).Range.Max.ToString(), true));
					}
				}

				if (groups.Count() > 0)
				{
					WindowController.Show(new DeviceCalDateViewModel(groups, daqGroup.Key.SerialNumber, daqGroup.Key.UserString), true);
				}
			}

			// Unlike scanners and DAQs, all transducers are collected across setups into a single
			// dialog.
			var transducers = CalSetups.SelectMany(cs => cs.Devices).Where(dev => dev.T == typeof(Transducer));
			List<CalDateDeviceGroup> transGroups = new List<CalDateDeviceGroup>();
			foreach (DeviceTypeTreeViewModel trans in transducers)
			{
				List<CalDevice> goodTransducers = new List<CalDevice>();
				List<CalDevice> badTransducers = new List<CalDevice>();
				foreach (TransducerCalTreeViewModel transCal in trans.Children)
				{
					if (transCal.Datas.Count() > 0)
					{
						if (transCal.Datas.SelectMany(x => x.ValuesAfter).Where(x => x.HasValue).Count() > 0)
						{
							badTransducers.Add(transCal.Transducer.Sensor);
						}
						else
						{
							goodTransducers.Add(transCal.Transducer.Sensor);
						}
					}
				}

				if (goodTransducers.Count > 0)
				{
					transGroups.Add(new CalDateDeviceGroup(goodTransducers, (goodTransducers.First() as TransducerSensor).FullScale.ToString(), false));
				}

				if (badTransducers.Count > 0)
				{
					transGroups.Add(new CalDateDeviceGroup(badTransducers, (badTransducers.First() as TransducerSensor).FullScale.ToString(), true));
				}
			}

			if (transGroups.Count() > 0)
			{
				WindowController.Show(new DeviceCalDateViewModel(transGroups, "Transducers", ""), true);
			}
      }

      /// <summary>
      /// Date dialogs are shown before the folder is chosen. A cancelled folder choice writes
      /// nothing and leaves the dirty flags set, and ContinueAsync relies on that to keep the
      /// window open.
      /// </summary>
      private async Task CreateReports()
		{
			SetCalDates();

			//select file creation dialog
			Microsoft.Win32.FileDialog saveFileDialog = WindowController.CreateFileDialog(FileDialogType.Save);
			// A missing default directory is created. If creation fails, the user's personal
			// folder is used instead. When the option is off, InitialDirectory is not set.
			if (UserOptions.CalSetDefaultDir)
			{
				if (!Directory.Exists(UserOptions.CalDefaultDir))
				{
					try
					{
						Directory.CreateDirectory(UserOptions.CalDefaultDir);
						saveFileDialog.InitialDirectory = UserOptions.CalDefaultDir;
					}
					catch (Exception exc)
					{
						WindowController.Show(new MessageViewModel(String.Format("Invalid default directory.{0}{1}", Environment.NewLine, exc.Message)));
						saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
					}
				}
				else
				{
					saveFileDialog.InitialDirectory = UserOptions.CalDefaultDir;
				}
			}

			saveFileDialog.Title = "Calibration report location";

			// Both null and false mean no folder was chosen. The chosen location reaches the
			// report writers through FileName.
			bool? result = WindowController.ShowFolderDialog(saveFileDialog);
			if (result.HasValue && result.Value)
			{
            // ModuleBook writes one report per module. The other settings write one report per
            // scanner, laid out either by module sheet or as a plain scanner report.
            if (UserOptions.ScannerCalReportBy == ScannerReportBy.ModuleBook)
            {
               foreach (var modGroup in CalSetups.SelectMany(cs => cs.Devices).Where(dev => dev.T == typeof(Scanner)).SelectMany(dev => dev.Children).Cast<ScannerCalTreeViewModel>().SelectMany(sc => sc.Children).Cast<ModuleCalTreeViewModel>().GroupBy(mc => mc.Module))
						{
							foreach (ModuleCalTreeViewModel module in modGroup)
							{
								ScannerCalReport.CreateModuleReport(
									 module,
									 saveFileDialog.FileName,
									 UserOptions.CalPrefix);
								// Each unit is marked clean right after its own report, so Dirty
								// drops only for what was actually written.
								module.ClearDirty();
							}
						}
            }
            else
            {
					foreach (var scanGroup in CalSetups.SelectMany(cs => cs.Devices).Where(dev => dev.T == typeof(Scanner)).SelectMany(dev => dev.Children).Cast<ScannerCalTreeViewModel>().GroupBy(sc => sc.Scanner))
               {
                  if (UserOptions.ScannerCalReportBy == ScannerReportBy.ModuleSheet)
                  {
                     ScannerCalReport.CreateScannerByModuleReport(
                        scanGroup,
                        saveFileDialog.FileName,
                        UserOptions.CalPrefix);
                     foreach (var scanner in scanGroup)
                     {
								scanner.ClearDirty();
                     }
                  }
                  else
                  {

                     ScannerCalReport.CreateScannerReport(
                        scanGroup,
                        saveFileDialog.FileName,
                        UserOptions.CalPrefix);
                     foreach (ScannerCalTreeViewModel scanner in scanGroup)
                     {
								scanner.ClearDirty();
                     }
                  }
               }
            }

				// DAQ reports follow the same pattern: per sensor for SensorBook, otherwise per
				// DAQ using one of two report writers.
				if (UserOptions.DaqCalReportBy == DaqReportBy.SensorBook)
				{
					foreach (var daqGroup in CalSetups.SelectMany(cs => cs.Devices).Where(dev => dev.T == typeof(Daq)).SelectMany(dev => dev.Children).Cast<DaqCalTreeViewModel>().SelectMany(k => k.Children).Cast<DaqSensorCalTreeViewModel>().GroupBy(sc => sc.Sensor))
					{
						foreach (DaqSensorCalTreeViewModel cal in daqGroup)
						{
							DaqSensorCalReport.CreateSensorReport(cal, saveFileDialog.FileName, UserOptions.CalPrefix);
							cal.ClearDirty();
						}
					}
				}
				else
				{
               var daqGroups = CalSetups.SelectMany(cs => cs.Devices).Where(dev => dev.T == typeof(Daq)).SelectMany(dev => dev.Children).Cast<DaqCalTreeViewModel>().GroupBy(kc => kc.Daq);

					if (UserOptions.DaqCalReportBy == DaqReportBy.SensorSheet)
               {
                  foreach (var daqGroup in daqGroups)
                  {
							DaqSensorCalReport.CreateDaqReport(daqGroup, saveFileDialog.FileName, UserOptions.CalPrefix);
                     foreach (DaqCalTreeViewModel daq in daqGroup)
                     {
                        daq.ClearDirty();
                     }
                  }
               }
               else
               {
                  foreach (var daqGroup in daqGroups)
                  {
							DaqCalReport.CreateDaqReport(daqGroup, saveFileDialog.FileName, UserOptions.CalPrefix);
                     foreach (DaqCalTreeViewModel daq in daqGroup)
                     {
                        daq.ClearDirty();
                     }
                  }
               }
            }

				// Transducer reports do not depend on any option; each transducer calibration gets
				// its own report.
				foreach (var transGroup in CalSetups.SelectMany(cs => cs.Devices).Where(dev => dev.T == typeof(Transducer)).SelectMany(dev => dev.Children).Cast<TransducerCalTreeViewModel>().GroupBy(tc => tc.Transducer))
				{
					foreach (TransducerCalTreeViewModel transCal in transGroup)
					{
						TransducerCalReport.CreateReport(
							transCal,
							saveFileDialog.FileName,
							UserOptions.CalPrefix);
						transCal.ClearDirty();
					}
				}

				//prevent exceptions from trying to create reports too quickly
				await Task.Delay(200);
			}
		}
	}
}
