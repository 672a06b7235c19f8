using System.Text.Json;
using PhoneCamPro.ViewModels;

namespace PhoneCamPro.Tests;

public class WizardTests
{
    [Fact]
    public void FirstRunGoesFromWelcomeThroughPairingToDone()
    {
        using var app = new TestApp(phone => phone["paired"] = false, wizardDone: false);
        var wizard = app.Host.Wizard;
        Assert.True(wizard.IsOpen);
        app.WaitFor(() => app.Session.EngineReady);
        while (wizard.Step != WizardStep.Emparejar) wizard.NextCommand.Execute(null);
        Assert.NotNull(app.Host.Qr.Png);
        Assert.Contains(app.Host.Qr.Token, app.Host.Qr.Uri);

        app.WaitFor(() => app.Dialogs.PairRequests.Count == 1, "pair request");
        Assert.Equal(WizardStep.Confirmar, wizard.Step);
        Assert.Equal("Pixel de prueba", wizard.PendingDeviceName);
        Assert.Matches(@"^\d{3} \d{3}$", wizard.PendingCode);

        app.Dialogs.PairRequests[0].Respond(true);
        app.WaitFor(() => app.Session.IsConnected, "connect");
        Assert.Equal(WizardStep.Listo, wizard.Step);
        Assert.Single(app.Session.PairedDevices);
        Assert.Equal("Google Pixel 8 está conectado por USB.", wizard.ConnectedText);

        wizard.NextCommand.Execute(null);
        Assert.False(wizard.IsOpen);
        var saved = JsonDocument.Parse(File.ReadAllText(app.Host.Settings.FilePath));
        Assert.True(saved.RootElement.GetProperty("wizardCompleted").GetBoolean());
    }

    [Fact]
    public void SkipClosesAndARejectedPhoneDoesNotConnect()
    {
        using var app = new TestApp(phone => phone["paired"] = false, wizardDone: false);
        app.WaitFor(() => app.Session.EngineReady);
        app.Host.Qr.EnsureFresh();
        app.WaitFor(() => app.Dialogs.PairRequests.Count == 1, "pair request");
        app.Dialogs.PairRequests[0].Respond(false);
        app.Host.Wizard.SkipCommand.Execute(null);
        Assert.False(app.Host.Wizard.IsOpen);
        Assert.True(app.Host.Settings.Current.WizardCompleted);
        Assert.False(app.Session.IsConnected);
    }

    [Fact]
    public void MicDriverInstallWithoutTheToolSaysItIsMissing()
    {
        using var app = new TestApp(start: false);
        app.Host.InstallMicDriverAsync().GetAwaiter().GetResult();
        Assert.Equal(Core.Logic.VirtualMic.ToolMissing.Title, app.Notice("mic")!.Title);
    }
}
