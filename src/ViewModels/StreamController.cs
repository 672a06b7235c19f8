using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using PhoneCamPro.Core.Json;
using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Logic;
using PhoneCamPro.Core.Models;
using PhoneCamPro.Engine;
using PhoneCamPro.Services;

namespace PhoneCamPro.ViewModels;

/// <summary>
/// Starts/stops/restarts the stream, applies profiles and the automatic mode, and
/// keeps the output stage in sync.
/// </summary>
public sealed partial class StreamController : ObservableObject
{
    private readonly EngineService _engine;
    private readonly SessionState _session;
    private readonly SettingsService _settings;
    private readonly NotificationService _notifications;
    private readonly ProfileService _profiles;
    private readonly AutoModeService _autoMode;

    [ObservableProperty] private bool _pendingRestart;
    [ObservableProperty] private string _autoSummary = "";

    public StreamController(
        EngineService engine, SessionState session, StreamDraft draft,
        SettingsService settings, NotificationService notifications,
        ProfileService profiles, AutoModeService autoMode)
    {
        _engine = engine;
        _session = session;
        Draft = draft;
        _settings = settings;
        _notifications = notifications;
        _profiles = profiles;
        _autoMode = autoMode;

        Draft.UserChanged += (_, _) =>
        {
            PersistDraft();
            // A change made while streaming is only flagged; the running stream keeps its old
            // config until a restart.
            if (_session.IsStreaming) PendingRestart = true;
        };
        Draft.BitrateChanged += (_, _) =>
        {
            PersistDraft();
            // Quality alone never needs a restart; everything else does.
            if (_session.IsStreaming && Draft.ComputedBitrate > 0)
                _engine.SetBitrate(Draft.ComputedBitrate);
        };
        Draft.LensChanged += (_, lens) =>
        {
            PersistDraft();
            if (!_session.IsStreaming) return;
            // Same physical camera: zoom applies live. A different one needs a restart.
            if (_session.EffectiveConfig?.CameraId == lens.CameraId)
                _engine.SetControls(new Dictionary<string, object?> { ["zoomRatio"] = lens.ZoomRatio });
            else
                Restart();
        };
    }

    public StreamDraft Draft { get; }

    /// <summary>
    /// The Recording page needs audio even when the user has audio off — set this
    /// before calling <see cref="Restart"/> for a recording.
    /// </summary>
    public bool RecordingWantsAudio { get; set; }

    /// <summary>
    /// Recording forces phone audio on even when the saved audio mode is something else.
    /// </summary>
    public bool AudioFromPhone => _settings.Current.AudioMode == "phone" || RecordingWantsAudio;

    // --- Start / stop -------------------------------------------------------

    /// <summary>
    /// Requests a stream. Returns false — and tells the user why — when there is no
    /// phone, the configuration is incomplete, or the engine is not running.
    /// </summary>
    public bool Start()
    {
        if (!_session.IsConnected)
        {
            _notifications.Info(L.T("No hay ningún teléfono conectado"),
                L.T("Abre PhoneCam en tu teléfono para empezar."), "no-phone");
            return false;
        }
        if (!Draft.IsComplete)
        {
            _notifications.Warning(L.T("Configuración incompleta"),
                L.T("Elige cámara, resolución, FPS y códec en la sección Video."), "incomplete");
            return false;
        }

        // The output stage is sent before the stream config so the first frames are already sized
        // and oriented to the current settings.
        SendOutput();
        var config = Draft.Build(AudioFromPhone);
        if (!_engine.StartStream(config))
        {
            _notifications.Error(L.T("No se pudo iniciar la cámara"),
                L.T("El motor no aceptó el comando. Revisa Diagnóstico."), "start-failed");
            return false;
        }
        // Only the engine's acceptance of the command is known here, so the session is marked as
        // starting rather than streaming.
        _session.IsStarting = true;
        PendingRestart = false;
        return true;
    }

    /// <summary>Set by <see cref="Stop"/> when a stop has been requested.</summary>
    public bool StopRequested { get; set; }

