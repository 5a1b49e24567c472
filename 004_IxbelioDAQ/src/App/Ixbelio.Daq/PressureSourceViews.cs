using Ixbelio.Daq.ViewModel;
using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The windows of the pressure controllers, the barometer and the calibration options.
    /// </summary>
    public static class PressureSourceViews
    {
        /// <summary>
        /// Registers the views with the WindowController
        /// </summary>
        public static void Register()
        {
            WindowController.AddView(typeof(PressureSourcesSetupViewModel), typeof(PressureSourcesSetupView));
            WindowController.AddView(typeof(ReadBarometerViewModel), typeof(ReadBarometerView));
            WindowController.AddView(typeof(AutoPressureControlViewModel), typeof(AutoPressureControlView));
            WindowController.AddView(typeof(ManualPressureControlViewModel), typeof(ManualPressureControlView));
            WindowController.AddView(typeof(Reconnect903xViewModel), typeof(Reconnect903xView));
            WindowController.AddView(typeof(CalOptionsViewModel), typeof(CalOptionsView));
        }
    }
}
