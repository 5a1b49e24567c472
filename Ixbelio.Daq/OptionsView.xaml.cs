using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the OptionsViewModel.
    /// </summary>
    public partial class OptionsView : Window
    {
        /// <summary>
        /// InitializeComponent loads the XAML layout and must run before any named element is
        /// touched.
        /// </summary>
        public OptionsView()
        {
            InitializeComponent();
        }
    }
}
