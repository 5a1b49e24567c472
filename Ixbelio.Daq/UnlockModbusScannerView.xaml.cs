using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the UnlockModbusScannerViewModel.
    /// </summary>
    public partial class UnlockModbusScannerView : Window
    {
        public UnlockModbusScannerView()
        {
            // Builds the window from its XAML; named elements exist only after this call.
            InitializeComponent();
        }
    }
}
