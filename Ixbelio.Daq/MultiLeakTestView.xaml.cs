using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the MultiLeakTestViewModel.
    /// </summary>
    public partial class MultiLeakTestView : Window
    {
        public MultiLeakTestView()
        {
            InitializeComponent();
        }
    }
}
