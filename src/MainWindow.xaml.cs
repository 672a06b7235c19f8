using System.Windows;

namespace PhoneCamPro;

/// <summary>The frame that hosts the screens; its DataContext is the <see cref="AppHost"/>.</summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    private async void OnInstallMic(object sender, RoutedEventArgs e)
    {
        if (DataContext is AppHost host) await host.InstallMicDriverAsync();
    }
}
