using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the AboutViewModel.
    /// </summary>
    public partial class AboutView : Window
    {
        /// <summary>
        /// Loads the window layout defined in the matching XAML.
        /// </summary>
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
