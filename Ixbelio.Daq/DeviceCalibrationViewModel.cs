/*
 * Runs one calibration session for a set of pressure channels: transducers, scanner channels and
 * DAQ channels. Create builds the object and then awaits InitializeAsync, which reads each
 * channel's current offset and gain into one CalibrationData row in Datas. The caller then steps
 * through the applied pressures with ReadPressureBeforeAsync, writes new gains with
 * CalibrateSlopeAsync and new offsets with CalibrateOffsetAsync, and can check the result with
 * ReadPressureAfterAsync; any out-of-window result clears Pass. Revert, default and manual program
 * actions write values back through commands. Scanner and DAQ rows are grouped per device so that
 * each device's whole channel array is read in one call and indexed by channel number.
 */
using System;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Ixbelio.Measurement;
using Ixbelio.Framework;
using Ixbelio.DevicesAsync;

namespace Ixbelio.Daq
{
	public class DeviceCalibrationViewModel : BaseViewModel
	{
		/// <summary>
		/// Backing field for Pass. The calibration steps only ever set it false; the constructor
		/// and RevertAsync set it back to true.
		/// </summary>
		bool _pass;
		bool _showAfter;
		bool _showGain;
		bool _showError;
		/// <summary>
		/// Backing field for CalActive. It is only changed through the property setter, which
		/// notifies on real changes.
		/// </summary>
		bool _calActive;
		bool _calMid;
		bool _calDone;
		Ixbelio.Framework.RelayCommand _revertCommand;
		Ixbelio.Framework.RelayCommand _defaultCommand;
		Ixbelio.Framework.RelayCommand _programCommand;
		/// <summary>
		/// Tri-state value of the "check all" box: true when every row is checked, false when none
		/// is, and null when the rows are mixed.
		/// </summary>
		bool? _allChecked;
		/// <summary>
		/// Set while SetChecks pushes the master value to every row, so that Data_CheckChanged does
		/// not recompute AllChecked once per row during that loop.
		/// </summary>
		bool _checking;

		/// <summary>
		/// Create an instance of the device cal window
		/// </summary>
		public static async Task<DeviceCalibrationViewModel> Create(Type t, IEnumerable<CalTreeViewModel> deviceCals, IList<Pressure> pressures, PressureSourceInfo pSource, bool calGain)
		{
			// The constructor cannot await, so every device read happens in InitializeAsync. An
			// exception from those reads, other than the swallowed DeviceResultException,
			// propagates out of Create.
			DeviceCalibrationViewModel vm = new DeviceCalibrationViewModel(t, deviceCals, pressures, pSource);
			await vm.InitializeAsync(calGain);
			return vm;
		}

		/// <summary>
		/// Starts true and is only changed through the DoCal setter.
		/// </summary>
		bool _doCal = true;

		/// <summary>
		/// Create an instance of the device cal window
		/// </summary>
		DeviceCalibrationViewModel(Type t, IEnumerable<CalTreeViewModel> deviceCals, IList<Pressure> pressures, PressureSourceInfo pSource)
		{
			Pressures = pressures;

			T = t;

			// The device type picks the header texts. Any type other than Transducer, Scanner or
			// Daq throws ArgumentException.
			if (t == typeof(Transducer)) {
				Title = "Transducers";
				SubTitle = null;
				DeviceHeader = "Serial Number";
			} else if (t == typeof(Scanner)) {
				// Title and subtitle come from the first entry, which must be a
				// ScannerSensorCalTreeViewModel. Otherwise the as-cast gives null and .Scanner
				// throws. With no entries, Title and SubTitle stay null.
				if (deviceCals.Count() > 0) {
					Scanner s = (deviceCals.First() as ScannerSensorCalTreeViewModel).Scanner;

					Title = s.SerialNumber;
					if (string.IsNullOrWhiteSpace(s.UserString))
						SubTitle = null;
					else
						SubTitle = s.UserString;
				}

				DeviceHeader = "Channel";
			} else if (t == typeof(Daq)) {
				// Same rule as for scanners: the first entry must be a DaqSensorCalTreeViewModel,
				// and with no entries the titles stay null.
				if (deviceCals.Count() > 0) {
					Daq d = (deviceCals.First() as DaqSensorCalTreeViewModel).Daq;

					Title = d.SerialNumber;
					if (string.IsNullOrWhiteSpace(d.UserString))
						SubTitle = null;
					else
						SubTitle = d.UserString;
				}

				DeviceHeader = "Channel";
			} else {
				throw new ArgumentException("Unsupported device type", "t");
			}

			DeviceCals = deviceCals;
			_calActive = false;
			PSource = pSource;

			// Initialize pass flag
			Pass = true;

			// Initialize cal header view model
			Header = new CalHeaderViewModel(DeviceHeader, Pressures);
		}