    public void Stop()
    {
        StopRequested = true;
        _engine.StopStream();
        _session.IsStarting = false;
        PendingRestart = false;
    }

    /// <summary>Re-sends the config after a change that requires one.</summary>
    public void Restart()
    {
        // Start can fail and notify the user; Restart ignores its result.
        if (_session.IsConnected) Start();
    }

    // --- Profiles and automatic mode -----------------------------------------

    /// <summary>
    /// Fills the draft from a program profile, adapted to the current video and
    /// audio choices. Restarts when already streaming. Returns false when there is
    /// no configuration to adapt to (no phone connected yet).
    /// </summary>
    public bool ApplyProfile(StreamProfile profile, bool restartIfStreaming = true)
    {
        var result = ProfileClamper.Clamp(profile, _session.Device, _session.DecoderList,
            Draft.SelectedLens?.CameraId, Draft.LiveZoom ?? Draft.SelectedLens?.ZoomRatio,
            _session.Transport, AudioFromPhone);
        if (result is null)
        {
            _notifications.Warning(L.F($"No se pudo aplicar «{profile.Name}»"),
                L.T("Conecta un teléfono para adaptar el perfil a sus capacidades."), "profile");
            return false;
        }

        // A profile marks the bitrate preset as Custom so the profile's own bitrate is kept.
        Draft.Apply(result.Config, profile.Name, BitratePreset.Custom);
        _settings.Current.LastProfile = profile.Name;
        // Choosing a profile turns automatic mode off, so only one of the two is restored on the
        // next connect.
        _settings.Current.UseAutoMode = false;
        PersistDraft();

        if (result.Adjustments.Count > 0)
            _notifications.Show("profile", L.F($"Perfil «{profile.Name}» adaptado a tu teléfono"),
                string.Join(" · ", result.Adjustments), Severity.Info);
        else
            _notifications.Success(L.F($"Perfil «{profile.Name}» aplicado"), Draft.SummaryLabel, "profile");

        if (restartIfStreaming && _session.IsStreaming) Restart();
        return true;
    }

    /// <summary>
    /// Applies the automatic mode. Returns null when it is not possible and says why.
    /// </summary>
    public AutoModePlan? ApplyAutoMode(bool announce)
    {
        var plan = _autoMode.Plan(_session.Device, _session.DecoderList, _session.Transport, AudioFromPhone);
        if (plan is null)
        {
            if (announce)
                _notifications.Warning(L.T("Modo automático no disponible"),
                    L.T("Conecta un teléfono para elegir la mejor configuración."), "auto");
            return null;
        }

        Draft.Apply(plan.Config, L.T("Automático"), BitratePreset.Smart);
        AutoSummary = plan.Summary;
        var s = _settings.Current;
        s.UseAutoMode = true;
        // Clearing the last profile keeps InitializeForDevice from restoring a profile over
        // automatic mode.
        s.LastProfile = null;
        PersistDraft();

        if (announce)
            _notifications.Success(L.T("Modo automático"), plan.Summary, "auto");
        return plan;
    }

    // --- Output stage ---------------------------------------------------------

    public OutputSettings CurrentOutput()
    {
        var s = _settings.Current;
        // "stream" renders at the encoder's own size, so the preview shows pixel-exact
        // what the phone sends; anything else is a deliberate re-scale for the eyes.
        int w, h;
        // A parsed size replaces the stream size; anything unparsable, including "stream", falls
        // back to the selected resolution or 1920x1080 when none is chosen.
        if (s.OutputResolution != "stream" && TryParseSize(s.OutputResolution, out var ow, out var oh))
        { w = ow; h = oh; }
        else
        {
            w = Draft.SelectedResolution?.Width ?? 1920;
            h = Draft.SelectedResolution?.Height ?? 1080;
        }

        // Normalise to landscape, then apply the chosen orientation so the size
        // matches the framing.
        var (a, b) = (Math.Max(w, h), Math.Min(w, h));
        // Orientation decides which side is longer, so 1080x1920 and 1920x1080 both become
        // 1920x1080 in landscape and 1080x1920 in portrait.
        if (s.OutputOrientation == "portrait") (w, h) = (b, a);
        else (w, h) = (a, b);

        return new OutputSettings
        {
            Width = w,
            Height = h,
            Fps = Draft.SelectedFps?.Fps ?? 30,
            Orientation = s.OutputOrientation,
            Rotation = s.OutputRotation,
            Mirror = s.OutputMirror,
            Fit = s.OutputFit,
        };
    }

