using Ixbelio.Framework;
using System;
using System.Linq;

namespace Ixbelio.Daq
{
    /// <summary>
    /// View model of a Spectrums window: a tab per devices spectrum.
    /// </summary>
    public class SpectrumsViewModel : WindowCollectionViewModel<DevicesSpectrumViewModel>
    {
        /// <param name="closeOnEmpty">If <c>true</c>, close the window when the collection becomes empty.</param>
        public SpectrumsViewModel(bool closeOnEmpty)
            : base(closeOnEmpty, new SpectrumCollectionViewModel(closeOnEmpty))
        {
            Name = "Spectrums - Ixbelio DAQ";
        }

        /// <summary>
        /// Closes the window; its spectrums give their devices back (DeviceViewModel.FftPlotRemoved), so these can be shown again.
        /// </summary>
        public override void CloseViewModel(object sender, EventArgs e)
        {
            // The list is copied before closing. Clear then runs after the base close on every
            // spectrum present at close, without enumerating the live collection.
            var spectrums = Collection.Collection.ToList();
            base.CloseViewModel(sender, e);
            foreach (var spectrum in spectrums)
                spectrum.Clear();
        }
    }
}
