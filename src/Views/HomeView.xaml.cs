using System.Windows.Controls;

namespace PhoneCamPro.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }
}
