using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the AutoPressureControlViewModel.
    /// </summary>
    public partial class AutoPressureControlView : Window
    {
        /// <summary>
        /// Loads the window layout defined in the matching XAML.
        /// </summary>
        public AutoPressureControlView()
        {
            InitializeComponent();
        }
    }
}
