/*
 * Moves a scanner's purge solenoids and its pressure block into one of three operating modes, and
 * prompts the user through dialogs when the block needs manual pressure or the line needs venting.
 * SetSolenoidMode reads all hardware state and limits into fields, derives the current mode from
 * them, and if it differs runs one of two purge sequences to move the block before setting the
 * final solenoid position. Every reading is pushed to the IProgress sink as a SolenoidStatus.
 * SetSolenoids relies on _unit, _maxLinePressure and _useEnclosurePurge, which only
 * SetSolenoidMode fills, so it depends on an earlier SetSolenoidMode call.
 */
using System;
using System.Threading.Tasks;
using Ixbelio.DevicesAsync;
using Ixbelio.Measurement;
using Ixbelio.WpfControls;
using Ixbelio.Framework;
using System.Threading;

namespace Ixbelio.Daq
{
	/// <summary>
	/// Immutable snapshot of the last solenoid position, block position and line pressure, plus an
	/// optional status text for the UI.
	/// </summary>
	public struct SolenoidStatus
	{
		public SolenoidPurgePosition SolenoidPosition { get; private set;}
		public BlockPosition BlockPosition { get; private set; }
		public Pressure LinePressure { get; private set; }
		public string Status { get; private set; }

        public SolenoidStatus(SolenoidPurgePosition solenoidPosition, BlockPosition blockPosition, Pressure linePressure, string status) {
            // Assigning the whole struct first satisfies the definite-assignment rule that applies
            // before auto-property setters can be called in a struct constructor.
            this = default(SolenoidStatus);
            SolenoidPosition = solenoidPosition;
            BlockPosition = blockPosition;
            LinePressure = linePressure;
            Status = status;
        }
    }

	public class SolenoidModer
	{
        /// <summary>
        /// Cached hardware readings; each method refreshes them before calling ReportProgress so
        /// the reported status matches the latest read.
        /// </summary>
        private ScannerComm _scanner;
		private IProgress<SolenoidStatus> _progress;

        private SolenoidPurgePosition _solenoidPos;
        private BlockPosition _blockPos;
        private Pressure _linePressure;

		/// <summary>
		/// Number of one-second polls of the block position after each pressure prompt.
		/// </summary>
		private const int SlideWaitTime_s = 30;
		/// <summary>
		/// Amount added to the requested slide pressure after a failed attempt in which the line
		/// actually reached close to the requested value.
		/// </summary>
		private static readonly Pressure PressureStep = new Pressure(10, PressureUnit.Psi, PressureType.Unknown);
		/// <summary>
		/// Tolerance used to decide whether the user really applied the requested slide pressure.
		/// </summary>
		private static readonly Pressure PressureMargin = new Pressure(5, PressureUnit.Psi, PressureType.Unknown);
		
		#region hw cal/purge
        /// <summary>
        /// Limits and flags read by SetSolenoidMode, or partly by the purge methods, and used later
        /// by SetSolenoids.
        /// </summary>
        private bool _externalCalInput;
		private PressureUnit _unit;
		private Pressure _maxLinePressure;
		private Pressure _maxLinePressureEnclosure;
		private bool _useEnclosurePurge;
		#endregion
		
		public SolenoidModer(ScannerComm scannerComm, IProgress<SolenoidStatus> progress) {
			_scanner = scannerComm;
			_progress = progress;
		}
		
		/// <summary>
		/// Derived only from cached fields, so it is only as current as their last read.
		/// </summary>
		OperationMode Mode {
			get {
				return Readings2SolenoidMode(_solenoidPos, _blockPos, _externalCalInput);
			}
		}
		
