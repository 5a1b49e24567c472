/*
 * Keeps the list of per-range calibrations, the one being shown and whether a calibration is
 * running. AddCal builds a range calibration, hooks its finish event, adds and selects it, marks
 * calibration active and then awaits its pre-calibration step. When that calibration finishes,
 * CalFinished unhooks it, removes it if it was cancelled and clears the active flag. Every change
 * to CalActive also raises CalActiveChanged.
 */
namespace Ixbelio.Daq
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Ixbelio.Framework;
    using Measurement;
    using System.Threading.Tasks;

    public class CalibrationViewModel : OkCancelAsyncViewModel
    {
        public CalibrationViewModel()
        {
            RangeCals = new ObservableCollection<RangeCalibrationViewModel>();
            Name = "Ixbelio DAQ Calibration";
        }

        public ObservableCollection<RangeCalibrationViewModel> RangeCals { get; private set; }

        private RangeCalibrationViewModel _currentCal;
        public RangeCalibrationViewModel CurrentCal
        {
            get
            {
                return _currentCal;
            }

            set
            {
                _currentCal = value;
                NotifyPropertyChanged("CurrentCal");
            }
        }

        /// <summary>
        /// The finish handler is attached before PreCal is awaited, so a finish raised during or
        /// after PreCal still reaches CalFinished. CurrentCal is set after the item is in
        /// RangeCals, so a view bound to both sees the selection inside the list.
        /// </summary>
        public async Task AddCal(Pressure range, IList<CalTreeViewModel> deviceCals, PressureSource source, IList<Pressure> pressures)
        {
            RangeCalibrationViewModel vm = await RangeCalibrationViewModel.Create(range, deviceCals, source, pressures);
            vm.CalFinished += CalFinished;
            RangeCals.Add(vm);
            CalActive = true;
            CurrentCal = vm;

            await vm.PreCal();
        }

        /// <summary>
        /// Starts as true before any calibration is added.
        /// </summary>
        private bool calActive = true;
        public bool CalActive
        {
            get
            {
                return calActive;
            }

            // There is no equality check, so assigning the same value still sends the property
            // notification and raises CalActiveChanged.
            set
            {
                calActive = value;
                NotifyPropertyChanged("CalActive");
                OnCalActiveChanged(value);
            }
        }

        public event EventHandler<bool> CalActiveChanged;
        private void OnCalActiveChanged(bool active)
        {
            if (CalActiveChanged != null)
            {
                CalActiveChanged(this, active);
            }
        }

        public void Close()
        {
            CloseViewCommand.Execute(null);
        }

        /// <summary>
        /// The sender must be the RangeCalibrationViewModel that raised the event, because it is
        /// unhooked directly. A cancelled calibration leaves the list, while a completed one stays
        /// visible.
        /// </summary>
        void CalFinished(object sender, EventArgs e)
        {
            RangeCalibrationViewModel vm = sender as RangeCalibrationViewModel;
            vm.CalFinished -= CalFinished;
            if (vm.Cancelled)
            {
                RangeCals.Remove(vm); 
            }

            CalActive = false;
        }

        /// <summary>
        /// Continuing is not supported here. Closing goes through Close, which runs
        /// CloseViewCommand.
        /// </summary>
        protected override Task ContinueAsync()
        {
            throw new NotSupportedException();
        }
    }
}
