using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the HallSensorModeViewModel: watches the block while shown.
    /// </summary>
    public partial class HallSensorModeView : Window
    {
        public HallSensorModeView()
        {
            InitializeComponent();
            // DataContext must be a HallSensorModeViewModel before Loaded. A failing first read is
            // not caught here, and then the timer never starts.
            Loaded += async (s, e) => await ((HallSensorModeViewModel)DataContext).InitializeAsync();
            // Stops the polling when the window closes.
            Closed += (s, e) => ((HallSensorModeViewModel)DataContext).Dispose();
        }
    }
}
