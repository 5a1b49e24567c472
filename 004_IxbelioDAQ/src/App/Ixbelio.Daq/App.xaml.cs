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
            settings.settingsFile = UserOptions.Load(settings.loadOnStartup ? settings.settingsFile : null);
            var main = new MainViewModel();
            DeviceGroupViewModel.LoadGroups(settings.settingsFile);

            WindowController.AddView(typeof(MessageViewModel), typeof(MessageView));
            WindowController.AddView(typeof(MainViewModel), typeof(MainWindow));
            WindowController.AddView(typeof(OptionsViewModel), typeof(OptionsView));
            WindowController.AddView(typeof(AboutViewModel), typeof(AboutView));
            WindowController.AddView(typeof(MeasurementsViewModel), typeof(MeasurementsView));
            WindowController.AddView(typeof(ChartsViewModel), typeof(ChartsView));
            WindowController.AddView(typeof(SpectrumsViewModel), typeof(SpectrumsView));
            WindowController.AddView(typeof(UnlockModbusScannerViewModel), typeof(UnlockModbusScannerView));
            HardwareViews.Register();
            PressureSourceViews.Register();
            CalibrationViews.Register();
            LeakTestViews.Register();

            WindowController.Show(main, false);
        }
    }
}
