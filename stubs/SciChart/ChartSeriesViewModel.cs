// Stand-in for SciChart v3: a range of axis values, and a chart series (data plus how it is drawn).
using Abt.Controls.SciChart.Model.DataSeries;
using Abt.Controls.SciChart.Visuals.RenderableSeries;

namespace Abt.Controls.SciChart
{
    /// <summary>Axis range from Min to Max.</summary>
    public class DoubleRange
    {
        public DoubleRange(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }
        public double Max { get; }
    }

    /// <summary>A series shown by a <see cref="Visuals.SciChartSurface"/>.</summary>
    public interface IChartSeriesViewModel
    {
        IDataSeries DataSeries { get; }
        IRenderableSeries RenderSeries { get; }
    }

    public class ChartSeriesViewModel : IChartSeriesViewModel
    {
        public ChartSeriesViewModel(IDataSeries dataSeries, IRenderableSeries renderSeries)
        {
            DataSeries = dataSeries;
            RenderSeries = renderSeries;
        }

        public IDataSeries DataSeries { get; }
        public IRenderableSeries RenderSeries { get; }
    }
}
