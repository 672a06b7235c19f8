/*
 * Tests the streaming flow against the engine that TestApp starts. They cover the config the first
 * start sends, which stream ends are reported to the user and when a start is refused. They also
 * cover how draft edits during a stream either apply live or wait for an explicit apply, and how
 * the draft's lists follow the connected phone and come back from saved settings.
 */
using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Tests;

public class StreamTests
{
    [Fact]
    public void StartSendsOutputThenConfigAndStopIsNotToldAsAnEnd()
    {
        using var app = new TestApp().Streaming();
        var cfg = app.Session.EffectiveConfig!;
        // With nothing chosen, the first start is expected to use camera 0 at 1920x1080, 30 fps,
        // H.264 and no audio, and the stats must report the same output width.
        Assert.Equal(("0", 1920, 1080, 30, "h264", false), (cfg.CameraId, cfg.Width, cfg.Height, cfg.Fps, cfg.Codec, cfg.Audio));
        Assert.Equal(1920, app.Session.Stats!.OutputWidth);

        // Stopping from the home toggle is a user request, so no stream-ended notice may appear,
        // and StopRequested must be reset once the stream is down.
        app.Host.Home.ToggleStreamCommand.Execute(null);
        app.WaitFor(() => !app.Session.IsStreaming);
        Assert.Null(app.Notice("stream-ended"));
        Assert.False(app.Host.Controller.StopRequested);
    }

    [Fact]
    public void AnEndTheUserDidNotAskForIsTold()
    {
        using var app = new TestApp().Streaming();
        // Stopping the engine directly goes around the controller, so the end counts as
        // unrequested and a notice is expected.
        app.Host.Engine.StopStream();
        app.WaitFor(() => app.Notice("stream-ended") is not null);
    }

    [Fact]
    public void StartIsRefusedWithoutAPhoneOrWithAnIncompleteDraft()
    {
        using var app = new TestApp(start: false);
        // No phone is connected yet, so Start fails and leaves a no-phone notice.
        Assert.False(app.Host.Controller.Start());
        Assert.Contains("no-phone", app.NotificationKeys);

        app.Host.Start();
        app.Connected();
        // Clearing the draft after connecting leaves it incomplete, which Start refuses under a
        // different key.
        app.Host.Controller.Draft.Clear();
        Assert.False(app.Host.Controller.Start());
        Assert.Contains("incomplete", app.NotificationKeys);
    }

    [Fact]
    public void ChangesWhileStreamingApplyLiveOrWaitForApply()
    {
        using var app = new TestApp().Streaming();
        var draft = app.Host.Controller.Draft;
        // The Custom preset at 7 Mbps applies to the running stream; stats report kbps, so 7 ×
        // 1000 = 7000.
        draft.SelectedBitratePreset = draft.BitratePresets.Single(p => p.Preset == BitratePreset.Custom);
        draft.CustomMbps = 7;
        app.WaitFor(() => app.Session.Stats?.BitrateKbps == 7000, "live bitrate");

        // A frame rate change cannot apply live. It only sets PendingRestart until ApplyChanges
        // restarts the stream at 60 fps.
        draft.SelectedFps = draft.FrameRates.Single(f => f.Fps == 60);
        Assert.True(app.Host.Controller.PendingRestart);
        app.Host.Video.ApplyChangesCommand.Execute(null);
        app.WaitFor(() => app.Session.EffectiveConfig?.Fps == 60, "restart");
        Assert.False(app.Host.Controller.PendingRestart);
    }

    [Fact]
    public void DraftListsFollowThePhoneAndTheLastChoiceComesBack()
    {
        // The test owns this folder, so both TestApp instances share it and neither deletes it.
        string dataDir = Directory.CreateTempSubdirectory("phonecam-").FullName;
        using (var app = new TestApp(dataDir: dataDir).Connected())
        {
            var draft = app.Host.Controller.Draft;
            Assert.Equal(4, draft.LensOptions.Count);
            Assert.Equal((0.5, 1.0), (draft.LensOptions[0].ZoomRatio, draft.SelectedLens!.ZoomRatio));
            // The lists come from the connected phone; widths run from high to low, and the 240
            // fps entry is flagged as high speed.
            Assert.Equal([3840, 1920, 1280], draft.Resolutions.Select(r => r.Width));
            Assert.Equal([24, 30, 60, 240], draft.FrameRates.Select(f => f.Fps));
            Assert.True(draft.FrameRates[^1].HighSpeed);
            Assert.Equal(["h264", "h265"], draft.CodecOptions.Select(c => c.Codec));

            // Choosing camera 1 narrows resolutions and codecs to what that camera offers.
            draft.SelectedLens = draft.LensOptions.Single(l => l.CameraId == "1");
            Assert.Equal([1920, 1280], draft.Resolutions.Select(r => r.Width));
            Assert.Equal(["h264"], draft.CodecOptions.Select(c => c.Codec));
            draft.SelectedResolution = draft.Resolutions[1];
            // Picking a resolution by hand sets the source label to Personalizado.
            Assert.Equal("Personalizado", draft.SourceLabel);
        }
        using (var again = new TestApp(dataDir: dataDir).Connected())
        {
            // A second app on the same folder restores the last lens and resolution from the saved
            // settings.
            var restored = again.Host.Controller.Draft.Build(false);
            Assert.Equal(("1", 1280, 720), (restored.CameraId, restored.Width, restored.Height));
        }
        Directory.Delete(dataDir, true);
    }
}
