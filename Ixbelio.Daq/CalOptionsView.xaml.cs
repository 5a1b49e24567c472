using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the CalOptionsViewModel.
    /// </summary>
    public partial class CalOptionsView : Window
    {
        /// <summary>
        /// Loads the window's layout from its XAML.
        /// </summary>
        public CalOptionsView()
        {
            InitializeComponent();
        }
    }
}
