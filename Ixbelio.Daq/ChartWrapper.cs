/*
 * Wraps a Windows Forms chart that has one chart area and a legend, exposes axis settings as
 * properties and manages line series by name. AddSeries gives each new name the next palette index
 * and stores it in the series Tag; adding a name again reuses that index. ChannelColor maps an
 * index back to a colour. Points reach their series through their Name. Legend clicks read the Tag
 * to hide a series by making it transparent, or to restore its colour.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;

using Ixbelio.Framework;

namespace Ixbelio.Daq {
   public class ChartWrapper {

      public ChartWrapper() {
         _chart = new Chart();
         _chart.MouseClick += _chart_MouseClick;
         _chart.MouseDoubleClick += _chart_MouseDoubleClick;

         _chartArea = new ChartArea() { BackColor = Color.White };

         // The Y title font is derived from the X title font, so both axes start with the same
         // regular font.
         _chartArea.AxisX.TitleFont = new Font(_chartArea.AxisX.TitleFont, FontStyle.Regular);
         _chartArea.AxisY.TitleFont = new Font(_chartArea.AxisX.TitleFont, FontStyle.Regular);
         _chartArea.AxisY.IsLabelAutoFit = true;
         _chart.ChartAreas.Add(_chartArea);

         // The title text matches _chart_MouseClick, where clicking the legend title or a legend
         // item toggles series visibility.
         _legend = new Legend() { TextWrapThreshold = 10, Title = "Click on a channel to show/hide it." };
         _chart.Legends.Add(_legend);
         _chart.BackColor = Color.Azure;


         if (_chartArea == null) return;

         // Replaces the regular fonts set above with a 16-point bold font on both axis titles,
         // keeping the font family of the X title.
         Font boldFont = new Font(_chartArea.AxisX.TitleFont.FontFamily, 16.0f, _chartArea.AxisX.TitleFont.Style | FontStyle.Bold);
         _chartArea.AxisX.TitleFont = boldFont;
         _chartArea.AxisY.TitleFont = boldFont;
      }


      public Chart Chart { get { return _chart; } }

      public void Dispatch(Action action) {
         WindowController.Dispatch(action);
      }

      public double XMaximum {
         get { return _chartArea.AxisX.Maximum; }
         set {
            _chartArea.AxisX.Maximum = value;
         }
      }

      public double XMinimum {
         get { return _chartArea.AxisX.Minimum; }
         set {
            _chartArea.AxisX.Minimum = value;
         }
      }

      /// <summary>
      /// Setting writes both the major tick interval and the axis label interval, so ticks and
      /// labels stay aligned; reading returns only the tick interval.
      /// </summary>
      public double XInterval {
         get { return _chartArea.AxisX.MajorTickMark.Interval; }
         set {
            _chartArea.AxisX.MajorTickMark.Interval = value;
            _chartArea.AxisX.Interval = value;
         }
      }

      public string XLabel {
         get { return _chartArea.AxisX.Title; }
         set {
            _chartArea.AxisX.Title = value;
         }
      }

      public double YMaximum {
         get { return _chartArea.AxisY.Maximum; }
         set {

            _chartArea.AxisY.Maximum = value;
         }
      }

      public double YMinimum {
         get { return _chartArea.AxisY.Minimum; }
         set {
            _chartArea.AxisY.Minimum = value;
         }
      }

      public double YInterval {
         get { return _chartArea.AxisY.MajorTickMark.Interval; }
         set {

            _chartArea.AxisY.MajorTickMark.Interval = value;
            _chartArea.AxisY.Interval = value;
         }
      }

      public string YLabel {
         get { return _chartArea.AxisY.Title; }
         set {
            _chartArea.AxisY.Title = value;
         }
      }



      /// <summary>
      /// Example: on an empty chart AddSeries("A") takes index 0 (Blue) and leaves _color at 1,
      /// then AddSeries("B") takes index 1 (Red). Calling AddSeries("A") again removes the old A
      /// with all its points and appends a new, empty A that keeps index 0. Its colour survives the
      /// rebuild, but it moves to the end of the collection.
      /// </summary>
      public Series AddSeries(string name) {
         int color;
         Series series;
         if (_chart.Series.IsUniqueName(name)) {
            color = _color++;
         } else {
            Series oldSeries = _chart.Series[name];
            color = (int)oldSeries.Tag;
            _chart.Series.Remove(oldSeries);
         }
         series = new Series() {
            Name        = name, 
            ChartType   = SeriesChartType.FastLine,
            Tag         = color
         };
         // An index past the palette gets a random colour, with Random.Next(255) giving 0 to 254
         // per channel; the colour itself isn't stored, so ChannelColor later picks a different
         // one.
         if (color < _channelColors.Length) {
            series.Color = _channelColors[color];
         } else {
            series.Color = Color.FromArgb(_random.Next(255), _random.Next(255), _random.Next(255));
         }
         _chart.Series.Add(series);
         return series;
      }

      public void ClearSeries(string name) {
         Series s = _chart.Series.FindByName(name);
         if (s != null) {
            s.Points.Clear();
         }
      }

      public void ClearAllSeries() {
         foreach (Series s in _chart.Series) {
            s.Points.Clear();
         }
      }

      /// <summary>
      /// Unlike ClearSeries, this makes no FindByName check before looking the series up by name.
      /// </summary>
      public void RemoveSeries(string name) {
         _chart.Series.Remove(_chart.Series[name]);
      }

      /// <summary>
      /// A point without a Time is dropped, and a point whose Name matches no series is ignored.
      /// </summary>
      public void AddPoint(DataPoint point) {
         Series series = _chart.Series.FindByName(point.Name);
         // This is going to happen for a bit while we are waiting for the new plot to build in the background.
         if (series != null) {
            if (point.Time.HasValue) {
               series.Points.AddXY(point.Time.Value, point.Value);
            }
         }
      }

      /// <summary>
      /// Same routing as AddPoint, applied to each point in turn, with the name lookup repeated per
      /// point.
      /// </summary>
      public void AddPoints(IEnumerable<DataPoint> points) {
         foreach (DataPoint point in points) {
            Series series = _chart.Series.FindByName(point.Name);
            // This is going to happen for a bit while we are waiting for the new plot to build in the background.
            if (series != null) {
               if (point.Time.HasValue) {
                  series.Points.AddXY(point.Time.Value, point.Value);
               }
            }
         }
      }

      /// <summary>
      /// Turning the highlight on makes both the outer background and the plot area light blue;
      /// turning it off restores the Azure and White set in the constructor.
      /// </summary>
      public void SetHighlight(bool highlight) {
         _chart.BackColor = highlight ? Color.LightBlue : Color.Azure;
         _chartArea.BackColor = highlight ? Color.LightBlue : Color.White;
      }

      // the palette colour of a series' Tag; past the palette a random one, as AddSeries gives
      private Color ChannelColor(int color) {
         return color < _channelColors.Length ? _channelColors[color] : Color.FromArgb(_random.Next(255), _random.Next(255), _random.Next(255));
      }


      #region Event Handlers

      private void _chart_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e) {
         // Clicking the legend title toggles all series together, deciding by the first series
         // alone: if it is transparent, every series gets its colour back, otherwise all are
         // hidden. The loops stop at Count - 1, so the last series in the collection is not
         // changed here.
         var hit = _chart.HitTest(e.X, e.Y);

         if (hit.ChartElementType == ChartElementType.LegendTitle) {
            if (_chart.Series[0].Color == Color.Transparent) {
               for (int i = 0; i < (_chart.Series.Count - 1); ++i) _chart.Series[i].Color = ChannelColor((int)_chart.Series[i].Tag);
            } else {
               for (int i = 0; i < (_chart.Series.Count - 1); ++i) _chart.Series[i].Color = Color.Transparent;
            }
            return;
         }
         if (hit.ChartElementType != ChartElementType.LegendItem) return;

         string name = ((LegendItem)hit.Object).SeriesName;
         // The Tag holds the colour index set by AddSeries; this is an unboxing cast, so the Tag
         // must be a boxed int.
         int channel = (int)_chart.Series[name].Tag;

         // A negative index makes this legend item act like the legend title and toggle the whole
         // group.
         if (channel < 0) {
            if (_chart.Series[0].Color == Color.Transparent) {
               for (int i = 0; i < (_chart.Series.Count - 1); ++i) _chart.Series[i].Color = ChannelColor((int) _chart.Series[i].Tag);
            } else {
               for (int i = 0; i < (_chart.Series.Count - 1); ++i) _chart.Series[i].Color = Color.Transparent;
            }

         } else {
            // Otherwise only the clicked series toggles between transparent and the ChannelColor
            // of its index.
            if (_chart.Series[name].Color != Color.Transparent) {
               _chart.Series[name].Color = Color.Transparent;
            } else {
               _chart.Series[name].Color = ChannelColor(channel);
            }
         }
      }

      private void _chart_MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e) {
         _chart.HitTest(e.X, e.Y);
      }

      #endregion

      /// <summary>
      /// Next palette index for a new series name; it only grows, so removing a series never frees
      /// its index.
      /// </summary>
      private int _color;
      private Chart _chart;
      private ChartArea _chartArea;
      private Legend _legend;
      /// <summary>
      /// Shared by AddSeries and ChannelColor for colours past the end of the palette.
      /// </summary>
      private Random _random = new Random();


      #region Static structure

      #region Channel Colors

      /// <summary>
      /// Indexed by a series Tag, so this order decides which colour each newly named series gets.
      /// </summary>
      private static readonly Color[] _channelColors = new Color[] {
         Color.Blue, Color.Red, Color.Green, Color.Orange, Color.Purple, Color.Brown, Color.Gray, Color.Magenta,
         Color.DarkBlue, Color.DarkRed, Color.DarkGreen, Color.DarkOrange, Color.Violet, Color.BurlyWood,
         Color.DarkGray, Color.DarkMagenta, Color.LightBlue, Color.Pink, Color.LightGreen, Color.Orchid, Color.DarkViolet,
         Color.Beige, Color.LightGray, Color.LightSalmon, Color.DarkSlateBlue, Color.DarkSalmon,

         Color.DarkSeaGreen, Color.OrangeRed, Color.PaleVioletRed, Color.Chocolate, Color.Black, Color.Maroon, 
         Color.DodgerBlue, Color.Fuchsia, Color.Lime, Color.MistyRose, Color.DeepPink, Color.SaddleBrown,

         Color.SlateGray, Color.PeachPuff, Color.MidnightBlue, Color.MediumOrchid, Color.MediumSpringGreen,
         Color.RosyBrown, Color.Indigo, Color.Tan, Color.Silver, Color.PaleGoldenrod,

         Color.SlateBlue, Color.Tomato, Color.ForestGreen, Color.Firebrick, Color.SandyBrown, Color.DarkSlateGray,

         Color.Thistle, Color.HotPink, Color.Cyan, Color.Crimson, Color.Olive, Color.Chartreuse, Color.BlanchedAlmond,
         Color.DarkCyan, Color.MediumAquamarine, Color.LimeGreen
      };

      #endregion

      private static readonly ChartElementType[] _axisElements = new ChartElementType[] {
         ChartElementType.Axis, ChartElementType.AxisLabelImage, ChartElementType.AxisLabels, ChartElementType.DataPoint
      };

      #endregion
   }
}
