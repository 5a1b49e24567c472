using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The window of the DevicesHWViewModel: a tab per device; a tab dragged out of the window opens in a new one.
    /// </summary>
    public partial class DevicesHWView : Window
    {
        public DevicesHWView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Capturing the mouse while the left button is down keeps move events coming after the
        /// pointer leaves the window. Leaving the window bounds spawns the tab in a new window at
        /// that screen point.
        /// </summary>
        private void Tab_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            var tab = (TabItem)sender;
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                tab.ReleaseMouseCapture();
                return;
            }
            tab.CaptureMouse();
            var p = e.GetPosition(this);
            // RenderSize in window coordinates, with its origin at the top-left, covers the whole
            // window.
            if (new Rect(RenderSize).Contains(p))
                return;
            tab.ReleaseMouseCapture();
            ((DevicesHWViewModel)DataContext).TrySpawn((DeviceHWViewModel)tab.DataContext, true, PointToScreen(p));
        }
    }
}
