/*
 * Drives the first-run wizard with a phone marked unpaired and no saved settings, so the wizard
 * opens by itself. The main path runs from the welcome step through a pairing request, answered in
 * FakeDialogs, to a connection and the saved completion flag. Other tests cover skipping after a
 * rejected request, and installing the mic driver when its tool is absent.
 */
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
        Assert.Equal((true, WizardStep.Bienvenida, "Empezar"), (wizard.IsOpen, wizard.Step, wizard.NextLabel));
        wizard.NextCommand.Execute(null);
        wizard.BackCommand.Execute(null);
        // The second Back has no earlier step to go to, so the step stays at Bienvenida.
        wizard.BackCommand.Execute(null);
        Assert.Equal(WizardStep.Bienvenida, wizard.Step);

        // The pairing QR is made once the engine is ready; the phone scans it and asks to pair.
        app.WaitFor(() => app.Dialogs.PairRequests.Count == 1, "pair request");
        // The QR URI embeds the token, and its image has been rendered.
        Assert.Contains(app.Host.Qr.Token, app.Host.Qr.Uri);
        Assert.NotNull(app.Host.Qr.Png);
        Assert.Equal(WizardStep.Confirmar, wizard.Step);
        Assert.Equal("Teléfono de prueba", wizard.PendingDeviceName);
        // The code is six digits shown as two groups of three, for example 123 456.
        Assert.Matches(@"^\d{3} \d{3}$", wizard.PendingCode);

        // Accepting through the stored callback completes pairing; once connected, the wizard
        // moves to Listo.
        app.Dialogs.PairRequests[0].Respond(true);
        app.WaitFor(() => app.Session.IsConnected, "connect");
        Assert.Equal(WizardStep.Listo, wizard.Step);
        Assert.Single(app.Session.PairedDevices);
        Assert.Equal("Acme Phone S1 está conectado por USB.", wizard.ConnectedText);

        // Next on the last step closes the wizard and writes wizardCompleted to the settings file.
        wizard.NextCommand.Execute(null);
        Assert.False(wizard.IsOpen);
        var saved = JsonDocument.Parse(File.ReadAllText(app.Host.Settings.FilePath));
        Assert.True(saved.RootElement.GetProperty("wizardCompleted").GetBoolean());
    }

    [Fact]
    public void SkipClosesAndARejectedPhoneDoesNotConnect()
    {
        using var app = new TestApp(phone => phone["paired"] = false, wizardDone: false);
        app.WaitFor(() => app.Dialogs.PairRequests.Count == 1, "pair request");
        // The request is refused before skipping, so the phone never connects even though the
        // wizard is marked done.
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
        // Blocks on the async install; the notice under key mic must carry the ToolMissing title.
        app.Host.InstallMicDriverAsync().GetAwaiter().GetResult();
        Assert.Equal(Core.Logic.VirtualMic.ToolMissing.Title, app.Notice("mic")!.Title);
    }
}
