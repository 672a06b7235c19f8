/*
 * Code-behind that loads the view's XAML markup and adds no logic of its own.
 */
using System.Windows.Controls;

namespace PhoneCamPro.Views;

public partial class WizardView : UserControl
{
    public WizardView()
    {
        InitializeComponent();
    }
}