		/// <summary>
		/// Asks the user to apply the stored slide pressure until the Hall sensor reports the
		/// target position, raising the request when pressure alone seems too low. Returns false on
		/// cancellation or when the user presses Cancel, and true once the block is in place.
		/// </summary>
		public async Task<bool> SetBlockPosition(BlockPosition position, CancellationToken cancellationToken) {
			float value;
			if (position == BlockPosition.Intermediate) throw new InvalidOperationException("Cannot purposely move block to the intermediate position");
			
			_blockPos = await _scanner.RepeatAsync(_scanner.GetHallBlockPosition);
			await ReportProgress();
			
			if (_blockPos == position) return true;
						
			PressureUnit unit = await _scanner.RepeatAsync(_scanner.ReadPressureUnit);
			value = await _scanner.RepeatAsync(_scanner.ReadSolenoidSlidePressure);
			// The stored slide pressure is rounded to a whole unit before it is shown and
			// compared.
			Pressure origSlidePressure = new Pressure(Math.Round(value, 0), unit, PressureType.Unknown);
			Pressure slidePressure = origSlidePressure;

			value = await _scanner.RepeatAsync(_scanner.ReadLinePressure);
			_linePressure = new Pressure(value, unit, PressureType.Unknown);
			
			// The loop only ends when the block arrives, on cancellation, or when the user cancels
			// a prompt.
			while (_blockPos != position) {
				if (cancellationToken.IsCancellationRequested) return false;
				
			    var ok = new MessageViewModel(String.Format("Please apply {0} to the purge port", slidePressure), "Calibration", MessageButtons.OKCancel, MessageIcon.Information);
				WindowController.Show(ok);
				if (!ok.OK) return false;
				
				// The countdown shows 30 down to 1, because time_s starts at 0 and the block is
				// polled once per second.
				int time_s = 0;
				while (time_s < SlideWaitTime_s) {
					await Task.Delay(1000);
					
					_blockPos = await _scanner.RepeatAsync(_scanner.GetHallBlockPosition);
					value = await _scanner.RepeatAsync(_scanner.ReadLinePressure);
					_linePressure = new Pressure(value, unit, PressureType.Unknown);
					
					if (_blockPos == position) {
						await ReportProgress("");
                        break;
					} else {
                        await ReportProgress("Waiting for block  - " + (SlideWaitTime_s - time_s));
                        time_s++;
                    }
				}
				await ReportProgress("");
				
				// Example: stored pressure 40 psi, block still not moved, line reads 37. Since 37
				// >= 40 - 5, the next prompt asks for 50. If the line read 30, the user did not
				// reach 40, so the request stays at 40.
				if (_blockPos != position) {
					value = await _scanner.RepeatAsync(_scanner.ReadLinePressure);
					_linePressure = new Pressure(value, unit, PressureType.Unknown);
					if (_linePressure >= slidePressure - PressureMargin) {
						slidePressure += PressureStep;
					}
				}
			}
			
			// The offer to save appears only if the pressure had to be raised, so the next move
			// starts from the value that worked.
			if (slidePressure > origSlidePressure) {
				var ok = new MessageViewModel("Would you like to store the new slide pressure onto the scanner?", "Calibration", MessageButtons.OKCancel, MessageIcon.Question, true);
				WindowController.Show(ok);
				if (ok.OK) {
                    await _scanner.RepeatAsync(() => _scanner.WriteSolenoidSlidePressure((float)slidePressure.Value));
					await ReportProgress();
				}
			}
						
			return true;
		}
		