    public void SendOutput() => _engine.SetOutput(CurrentOutput());

    public static bool TryParseSize(string text, out int width, out int height)
    {
        width = height = 0;
        var parts = text.Split('x', 'X', '×');
        // The size must be exactly two positive integers split on 'x', 'X' or '×'; "1280x720"
        // gives 1280 by 720, while "0x720" or "1280x720x2" fail with both outputs left at 0.
        return parts.Length == 2 && int.TryParse(parts[0], out width) &&
            int.TryParse(parts[1], out height) && width > 0 && height > 0;
    }

    /// <summary>Stores what the user has chosen, so it comes back the next time.</summary>
    public void PersistDraft()
    {
        var s = _settings.Current;
        if (Draft.SelectedLens is { } lens) { s.CameraId = lens.CameraId; s.ZoomRatio = lens.ZoomRatio; }
        if (Draft.SelectedResolution is { } res) { s.Width = res.Width; s.Height = res.Height; }
        if (Draft.SelectedFps is { } fps) s.Fps = fps.Fps;
        if (Draft.SelectedCodec is { } codec) s.Codec = codec.Codec;
        // With no preset selected, Smart is stored.
        s.BitratePreset = Draft.SelectedBitratePreset?.Preset ?? BitratePreset.Smart;
        s.CustomBitrateMbps = Draft.CustomMbps;
        s.BitrateMode = Draft.BitrateMode;
        s.Adaptive = Draft.Adaptive;
        // With no keyframe interval selected, 2 seconds is stored.
        s.KeyframeIntervalSec = Draft.SelectedKeyframe?.Seconds ?? 2;
        s.Stabilization = Draft.Stabilization;
        // Any manual edit that leaves the draft labelled as custom drops both automatic mode and
        // the remembered profile.
        if (Draft.SourceLabel == L.T("Personalizado"))
        {
            s.UseAutoMode = false;
            s.LastProfile = null;
        }
        _settings.SaveSoon();
    }

    /// <summary>Called once a phone connects: restore the last choice or default sensibly.</summary>
    public void InitializeForDevice()
    {
        var s = _settings.Current;
        // Restore order is automatic mode, then the last profile, then the saved manual values;
        // each step falls through when it cannot apply.
        if (s.UseAutoMode && ApplyAutoMode(false) is not null) return;

        var lastProfile = _profiles.Find(s.LastProfile);
        // No restart here because this runs when a phone connects, before any stream is running.
        if (lastProfile is not null && ApplyProfile(lastProfile, restartIfStreaming: false)) return;

        // Missing saved values fall back to 1920x1080 at 30 fps with h264.
        var fallback = new StreamConfig
        {
            CameraId = s.CameraId ?? "",
            ZoomRatio = s.ZoomRatio ?? 1,
            Width = s.Width ?? 1920,
            Height = s.Height ?? 1080,
            Fps = s.Fps ?? 30,
            Codec = s.Codec ?? "h264",
            Bitrate = (long)Math.Round(Math.Max(0.5, s.CustomBitrateMbps) * 1_000_000),
            BitrateMode = s.BitrateMode,
            Adaptive = s.Adaptive ?? _session.Transport == "wifi",
            KeyframeIntervalSec = s.KeyframeIntervalSec,
            Stabilization = s.Stabilization,
        };
        // A kept camera that is not on this phone is worse than no choice at all.
        if (_session.Device?.FindCamera(fallback.CameraId) is null) { ApplyAutoMode(false); return; }

        // Reached only when the saved camera exists on the connected phone.
        Draft.Apply(fallback, L.T("Personalizado"), s.BitratePreset);
    }
}