		async Task InitializeAsync(bool calGain)
		{
			// Datas is created here, not in the constructor. The ShowAfter, ShowGain and ShowError
			// setters loop over Datas, so they must not change before this line runs.
			Datas = new ObservableCollection<CalibrationData>();

			DateTime calDate = DateTime.Now;
			double value;

			// Transducers
			foreach (var transducerCal in DeviceCals.OfType<TransducerCalTreeViewModel>()) {
				Transducer transducer = transducerCal.Transducer;

				// Read the date of the last calibration
				try {
					// A DeviceResultException from this read is swallowed. Any other exception
					// ends initialization.
					await transducer.TransducerComm.RepeatAsync(() => transducer.TransducerComm.ReadCalibrationDate());
				} catch (DeviceResultException) {
					// If the calibration date is FF/2000 this device doesn't have an AutoCal
					// setup and DeviceCommBase will bubble the error back
				}

				// Initilialize a new calibration data set
				CalibrationData data = new CalibrationData(this, transducer.Sensor, DateTime.Now, Pressures.Count());

				// Read offset/gain for each device
				value = await transducer.TransducerComm.RepeatAsync(() => transducer.TransducerComm.ReadOffset());
				// OffsetBefore and GainBefore hold the device's values as found. CalculateGain,
				// CalculateOffset, the tolerance windows and RevertAsync all depend on them.
				data.OffsetBefore.SetValue(value);
				value = await transducer.TransducerComm.RepeatAsync(() => transducer.TransducerComm.ReadSlope());
				data.GainBefore.SetValue(value);

				data.ShowGain = calGain;
				data.CheckChanged += Data_CheckChanged;
				// Each row goes into the flat Datas list, which every later step walks, and also
				// into its tree node's own Datas.
				Datas.Add(data);
				transducerCal.Datas.Add(data);
			}

			// Scanners
			var scannerGroups = DeviceCals
				.OfType<ScannerSensorCalTreeViewModel>()
				.GroupBy(s => s.ScannerModule)
				.GroupBy(mg => mg.Key.Scanner);

			// Channels are grouped by module, and modules by scanner. Offsets and slopes are then
			// read once per scanner, and the calibration date once per module.
			foreach (var scannerGroup in scannerGroups) {
				Scanner scanner = scannerGroup.Key;
				ScannerComm comm = scanner.ScannerComm;

				// These arrays hold MaxChannels entries and are indexed by sensor.ChannelNumber
				// below, so each channel number must be less than MaxChannels. For example, with
				// 16 channels, channel 3 takes offsets[3].
				double[] offsets = await comm.RepeatAsync(() => comm.ReadOffsetAllChannels(scanner.MaxChannels));
				double[] slopes = await comm.RepeatAsync(() => comm.ReadSlopeAllChannels(scanner.MaxChannels));

				// Cal date readings are handled differently for scanners because module/sensors channél numbers
				// don't inherently correlate to the scanner's channels
				foreach (var moduleGroup in scannerGroup) {
					ScannerModule module = moduleGroup.Key;

					// Read the date of the last calibration
					try {
						await comm.RepeatAsync(() => comm.ReadCalibrationDate(module.ModuleNumber));
					} catch (DeviceResultException) {
						// If the calibration date is FF/2000 this device doesn't have an AutoCal
						// setup and DeviceCommBase will bubble the error back
					}

					foreach (var sc in moduleGroup) {
						ScannerSensor sensor = sc.Sensor;
						CalibrationData cd = new CalibrationData(this, sensor, DateTime.Now, Pressures.Count());
						cd.OffsetBefore.SetValue(offsets[sensor.ChannelNumber]);
						cd.GainBefore.SetValue(slopes[sensor.ChannelNumber]);
						Datas.Add(cd);
						cd.CheckChanged += Data_CheckChanged;
						cd.ShowGain = calGain;
						sc.Datas.Add(cd);
					}
				}
			}

			// DAQs
			var daqGroups = DeviceCals
				.OfType<DaqSensorCalTreeViewModel>()
				.GroupBy(s => s.Daq);

			foreach (var daqGroup in daqGroups) {
				Daq daq = daqGroup.Key;
				DaqComm comm = daq.DaqComm;

				// MaxChannels is nullable here. .Value throws InvalidOperationException when it
				// has no value.
				double[] offsets = await comm.RepeatAsync(() => comm.ReadSensorOffsetAll(daq.MaxChannels.Value));
				double[] slopes = await comm.RepeatAsync(() => comm.ReadSensorSlopeAll(daq.MaxChannels.Value));

				foreach (DaqSensorCalTreeViewModel sensorCal in daqGroup) {
					DaqSensor sensor = sensorCal.Sensor;

					// Read the date of the last calibration
					try {
						// Unlike scanners, DAQ calibration dates are read per channel.
						await comm.RepeatAsync(() => comm.ReadCalibrationDate(sensor.ChannelNumber));
					} catch (DeviceResultException) {
						// If the calibration date is FF/2000 this device doesn't have an AutoCal
						// setup and DeviceCommBase will bubble the error back
					}

					CalibrationData cd = new CalibrationData(this, sensor, DateTime.Now, Pressures.Count());
					cd.OffsetBefore.SetValue(offsets[sensor.ChannelNumber]);
					cd.GainBefore.SetValue(slopes[sensor.ChannelNumber]);
					Datas.Add(cd);
					cd.CheckChanged += Data_CheckChanged;
					cd.ShowGain = calGain;
					sensorCal.Datas.Add(cd);
				}
			}


			// Setup manual gain/offset control initial values
			foreach (CalibrationData cd in Datas) {
				// The manual edit fields start at the values found on the device, so ProgramAsync
				// with no edits writes the same values back.
				cd.ManualGain = cd.GainBefore.Value;
				cd.ManualOffset = cd.OffsetBefore.Value;
				// The after values start equal to the before values. The ±1e10 bounds are so wide
				// that any realistic value falls inside them.
				cd.SetGainAfter(cd.GainBefore.Value, -1e10, 1e10);
				cd.SetOffsetAfter(cd.OffsetBefore.Value, -1e10, 1e10);
			}

			// Checkbox ALL binding
			AllChecked = true;

			// Flag outlined values
			ShowError = UserOptions.CalShowError;
		}