		/// <summary>
		/// Reads the current solenoid position and returns at once if it already matches. Otherwise
		/// it vents the line below the applicable limit and retries the move. The position is read
		/// back afterwards, so the caller sees the actual state.
		/// </summary>
		public async Task<bool> SetSolenoids(SolenoidPurgePosition position) {
			_solenoidPos = await _scanner.RepeatAsync(_scanner.GetSolenoidPurgePosition);
			await ReportProgress();
			
			if (_solenoidPos == position) return true;

			float value;
			// The enclosure purge path uses the enclosure limit and offers no enclosure vent
			// option, because it is itself the enclosure position.
			if (position == SolenoidPurgePosition.EnclosurePurge) {
				while (true) {
					value = await _scanner.RepeatAsync(_scanner.ReadLinePressure);
					_linePressure = new Pressure(value, _unit, PressureType.Unknown);
					if (_linePressure > _maxLinePressureEnclosure) {
                        LineVentViewModel vent = new LineVentViewModel(_scanner, _maxLinePressureEnclosure, null, null, UserOptions.HWVentDelay);
						await vent.ReadLinePressure();
						WindowController.Show(vent);
						if (vent.Cancelled) return false;
					}
					try {
						await _scanner.RepeatAsync(() => _scanner.SetSolenoidPurgePosition(SolenoidPurgePosition.EnclosurePurge));
					} catch (DeviceResultException) {
						if (!(_linePressure > _maxLinePressureEnclosure)) return false;	// not the line pressure: retrying will not help
						continue;
					}
					break;
				}
				_solenoidPos = await _scanner.RepeatAsync(_scanner.GetSolenoidPurgePosition);
				await ReportProgress();
				return true;
			}
							
			while (true) {
				value = await _scanner.RepeatAsync(_scanner.ReadLinePressure);
				_linePressure = new Pressure(value, _unit, PressureType.Unknown);
				if (_linePressure > _maxLinePressure) {
					LineVentViewModel vent;
					// When the scanner allows venting through the enclosure, the dialog receives
					// the enclosure limit and VentThroughEnclosure as an alternative way to vent.
					if (_useEnclosurePurge) {
						vent = new LineVentViewModel(_scanner, _maxLinePressure, _maxLinePressureEnclosure, VentThroughEnclosure, UserOptions.HWVentDelay);
					} else {
						vent = new LineVentViewModel(_scanner, _maxLinePressure, null, null, UserOptions.HWVentDelay);
					}
					await vent.ReadLinePressure();
					WindowController.Show(vent);
					if (vent.Cancelled) return false;
				}
				try {
					await _scanner.RepeatAsync(() => _scanner.SetSolenoidPurgePosition(position));
				} catch (DeviceResultException) {
					if (!(_linePressure > _maxLinePressure)) return false;	// not the line pressure: retrying will not help
					continue;
				}
				break;
			}	
			_solenoidPos = await _scanner.RepeatAsync(_scanner.GetSolenoidPurgePosition);
			await ReportProgress();
			return true;
		}
		
		/// <summary>
		/// Moves the block to Vacuum by stepping the solenoids through full purge, then half purge,
		/// with two-second pauses, then asking for slide pressure. A final vent brings the line
		/// down to the enclosure limit before the caller switches to enclosure purge.
		/// </summary>
		public async Task<bool> PurgeBlock2Measure(CancellationToken cancellationToken) {
			_blockPos = await _scanner.RepeatAsync(_scanner.GetHallBlockPosition);

			// The unit and enclosure limit are read here because the closing vent dialog needs
			// them.
			_unit = await _scanner.RepeatAsync(_scanner.ReadPressureUnit);
			float value = await _scanner.RepeatAsync(_scanner.ReadMaxLinePressureEnclosure);
			_maxLinePressureEnclosure = new Pressure(value, _unit, PressureType.Unknown);

			// If the block is already at Vacuum, the solenoids are left untouched.
			if (_blockPos == BlockPosition.Vacuum) return true;
			if (cancellationToken.IsCancellationRequested) return false;
			
			bool success = await SetSolenoids(SolenoidPurgePosition.FullPurge);
			await ReportProgress();
			if (!success) return false;
			await Task.Delay(2000);
			
			if (cancellationToken.IsCancellationRequested) return false;
			success = await SetSolenoids(SolenoidPurgePosition.HalfPurge);
			await ReportProgress();
			if (!success) return false;
			await Task.Delay(2000);
			
			if (cancellationToken.IsCancellationRequested) return false;
			success = await SetBlockPosition(BlockPosition.Vacuum, cancellationToken);
			if (!success) return false;
			
			if (cancellationToken.IsCancellationRequested) return false;
			LineVentViewModel vent = new LineVentViewModel(_scanner, _maxLinePressureEnclosure, null, null, UserOptions.HWVentDelay);
			await vent.ReadLinePressure();
			WindowController.Show(vent);
			if (vent.Cancelled) return false;
			return true;
		}
		
