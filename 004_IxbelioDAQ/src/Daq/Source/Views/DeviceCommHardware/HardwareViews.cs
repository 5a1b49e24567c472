using Ixbelio.Framework;

namespace Ixbelio.Daq
{
    /// <summary>
    /// Registers the views of the hardware control windows and dialogs.
    /// </summary>
    public static class HardwareViews
    {
        public static void Register()
        {
            WindowController.AddView(typeof(DevicesHWViewModel), typeof(DevicesHWView));
            WindowController.AddView(typeof(SolenoidModeViewModel), typeof(SolenoidModeView));
            WindowController.AddView(typeof(HallSensorModeViewModel), typeof(HallSensorModeView));
            WindowController.AddView(typeof(MotorPurgeModeViewModel), typeof(MotorPurgeModeView));
            WindowController.AddView(typeof(LineVentViewModel), typeof(LineVentView));
        }
    }
}
