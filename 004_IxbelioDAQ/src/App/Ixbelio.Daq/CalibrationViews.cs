using Ixbelio.Daq.ViewModel;
using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The windows of calibration: set-up, the calibration runs, calibration dates and the coefficients shown.
    /// </summary>
    public static class CalibrationViews
    {
        /// <summary>
        /// Registers the views with the WindowController
        /// </summary>
        public static void Register()
        {
            WindowController.AddView(typeof(MultiCalibrationSetupViewModel), typeof(MultiCalibrationSetupView));
            WindowController.AddView(typeof(CalibrationViewModel), typeof(CalibrationView));
            WindowController.AddView(typeof(DeviceCalDateViewModel), typeof(DeviceCalDateView));
            WindowController.AddView(typeof(MultiShowCalibrationViewModel), typeof(MultiShowCalibrationView));
        }
    }
}
