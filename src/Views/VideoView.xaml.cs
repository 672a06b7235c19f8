using System.Windows.Controls;

namespace PhoneCamPro.Views;

public partial class VideoView : UserControl
{
    public VideoView()
    {
        InitializeComponent();
    }
}
