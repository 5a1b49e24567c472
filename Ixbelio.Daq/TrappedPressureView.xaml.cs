using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window hosting a TrappedPressureViewModel (a page, so opened here rather than by the WindowController).
    /// </summary>
    public partial class TrappedPressureView : Window
    {
        public TrappedPressureView(TrappedPressureViewModel model)
        {
            InitializeComponent();
            DataContext = model;
            // Releases the model's pressure source when the window closes.
            Closed += (s, e) => model.Dispose();
        }
    }
}
