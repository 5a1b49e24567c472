using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the TestLeakChannelViewModel: starts the test when shown.
    /// </summary>
    public partial class TestLeakChannelView : Window
    {
        public TestLeakChannelView()
        {
            InitializeComponent();
            // Go starts when the window has loaded, so DataContext must already be set by then.
            Loaded += async (s, e) => await ((TestLeakChannelViewModel)DataContext).Go();
        }
    }
}
