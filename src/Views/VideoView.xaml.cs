using System.Windows;
using System.Windows.Controls;
using PhoneCamPro.ViewModels;

namespace PhoneCamPro.Views;

public partial class VideoView : UserControl
{
    public VideoView()
    {
        InitializeComponent();
    }

    // The automatic mode fills the draft without the draft's user-change event, so the controller
    // does not flag a pending restart. When the plan changes the running stream's draft, the page
    // flags it itself and offers "Aplicar cambios".
    private void OnAutoMode(object sender, RoutedEventArgs e)
    {
        var video = (VideoViewModel)DataContext;
        var before = video.Draft.Build(false);
        video.AutoModeCommand.Execute(null);
        if (Window.GetWindow(this)?.DataContext is AppHost { Session.IsStreaming: true } && video.Draft.Build(false) != before)
            video.Controller.PendingRestart = true;
    }
}
