using System.Windows;
using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Logic;
using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Views;

/// <summary>Asks the user to accept or reject a phone that wants to pair.</summary>
public partial class PairRequestWindow : Window
{
    public PairRequestWindow(PairRequestEvent request)
    {
        InitializeComponent();
        Request = request;
        DeviceText.Text = L.F($"«{request.DeviceName}» quiere emparejarse con este PC.");
        CodeText.Text = Format.PairCode(request.Code);
    }

    public PairRequestEvent Request { get; }

    /// <summary>True accepted, false rejected, null dismissed or closed without an answer.</summary>
    public bool? Answer { get; private set; }

    /// <summary>Closes without an answer: the request was withdrawn.</summary>
    public void Dismiss()
    {
        Answer = null;
        Close();
    }

    private void OnAccept(object sender, RoutedEventArgs e)
    {
        Answer = true;
        Close();
    }

    private void OnReject(object sender, RoutedEventArgs e)
    {
        Answer = false;
        Close();
    }
}
