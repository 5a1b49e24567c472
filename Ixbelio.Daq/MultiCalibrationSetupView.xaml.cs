using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the MultiCalibrationSetupViewModel.
    /// </summary>
    public partial class MultiCalibrationSetupView : Window
    {
        public MultiCalibrationSetupView()
        {
            InitializeComponent();
        }
    }
}