		/// <summary>
		/// The reverse of PurgeBlock2Measure: it steps through half purge, then full purge, and
		/// targets the Pressure block position.
		/// </summary>
		public async Task<bool> PurgeBlock2CalPurge(CancellationToken cancellationToken) {
			_blockPos = await _scanner.RepeatAsync(_scanner.GetHallBlockPosition);
						
			_unit = await _scanner.RepeatAsync(_scanner.ReadPressureUnit);
			float value = await _scanner.RepeatAsync(_scanner.ReadMaxLinePressureEnclosure);
			_maxLinePressureEnclosure = new Pressure(value, _unit, PressureType.Unknown);
			
			if (_blockPos == BlockPosition.Pressure) return true;

			_unit = await _scanner.RepeatAsync(_scanner.ReadPressureUnit);
			value = await _scanner.RepeatAsync(_scanner.ReadMaxLinePressureEnclosure);
			_maxLinePressureEnclosure = new Pressure(value, _unit, PressureType.Unknown);

			if (cancellationToken.IsCancellationRequested) return false;
			bool success = await SetSolenoids(SolenoidPurgePosition.HalfPurge);
			await ReportProgress();
			if (!success) return false;
			await Task.Delay(2000);
						
			if (cancellationToken.IsCancellationRequested) return false;
			success = await SetSolenoids(SolenoidPurgePosition.FullPurge);
			await ReportProgress();
			if (!success) return false;
			await Task.Delay(2000);
			
			if (cancellationToken.IsCancellationRequested) return false;
			success = await SetBlockPosition(BlockPosition.Pressure, cancellationToken);
			if (!success) return false;
			
			if (cancellationToken.IsCancellationRequested) return false;
			LineVentViewModel vent = new LineVentViewModel(_scanner, _maxLinePressureEnclosure, null, null, UserOptions.HWVentDelay);
			await vent.ReadLinePressure();
			WindowController.Show(vent);
			if (vent.Cancelled) return false;
			return true;
		}
		
		/// <summary>
		/// Refreshes every cached reading and limit, then compares the derived Mode with the
		/// request. If they differ, it runs the matching block sequence and sets the final solenoid
		/// position. The result is true only if the cached positions afterwards match what
		/// Readings2SolenoidMode maps to the requested mode.
		/// </summary>
		public async Task<bool> SetSolenoidMode(OperationMode mode, CancellationToken cancellationToken) {

			_unit = await _scanner.RepeatAsync(_scanner.ReadPressureUnit);
			_solenoidPos = await _scanner.RepeatAsync<SolenoidPurgePosition>(_scanner.GetSolenoidPurgePosition);
			_blockPos = await _scanner.RepeatAsync(_scanner.GetHallBlockPosition);
			float value = await _scanner.RepeatAsync(_scanner.ReadLinePressure);
			_linePressure = new Pressure(value, _unit, PressureType.Unknown);
			_externalCalInput = await _scanner.RepeatAsync(_scanner.ReadCalInput);
			value = await _scanner.RepeatAsync(_scanner.ReadMaxLinePressure);
			_maxLinePressure = new Pressure(value, _unit, PressureType.Unknown);
			value = await _scanner.RepeatAsync(_scanner.ReadMaxLinePressureEnclosure);
			_maxLinePressureEnclosure = new Pressure(value, _unit, PressureType.Unknown);
			_useEnclosurePurge = await _scanner.RepeatAsync<bool>(_scanner.ReadEnclosureVent);

			await ReportProgress();
			
			// Returns early without moving anything when the hardware is already in the requested
			// mode.
			if (Mode == mode) return true;
			
			bool success;
			
			switch (mode) {
				case OperationMode.Normal:
					success = await PurgeBlock2Measure(cancellationToken);
					await ReportProgress();
					if (!success) return false;
					success = await SetSolenoids(SolenoidPurgePosition.EnclosurePurge);
					await ReportProgress();
					if (!success) return false;
					// _blockPos comes from the purge step and _solenoidPos from the read-back in
					// SetSolenoids, so a position that did not land makes this false.
					return _blockPos  == BlockPosition.Vacuum && _solenoidPos == SolenoidPurgePosition.EnclosurePurge;
				case OperationMode.SolenoidCal:
					success = await PurgeBlock2CalPurge(cancellationToken);
					await ReportProgress();
					if (!success) return false;
					// Mirrors the two SolenoidCal rules in Readings2SolenoidMode: pulse setting
					// when the external calibration input is set, otherwise enclosure purge.
					if (_externalCalInput) {
						success = await SetSolenoids(SolenoidPurgePosition.PulseSetting);
						await ReportProgress();
						if (!success) return false;
						return _blockPos == BlockPosition.Pressure && _solenoidPos == SolenoidPurgePosition.PulseSetting;
					} else {
						success = await SetSolenoids(SolenoidPurgePosition.EnclosurePurge);
						await ReportProgress();
						if (!success) return false;
						return _blockPos == BlockPosition.Pressure && _solenoidPos == SolenoidPurgePosition.EnclosurePurge;
					}
				case OperationMode.SolenoidPurge:
					success = await PurgeBlock2CalPurge(cancellationToken);
					await ReportProgress();
					if (!success) return false;
					success = await SetSolenoids(SolenoidPurgePosition.CronaMode);
					await ReportProgress();
					if (!success) return false;
					return _blockPos == BlockPosition.Pressure && _solenoidPos == SolenoidPurgePosition.CronaMode;
				// Requests for Unknown, or any other value, end here.
				default: 
					throw new InvalidOperationException("Not a well-defined mode");
			}
		}

