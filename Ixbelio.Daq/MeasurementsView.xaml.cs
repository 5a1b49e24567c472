using System.Windows;
using System.Windows.Input;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the MeasurementsViewModel: a tab per devices measurement.
    /// </summary>
    public partial class MeasurementsView : Window
    {
        public MeasurementsView()
        {
            // Builds the window from its XAML. Spawn expects the DataContext to be a
            // MeasurementsViewModel and the button's DataContext a DevicesMeasurementViewModel.
            InitializeComponent();
        }

        // A tab's "New window" button, pressed: the tab goes to a new window dragged with the mouse.
        private void Spawn(object sender, RoutedEventArgs e)
        {
            ((MeasurementsViewModel)DataContext).TrySpawn((DevicesMeasurementViewModel)((FrameworkElement)sender).DataContext, true, PointToScreen(Mouse.GetPosition(this)));
        }
    }
}
