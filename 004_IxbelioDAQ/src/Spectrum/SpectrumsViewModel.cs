using Ixbelio.Framework;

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
    }
}