        /// <summary>
        /// Task.Delay(0) returns an already completed task, so this await continues without
        /// yielding.
        /// </summary>
        private async Task ReportProgress(string status=null) {
			_progress.Report(new SolenoidStatus(_solenoidPos, _blockPos, _linePressure, status));
			await Task.Delay(0);
		}
		
		/// <summary>
		/// Passed to the vent dialog as the way to vent the line through the enclosure purge
		/// position.
		/// </summary>
		private async Task VentThroughEnclosure() {
			await _scanner.RepeatAsync(() => _scanner.SetSolenoidPurgePosition(SolenoidPurgePosition.EnclosurePurge));
		}
		
        /// <summary>
        /// Reads the three inputs straight from the scanner without touching any instance state, so
        /// it can be used without a SolenoidModer.
        /// </summary>
        public static async Task<OperationMode> ReadSolenoidMode(ScannerComm scanner) {
            BlockPosition block = await scanner.RepeatAsync(scanner.GetHallBlockPosition);
            SolenoidPurgePosition solenoids = await scanner.RepeatAsync(scanner.GetSolenoidPurgePosition);
            bool calInput = await scanner.RepeatAsync(scanner.ReadCalInput);
            return Readings2SolenoidMode(solenoids, block, calInput);
        }

		/// <summary>
		/// Rules are checked in order. Example: EnclosurePurge with Vacuum gives Normal whatever
		/// the calibration input is. EnclosurePurge with Pressure and the input set matches nothing
		/// and gives Unknown.
		/// </summary>
		public static OperationMode Readings2SolenoidMode(SolenoidPurgePosition solenoid, BlockPosition block, bool externalCalInput) {
			if (solenoid == SolenoidPurgePosition.EnclosurePurge && block == BlockPosition.Vacuum)
				return OperationMode.Normal;
			if (solenoid == SolenoidPurgePosition.PulseSetting && block == BlockPosition.Pressure && externalCalInput)
				return OperationMode.SolenoidCal;
			if (solenoid == SolenoidPurgePosition.EnclosurePurge && block == BlockPosition.Pressure && !externalCalInput)
				return OperationMode.SolenoidCal;
			if (solenoid == SolenoidPurgePosition.CronaMode && block == BlockPosition.Pressure)
				return OperationMode.SolenoidPurge;
			else
			    return OperationMode.Unknown;
		}
	}
}
