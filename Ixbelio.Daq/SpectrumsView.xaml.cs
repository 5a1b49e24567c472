using System.Windows;
using System.Windows.Input;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the SpectrumsViewModel: a device's spectrums per tab.
    /// </summary>
    public partial class SpectrumsView : Window
    {
        /// <summary>
        /// DataContext must be a SpectrumsViewModel and each tab's DataContext a
        /// DevicesSpectrumViewModel, because Spawn casts both.
        /// </summary>
        public SpectrumsView()
        {
            InitializeComponent();
        }

        // A tab's "New window" button, pressed: the tab goes to a new window dragged with the mouse.
        private void Spawn(object sender, RoutedEventArgs e)
        {
            ((SpectrumsViewModel)DataContext).TrySpawn((DevicesSpectrumViewModel)((FrameworkElement)sender).DataContext, true, PointToScreen(Mouse.GetPosition(this)));
        }
    }
}
