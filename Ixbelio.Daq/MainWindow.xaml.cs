using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The main window: the device groups with their devices.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Builds the window from its XAML before anything else uses it.
            InitializeComponent();
        }
    }
}
