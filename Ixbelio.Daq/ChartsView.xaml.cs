using System.Windows;
using System.Windows.Input;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the ChartsViewModel: a chart per tab.
    /// </summary>
    public partial class ChartsView : Window
    {
        public ChartsView()
        {
            InitializeComponent();
        }

        // A tab's "New window" button, pressed: the tab goes to a new window dragged with the mouse.
        private void Spawn(object sender, RoutedEventArgs e)
        {
            ((ChartsViewModel)DataContext).TrySpawn((DevicesChartViewModel)((FrameworkElement)sender).DataContext, true, PointToScreen(Mouse.GetPosition(this)));
        }

        // A range button: its Tag is the AxisRangeUpdate.
        private void Range(object sender, RoutedEventArgs e)
        {
            // The button's DataContext must be a DevicesSciChartViewModel and its Tag an
            // AxisRangeUpdate, or the casts throw.
            var button = (FrameworkElement)sender;
            ((DevicesSciChartViewModel)button.DataContext).Range((AxisRangeUpdate)button.Tag);
        }
    }
}
