using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the CalibrationViewModel.
    /// </summary>
    public partial class CalibrationView : Window
    {
        public CalibrationView()
        {
            // Loads the XAML markup; it must run before any named element is used.
            InitializeComponent();
        }
    }
}
