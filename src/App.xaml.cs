using System.Windows;
using PhoneCamPro.Views;

namespace PhoneCamPro;

public partial class App : Application
{
    private AppHost? _host;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PhoneCam Pro");
        var dialogs = new DialogService();
        _host = new AppHost(dataDir, Path.Combine(AppContext.BaseDirectory, "PhoneCamEngine.exe"), dialogs);
        var window = new MainWindow { DataContext = _host };
        // The dialog service exists before its owner window, so Owner is set here once the window
        // exists.
        dialogs.Owner = window;
        MainWindow = window;
        window.Show();
        _host.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // _host is still null if OnStartup failed before creating it.
        _host?.Shutdown();
        base.OnExit(e);
    }
}
