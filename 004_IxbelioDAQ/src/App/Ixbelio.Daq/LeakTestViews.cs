using Ixbelio.Daq.View;
using Ixbelio.Daq.ViewModel;
using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The windows of the leak tests, rezero and auto-zero.
    /// </summary>
    public static class LeakTestViews
    {
        /// <summary>
        /// Registers the views with the WindowController
        /// </summary>
        public static void Register()
        {
            WindowController.AddView(typeof(MultiLeakTestViewModel), typeof(MultiLeakTestView));
            WindowController.AddView(typeof(TestLeakChannelViewModel), typeof(TestLeakChannelView));
            WindowController.AddView(typeof(ToOperationModeViewModel), typeof(SolenoidModeView));
            WindowController.AddView(typeof(RezeroViewModel), typeof(RezeroView));
            WindowController.AddView(typeof(AutoZeroViewModel), typeof(AutoZeroView));
        }
    }
}
