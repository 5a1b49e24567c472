// Stand-in for SciChart v3 renderable series: colour and visibility of a series drawn as a line.
using System.ComponentModel;
using System.Windows.Media;

namespace Abt.Controls.SciChart.Visuals.RenderableSeries
{
    public interface IRenderableSeries
    {
        Color SeriesColor { get; set; }
        bool IsVisible { get; set; }
    }

    public class FastLineRenderableSeries : IRenderableSeries, INotifyPropertyChanged
    {
        private bool _isVisible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public Color SeriesColor { get; set; }

        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                _isVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }
    }
}