		public Type T { get; private set; }

		public IEnumerable<CalTreeViewModel> DeviceCals { get; private set; }

		public PressureSourceInfo PSource { get; private set; }
		
		public CalHeaderViewModel Header { get; private set; }

		public string Title { get; private set; }
		
		public string SubTitle { get; private set; }

		/// <summary>
		/// Computed from SubTitle, which is only assigned in the constructor, so no separate change
		/// notification is needed.
		/// </summary>
		public bool HasSubTitle { get { return !string.IsNullOrWhiteSpace(SubTitle); } }

		public string DeviceHeader { get; private set; }

		public ObservableCollection<CalibrationData> Datas { get; private set; }

		/// <summary>
		/// Only real transitions notify. Once any step fails, Pass stays false until RevertAsync
		/// sets it back to true.
		/// </summary>
		public bool Pass
		{
			get { return _pass; }
			set {
				if (_pass == value)
					return;
				_pass = value;
				NotifyPropertyChanged("Pass");
				NotifyPropertyChanged("ShowPassFail");
			}
		}

		public bool ShowPassFail
		{
			// The pass/fail marker shows only when the user option asks for it and a calibration
			// is part-way through or finished.
			get { return UserOptions.CalFlagFailed && (CalDone || CalMid); }
		}

		/// <summary>
		/// Pushes the flag to the header and to every row, so the header and all rows switch
		/// together.
		/// </summary>
		public bool ShowAfter
		{
			get { return _showAfter; }
			set {
				if (_showAfter == value)
					return;
				_showAfter = value;
				NotifyPropertyChanged("ShowAfter");
				Header.ShowAfter = value;
				foreach (var d in Datas) {
					d.ShowAfter = value;
				}
			}
		}

		/// <summary>
		/// Same pattern as ShowAfter, for the gain columns.
		/// </summary>
		public bool ShowGain
		{
			get { return _showGain; }
			set {
				if (_showGain == value)
					return;
				_showGain = value;
				NotifyPropertyChanged("ShowGain");
				Header.ShowGain = value;
				foreach (var d in Datas) {
					d.ShowGain = value;
				}
			}
		}

		/// <summary>
		/// Same pattern as ShowAfter, for the error highlighting.
		/// </summary>
		public bool ShowError
		{
			get { return _showError; }
			set {
				if (_showError == value)
					return;
				_showError = value;
				NotifyPropertyChanged("ShowError");
				Header.ShowErrors = value;
				foreach (var d in Datas) {
					d.ShowErrors = value;
				}
			}
		}

		public IList<Pressure> Pressures { get; private set; }

		public bool CalActive
		{
			get { return _calActive; }
			set {
				if (_calActive == value)
					return;
				_calActive = value;
				NotifyPropertyChanged("CalActive");
			}
		}

		/// <summary>
		/// For each live row, fills after-calibration slot pressureNum with the raw reading and its
		/// error as a fraction of full scale. A row outside pressure ± CalFailTolerance × span
		/// clears Pass. Rows with FatalError are skipped.
		/// </summary>
		public async Task ReadPressureBeforeAsync(Pressure pressure, int pressureNum)
		{
			// Transducers
			foreach (CalibrationData data in Datas.Where(d => d.Device is TransducerSensor && !d.FatalError)) {
				TransducerSensor transducerSensor = (TransducerSensor)data.Device;

				// Example: applied 10, tolerance 0.01, full scale 100 gives a window of 9 to 11. A
				// reading of 10.5 gives a percent of 0.005, a fraction that is not multiplied by
				// 100.
				double min = pressure.Value - UserOptions.CalFailTolerance * transducerSensor.FullScale.Value;
				double max = pressure.Value + UserOptions.CalFailTolerance * transducerSensor.FullScale.Value;

				double value = await transducerSensor.TransducerComm.RepeatAsync(() => transducerSensor.TransducerComm.ReadPressure());

				double percent = (value - pressure.Value) / transducerSensor.FullScale.Value;
				if (!data.SetValueBefore(pressureNum, value, percent, min, max))
					Pass = false;
			}

			// Scanners
			var scannerGroups = Datas
				.Where(d => d.Device is ScannerSensor)
				.GroupBy(d => ((ScannerSensor)d.Device).Scanner);

			// One array read per scanner serves all of its rows. The read still happens when every
			// row in the group has a fatal error.
			foreach (var scannerGroup in scannerGroups) {
				Scanner scanner = scannerGroup.Key;
				ScannerComm comm = scanner.ScannerComm;

				double[] valueReadings = await comm.RepeatAsync(() => scanner.ScannerComm.ReadPressureAllChannels(scanner.MaxChannels));

				foreach (CalibrationData data in scannerGroup.Where(d => !d.FatalError)) {
					ScannerSensor scannerSensor = (ScannerSensor)data.Device;
					double min = pressure.Value - UserOptions.CalFailTolerance * scannerSensor.FullScale.Value;
					double max = pressure.Value + UserOptions.CalFailTolerance * scannerSensor.FullScale.Value;
					double percent = (valueReadings[scannerSensor.ChannelNumber] - pressure.Value) / scannerSensor.FullScale.Value;
					if (!data.SetValueBefore(pressureNum, valueReadings[scannerSensor.ChannelNumber], percent, min, max))
						Pass = false;
				}
			}

			// DAQs
			var daqGroups = Datas
				.Where(d => d.Device is DaqSensor)
				.GroupBy(d => ((DaqSensor)d.Device).Daq);

			foreach (var daqGroup in daqGroups) {
				Daq daq = daqGroup.Key;
				DaqComm comm = daq.DaqComm;

				double[] valueReadings = await comm.RepeatAsync(() => daq.DaqComm.ReadOutputAllChannels(daq.MaxChannels.Value));

				foreach (CalibrationData data in daqGroup.Where(d => !d.FatalError)) {
					DaqSensor daqSensor = (DaqSensor)data.Device;
					// DAQ channels use the upper limit of their range as the span where other
					// devices use FullScale. A zero span makes percent infinite or NaN.
					double range = daqSensor.Range.Max.Value;
					double min = pressure.Value - UserOptions.CalFailTolerance * range;
					double max = pressure.Value + UserOptions.CalFailTolerance * range;
					double percent = (valueReadings[daqSensor.ChannelNumber] - pressure.Value) / range;
					if (!data.SetValueBefore(pressureNum, valueReadings[daqSensor.ChannelNumber], percent, min, max))
						Pass = false;
				}
			}
		}

