using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the PressureSourcesSetupViewModel.
    /// </summary>
    public partial class PressureSourcesSetupView : Window
    {
        /// <summary>
        /// InitializeComponent loads the XAML layout; the window has no other code.
        /// </summary>
        public PressureSourcesSetupView()
        {
            InitializeComponent();
        }
    }
}
