using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the LineVentViewModel.
    /// </summary>
    public partial class LineVentView : Window
    {
        public LineVentView()
        {
            // Builds the controls declared in the window's XAML.
            InitializeComponent();
        }
    }
}
