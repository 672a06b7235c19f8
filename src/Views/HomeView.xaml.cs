using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PhoneCamPro.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    // A click checks or unchecks the button itself before its command runs. It goes back to the
    // camera's real state here, and only moves when the command really starts or stops the camera.
    private void OnCameraClick(object sender, RoutedEventArgs e) =>
        ((ToggleButton)sender).GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateTarget();
}
