/*
 * Lets the user pick a pressure source and read a barometric pressure from it. Choosing a
 * different Source starts a read at once, and ReadCommand repeats the read for sources whose
 * interface is not Manual. Each read stores the value and unit; setting either one rebuilds
 * BaroPressure as a gauge Pressure. OK and Cancelled record how the window ended: Continue sets
 * OK, while Close, or any close without OK, sets Cancelled.
 */
using Ixbelio.Framework;
using Ixbelio.Measurement;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ixbelio.Daq.ViewModel
{
    class ReadBarometerViewModel : OkCancelViewModel
    {
        #region Fields

        private PressureSourceInfo _source;
        private double _baroPressureValue;
        private PressureUnit _unit;
        private RelayCommand _sourcesCommand;
        private RelayCommand _readCommand;

        #endregion

        #region Constructors

        public ReadBarometerViewModel()
        {
            this.Name = "Barometer";
            OK = false;
            Cancelled = false;
            // The source list is loaded here and reloaded only after the sources setup window is
            // shown.
            Sources = PressureSourcesInfo.GetPressureSourcesInfo(false, true);
        }

        #endregion

        #region Properties
        public bool OK { get; private set; }

        public bool Cancelled { get; private set; }

        public IEnumerable<PressureSourceInfo> Sources { get; private set; }

        public PressureSourceInfo Source
        {
            get
            {
                return _source;
            }
            set
            {
                // Re-selecting the same source does not read again. The setter hands the read to
                // NotifyTaskCompletion and returns without awaiting it.
                if (_source != value)
                {
                    _source = value;
                    NotifyPropertyChanged("Source");
                    NotifyTaskCompletion.Create(() => ReadBarometer());
                }
            }
        }

        public double BaroPressureValue
        {
            get
            {
                return _baroPressureValue;
            }
            set
            {
                _baroPressureValue = value;
                NotifyPropertyChanged("BaroPressureValue");
                // BaroPressure uses the current Unit. After a read it is rebuilt again when Unit
                // is set.
                BaroPressure = new Pressure(BaroPressureValue, Unit, PressureType.Gauge);
            }
        }

        public PressureUnit Unit
        {
            get
            {
                return _unit;
            }
            set
            {
                if (_unit == null || _unit != value)
                {
                    _unit = value;
                    NotifyPropertyChanged("Unit");
                    BaroPressure = new Pressure(BaroPressureValue, Unit, PressureType.Gauge);
                }
            }
        }

        public Pressure BaroPressure { get; private set; }

        public System.Windows.Input.ICommand SourcesCommand
        {
            get
            {
                if (_sourcesCommand == null)
                {
                    _sourcesCommand = new RelayCommand(
                        x => SetupSources());
                }
                return _sourcesCommand;
            }
        }

        public System.Windows.Input.ICommand ReadCommand
        {
            get
            {
                if (_readCommand == null)
                {
                    _readCommand = new RelayCommand(
                        async x => await ReadBarometer(),
                        x => Source != null && Source.Interface != CommAsync.InterfaceType.Manual);
                }
                return _readCommand;
            }
        }

        #endregion

        #region Functions

        private void SetupSources()
        {
            // The private setter of Sources raises no notification, so it is raised by hand after
            // the reload.
            WindowController.Show(new PressureSourcesSetupViewModel(), true);
            Sources = PressureSourcesInfo.GetPressureSourcesInfo(false, true);
            NotifyPropertyChanged("Sources");
        }

        #endregion

        #region WindowViewModel overrides

        protected override bool CanContinue
        {
            get
            {
                // OK becomes available as soon as a source is chosen, even if the reading is still
                // 0.
                return Source != null;
            }
        }

        protected override void Continue()
        {
            OK = true;
            CloseViewCommand.Execute(null);
        }

        protected override void Close()
        {
            Cancelled = true;
            CloseViewCommand.Execute(null);
        }

        /// <summary>
        /// Closing the window any other way than Continue counts as cancelled.
        /// </summary>
        protected override void OnClosed()
        {
            if (OK == false)
            {
                Cancelled = true;
            }
            base.OnClosed();
        }
        #endregion

        #region Work

        private async Task ReadBarometer()
        {
            Pressure baroReading = null;
            try
            {
                // A new pressure source is created for each read and disposed right after it.
                using (var pSource = await PressureSource.CreatePressureSource(Source))
                {
                    baroReading = await pSource.ReadBarometer();
                }
            }
            catch (Exception e)
            {
                WindowController.Show(new WpfControls.MessageViewModel(
                    $"Error communicating with the pressure controller:{Environment.NewLine}{Environment.NewLine}\t{e.Message}",
                    "Error", WpfControls.MessageButtons.OK, WpfControls.MessageIcon.Warning), true);
            }
            // A failed read, a null reading or a non-positive value all set the value to 0 and
            // keep the previous Unit. For example, a reading of -1 gives BaroPressureValue 0.
            if (baroReading != null && baroReading.Value > 0d)
            {
                BaroPressureValue = baroReading.Value;
                Unit = (PressureUnit)baroReading.Unit;
            }
            else
            {
                BaroPressureValue = 0;
            }
        }
        #endregion
    }
}