		/// <summary>
		/// Mirrors ReadPressureBeforeAsync but fills the after slots, so the same tolerance rules
		/// apply to readings taken after calibration.
		/// </summary>
		public async Task ReadPressureAfterAsync(Pressure pressure, int pressureNum)
		{
			// Transducers
			foreach (CalibrationData data in Datas.Where(d => d.Device is TransducerSensor && !d.FatalError)) {
				TransducerSensor transducerSensor = (TransducerSensor)data.Device;

				double min = pressure.Value - UserOptions.CalFailTolerance * transducerSensor.FullScale.Value;
				double max = pressure.Value + UserOptions.CalFailTolerance * transducerSensor.FullScale.Value;

				double value = await transducerSensor.TransducerComm.RepeatAsync(() => transducerSensor.TransducerComm.ReadPressure());
				double percent = (value - pressure.Value) / transducerSensor.FullScale.Value;
				if (!data.SetValueAfter(pressureNum, value, percent, min, max))
					Pass = false;
			}

			// Scanners
			var scannerGroups = Datas
				.Where(d => d.Device is ScannerSensor)
				.GroupBy(d => ((ScannerSensor)d.Device).Scanner);

			foreach (var scannerGroup in scannerGroups) {
				Scanner scanner = scannerGroup.Key;
				ScannerComm comm = scanner.ScannerComm;

				double[] valueReadings = await comm.RepeatAsync(() => scanner.ScannerComm.ReadPressureAllChannels(scanner.MaxChannels));

				foreach (CalibrationData data in scannerGroup.Where(d => !d.FatalError)) {
					ScannerSensor scannerSensor = (ScannerSensor)data.Device;
					double min = pressure.Value - UserOptions.CalFailTolerance * scannerSensor.FullScale.Value;
					double max = pressure.Value + UserOptions.CalFailTolerance * scannerSensor.FullScale.Value;
					double percent = (valueReadings[scannerSensor.ChannelNumber] - pressure.Value) / scannerSensor.FullScale.Value;
					if (!data.SetValueAfter(pressureNum, valueReadings[scannerSensor.ChannelNumber], percent, min, max))
						Pass = false;
				}
			}

			var daqGroups = Datas
				.Where(d => d.Device is DaqSensor)
				.GroupBy(d => ((DaqSensor)d.Device).Daq);

			foreach (var daqGroup in daqGroups) {
				Daq daq = daqGroup.Key;
				DaqComm comm = daq.DaqComm;

				double[] valueReadings = await comm.RepeatAsync(() => daq.DaqComm.ReadOutputAllChannels(daq.MaxChannels.Value));

				foreach (CalibrationData data in daqGroup.Where(d => !d.FatalError)) {
					DaqSensor daqSensor = (DaqSensor)data.Device;
					double range = daqSensor.Range.Max.Value;
					double min = pressure.Value - UserOptions.CalFailTolerance * range;
					double max = pressure.Value + UserOptions.CalFailTolerance * range;
					double percent = (valueReadings[daqSensor.ChannelNumber] - pressure.Value) / range;
					if (!data.SetValueAfter(pressureNum, valueReadings[daqSensor.ChannelNumber], percent, min, max))
						Pass = false;
				}
			}
		}

