/*
 * Drives a calibration setup window. It turns a full-scale measurement into an editable list of
 * set-point pressures, builds a checkable tree of the given scanners, transducers and DAQ sensors,
 * and lets the user pick a pressure source. Changing NumPoints, NegativePressures or UpDown
 * regenerates the pressure list through CreatePressures, using the current values of the other two
 * settings. GoCommand raises CalStarted once a source is chosen and the tree reports checked
 * items. GetCheckedDeviceCals, GetPressures and GetPressureSource then expose the checked devices,
 * the set points and a connected source.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Net.Sockets;

using Ixbelio.Measurement;
using Ixbelio.Framework;
using Ixbelio.WpfControls;

namespace Ixbelio.Daq
{
    public class CalibrationSetupViewModel : WindowViewModel 
    {
        public CalibrationSetupViewModel(Measurement.Measurement pressure, IList<CalDevice> devices) 
        {
            // Sources is loaded here and reloaded only by SetupSources.
            Sources = PressureSourcesInfo.GetPressureSourcesInfo(true, true);

            Fullscale = pressure;

            // A voltage full scale cannot be calibrated here: CanCal stays false, and
            // PressureValues and NumPoints stay at null and 0.
            if (Fullscale is Voltage)
            {
                FSDisplay = "Voltage";
                CanCal = false;
            }
            else
            {
                FSDisplay = Fullscale.ToString();
                CanCal = true;

                // Only gauge and differential full scales can go below zero, so only they can take
                // the negative set-point default from the user options.
                IsDiff = (FSPressure.Type == PressureType.Gauge || FSPressure.Type == PressureType.Differential);
                NegativePressures = IsDiff && UserOptions.CalNegativePressures;
                PressureValues = new ObservableCollection<EditablePressure>();
                // This is assigned last because the NumPoints setter fills PressureValues, which
                // must exist by then. The NegativePressures assignment above also calls
                // CreatePressures, but NumPoints is still 0 then, so that call returns at once. If
                // the option is 0, the setter sees no change and the list stays empty.
                NumPoints = UserOptions.CalNumPoints;
            }

            // Root of the device tree. Each device kind gets its own branch only when the input
            // holds at least one device of that kind; branches are added as scanners, transducers,
            // then DAQ sensors, and each is expanded one level.
            _devices = new CheckedTreeViewModel();

            var scanners = devices.OfType<ScannerModule>();

            if (scanners.Count() > 0)
            {
                var scannerDevices = new DeviceTypeTreeViewModel(typeof(Scanner), scanners);

                _devices.Items.Add(scannerDevices);
                scannerDevices.RecursiveExpand(1);

            }

            // Transducer branches are built from the Transducer of each TransducerSensor, not from
            // the sensor itself.
            var transducers = devices.OfType<TransducerSensor>().Select(s => s.Transducer);

            if (transducers.Count() > 0)
            {
                var transducerDevices = new DeviceTypeTreeViewModel(typeof(Transducer), transducers);

                _devices.Items.Add(transducerDevices);
                transducerDevices.RecursiveExpand(1);
            }

            var daqs = devices.OfType<DaqSensor>();

            if (daqs.Count() > 0)
            {
                var daqDevices = new DeviceTypeTreeViewModel(typeof(Daq), daqs);

                _devices.Items.Add(daqDevices);
                daqDevices.RecursiveExpand(1);
            }
        }

        /// <summary>
        /// The constructor adds every root item as a DeviceTypeTreeViewModel, so this cast holds.
        /// </summary>
        public IEnumerable<DeviceTypeTreeViewModel> Devices
        {
            get
            {
                return _devices.Items.Cast<DeviceTypeTreeViewModel>();
            }
        }

        /// <summary>
        /// True as soon as any device-type branch reports Dirty; false for an empty tree.
        /// </summary>
        public bool Dirty
        {
            get
            {
                foreach (var deviceType in Devices)
                {
                    if (deviceType.Dirty)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public IEnumerable<PressureSourceInfo> Sources
        {
            get;
            private set;
        }

        public Measurement.Measurement Fullscale
        {
            get;
            private set;
        }

        /// <summary>
        /// Null when Fullscale is not a Pressure, for example a Voltage.
        /// </summary>
        public Pressure FSPressure
        {
            get
            {
                return Fullscale as Pressure;
            }
        }

        public string FSDisplay
        {
            get;
            private set;
        }

        public bool IsDiff
        {
            get;
            private set;
        }

        public Unit Unit
        {
            get
            {
                return Fullscale.Unit;
            }
        }

        /// <summary>
        /// Returns Unknown for a non-pressure full scale, so callers need not null-check
        /// FSPressure.
        /// </summary>
        public PressureType PressureType
        {
            get
            {
                if (FSPressure != null)
                {
                    return FSPressure.Type;
                }
                else
                {
                    return PressureType.Unknown;
                }
            }
        }

        /// <summary>
        /// Unit label attached to each generated set point; empty for a non-pressure full scale.
        /// </summary>
        public string UnitText
        {
            get
            {
                if (FSPressure != null)
                {
                    return FSPressure.DisplayUnit;
                }
                else
                {
                    return "";
                }
            }
        }

        public bool CanCal
        {
            get;
            private set;
        }

        private CheckedTreeViewModel _devices;

        private PressureSourceInfo _source;
        /// <summary>
        /// Notifies only on a real change. The chosen source feeds CalibrateReady and
        /// GetPressureSource.
        /// </summary>
        public PressureSourceInfo Source
        {
            get
            {
                return _source;
            }
            set
            {
                if (_source == value)
                {
                    return;
                }

                _source = value;

                NotifyPropertyChanged("Source");
            }
        }

        public ObservableCollection<EditablePressure> PressureValues
        {
            get;
            private set;
        }

        private int _numPoints;
        /// <summary>
        /// Each of the three generation settings notifies, then rebuilds PressureValues from
        /// scratch using its new value and the other two current values. Any edits the user made to
        /// the list are discarded, unless the point count is below 2, in which case the list is
        /// kept.
        /// </summary>
        public int NumPoints 
        {
            get
            {
                return _numPoints;
            }
            set
            {
                if (_numPoints == value)
                {
                    return;
                }

                _numPoints = value;

                NotifyPropertyChanged("NumPoints");

                CreatePressures(value, NegativePressures, UpDown);
            }
        }

        private bool _negativePressures;
        public bool NegativePressures
        {
            get
            {
                return _negativePressures;
            }
            set
            {
                if (_negativePressures == value)
                {
                    return;
                }

                _negativePressures = value;

                NotifyPropertyChanged("NegativePressures");

                CreatePressures(NumPoints, value, UpDown);
            }
        }

        private bool _upDown;
        public bool UpDown
        {
            get
            {
                return _upDown;
            }
            set
            {
                if (_upDown == value)
                {
                    return;
                }

                _upDown = value;

                NotifyPropertyChanged("UpDown");

                CreatePressures(NumPoints, NegativePressures, value);
            }
        }

        private RelayCommand _goCommand;
        /// <summary>
        /// Created on first access. Executing it raises CalStarted, and it can execute only while
        /// CalibrateReady holds.
        /// </summary>
        public ICommand GoCommand
        {
            get
            {
                if (_goCommand == null)
                {
                    _goCommand = new RelayCommand(x =>
                        {
                            OnCalStarted();
                        },
                    x =>
                        {
                            return CalibrateReady;
                        });
                }

                return _goCommand;
            }
        }

        private RelayCommand _sourcesCommand;
        public ICommand SourcesCommand
        {
            get
            {
                if (_sourcesCommand == null)
                {
                    _sourcesCommand = new RelayCommand(x =>
                    {
                        SetupSources();
                    });
                }

                return _sourcesCommand;
            }
        }

        /// <summary>
        /// Needs a selected source and a true RecursiveIsChecked from the device tree.
        /// </summary>
        private bool CalibrateReady
        {
            get
            {
                return Source != null && _devices.RecursiveIsChecked();
            }
        }

        /// <summary>
        /// Collects checked calibration items in the order transducers, scanner sensors, DAQ
        /// sensors, which differs from the tree's branch order.
        /// </summary>
        public IList<CalTreeViewModel> GetCheckedDeviceCals()
        {
            var result = new List<CalTreeViewModel>();
            result.AddRange(_devices.GetCheckedItems<TransducerCalTreeViewModel>());
            result.AddRange(_devices.GetCheckedItems<ScannerSensorCalTreeViewModel>());
            result.AddRange(_devices.GetCheckedItems<DaqSensorCalTreeViewModel>());

            return result;
        }

        /// <summary>
        /// Converts each set point, including user edits to Value, into a Pressure using the full
        /// scale's PressureUnit and PressureType; the Unit text of EditablePressure is not used.
        /// Needs Fullscale to be a Pressure.
        /// </summary>
        public IList<Pressure> GetPressures()
        {
            var result = new List<Pressure>(PressureValues.Count);
            for (int i = 0; i < PressureValues.Count; i++)
            {
                result.Add(new Pressure(PressureValues[i].Value, FSPressure.PressureUnit, PressureType));
            }
            return result;
        }

        /// <summary>
        /// Creates a source for the selected Source and reads one pressure from it, so
        /// communication problems surface here. Returns the connected source, the reconnect
        /// dialog's Source after a refused MS903x connection, or null after any other error, which
        /// has already been shown to the user.
        /// </summary>
        public async Task<PressureSource> GetPressureSource()
        {
            PressureSource pSource = null;
            try
            {
                pSource = await PressureSource.CreatePressureSource(Source);
                await pSource.ReadPressure();
                return pSource;
            }
            catch (SocketException e)
            {
                // A refused connection to an MS903x controller opens the reconnect dialog instead
                // of an error message, and the dialog's Source is returned as is.
                if (e.SocketErrorCode == SocketError.ConnectionRefused && Source.Language == PressureSourceLanguage.MS903x)
                {
                    Reconnect903xViewModel reconnect = new Reconnect903xViewModel(Source);

                    WindowController.Show(reconnect, true);

                    return reconnect.Source;
                }
                else
                {
                    // The message shows the exception text after a blank line and a tab.
                    WindowController.Show(new MessageViewModel(string.Format("Error communicating with the pressure controller:{0}{0}\t{1}",
                        Environment.NewLine,
                        e.Message), "Error", MessageIcon.Error), true);
                    // A source created before the failure is disposed, because null is returned in
                    // its place.
                    if (pSource != null)
                    {
                        pSource.Dispose();
                    }
                }
            }
            catch (TimeoutException)
            {
                WindowController.Show(new MessageViewModel(string.Format("Error communicating with the pressure controller:{0}{0}\tNo response from controller.",
                        Environment.NewLine), "Error", MessageIcon.Error), true);
                if (pSource != null)
                {
                    pSource.Dispose();
                }
            }
            catch (Exception e)
            {
                WindowController.Show(new MessageViewModel(string.Format("Error communicating with the pressure controller:{0}{0}\t{1}",
                        Environment.NewLine,
                        e.Message), "Error", MessageIcon.Error), true);
                if (pSource != null)
                {
                    pSource.Dispose();
                }
            }
            return null;
        }

        public event EventHandler CalStarted;
        /// <summary>
        /// Raises CalStarted with this view model as sender; does nothing without subscribers.
        /// </summary>
        private void OnCalStarted()
        {
            if (CalStarted != null)
            {
                CalStarted(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// One editable set point. Value can be changed from the view, and Unit is display text
        /// only. ToString joins them with a space, so value 0.5 with unit text U gives "0.5 U".
        /// </summary>
        public class EditablePressure
        {
            public double Value { get; set; }

            public string Unit { get; set; }

            public EditablePressure(double value, string unit)
            {
                Value = value;
                Unit = unit;
            }

            public override string ToString()
            {
                return string.Format("{0} {1}", Value.ToString(), Unit);
            }
        }

        /// <summary>
        /// Rebuilds PressureValues for numPressures points. With negativeValues the sequence starts
        /// at -Fullscale or at a vacuum limit; otherwise it starts at a lowest value that depends
        /// on the pressure type. With upDown the points rise to full scale and fall back again;
        /// without it they only rise. Computed values are rounded to two decimals.
        /// </summary>
        public void CreatePressures(int numPressures, bool negativeValues, bool upDown)
        {
            // Fewer than two points leave the current list untouched.
            if (numPressures < 2)
            {
                return;
            }

            this.PressureValues.Clear();

            if (negativeValues)
            {
                // The vacuum limit is -13.5 for psi and -0.9 for any other unit; lower points are
                // held at or above it.
                double negMinPressure; //vacuum limit
                if (Unit.Equals(PressureUnit.Psi))
                {
                    negMinPressure = -13.5;
                }
                else
                {
                    negMinPressure = -0.9;
                }

                // Full scales under 1 bar gauge are swept symmetrically around zero. Larger ones
                // start at the vacuum limit instead.
                if (Fullscale < new Pressure(1, PressureUnit.Bar, PressureType.Gauge))
                {
                    if (upDown)
                    {
                        // Two and three up-down points: Fullscale 0.5 bar gives [-0.5, -0.5] and
                        // [-0.5, 0.5, -0.5]. A Fullscale of 0.95 bar would start at -0.9, because
                        // -0.95 is below the limit.
                        if (numPressures == 2)
                        {
                            double lower = -Fullscale.Value;
                            if (lower < negMinPressure)
                            {
                                lower = negMinPressure;
                            }
                            PressureValues.Add(new EditablePressure(lower, UnitText));
                            PressureValues.Add(new EditablePressure(lower, UnitText));
                        }
                        else if (numPressures == 3)
                        {
                            double lower = -Fullscale.Value;
                            if (lower < negMinPressure)
                            {
                                lower = negMinPressure;
                            }
                            PressureValues.Add(new EditablePressure(lower, UnitText));
                            PressureValues.Add(new EditablePressure(Fullscale.Value, UnitText));
                            PressureValues.Add(new EditablePressure(lower, UnitText));
                        }
                        else
                        {
                            // lastIndex points rise evenly from -Fullscale to +Fullscale, then the
                            // same points fall back. For 5 points at 0.5 bar, lastIndex is 3 and
                            // increment is 0.5, giving -0.5, 0, 0.5, 0.5, 0, -0.5 before the
                            // duplicate is removed.
                            int lastIndex = (numPressures + 1) / 2;
                            double increment = 2 * Fullscale.Value / (lastIndex - 1);
                            for (int i = 0; i < lastIndex; i++)
                            {
                                double val = Math.Round((-Fullscale.Value + i * increment), 2);
                                if (val < negMinPressure)
                                {
                                    val = negMinPressure;
                                }
                                PressureValues.Add(new EditablePressure(val, UnitText));
                            }
                            for (int j = lastIndex - 1; j >= 0; j--)
                            {
                                double val = Math.Round((-Fullscale.Value + j * increment), 2);
                                if (val < negMinPressure)
                                {
                                    val = negMinPressure;
                                }
                                PressureValues.Add(new EditablePressure(val, UnitText));
                            }
                            if (numPressures % 2 == 1) //remove duplicate peak value for odd num points
                            {
                                // Index numPressures / 2 is the first peak: index 2 of the six
                                // values for 5 points, leaving -0.5, 0, 0.5, 0, -0.5. Even counts
                                // keep both peaks, so 4 points at 0.5 give -0.5, 0.5, 0.5, -0.5.
                                PressureValues.RemoveAt(numPressures / 2);
                            }
                        }
                    }
                    else
                    {
                        // Single sweep, symmetric about zero, in steps of Fullscale / half. For
                        // example, 5 points at 0.5 bar give -0.5, -0.25, 0, 0.25, 0.5, and 4
                        // points give the same without 0.
                        int half = numPressures / 2;
                        for (int i = half; i > 0; i--)
                        {
                            double value = Math.Round(Fullscale.Value * ((float)(-i) / (float)half), 2);
                            if (value < negMinPressure)
                            {
                                value = negMinPressure;
                            }
                            PressureValues.Add(new EditablePressure(value, UnitText));
                        }
                        if (numPressures % 2 != 0) //add 0 for odd num points
                        {
                            PressureValues.Add(new EditablePressure(0, UnitText));
                        }
                        for (int i = 1; i <= half; i++)
                        {
                            double value = Math.Round(Fullscale.Value * ((float)i / (float)half), 2);
                            PressureValues.Add(new EditablePressure(value, UnitText));
                        }
                    }
                }
                else //for 1 bar and above
                {
                    double step;
                    if (upDown)
                    {
                        if (numPressures > 3)
                        {
                            // (numPressures - 1) / 2 is integer division, so 5 and 6 points both
                            // use a step of Fullscale / 2.
                            step = Fullscale.Value * (1.0 / ((numPressures - 1) / 2));
                        }
                        else
                        {
                            step = Fullscale.Value;
                        }
                    }
                    else
                    {
                        // Without up-down, n - 1 steps span the full scale, so the last point
                        // equals Fullscale.
                        step = Fullscale.Value * (1.0 / (numPressures - 1));
                    }

                    // Up-down points start and end at the vacuum limit. For example, 5 points at 2
                    // bar give -0.9, 1, 2, 1, -0.9, while 6 points repeat the peak: -0.9, 1, 2, 2,
                    // 1, -0.9.
                    if (upDown)
                    {
                        PressureValues.Add(new EditablePressure(negMinPressure, UnitText));
                        for (int i = 1; i <= numPressures / 2 - 1; i++)
                        {
                            PressureValues.Add(new EditablePressure(Math.Round(i * step, 2), UnitText));
                        }
                        if (numPressures % 2 != 0)
                        {
                            PressureValues.Add(new EditablePressure(Math.Round((numPressures / 2) * step, 2), UnitText));
                        }
                        for (int i = numPressures / 2 - 1; i >= 1; i--)
                        {
                            PressureValues.Add(new EditablePressure(Math.Round(i * step, 2), UnitText));
                        }
                        PressureValues.Add(new EditablePressure(negMinPressure, UnitText));
                    }
                    else
                    {
                        // The vacuum limit takes the place of the zero point. For example, 4
                        // points at 3 bar give -0.9, 1, 2, 3.
                        PressureValues.Add(new EditablePressure(negMinPressure, UnitText));
                        for (int i = 1; i < numPressures; i++)
                        {
                            PressureValues.Add(new EditablePressure(Math.Round(i * step, 2), UnitText));
                        }
                    }
                }
            }
            else
            {
                double lowestValue;
                // For absolute pressure the first point is never zero. The thresholds compare the
                // raw Fullscale.Value whatever its unit; above 2, only bar uses 0.1 and any other
                // unit uses 1.
                if (PressureType == PressureType.Absolute)
                {
                    if (Fullscale.Value <= 0.5)
                    {
                        lowestValue = 0.1;
                    }
                    else if (Fullscale.Value <= 2)
                    {
                        lowestValue = 0.25;
                    }
                    else if (Unit.Equals(PressureUnit.Bar))
                    {
                        lowestValue = 0.1;
                    }
                    else
                    {
                        lowestValue = 1;
                    }
                }
                else
                {
                    lowestValue = 0;
                }
                // Only the first point (and, with upDown, the last) is lowestValue; the others are
                // multiples of step counted from zero. For example, 5 absolute points at 10 psi
                // give 1, 2.5, 5, 7.5, 10.
                PressureValues.Add(new EditablePressure(lowestValue, UnitText));

                double step;
                if (upDown)
                {
                    // This uses the same integer-division step as the negative branch; 3 points
                    // give a step of Fullscale.
                    step = Fullscale.Value * (1.0 / ((numPressures - 1) / 2));
                }
                else
                {
                    step = Fullscale.Value * (1.0 / (numPressures - 1));
                }

                // For example, 5 gauge points at a full scale of 10 give 0, 5, 10, 5, 0. With 2
                // points neither loop runs, and the result is lowestValue twice.
                if (upDown)
                {
                    for (int i = 1; i <= numPressures / 2 - 1; i++)
                    {
                        PressureValues.Add(new EditablePressure(Math.Round(i * step, 2), UnitText));
                    }
                    if (numPressures % 2 != 0)
                    {
                        PressureValues.Add(new EditablePressure(Math.Round((numPressures / 2) * step, 2), UnitText));
                    }
                    for (int i = numPressures / 2 - 1; i >= 1; i--)
                    {
                        PressureValues.Add(new EditablePressure(Math.Round(i * step, 2), UnitText));
                    }
                    PressureValues.Add(new EditablePressure(lowestValue, UnitText));
                }
                else
                {
                    for (int i = 1; i < numPressures; i++)
                    {
                        PressureValues.Add(new EditablePressure(Math.Round(i * step, 2), UnitText));
                    }
                }
            }
        }

        /// <summary>
        /// Shows the pressure source setup window, then reloads Sources and raises a change
        /// notification so bindings on Sources refresh.
        /// </summary>
        private void SetupSources()
        {
            WindowController.Show(new PressureSourcesSetupViewModel(), true);
            Sources = PressureSourcesInfo.GetPressureSourcesInfo(true, true);
            NotifyPropertyChanged("Sources");
        }
    }
}
