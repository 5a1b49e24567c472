using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the MultiShowCalibrationViewModel.
    /// </summary>
    public partial class MultiShowCalibrationView : Window
    {
        /// <summary>
        /// InitializeComponent loads the XAML layout and must run before any named element is
        /// touched.
        /// </summary>
        public MultiShowCalibrationView()
        {
            InitializeComponent();
        }
    }
}
