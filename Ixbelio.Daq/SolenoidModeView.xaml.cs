using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the SolenoidModeViewModel: starts setting the mode when shown.
    /// </summary>
    public partial class SolenoidModeView : Window
    {
        public SolenoidModeView()
        {
            InitializeComponent();
            // DataContext must already be a SolenoidModeViewModel when the window loads, or the
            // cast throws.
            Loaded += async (s, e) => await ((SolenoidModeViewModel)DataContext).Go();
        }
    }
}
