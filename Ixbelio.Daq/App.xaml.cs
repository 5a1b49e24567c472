/*
 * Starts the program. It loads the user options file, which is named from the settings only when
 * loadOnStartup is set, and writes the path that Load returns back into the settings. It then
 * builds the main view model and loads the device groups from that same path. Next it pairs each
 * view model type with the window type that WindowController is to use for it, and finally shows
 * the main view model through WindowController. The shared state is the Settings.Default instance,
 * whose settingsFile is written before the groups are read from it.
 */
using Ixbelio.Daq.View;
using Ixbelio.Daq.ViewModel;
using Ixbelio.Framework;
using Ixbelio.WpfControls;
using System.Windows;

namespace Ixbelio.Daq
{
    /// <summary>
    /// The program: loads the settings and the device groups, registers the views and shows the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var settings = Ixbelio.Daq.Properties.Settings.Default;
            // When loadOnStartup is false, Load is passed null instead of the stored path; either
            // way, whatever Load returns replaces settingsFile.
            settings.settingsFile = UserOptions.Load(settings.loadOnStartup ? settings.settingsFile : null);
            var main = new MainViewModel();
            // Must follow the assignment above, so the groups come from the path Load returned and
            // not from the one stored before startup.
            DeviceGroupViewModel.LoadGroups(settings.settingsFile);

            WindowController.AddView(typeof(MessageViewModel), typeof(MessageView));
            WindowController.AddView(typeof(MainViewModel), typeof(MainWindow));
            WindowController.AddView(typeof(OptionsViewModel), typeof(OptionsView));
            WindowController.AddView(typeof(AboutViewModel), typeof(AboutView));
            WindowController.AddView(typeof(MeasurementsViewModel), typeof(MeasurementsView));
            WindowController.AddView(typeof(ChartsViewModel), typeof(ChartsView));
            WindowController.AddView(typeof(SpectrumsViewModel), typeof(SpectrumsView));
            WindowController.AddView(typeof(UnlockModbusScannerViewModel), typeof(UnlockModbusScannerView));
            WindowController.AddView(typeof(DevicesHWViewModel), typeof(DevicesHWView));
            WindowController.AddView(typeof(SolenoidModeViewModel), typeof(SolenoidModeView));
            WindowController.AddView(typeof(HallSensorModeViewModel), typeof(HallSensorModeView));
            WindowController.AddView(typeof(MotorPurgeModeViewModel), typeof(MotorPurgeModeView));
            WindowController.AddView(typeof(LineVentViewModel), typeof(LineVentView));
            WindowController.AddView(typeof(PressureSourcesSetupViewModel), typeof(PressureSourcesSetupView));
            WindowController.AddView(typeof(ReadBarometerViewModel), typeof(ReadBarometerView));
            WindowController.AddView(typeof(AutoPressureControlViewModel), typeof(AutoPressureControlView));
            WindowController.AddView(typeof(ManualPressureControlViewModel), typeof(ManualPressureControlView));
            WindowController.AddView(typeof(Reconnect903xViewModel), typeof(Reconnect903xView));
            WindowController.AddView(typeof(CalOptionsViewModel), typeof(CalOptionsView));
            WindowController.AddView(typeof(MultiCalibrationSetupViewModel), typeof(MultiCalibrationSetupView));
            WindowController.AddView(typeof(CalibrationViewModel), typeof(CalibrationView));
            WindowController.AddView(typeof(DeviceCalDateViewModel), typeof(DeviceCalDateView));
            WindowController.AddView(typeof(MultiShowCalibrationViewModel), typeof(MultiShowCalibrationView));
            WindowController.AddView(typeof(MultiLeakTestViewModel), typeof(MultiLeakTestView));
            WindowController.AddView(typeof(TestLeakChannelViewModel), typeof(TestLeakChannelView));
            // ToOperationModeViewModel is paired with SolenoidModeView, so two view model types
            // share one window type.
            WindowController.AddView(typeof(ToOperationModeViewModel), typeof(SolenoidModeView));
            WindowController.AddView(typeof(RezeroViewModel), typeof(RezeroView));
            WindowController.AddView(typeof(AutoZeroViewModel), typeof(AutoZeroView));

            // Runs after every AddView call above, so all pairings, including MainViewModel with
            // MainWindow, are in place when the main view model is shown.
            WindowController.Show(main, false);
        }
    }
}