		/// <summary>
		/// Needs every before slot filled first, because CalculateGain reads
		/// ValuesBefore[i].Value.Value for each pressure. The gain window is an absolute ±
		/// CalGainFailTolerance around the old gain.
		/// </summary>
		public async Task<bool> CalibrateSlopeAsync()
		{
			// Transducers calibrate slope independently of rest of pressure range
			foreach (CalibrationData data in Datas.Where(d => d.Device is TransducerSensor && !d.FatalError)) {
				TransducerSensor sensor = (TransducerSensor)data.Device;

				// Calculate new gain
				double slope = CalculateGain(data);
				double gainMin = data.GainBefore.Value.Value - UserOptions.CalGainFailTolerance;
				double gainMax = data.GainBefore.Value.Value + UserOptions.CalGainFailTolerance;

				if (!data.SetGainAfter(slope, gainMin, gainMax))
					Pass = false;

				// If cal is failing by an impossible value don't apply it
				if (Math.Abs(data.GainAfter.Value.Value) > 10.0 || data.GainAfter.Value.Value < 0.1) {
					Pass = false;
					data.FatalError = true;
				} else {
					// Only gains that pass the sanity check reach the device. A gain outside the
					// tolerance window but within 0.1 to 10 still clears Pass, yet it is still
					// written.
					await sensor.TransducerComm.RepeatAsync(() => sensor.TransducerComm.SetSlope(data.GainAfter.Value.Value));
				}
			}

			// Scanners
			var scannerGroups = Datas
				.Where(d => d.Device is ScannerSensor)
				.GroupBy(d => ((ScannerSensor)d.Device).Scanner);

			// The scanner and DAQ passes apply the same gain rules, writing per channel through
			// the device's comm object.
			foreach (var scannerGroup in scannerGroups) {
				Scanner scanner = scannerGroup.Key;
				ScannerComm comm = scanner.ScannerComm;

				// Get current scanner readings
				double[] valueReadings = await comm.RepeatAsync(() => scanner.ScannerComm.ReadPressureAllChannels(scanner.MaxChannels));

				foreach (CalibrationData data in scannerGroup.Where(d => !d.FatalError)) {
					ScannerSensor sensor = (ScannerSensor)data.Device;

					// Calculate new gain
					double slope = CalculateGain(data);
					double gainMin = data.GainBefore.Value.Value - UserOptions.CalGainFailTolerance;
					double gainMax = data.GainBefore.Value.Value + UserOptions.CalGainFailTolerance;

					if (!data.SetGainAfter(slope, gainMin, gainMax))
						Pass = false;

					// If cal is failing by an impossible value don't apply it
					if (Math.Abs(data.GainAfter.Value.Value) > 10.0 || data.GainAfter.Value.Value < 0.1) {
						Pass = false;
						data.FatalError = true;
					} else {
						await comm.RepeatAsync(() => comm.SetSlope(sensor.ChannelNumber, data.GainAfter.Value.Value));
					}
				}
			}

			// DAQs
			var daqGroups = Datas
				.Where(d => d.Device is DaqSensor)
				.GroupBy(d => ((DaqSensor)d.Device).Daq);

			foreach (var daqGroup in daqGroups) {
				Daq daq = daqGroup.Key;
				DaqComm comm = daq.DaqComm;

				// Get current readings
				double[] valueReadings = await comm.RepeatAsync(() => daq.DaqComm.ReadOutputAllChannels(daq.MaxChannels.Value));

				foreach (CalibrationData data in daqGroup.Where(d => !d.FatalError)) {
					DaqSensor sensor = (DaqSensor)data.Device;

					// Calculate new gain
					double slope = CalculateGain(data);
					double gainMin = data.GainBefore.Value.Value - UserOptions.CalGainFailTolerance;
					double gainMax = data.GainBefore.Value.Value + UserOptions.CalGainFailTolerance;

					if (!data.SetGainAfter(slope, gainMin, gainMax))
						Pass = false;

					// If cal is failing by an impossible value don't apply it
					if (Math.Abs(data.GainAfter.Value.Value) > 10.0 || data.GainAfter.Value.Value < 0.1) {
						Pass = false;
						data.FatalError = true;
					} else {
						await comm.RepeatAsync(() => comm.SetSensorSlope(sensor.ChannelNumber, data.GainAfter.Value.Value));
					}
				}
			}

			// The outcome is carried by Pass and FatalError. Every run that completes returns
			// true.
			return true;
		}

