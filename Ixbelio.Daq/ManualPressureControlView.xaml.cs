using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the ManualPressureControlViewModel.
    /// </summary>
    public partial class ManualPressureControlView : Window
    {
        public ManualPressureControlView()
        {
            // Builds the window from its XAML before anything else uses it.
            InitializeComponent();
        }
    }
}
