/*
 * Draws time-stamped readings as a SciChart line chart with one XY series per named channel, and
 * adds axis range modes, two time cursors and CSV export. Subclasses call AddSeries and
 * RemoveSeries, which keep a name-keyed dictionary and the bound observable collection in step.
 * AddPoint and AddPoints find the series by the point's name, append the point and widen
 * MinTime/MaxTime. The first data after construction applies AutoRange and stamps AcqTime. In the
 * scrolling modes a 100 ms timer dispatches ScrollToEnd to the UI, which moves XRange to follow
 * MaxTime. Scroll time, full-range mode and minor grid are written back to application settings
 * when they change.
 */
using Abt.Controls.SciChart;
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.RenderableSeries;
using Ixbelio.Framework;
using Ixbelio.Measurement;
using Ixbelio.Utilities;
using Ixbelio.WpfControls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace Ixbelio.Daq
{
    public abstract class DevicesSciChartViewModel : DevicesChartViewModel
    {
        /// <summary>
        /// Index of the next palette entry. It grows only when a new name is added, so a series
        /// that is re-added keeps its old color and uses no new slot.
        /// </summary>
        private int _color;
        /// <summary>
        /// Name-to-series lookup that mirrors SeriesViewModels. AddSeries and RemoveSeries must be
        /// the only writers so the two stay consistent.
        /// </summary>
        private Dictionary<string, IChartSeriesViewModel> _seriesViewModels;
        private string _xtitle;
        private string _ytitle;
        private bool? _xAutoRange;
        private bool? _yAutoRange;
        private DoubleRange _xRange;
        private DoubleRange _yRange;

        private double _t1;
        private double _t2;
        private bool _showT1;
        private bool _showT2;

        /// <summary>
        /// MinTime of -1 means no point has been appended yet. The first appended point replaces
        /// it, and ScrollToEnd uses it as the left limit of the window.
        /// </summary>
        public double MinTime { get; private set; }
        public double MaxTime { get; private set; }

        private Random _random = new Random();

        public DevicesSciChartViewModel(Unit unit, int timeRange, bool closeOnEmpty, ObservableCollection<DeviceDataViewModel> devicesData)
            : base(unit, timeRange, closeOnEmpty, devicesData)
        {
            _seriesViewModels = new Dictionary<string, IChartSeriesViewModel>();

            this.SeriesViewModels = new ObservableCollection<IChartSeriesViewModel>();

            // Sentinels: MaxTime starts at 0 and MinTime at -1 until data arrives. ClearPoints()
            // restores both.
            MaxTime = 0;
            MinTime = -1;

            ShowMinorGrid = Properties.Settings.Default.chartMinorGrid;

            // The _timer field initializer runs before this body, so the timer exists here.
            // AutoReset keeps it firing every 100 ms until Range stops it.
            _timer.Elapsed += _timer_Elapsed;
            _timer.AutoReset = true;
        }

        public ObservableCollection<IChartSeriesViewModel> SeriesViewModels { get; private set; }

        /// <summary>
        /// On the first call, while _start is true, the range mode is applied and AcqTime is
        /// recorded for the default file name. A point whose name has no series throws
        /// KeyNotFoundException from the dictionary, and a null Time throws when .Value is read.
        /// </summary>
        public override void AddPoint(DataPoint point)
        {
            if (_start)
            {
                AutoRange();
                _start = false;
                AcqTime = DateTime.Now;
            }

            var series = _seriesViewModels[point.Name];
            (series.DataSeries as IXyDataSeries<double, double>).Append(point.Time.Value, point.Value);
            // MinTime is taken only once, from the first point appended after the sentinel.
            // MaxTime only ever grows: points at 3, 5 and 4 s give MinTime 3 and MaxTime 5.
            if (MinTime < 0) MinTime = point.Time.Value;
            if (point.Time.Value > MaxTime) MaxTime = point.Time.Value;
        }

        /// <summary>
        /// Toggles visibility. If any series is hidden, all are shown; if all are visible, all are
        /// hidden. With no series the else branch runs and changes nothing.
        /// </summary>
        public override void SelectAll()
        {
            if(SeriesViewModels.Where(x => !x.RenderSeries.IsVisible).Count() > 0)
            {
                foreach(var series in SeriesViewModels)
                {
                    series.RenderSeries.IsVisible = true;
                }
            }
            else
            {
                foreach (var series in SeriesViewModels)
                {
                    series.RenderSeries.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Batch form of AddPoint. The points may belong to different series and are appended in
        /// list order, with the same first-call range setup.
        /// </summary>
        public override void AddPoints(IList<DataPoint> points)
        {
            if (_start)
            {
                AutoRange();
                _start = false;
                AcqTime = DateTime.Now;
            }

            foreach (var point in points)
            {
                var series = _seriesViewModels[point.Name];
                (series.DataSeries as IXyDataSeries<double, double>).Append(point.Time.Value, point.Value);

                if (MinTime < 0) MinTime = point.Time.Value;

                if (point.Time.Value > MaxTime)
                {
                    MaxTime = point.Time.Value;                   
                }
            }
        }

        /// <summary>
        /// Empties one series but leaves MinTime and MaxTime as they were, so the scroll window
        /// still reflects the removed data.
        /// </summary>
        public override void ClearPoints(string seriesName)
        {
            var series = _seriesViewModels[seriesName];
            series.DataSeries.Clear();
        }

        /// <summary>
        /// Resets the time sentinels so the next point sets MinTime and MaxTime again. _start is
        /// not reset, so the range mode is not reapplied.
        /// </summary>
        public override void ClearPoints()
        {
            foreach (var series in SeriesViewModels)
            {
                series.DataSeries.Clear();
            }

            MaxTime = 0;
            MinTime = -1;
        }

        public override Boolean IsAutoScale
        {
            get
            {
                return true;
            }
        }
        
        /// <summary>
        /// Creates a fresh empty series. If the name already exists, the old series and its data
        /// are dropped and its color is reused. Otherwise the next of the 64 palette colors is
        /// used, and after that a random opaque color whose channels each run from 0 to 254.
        /// </summary>
        protected void AddSeries(string name)
        {
            XyDataSeries<double, double> dataSeries = new XyDataSeries<double, double>();
            dataSeries.SeriesName = name;

            Color color;
            ChartSeriesViewModel seriesViewModel;

            if (_seriesViewModels.ContainsKey(name))
            {
                color = _seriesViewModels[name].RenderSeries.SeriesColor;
                // Removing first keeps the Dictionary.Add below from throwing on a duplicate key.
                RemoveSeries(name);
            }
            else
            {
                // Post-increment: the first new series gets index 0 (Blue) and leaves _color at 1.
                // The 65th new series gets index 64 and falls to a random color.
                int colorIndex = _color++;

                if (colorIndex < ChannelColors.Length)
                {
                    color = ChannelColors[colorIndex].Color;                    
                }
                else
                {
                    color = Color.FromRgb((byte)_random.Next(255), (byte)_random.Next(255), (byte)_random.Next(255));
                }
            }

            FastLineRenderableSeries rs = new FastLineRenderableSeries();
            rs.SeriesColor = color;

            seriesViewModel = new ChartSeriesViewModel(dataSeries, rs);

            _seriesViewModels.Add(name, seriesViewModel);
            SeriesViewModels.Add(seriesViewModel);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown name. The palette index is not given back, so
        /// later series do not reuse the color.
        /// </summary>
        protected void RemoveSeries(string name)
        {
            var seriesViewModel = _seriesViewModels[name];

            _seriesViewModels.Remove(name);
            SeriesViewModels.Remove(seriesViewModel);
        }

        /// <summary>
        /// Writes a CSV with one "Time [s],name" column pair per series, in dictionary order. Row i
        /// holds the i-th point of each series. Shorter series are padded with empty pairs: series
        /// A with 3 points and B with 1 give 3 rows, and rows 2 and 3 end B with ",,". Every line
        /// ends with a trailing comma.
        /// </summary>
        protected override async Task SaveAs()
        {
            using (var writer = CreateDataFile())
            {
                // CreateDataFile returns null when the user cancels the dialog. A using block over
                // null disposes nothing.
                if (writer == null)
                {
                    return;
                }

                //write headers
                foreach (var kvp in _seriesViewModels)
                {
                    await writer.WriteAsync($"Time [s],{kvp.Key},");
                }
                await writer.WriteLineAsync();

                //write data
                int maxPoints = _seriesViewModels.Select(kvp => kvp.Value).Select(s => s.DataSeries.Count).DefaultIfEmpty().Max();
                for (int i = 0; i < maxPoints; i++)
                {
                    foreach (var kvp in _seriesViewModels)
                    {
                        var dataSeries = kvp.Value.DataSeries;
                        if (i < dataSeries.Count)
                        {
                            // Invariant formatting keeps '.' as the decimal mark in every culture,
                            // so numbers never add stray commas to the CSV columns.
                            await writer.WriteAsync(FormattableString.Invariant($"{dataSeries.XValues[i]},{dataSeries.YValues[i]},"));
                        }
                        else
                        {
                            await writer.WriteAsync(",,");
                        }
                    }
                    await writer.WriteLineAsync();
                }
            }
        }

        public string XTitle
        {
            get
            {
                return _xtitle;
            }
            // Raises a change notification only when the value actually differs.
            set
            {
                if (_xtitle == value)
                {
                    return;
                }

                _xtitle = value;

                NotifyPropertyChanged("XTitle");
            }
        }

        public string YTitle
        {
            get
            {
                return _ytitle;
            }
            set
            {
                if (_ytitle == value)
                {
                    return;
                }

                _ytitle = value;

                NotifyPropertyChanged("YTitle");
            }
        }

        /// <summary>
        /// Elapsed is raised on a thread-pool thread, so the handler has to marshal to the UI
        /// before touching bound properties.
        /// </summary>
        System.Timers.Timer _timer = new System.Timers.Timer(100);

        /// <summary>
        /// Width of the scrolling time window in seconds, loaded from settings. The setter has no
        /// equality check, so every assignment notifies and saves the settings.
        /// </summary>
        private double _scorllRange_s = Properties.Settings.Default.chartScollTime;
        public double ScrollRange_s
        {
            get
            {
                return _scorllRange_s;
            }
            set
            {
                _scorllRange_s = value;
                Properties.Settings.Default.chartScollTime = value;
                NotifyPropertyChanged("ScrollRange_s");
                Properties.Settings.Default.Save();
            }
        }

        public bool? XAutoRange
        {
            get
            {
                return _xAutoRange;
            }
            set
            {
                _xAutoRange = value;
                NotifyPropertyChanged("XAutoRange");
            }
        }

        public bool? YAutoRange
        {
            get
            {
                return _yAutoRange;
            }
            set
            {
                _yAutoRange = value;
                NotifyPropertyChanged("YAutoRange");
            }
        }

        /// <summary>
        /// ScrollToEnd rewrites this range on every timer tick in the scrolling modes. Range only
        /// toggles the auto-range flags and does not touch it.
        /// </summary>
        public DoubleRange XRange
        {
            get
            {
                return _xRange;
            }
            set
            {
                _xRange = value;
                NotifyPropertyChanged("XRange");
            }
        }

        public DoubleRange YRange
        {
            get
            {
                return _yRange;
            }
            set
            {
                _yRange = value;
                NotifyPropertyChanged("YRange");
            }
        }

        private bool _autoRangeFull = Properties.Settings.Default.chartRangeFull;
        public bool AutoRangeFull
        {
            get
            {
                return _autoRangeFull;
            }
            // A real change re-applies AutoRange straight away, switching between full and
            // scrolling mode before the setting is saved.
            set
            {
                if (_autoRangeFull == value)
                {
                    return;
                }

                _autoRangeFull = value;
                Properties.Settings.Default.chartRangeFull = value;
                NotifyPropertyChanged("AutoRangeFull");
                AutoRange();
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Has no field of its own; it reads and writes the application setting directly, and a
        /// write saves only when the value changes.
        /// </summary>
        public bool ShowMinorGrid
        {
            get
            {
                return Properties.Settings.Default.chartMinorGrid;
            }
            set
            {
                if (Properties.Settings.Default.chartMinorGrid == value)
                {
                    return;
                }
                Properties.Settings.Default.chartMinorGrid = value;
                NotifyPropertyChanged("ShowMinorGrid");
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Set once the first data is added. It makes AddPoint and AddPoints apply AutoRange and
        /// stamp AcqTime only once per chart.
        /// </summary>
        private bool _start = true;

        private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Sends ScrollToEnd through WindowController.Dispatch, so XRange is updated from the
            // dispatching context and not from the timer thread.
            WindowController.Dispatch(new Action(()=>
            {
                ScrollToEnd();
            }));
        }

        /// <summary>
        /// Full: both axes auto-range and the timer stops. Scrolling: both axes are fixed and X
        /// follows the newest data. ScrollingFullY: X scrolls while Y auto-ranges. Any other value
        /// fixes both axes, stops the timer and leaves the current ranges in place. The scrolling
        /// modes also scroll once at once, so the view jumps without waiting 100 ms.
        /// </summary>
        public void Range(AxisRangeUpdate autoRange)
        {
            switch (autoRange)
            {
                case AxisRangeUpdate.Full:
                    XAutoRange = true;
                    YAutoRange = true;
                    _timer.Stop();
                    break;

                case AxisRangeUpdate.Scrolling:
                    XAutoRange = false;
                    YAutoRange = false;
                    if (!_timer.Enabled) _timer.Start();
                    ScrollToEnd();
                    break;

                case AxisRangeUpdate.ScrollingFullY:
                    XAutoRange = false;
                    YAutoRange = true;
                    if (!_timer.Enabled) _timer.Start();
                    ScrollToEnd();
                    break;

                default:
                    XAutoRange = false;
                    YAutoRange = false;
                    _timer.Stop();
                    break;
            }
        }

        /// <summary>
        /// Chooses between only two modes, Full or ScrollingFullY, based on AutoRangeFull. Plain
        /// Scrolling is reached only by calling Range directly.
        /// </summary>
        public void AutoRange()
        {
            if (AutoRangeFull)
            {
                Range(AxisRangeUpdate.Full);
                return;
            }

            Range(AxisRangeUpdate.ScrollingFullY);
        }

        /// <summary>
        /// Shows ScrollRange_s seconds plus a 10% margin beyond the newest point, but never starts
        /// before MinTime. With 10 s and MaxTime 25: border 1, max 26, min 15. If MinTime is 20,
        /// the range becomes 20 to 26. With no data (MinTime -1, MaxTime 0), min goes from -10 to
        /// -1.
        /// </summary>
        private void ScrollToEnd()
        {
            double border = ScrollRange_s * 0.1;
            double range = border + ScrollRange_s;
            double max = MaxTime + border;
            double min = max - range;
            if (min < MinTime) min = MinTime;
            XRange = new DoubleRange(min, max);
        }

        public double T1
        {
            get
            {
                return _t1;
            }
            // Also notifies DeltaT_s and DeltaT_Hz, because both are computed from T1 and T2 and
            // have no setters.
            set
            {
                _t1 = value;
                NotifyPropertyChanged("T1");
                NotifyPropertyChanged("DeltaT_s");
                NotifyPropertyChanged("DeltaT_Hz");
            }
        }

        public double T2
        {
            get
            {
                return _t2;
            }
            set
            {
                _t2 = value;
                NotifyPropertyChanged("T2");
                NotifyPropertyChanged("DeltaT_s");
                NotifyPropertyChanged("DeltaT_Hz");
            }
        }

        public bool ShowT1
        {
            get
            {
                return _showT1;
            }
            // ShowDelta is derived from both flags, so it must be notified whenever either one
            // changes.
            set
            {
                _showT1 = value;
                NotifyPropertyChanged("ShowT1");
                NotifyPropertyChanged("ShowDelta");
            }
        }

        public bool ShowT2
        {
            get
            {
                return _showT2;
            }
            set
            {
                _showT2 = value;
                NotifyPropertyChanged("ShowT2");
                NotifyPropertyChanged("ShowDelta");
            }
        }

        public bool ShowDelta
        {
            get
            {
                return ShowT1 && ShowT2;
            }
        }

        /// <summary>
        /// Signed difference with one decimal place: T1 = 2 and T2 = 4.5 give "2.5 s", and swapping
        /// them gives "-2.5 s".
        /// </summary>
        public string DeltaT_s
        {
            get
            {
                return String.Format("{0:F1} s", (T2 - T1));
            }
        }

        /// <summary>
        /// Frequency of the cursor interval, always positive: a 2.5 s gap gives "0.40 Hz". When T1
        /// equals T2, double division gives infinity instead of throwing.
        /// </summary>
        public string DeltaT_Hz
        {
            get
            {
                return String.Format("{0:F2} Hz", (Math.Abs(1/(T2 - T1))));
            }
        }

        /// <summary>
        /// Shows a save dialog preset to "Name, date, time" joined by the user's word separator and
        /// based on AcqTime. It returns an open writer, or null if the user cancels. If the file
        /// cannot be opened, an OK/Cancel error is shown: OK opens the dialog again and Cancel
        /// returns null.
        /// </summary>
        private StreamWriter CreateDataFile()
        {
            FileDialog dlg;
            while (true)
            {
                dlg = WindowController.CreateFileDialog(FileDialogType.Save);

                dlg.CheckFileExists = false;

                var today = this.AcqTime.ToString("yyyy-MM-dd");
                var now = this.AcqTime.ToString("HH-mm-ss");
                dlg.FileName = $"{this.Name}{UserOptions.FileWordSeparator}{today}{UserOptions.FileWordSeparator}{now}";

                dlg.Title = "Save Data As";
                dlg.DefaultExt = "csv";
                dlg.FilterIndex = 1;
                dlg.Filter = "CSV file|*.csv|All files|*.*";
                dlg.CheckPathExists = true;

                var showDialog = WindowController.ShowFileDialog(dlg);

                // A null or false result means the dialog was dismissed without choosing a file.
                if (!showDialog.HasValue || !showDialog.Value)
                {
                    return null;
                }

                try
                {
                    // This StreamWriter constructor creates the file or overwrites an existing
                    // one.
                    return new StreamWriter(dlg.FileName);
                }
                catch (Exception e)
                {
                    var message = new MessageViewModel(e.Message, "Error", MessageButtons.OKCancel, MessageIcon.Error, false);
                    WindowController.Show(message, ownerWindow: true);
                    if (!message.OK)
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Palette of 64 brushes, 8 per row, handed out in order to new series by AddSeries before
        /// it falls back to random colors.
        /// </summary>
        public static readonly SolidColorBrush[] ChannelColors = new SolidColorBrush[]
        {
            Brushes.Blue, Brushes.Red, Brushes.Green, Brushes.Orange, Brushes.Purple, Brushes.Brown, Brushes.Gray, Brushes.Magenta,
            Brushes.DarkBlue, Brushes.DarkRed, Brushes.DarkGreen, Brushes.DarkOrange, Brushes.Violet, Brushes.BurlyWood, Brushes.DarkGray, Brushes.DarkMagenta,
            Brushes.LightBlue, Brushes.Pink, Brushes.LightGreen, Brushes.Orchid, Brushes.DarkViolet, Brushes.Beige, Brushes.LightGray, Brushes.LightSalmon,
            Brushes.DarkSlateBlue, Brushes.DarkSalmon, Brushes.DarkSeaGreen, Brushes.OrangeRed, Brushes.PaleVioletRed, Brushes.Chocolate, Brushes.Black, Brushes.Maroon,
            Brushes.DodgerBlue, Brushes.Fuchsia, Brushes.Lime, Brushes.MistyRose, Brushes.DeepPink, Brushes.SaddleBrown, Brushes.SlateGray, Brushes.PeachPuff,
            Brushes.MidnightBlue, Brushes.MediumOrchid, Brushes.MediumSpringGreen, Brushes.RosyBrown, Brushes.Indigo, Brushes.Tan, Brushes.Silver, Brushes.PaleGoldenrod,
            Brushes.SlateBlue, Brushes.Tomato, Brushes.ForestGreen, Brushes.Firebrick, Brushes.SandyBrown, Brushes.DarkSlateGray, Brushes.Thistle, Brushes.HotPink,
            Brushes.Cyan, Brushes.Crimson, Brushes.Olive, Brushes.Chartreuse, Brushes.BlanchedAlmond, Brushes.DarkCyan, Brushes.MediumAquamarine, Brushes.LimeGreen
        };
    }
}