		/// <summary>
		/// CalculateOffset takes the current reading as the zero at Pressures[0], so the source
		/// must be holding that first pressure when this runs. The offset window is ±
		/// CalOffsetFailTolerance × full scale around the old offset.
		/// </summary>
		public async Task CalibrateOffsetAsync()
		{
			// Transducers
			foreach (CalibrationData data in Datas.Where(d => d.Device is TransducerSensor && !d.FatalError)) {
				TransducerSensor sensor = (TransducerSensor)data.Device;

				double newZero = await sensor.TransducerComm.RepeatAsync(() => sensor.TransducerComm.ReadPressure());

				double offsetMin = data.OffsetBefore.Value.Value - UserOptions.CalOffsetFailTolerance * sensor.FullScale.Value;
				double offsetMax = data.OffsetBefore.Value.Value + UserOptions.CalOffsetFailTolerance * sensor.FullScale.Value;

				double Offset = CalculateOffset(data, newZero);

				if (!data.SetOffsetAfter(Offset, offsetMin, offsetMax))
					Pass = false;

				// OffsetAfter is written to the device whether or not it passed the window. Only
				// Pass records a failure.
				await sensor.TransducerComm.RepeatAsync(() => sensor.TransducerComm.SetOffset(data.OffsetAfter.Value.Value));
			}

			// Scanners
			var scannerGroups = Datas
				.Where(d => d.Device is ScannerSensor)
				.GroupBy(d => ((ScannerSensor)d.Device).Scanner);

			foreach (var scannerGroup in scannerGroups) {
				Scanner scanner = scannerGroup.Key;
				ScannerComm comm = scanner.ScannerComm;

				// Get new Zero readings from last available valye
				double[] newZeros = await comm.RepeatAsync(() => scanner.ScannerComm.ReadPressureAllChannels(scanner.MaxChannels));

				foreach (CalibrationData data in scannerGroup.Where(d => !d.FatalError)) {
					ScannerSensor sensor = (ScannerSensor)data.Device;

					double offsetMin = data.OffsetBefore.Value.Value - UserOptions.CalOffsetFailTolerance * sensor.FullScale.Value;
					double offsetMax = data.OffsetBefore.Value.Value + UserOptions.CalOffsetFailTolerance * sensor.FullScale.Value;

					double offset = CalculateOffset(data, newZeros[sensor.ChannelNumber]);

					if (!data.SetOffsetAfter(offset, offsetMin, offsetMax))
						Pass = false;

					await comm.RepeatAsync(() => comm.SetOffset(sensor.ChannelNumber, data.OffsetAfter.Value.Value));
				}

				// Scanners also need the cal updated
				await comm.RepeatAsync(() => comm.TakeTemperature());
				await Task.Delay(500);
			}
			
			// DAQs
			var daqGroups = Datas
				.Where(d => d.Device is DaqSensor)
				.GroupBy(d => ((DaqSensor)d.Device).Daq);

			foreach (var daqGroup in daqGroups) {
				Daq daq = daqGroup.Key;
				DaqComm comm = daq.DaqComm;

				// Get new Zero readings from last available valye
				double[] newZeros = await comm.RepeatAsync(() => daq.DaqComm.ReadOutputAllChannels(daq.MaxChannels.Value));

				foreach (CalibrationData data in daqGroup.Where(d => !d.FatalError)) {
					DaqSensor sensor = (DaqSensor)data.Device;

					double range = sensor.Range.Max.Value;
					double offsetMin = data.OffsetBefore.Value.Value - UserOptions.CalOffsetFailTolerance * range;
					double offsetMax = data.OffsetBefore.Value.Value + UserOptions.CalOffsetFailTolerance * range;
					double offset = CalculateOffset(data, newZeros[sensor.ChannelNumber]);
					// A NaN or infinite offset skips SetOffsetAfter, so OffsetAfter keeps its
					// earlier value, and that earlier value is what gets written next.
					if (!double.IsNaN(offset) && !double.IsInfinity(offset) && !data.SetOffsetAfter(offset, offsetMin, offsetMax))
							Pass = false;

					await comm.RepeatAsync(() => comm.SetSensorOffset(sensor.ChannelNumber, data.OffsetAfter.Value.Value));
				}

				// Each DAQ also gets a 500 ms pause after its offsets are written.
				await Task.Delay(500);
			}
		}

		/// <summary>
		/// Changes only the displayed after gain, setting it back to the before value. No device is
		/// written.
		/// </summary>
		public void KeepGain()
		{
			foreach (CalibrationData cd in Datas) {
				cd.SetGainAfter(cd.GainBefore.Value, -1e10, 1e10);
			}
		}

		/// <summary>
		/// Display only: sets every row's after offset to 0 with wide bounds.
		/// </summary>
		public void ClearOffset()
		{
			foreach (CalibrationData cd in Datas) {
				cd.SetOffsetAfter(0.0, -1e10, 1e10);
			}
		}

		/// <summary>
		/// Display only: sets every row's after gain to 1, the neutral gain.
		/// </summary>
		public void ClearGain()
		{
			foreach (CalibrationData cd in Datas) {
				cd.SetGainAfter(1.0, -1e10, 1e10);
			}
		}

