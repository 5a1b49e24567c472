using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the AutoZeroViewModel.
    /// </summary>
    public partial class AutoZeroView : Window
    {
        /// <summary>
        /// Loads the window layout defined in the matching XAML.
        /// </summary>
        public AutoZeroView()
        {
            InitializeComponent();
        }
    }
}
