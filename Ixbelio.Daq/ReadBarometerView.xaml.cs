using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the ReadBarometerViewModel.
    /// </summary>
    public partial class ReadBarometerView : Window
    {
        /// <summary>
        /// InitializeComponent loads the XAML layout; the window has no other code.
        /// </summary>
        public ReadBarometerView()
        {
            InitializeComponent();
        }
    }
}
