using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    /// <summary>
    /// View model of a Charts window: a tab per devices chart.
    /// </summary>
    public class ChartsViewModel : WindowCollectionViewModel<DevicesChartViewModel>
    {
        /// <param name="closeOnEmpty">If <c>true</c>, close the window when the collection becomes empty.</param>
        public ChartsViewModel(bool closeOnEmpty)
            : base(closeOnEmpty, new SciChartCollectionViewModel(closeOnEmpty))
        {
            Name = "Charts - Ixbelio DAQ";
        }
    }
}