		/// <summary>
		/// Writes the before offset and then the before slope back to every row's device, whether
		/// checked or not and including rows with a fatal error. It then blanks all after readings
		/// and resets the after values.
		/// </summary>
		public async Task RevertAsync()
		{
			// Revert all calibrations to original values
			foreach (CalibrationData cd in Datas) {
				ICalibratable device = cd.Device;

				if (device is TransducerSensor) {
					TransducerSensor transducer = (TransducerSensor)device;
					await transducer.TransducerComm.RepeatAsync(() => transducer.TransducerComm.SetOffset(cd.OffsetBefore.Value.Value));
					await transducer.TransducerComm.RepeatAsync(() => transducer.TransducerComm.SetSlope(cd.GainBefore.Value.Value));
				} else if (device is ScannerSensor) {
					ScannerSensor sensor = (ScannerSensor)device;
					await sensor.Scanner.ScannerComm.RepeatAsync(() => sensor.Scanner.ScannerComm.SetOffset(sensor.ChannelNumber, cd.OffsetBefore.Value.Value));
					await sensor.Scanner.ScannerComm.RepeatAsync(() => sensor.Scanner.ScannerComm.SetSlope(sensor.ChannelNumber, cd.GainBefore.Value.Value));
				} else if (device is DaqSensor) {
					DaqSensor sensor = (DaqSensor)device;
					await sensor.Daq.DaqComm.RepeatAsync(() => sensor.Daq.DaqComm.SetSensorOffset(sensor.ChannelNumber, cd.OffsetBefore.Value.Value));
					await sensor.Daq.DaqComm.RepeatAsync(() => sensor.Daq.DaqComm.SetSensorSlope(sensor.ChannelNumber, cd.GainBefore.Value.Value));
				}

				// Reset cal values to original values
				for (int i = 0; i < Pressures.Count(); i++) {
					// Null readings with a 0..0 window clear each after slot for every pressure.
					cd.SetValueAfter(i, null, null, 0, 0);
				}
				cd.SetGainAfter(cd.GainBefore.Value, -1e10, 1e10);
				cd.SetOffsetAfter(cd.OffsetBefore.Value, -1e10, 1e10);
			}

			// Reset manual fields
			foreach (CalibrationData cd in Datas) {
				cd.ManualGain = cd.GainBefore.Value;
				cd.ManualOffset = cd.OffsetBefore.Value;
			}

			// Restores the session's starting state, so a new calibration pass can begin.
			Pass = true;
			CalDone = false;
		}

		// If we cal, but don't pass we should warn the user
		public bool CalMid { get { return _calMid; } set { _calMid = value; NotifyPropertyChanged("CalMid"); NotifyPropertyChanged("ShowPassFail"); } }

		// Calibration completed successfully (either the first time or after fix...)
		public bool CalDone { get { return _calDone; } set { _calDone = value; NotifyPropertyChanged("CalDone"); NotifyPropertyChanged("ShowPassFail"); } }

		// User calibration control
		public bool DoCal { get { return _doCal; } set { _doCal = value; NotifyPropertyChanged("DoCal"); } }
		/// <summary>
		/// Created on first use and cached. The async lambda starts RevertAsync without the command
		/// waiting for it to finish.
		/// </summary>
		public ICommand RevertCommand
		{
			get {
				if (_revertCommand == null) {
					_revertCommand = new RelayCommand(async x => await RevertAsync());
				}
				return _revertCommand;
			}
		}
		/// <summary>
		/// Cached like RevertCommand. It runs SetDefaultsAsync.
		/// </summary>
		public ICommand DefaultCommand
		{
			get {
				if (_defaultCommand == null) {
					_defaultCommand = new RelayCommand(async x => await SetDefaultsAsync());
				}
				return _defaultCommand;
			}
		}
		/// <summary>
		/// Cached like RevertCommand. It runs ProgramAsync.
		/// </summary>
		public ICommand ProgramCommand
		{
			get {
				if (_programCommand == null) {
					_programCommand = new RelayCommand(async x => await ProgramAsync());
				}
				return _programCommand;
			}
		}

		/// <summary>
		/// The least-squares slope r of readings against applied pressures measures how far off the
		/// current gain is, and the new gain is the old gain divided by r. It needs at least two
		/// distinct pressures; otherwise the denominator is zero.
		/// </summary>
		double CalculateGain(CalibrationData data)
		{
			// Compute new gain by linear regression of the readings against the applied pressures

			double average_x = 0;
			double average_y = 0;

			double r;
			double numerator = 0;
			double denominator = 0;
			double a;

			// calc averages
			int i;
			// Example: pressures 0, 50, 100 with readings 1, 51.5, 102 give averages of 50 and
			// 51.5.
			for (i = 0; i < Pressures.Count(); i++) {
				average_x += Pressures[i].Value;
				average_y += data.ValuesBefore[i].Value.Value;
			}
			average_x /= Pressures.Count();
			average_y /= Pressures.Count();

			// calc regression slope to get the new gain
			for (i = 0; i < Pressures.Count(); i++) {
				numerator += (Pressures[i].Value - average_x) * (data.ValuesBefore[i].Value.Value - average_y);
				denominator += Math.Pow((Pressures[i].Value - average_x), 2);
			}
			// Continuing the example: numerator 5050 and denominator 5000 give r = 1.01, so an old
			// gain of 1.0 becomes about 0.990.
			r = numerator / denominator;
			a = data.GainBefore.Value.Value / r;

			return a;
		}

		/// <summary>
		/// The new offset is the first applied pressure plus the old offset, minus the reading now
		/// taken. For example, applied 0, old offset 0.2 and reading 0.5 give -0.3.
		/// </summary>
		double CalculateOffset(CalibrationData data, double newZero)
		{
			// Calculate new offset and return it
			double result = -(newZero - (Pressures[0].Value + data.OffsetBefore.Value.Value));
			return result;
		}

