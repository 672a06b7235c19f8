/*
 * Checks the settings and notification services on their own, and the app's start and shutdown
 * path. The settings test expects SaveSoon to delay the write, and expects a corrupt file to load
 * as defaults. The notification test expects one entry per key, with the newest call winning and
 * its action running once. The start test drives AppHost through TestApp.
 */
using PhoneCamPro.Core.Logic;
using PhoneCamPro.Services;

namespace PhoneCamPro.Tests;

public class ServiceTests
{
    [Fact]
    public void SettingsSaveSoonWritesAfterAQuietTimeAndADamagedFileGivesDefaults()
    {
        // A fresh folder for each run, so no earlier settings file is read.
        string dir = Directory.CreateTempSubdirectory("phonecam-").FullName;
        var settings = new SettingsService(dir);
        settings.Current.Codec = "h265";
        settings.SaveSoon();
        // SaveSoon must not write at once; the file should appear only after SaveDelay has passed.
        Assert.False(File.Exists(settings.FilePath));
        // Three times the delay leaves room for the timer to fire before a second service reads
        // the file back.
        Thread.Sleep(SettingsService.SaveDelay * 3);
        Assert.Equal("h265", new SettingsService(dir).Current.Codec);

        // Unparsable JSON must not break loading; the new service falls back to defaults, where
        // BitrateMode is expected to be vbr.
        File.WriteAllText(settings.FilePath, "{ not json");
        Assert.Equal("vbr", new SettingsService(dir).Current.BitrateMode);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void OneNotificationPerKeyAndItsActionRunsOnce()
    {
        var notifications = new NotificationService();
        int runs = 0;
        // Info and then Success on the same key k: the later call replaces the earlier one, so one
        // k entry remains, with Success severity and an action.
        notifications.Info("a", "", "k");
        notifications.Success("b", "", "k", "Mostrar", () => runs++);
        notifications.Error("c", "", "other");
        var shown = Assert.Single(notifications.Items, n => n.Key == "k");
        Assert.Equal((Severity.Success, true), (shown.Severity, shown.HasAction));

        notifications.RunActionCommand.Execute(shown);
        // Running the action a second time on the same item must not call it again.
        notifications.RunActionCommand.Execute(shown);
        Assert.Equal(1, runs);
        // Dismissing the first item leaves the list empty, so running the action is expected to
        // have removed the k entry, leaving only other.
        notifications.DismissCommand.Execute(notifications.Items[0]);
        Assert.Empty(notifications.Items);
    }
}

public class StartTests
{
    [Fact]
    public void StartRunsTheEngineAndShutdownSavesStopsAndClosesTheLog()
    {
        using var app = new TestApp(start: false);
        // Set before Start; the log line awaited below confirms the value was saved.
        app.Host.Home.ShowStats = true;
        app.Host.Start();
        app.WaitFor(() => app.Host.Engine.Status == Engine.EngineStatus.Connected, "engine");
        app.WaitFor(() => app.Host.Log.Entries.Any(e => e.Message == "Estadísticas en pantalla: sí"), "saved stats overlay");
        // TestApp wrote wizardCompleted as true, so the wizard stays closed.
        Assert.False(app.Host.Wizard.IsOpen);
        // Changed without any save call, so Shutdown alone must persist it for the next
        // SettingsService.
        app.Host.Settings.Current.RecordingContainer = "mkv";

        app.Host.Shutdown();
        Assert.Equal(Engine.EngineStatus.Stopped, app.Host.Engine.Status);
        Assert.Equal("mkv", new SettingsService(app.DataDir).Current.RecordingContainer);
        // After Shutdown the log is closed, so this entry must not reach the dated file read next.
        app.Host.Log.Info("after shutdown");
        string log = Path.Combine(app.DataDir, "logs", $"ui-{DateTime.Now:yyyyMMdd}.log");
        Assert.DoesNotContain("after shutdown", File.ReadAllText(log));
        // With the engine already stopped, a further stop request returns false.
        Assert.False(app.Host.Engine.StopStream());
    }
}
