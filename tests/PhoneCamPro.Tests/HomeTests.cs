/*
 * Integration tests drive the home and video view models against a running TestApp session. They
 * cover recording, switching between USB and Wi-Fi, status texts and chips, the stats overlay, the
 * thermal warning and output settings. Each test brings the app to Connected or Streaming, acts
 * through commands or properties, and then uses WaitFor until the session reflects the engine's
 * replies.
 */
using System.Text.Json.Nodes;

namespace PhoneCamPro.Tests;

public class HomeTests
{
    [Fact]
    public void RecordingRestartsWithPhoneAudioFirstThenWritesTheFile()
    {
        using var app = new TestApp().Streaming();
        string folder = Path.Combine(app.DataDir, "rec");
        app.Host.Settings.Current.RecordingFolder = folder;
        var home = app.Host.Home;
        home.ToggleRecordCommand.Execute(null);
        // RecordingWantsAudio is already set right after the command, before the session reports
        // recording; the effective config then shows audio on.
        Assert.True(app.Host.Controller.RecordingWantsAudio);
        app.WaitFor(() => app.Session.IsRecording && app.Session.RecordingBytes > 0, "recording");
        Assert.True(app.Session.EffectiveConfig!.Audio);
        // The recording text is the elapsed m:ss, then a middle dot, then a size, so a fresh
        // recording matches 0:0x followed by a digit.
        Assert.Matches(@"^0:0\d · \d", home.RecordingText);

        home.ToggleRecordCommand.Execute(null);
        app.WaitFor(() => !app.Session.IsRecording, "stop");
        // Exactly one PhoneCam_*.mp4 file lands in the chosen folder. It is non-empty because the
        // engine grew it while recording.
        var file = Assert.Single(Directory.GetFiles(folder, "PhoneCam_*.mp4"));
        Assert.True(new FileInfo(file).Length > 0);
        Assert.Equal("Grabar", home.RecordingText);
        Assert.False(app.Host.Controller.RecordingWantsAudio);
    }

    [Fact]
    public void RecordingNeedsAStreamAndWarnsWhenThePhoneHasNoMic()
    {
        // The phone fixture is edited before start so that the phone reports no microphone.
        using var app = new TestApp(phone => phone["device"]!["audio"]!["available"] = false).Connected();
        app.Host.Settings.Current.RecordingFolder = Path.Combine(app.DataDir, "rec");
        app.Host.Home.ToggleRecordCommand.Execute(null);
        // Recording while only connected is refused with a rec notice. Once streaming, the app
        // records without audio and posts rec-audio.
        Assert.Contains("rec", app.NotificationKeys);

        app.Streaming();
        app.Host.Home.ToggleRecordCommand.Execute(null);
        Assert.Contains("rec-audio", app.NotificationKeys);
        Assert.False(app.Host.Controller.RecordingWantsAudio);
        app.WaitFor(() => app.Session.IsRecording, "recording");
    }

    [Fact]
    public void UsbSwitchReconnectsOverTheCableAndWifiRefreshesTheQr()
    {
        using var app = new TestApp().Connected();
        var home = app.Host.Home;
        Assert.Equal("Wi-Fi", Core.Logic.Format.Transport(app.Session.Transport));
        // Choosing USB turns on the UsbMonitor setting, and the session reconnects over the cable.
        home.UseUsbCommand.Execute(null);
        app.WaitFor(() => app.Session.IsConnected && app.Session.IsUsb, "usb");
        Assert.True(home.UsbPhoneReady);
        Assert.StartsWith("USB conectado", home.UsbHint);
        Assert.True(app.Host.Settings.Current.UsbMonitor);

        // Going back to Wi-Fi turns the monitor off and regenerates the QR image. The USB device
        // list empties only after the engine answers, hence the wait.
        home.UseWifiCommand.Execute(null);
        Assert.False(app.Host.Settings.Current.UsbMonitor);
        Assert.NotNull(app.Host.Qr.Png);
        app.WaitFor(() => !home.UsbPhoneReady, "usb list");
    }

    [Fact]
    public void StatusTextsChipsAndTheStatsOverlay()
    {
        using var app = new TestApp(start: false);
        var home = app.Host.Home;
        // Before Start no phone is known, so the empty state shows.
        Assert.Equal(("Ningún teléfono conectado", true), (home.StatusText, home.ShowEmpty));
        app.Host.Start();
        app.Connected().WaitFor(() => app.Session.PhoneStatus is not null, "status while idle");
        // A status arrives while the phone is connected but not streaming, so the battery text
        // fills in. The thermal text stays empty for a status that is not hot.
        Assert.Equal(("82% · cargando", "", true), (home.BatteryText, home.ThermalText, home.ShowReady));
        app.Streaming();
        Assert.Equal(("Acme Phone S1 · Wi-Fi", true), (home.StatusText, home.ShowPreview));
        Assert.Equal(("1080p", "30", "H.264", "Bitrate"), (home.ResolutionChip, home.FpsChip, home.CodecChip, home.BitrateChipCaption));
        Assert.Equal("Decodificación por GPU", home.DecoderText);

        // Turning stats on saves ShowStats. The overlay latency of 80 ms matches what the engine
        // program reports over Wi-Fi.
        home.ShowStats = true;
        Assert.True(app.Host.Settings.Current.ShowStats);
        var overlay = app.Host.StatsOverlay;
        Assert.Equal(("30 FPS", "1920×1080", "H.264 · GPU", "80 ms"), (overlay.Fps, overlay.Resolution, overlay.Codec, overlay.Latency));
    }

    [Fact]
    public void HotPhoneShowsTheThermalText()
    {
        using var app = new TestApp(phone => phone["status"]!["thermalStatus"] = "critical").Streaming();
        app.WaitFor(() => app.Session.PhoneStatus is not null);
        Assert.True(app.Host.Home.IsHot);
        // A critical status counts as hot, and the text joins the thermal label with the
        // temperature in °C.
        Assert.Equal("Temperatura: Crítico · 34 °C", app.Host.Home.ThermalText);
    }

    [Fact]
    public void OutputChoicesAreSavedAndSentToTheEngine()
    {
        using var app = new TestApp().Streaming();
        var video = app.Host.Video;
        video.Orientation = "portrait";
        video.SelectedOutputResolution = video.OutputResolutions.Single(o => o.Value == "1280x720");
        Assert.Equal(("portrait", "1280x720"), (app.Host.Settings.Current.OutputOrientation, app.Host.Settings.Current.OutputResolution));
        // Portrait swaps the chosen 1280x720 to 720 × 1280. The engine then reports stats at that
        // output size, which the next wait checks.
        Assert.Equal("720 × 1280 · 30 FPS", video.StreamOutputLabel);
        app.WaitFor(() => app.Session.Stats is { OutputWidth: 720, OutputHeight: 1280 }, "output");
        // With zero virtual camera clients in the stats, the camera is shown as ready but unused.
        Assert.Equal("Lista · ninguna aplicación la está usando", video.VcamStateText);
    }
}