		/// <summary>
		/// Only checked rows are written: program mode first, then offset 0 and slope 1. The
		/// displayed after values get narrow windows around those defaults.
		/// </summary>
		async Task SetDefaultsAsync()
		{
			foreach (CalibrationData data in Datas) {
				if (!data.IsChecked)
					continue;

				if (data.Device is ScannerSensor) {
					ScannerSensor sensor = data.Device as ScannerSensor;
					ScannerComm comm = sensor.Scanner.ScannerComm;
					await comm.RepeatAsync(() => comm.SetProgramMode());
					await comm.RepeatAsync(() => comm.SetOffset(sensor.ChannelNumber, 0.0));
					await comm.RepeatAsync(() => comm.SetSlope(sensor.ChannelNumber, 1.0));
					data.SetOffsetAfter(0, -1, 1);
					data.SetGainAfter(1, 0, 2);
				} else if (data.Device is TransducerSensor) {
					TransducerSensor sensor = data.Device as TransducerSensor;
					TransducerComm comm = sensor.TransducerComm;
					await comm.RepeatAsync(() => comm.SetProgramMode());
					await comm.RepeatAsync(() => comm.SetOffset(0));
					await comm.RepeatAsync(() => comm.SetSlope(1));
					data.SetOffsetAfter(0, -1, 1);
					data.SetGainAfter(1, 0, 2);
				} else if (data.Device is DaqSensor) {
					DaqSensor sensor = data.Device as DaqSensor;
					DaqComm comm = sensor.Daq.DaqComm;
					await comm.RepeatAsync(() => comm.SetProgramMode());
					await comm.RepeatAsync(() => comm.SetSensorOffset(sensor.ChannelNumber, 0.0));
					await comm.RepeatAsync(() => comm.SetSensorSlope(sensor.ChannelNumber, 1.0));
					data.SetOffsetAfter(0, -1, 1);
					data.SetGainAfter(1, 0, 2);
				}
			}

			// The manual fields are reset for every row, checked or not.
			foreach (CalibrationData data in Datas) {
				data.ManualGain = 1.0;
				data.ManualOffset = 0.0;
			}

			CalDone = true;
		}

		/// <summary>
		/// Writes each checked row's manual offset and gain to its device after entering program
		/// mode. A manual value without a value throws at .Value.
		/// </summary>
		async Task ProgramAsync()
		{
			foreach (CalibrationData data in Datas) {
				if (!data.IsChecked)
					continue;

				if (data.Device is ScannerSensor) {
					ScannerSensor sensor = data.Device as ScannerSensor;
					ScannerComm comm = sensor.Scanner.ScannerComm;
					await comm.RepeatAsync(() => comm.SetProgramMode());
					await comm.RepeatAsync(() => comm.SetOffset(sensor.ChannelNumber, data.ManualOffset.Value));
					await comm.RepeatAsync(() => comm.SetSlope(sensor.ChannelNumber, data.ManualGain.Value));
				} else if (data.Device is TransducerSensor) {
					TransducerSensor sensor = data.Device as TransducerSensor;
					TransducerComm comm = sensor.TransducerComm;
					await comm.RepeatAsync(() => comm.SetProgramMode());
					await comm.RepeatAsync(() => comm.SetOffset(data.ManualOffset.Value));
					await comm.RepeatAsync(() => comm.SetSlope(data.ManualGain.Value));
				} else if (data.Device is DaqSensor) {
					DaqSensor sensor = data.Device as DaqSensor;
					DaqComm comm = sensor.Daq.DaqComm;
					await comm.RepeatAsync(() => comm.SetProgramMode());
					await comm.RepeatAsync(() => comm.SetSensorOffset(sensor.ChannelNumber, data.ManualOffset.Value));
					await comm.RepeatAsync(() => comm.SetSensorSlope(sensor.ChannelNumber, data.ManualGain.Value));
				}
			}

			// For every row, checked or not, the displayed after values take the manual values,
			// with wide bounds.
			foreach (CalibrationData data in Datas) {
				data.SetGainAfter(data.ManualGain.Value, -1e10, 1e10);
				data.SetOffsetAfter(data.ManualOffset.Value, -1e10, 1e10);
			}

			CalDone = true;
		}

		/// <summary>
		/// There is no equality check, so every assignment notifies and reapplies. Setting null
		/// leaves the rows as they are.
		/// </summary>
		public bool? AllChecked
		{
			get { return _allChecked; }
			set {
				_allChecked = value;
				NotifyPropertyChanged("AllChecked");
				SetChecks();
			}
		}

		/// <summary>
		/// Only a definite true or false is pushed to the rows. _checking stops each row's change
		/// event from rebuilding the tri-state while the loop runs.
		/// </summary>
		private void SetChecks()
		{
			if (!_allChecked.HasValue)
				return;
			_checking = true;

			foreach (CalibrationData data in Datas) {
				data.IsChecked = _allChecked.Value;
			}

			_checking = false;
		}

		/// <summary>
		/// Rebuilds the tri-state from all rows after a single row changes. For example, one
		/// checked row out of three gives null. It sets the field directly so that SetChecks does
		/// not push the value back to the rows.
		/// </summary>
		private void Data_CheckChanged(object sender, bool? e)
		{
			if (_checking)
				return;

			bool allUnChecked = true;
			bool allChecked = true;

			foreach (CalibrationData data in Datas) {
				if (data.IsChecked)
					allUnChecked = false;
				if (!data.IsChecked)
					allChecked = false;
			}

			if (allChecked) {
				_allChecked = true;
				NotifyPropertyChanged("AllChecked");
				return;
			}

			if (allUnChecked) {
				_allChecked = false;
				NotifyPropertyChanged("AllChecked");
				return;
			}

			_allChecked = null;
			NotifyPropertyChanged("AllChecked");
		}

	}
}
