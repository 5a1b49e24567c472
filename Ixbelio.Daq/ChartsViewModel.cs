using Ixbelio.Framework;
using System;
using System.Linq;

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

        /// <summary>
        /// Closes the window; its charts give their devices back (DeviceViewModel.PlotRemoved), so these can be shown again.
        /// </summary>
        public override void CloseViewModel(object sender, EventArgs e)
        {
            // The charts are copied before the base close, so they can still be cleared afterwards
            // whatever that close does to the collection.
            var charts = Collection.Collection.ToList();
            base.CloseViewModel(sender, e);
            foreach (var chart in charts)
                chart.Clear();
        }
    }
}
