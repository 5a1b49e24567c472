// Stand-in for SciChart v3's chart surface: draws each visible series as a polyline scaled to the axis
// ranges, with the axis titles and range ends; redraws ten times a second while loaded.
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.Axes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Abt.Controls.SciChart.Visuals
{
    public class SciChartSurface : Control
    {
        public static readonly DependencyProperty SeriesSourceProperty = Register<IEnumerable<IChartSeriesViewModel>>("SeriesSource");
        public static readonly DependencyProperty XAxisTitleProperty = Register<string>("XAxisTitle");
        public static readonly DependencyProperty YAxisTitleProperty = Register<string>("YAxisTitle");
        public static readonly DependencyProperty XAutoRangeProperty = Register<AutoRange>("XAutoRange");
        public static readonly DependencyProperty YAutoRangeProperty = Register<AutoRange>("YAutoRange");
        public static readonly DependencyProperty XVisibleRangeProperty = Register<DoubleRange>("XVisibleRange");
        public static readonly DependencyProperty YVisibleRangeProperty = Register<DoubleRange>("YVisibleRange");

        private const double Pad = 40;
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };

        public SciChartSurface()
        {
            _timer.Tick += (s, e) => InvalidateVisual();
            Loaded += (s, e) => _timer.Start();
            Unloaded += (s, e) => _timer.Stop();
        }

        public IEnumerable<IChartSeriesViewModel> SeriesSource { get { return (IEnumerable<IChartSeriesViewModel>)GetValue(SeriesSourceProperty); } set { SetValue(SeriesSourceProperty, value); } }
        public string XAxisTitle { get { return (string)GetValue(XAxisTitleProperty); } set { SetValue(XAxisTitleProperty, value); } }
        public string YAxisTitle { get { return (string)GetValue(YAxisTitleProperty); } set { SetValue(YAxisTitleProperty, value); } }
        public AutoRange XAutoRange { get { return (AutoRange)GetValue(XAutoRangeProperty); } set { SetValue(XAutoRangeProperty, value); } }
        public AutoRange YAutoRange { get { return (AutoRange)GetValue(YAutoRangeProperty); } set { SetValue(YAutoRangeProperty, value); } }
        public DoubleRange XVisibleRange { get { return (DoubleRange)GetValue(XVisibleRangeProperty); } set { SetValue(XVisibleRangeProperty, value); } }
        public DoubleRange YVisibleRange { get { return (DoubleRange)GetValue(YVisibleRangeProperty); } set { SetValue(YVisibleRangeProperty, value); } }

        private static DependencyProperty Register<T>(string name)
        {
            return DependencyProperty.Register(name, typeof(T), typeof(SciChartSurface),
                new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.AffectsRender));
        }

        protected override void OnRender(DrawingContext dc)
        {
            var series = (SeriesSource ?? new IChartSeriesViewModel[0]).Where(s => s.RenderSeries.IsVisible)
                .Select(s => new { Pen = new Pen(new SolidColorBrush(s.RenderSeries.SeriesColor), 1), Points = Points(s.DataSeries) }).ToList();
            var all = series.SelectMany(s => s.Points).ToList();
            DoubleRange x = Range(XVisibleRange, XAutoRange, all.Select(p => p.X));
            DoubleRange y = Range(YVisibleRange, YAutoRange, all.Select(p => p.Y));
            var plot = new Rect(Pad, Pad / 2, Math.Max(0, ActualWidth - 1.5 * Pad), Math.Max(0, ActualHeight - 1.5 * Pad));

            dc.DrawRectangle(Background, new Pen(Foreground, 1), plot);
            Text(dc, YAxisTitle, 0, 0);
            Text(dc, y.Max.ToString("G4"), 0, plot.Top);
            Text(dc, y.Min.ToString("G4"), 0, plot.Bottom - FontSize);
            Text(dc, x.Min.ToString("G4"), plot.Left, plot.Bottom);
            Text(dc, x.Max.ToString("G4"), plot.Right - 3 * FontSize, plot.Bottom);
            Text(dc, XAxisTitle, plot.Left + plot.Width / 2, plot.Bottom + FontSize);

            dc.PushClip(new RectangleGeometry(plot));
            foreach (var s in series.Where(s => s.Points.Length > 1))
            {
                var line = new StreamGeometry();
                using (StreamGeometryContext c = line.Open())
                {
                    c.BeginFigure(Scale(s.Points[0], plot, x, y), false, false);
                    c.PolyLineTo(s.Points.Skip(1).Select(p => Scale(p, plot, x, y)).ToList(), true, false);
                }
                dc.DrawGeometry(null, s.Pen, line);
            }
            dc.Pop();
        }

        private static Point[] Points(IDataSeries data)
        {
            lock (data.SyncRoot)
                return Enumerable.Range(0, data.Count)
                    .Select(i => new Point(Convert.ToDouble(data.XValues[i]), Convert.ToDouble(data.YValues[i]))).ToArray();
        }

        /// <summary>
        /// Once is handled like Never in this stub: a given range is kept, and with no range the
        /// data are fitted again on every draw. This is unlike SciChart, where Once fits the data a
        /// single time and then keeps that range.
        /// </summary>
        private static DoubleRange Range(DoubleRange given, AutoRange autoRange, IEnumerable<double> values)
        {
            if (given != null && autoRange != AutoRange.Always)
                return given;
            double min = values.DefaultIfEmpty(0).Min(), max = values.DefaultIfEmpty(1).Max();
            return max > min ? new DoubleRange(min, max) : new DoubleRange(min - 0.5, min + 0.5);
        }

        private static Point Scale(Point p, Rect plot, DoubleRange x, DoubleRange y)
        {
            return new Point(plot.Left + (p.X - x.Min) / (x.Max - x.Min) * plot.Width,
                plot.Bottom - (p.Y - y.Min) / (y.Max - y.Min) * plot.Height);
        }

        private void Text(DrawingContext dc, string text, double x, double y)
        {
            if (!string.IsNullOrEmpty(text))
                dc.DrawText(new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Foreground,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
        }
    }
}
