using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the Reconnect903xViewModel.
    /// </summary>
    public partial class Reconnect903xView : Window
    {
        /// <summary>
        /// InitializeComponent loads the XAML layout; the window has no other code.
        /// </summary>
        public Reconnect903xView()
        {
            InitializeComponent();
        }
    }
}
