using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the MotorPurgeModeViewModel: moves the block when shown.
    /// </summary>
    public partial class MotorPurgeModeView : Window
    {
        public MotorPurgeModeView()
        {
            InitializeComponent();
            // The DataContext must already be a MotorPurgeModeViewModel when the window loads. The
            // block starts moving without any user action.
            Loaded += async (s, e) => await ((MotorPurgeModeViewModel)DataContext).MoveBlock();
        }
    }
}
