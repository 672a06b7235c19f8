/*
 * Holds the stream settings the UI edits, with option lists rebuilt from the session's connected
 * device in cascade: lens, then resolutions, then frame rates and codecs. A shared `_suppress`
 * flag marks changes the code makes itself. While it is set, the generated property-change
 * handlers skip nested rebuilds, `MarkCustom` and the `UserChanged`/`BitrateChanged` events, and
 * callers raise notifications once afterwards. The bitrate is derived from the preset, resolution,
 * fps, codec, session transport and codec maximum. `Build` turns the selections into a
 * `StreamConfig`, filling defaults for anything unset.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Logic;
using PhoneCamPro.Core.Models;

namespace PhoneCamPro.ViewModels;

/// <summary>
/// Opciones de stream filtradas por las capacidades reales del dispositivo.
/// </summary>
public sealed partial class StreamDraft : ObservableObject
{
    /// <summary>
    /// Shared session whose `Device`, `DecoderList` and `Transport` feed every capability lookup
    /// and bitrate calculation.
    /// </summary>
    private readonly SessionState _session;
    /// <summary>
    /// Plain bool, not a counter, so a nested `finally` clears it early; `Apply` sets it again
    /// after `RebuildForDevice` for that reason.
    /// </summary>
    private bool _suppress;

    public ObservableCollection<LensOption> LensOptions { get; } = new();
    public ObservableCollection<ResolutionOption> Resolutions { get; } = new();
    public ObservableCollection<FpsOption> FrameRates { get; } = new();
    public ObservableCollection<CodecOption> CodecOptions { get; } = new();

    /// <summary>
    /// Key-frame intervals in seconds; index 1 (2 s) is the fallback when a config asks for an
    /// interval not listed.
    /// </summary>
    public IReadOnlyList<KeyframeOption> KeyframeOptions { get; } =
        new[] { 1, 2, 3, 5, 10 }.Select(s => new KeyframeOption(s)).ToList();

    /// <summary>
    /// Index 0 (`Automatic`) is the default preset; `Apply` finds entries with `First`, which
    /// throws if the requested preset is absent here.
    /// </summary>
    public IReadOnlyList<BitratePresetOption> BitratePresets { get; } = new[]
    {
        new BitratePresetOption(BitratePreset.Automatic, L.T("Automático"), L.T("Según resolución, FPS, códec y conexión")),
        new BitratePresetOption(BitratePreset.Low, L.T("Bajo"), L.T("Menos datos, calidad aceptable")),
        new BitratePresetOption(BitratePreset.Medium, L.T("Medio"), L.T("Equilibrado")),
        new BitratePresetOption(BitratePreset.High, L.T("Alto"), L.T("Máximo detalle recomendado")),
        new BitratePresetOption(BitratePreset.Maximum, L.T("Máximo"), L.T("Límite del codificador del teléfono")),
        new BitratePresetOption(BitratePreset.Custom, L.T("Personalizado"), L.T("Valor exacto en Mbps")),
    };

    // Valores ------------------------------------------------------------------
    [ObservableProperty] private LensOption? _selectedLens;
    [ObservableProperty] private ResolutionOption? _selectedResolution;
    [ObservableProperty] private FpsOption? _selectedFps;
    [ObservableProperty] private CodecOption? _selectedCodec;
    [ObservableProperty] private BitratePresetOption? _selectedBitratePreset;
    /// <summary>
    /// Value in Mbps, seeded from the automatic bitrate when the user switches to the `Custom`
    /// preset.
    /// </summary>
    [ObservableProperty] private double _customMbps = 20;
    /// <summary>
    /// `RebuildForDevice` maps any incoming value other than "cbr" to "vbr".
    /// </summary>
    [ObservableProperty] private string _bitrateMode = "vbr";
    [ObservableProperty] private bool _adaptive;
    [ObservableProperty] private KeyframeOption? _selectedKeyframe;
    /// <summary>
    /// "off", "ois" or "eis"; forced to "off" whenever the selected camera lacks the chosen kind.
    /// </summary>
    [ObservableProperty] private string _stabilization = "off";
    [ObservableProperty] private string _sourceLabel = L.T("Personalizado");

    /// <summary>Zoom en vivo (prevalece sobre el del lente).</summary>
    public double? LiveZoom { get; set; }

    public StreamDraft(SessionState session)
    {
        _session = session;
        // Only `Transport` changes are handled, because they alter the computed bitrate.
        _session.PropertyChanged += OnSessionChanged;
    }

    /// <summary>El usuario cambió un parámetro a mano.</summary>
    public event EventHandler? UserChanged;

    /// <summary>Cambio manual de cámara (no externo).</summary>
    public event EventHandler<LensOption>? LensChanged;

    public event EventHandler? BitrateChanged;

    public bool HasDevice => _session.Device != null && LensOptions.Count > 0;

    /// <summary>
    /// Resolved from the device each time from the selected lens's `CameraId`, so it follows lens
    /// changes without caching.
    /// </summary>
    public CameraInfo? SelectedCamera => _session.Device?.FindCamera(SelectedLens?.CameraId);

    public bool OisAvailable => SelectedCamera?.Controls.HasOis == true;
    public bool EisAvailable => SelectedCamera?.Controls.HasEis == true;

    public bool IsCustomBitrate => SelectedBitratePreset?.Preset == BitratePreset.Custom;

    /// <summary>
    /// Example: a codec `MaxBitrate` of 50_000_000 gives 50, a max of 0 gives 200, and 400_000
    /// gives 0.4, raised to the floor of 1.0.
    /// </summary>
    public double MaxCustomMbps => Math.Max(1.0, (SelectedCodec?.MaxBitrate ?? 0) > 0
        ? SelectedCodec!.MaxBitrate / 1_000_000.0 : 200);

    /// <summary>Bitrate calculado en bps según preset, códec, red y máximo del códec.</summary>
    public long ComputedBitrate
    {
        get
        {
            // Zero means "not computable"; the label then shows "—" and `Build` raises it to its
            // 500 kbps floor.
            if (SelectedResolution is null || SelectedFps is null || SelectedCodec is null)
            {
                return 0;
            }
            // An empty transport is treated as "wifi"; with no preset chosen, `Automatic` is used.
            return BitratePlanner.ForPreset(
                SelectedBitratePreset?.Preset ?? BitratePreset.Automatic,
                SelectedResolution.Width, SelectedResolution.Height,
                SelectedFps.Fps, SelectedCodec.Codec,
                string.IsNullOrEmpty(_session.Transport) ? "wifi" : _session.Transport,
                SelectedCodec.MaxBitrate, CustomMbps);
        }
    }

    public string ComputedBitrateLabel => ComputedBitrate <= 0 ? "—" : Format.Bitrate(ComputedBitrate);

    public string SummaryLabel
    {
        get
        {
            if (SelectedResolution is not null && SelectedFps is not null && SelectedCodec is not null)
            {
                return $"{SelectedResolution.ShortLabel} · {SelectedFps.Fps} FPS · " +
                       $"{Format.Codec(SelectedCodec.Codec)} · {ComputedBitrateLabel}";
            }
            return "—";
        }
    }

    private void OnSessionChanged(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SessionState.Transport))
        {
            NotifyBitrate();
        }
    }

    /// <summary>Reconstruye todos los listados según las capacidades del dispositivo.</summary>
    public void RebuildForDevice(StreamConfig? preferred)
    {
        // Set for the whole rebuild so the selection setters below neither cascade nor raise user
        // events.
        _suppress = true;
        try
        {
            SessionState.Replace(LensOptions, Capabilities.LensOptions(_session.Device));

            var target = preferred;
            LensOption? lens = null;

            // Lente por zoom objetivo (incluye zoom ótico por cámara física multi-zoom).
            if (target is not null)
            {
                // Picks, on the target's camera, the lens whose zoom is closest to the target
                // zoom. Example: target 2.0 with lenses 1.0 and 3.0 ties, and the stable `OrderBy`
                // keeps the one listed first.
                lens = LensOptions.Where(l => l.CameraId == target.CameraId)
                                 .OrderBy(l => Math.Abs(l.ZoomRatio - target.ZoomRatio)).FirstOrDefault();
            }
            // Keeps the previous lens if an equal option survives in the rebuilt list.
            lens ??= SelectedLens is not null
                ? LensOptions.FirstOrDefault(l => l == SelectedLens)
                : null;
            lens ??= DefaultLens();
            // The setter runs `OnSelectedLensChanged`, which resets `LiveZoom` but returns before
            // rebuilding because `_suppress` is set; the modes are rebuilt explicitly next.
            SelectedLens = lens;

            // Target values take priority; without a target, the current selections are carried
            // over where still supported.
            RebuildModes(target?.Width ?? SelectedResolution?.Width,
                         target?.Height ?? SelectedResolution?.Height,
                         target?.Fps ?? SelectedFps?.Fps,
                         target?.Codec ?? SelectedCodec?.Codec);

            if (target is not null)
            {
                BitrateMode = target.BitrateMode == "cbr" ? "cbr" : "vbr";
                Adaptive = target.Adaptive;
                SelectedKeyframe = KeyframeOptions.FirstOrDefault(k => k.Seconds == target.KeyframeIntervalSec)
                                   ?? KeyframeOptions[1];
                // Runs after `RebuildModes` because normalisation checks the newly selected
                // camera's OIS/EIS support.
                Stabilization = NormalizeStabilization(target.Stabilization);
            }
            // Defaults apply on a first build with no target.
            SelectedKeyframe ??= KeyframeOptions[1];
            SelectedBitratePreset ??= BitratePresets[0];
        }
        finally
        {
            _suppress = false;
        }

        // Notifications are raised only after suppression ends, once for the whole rebuild.
        OnPropertyChanged(nameof(HasDevice));
        NotifyCamera();
        NotifyBitrate();
    }

    /// <summary>
    /// Chooses the lens on the best back main camera whose zoom is nearest that camera's main zoom,
    /// falling back to the first lens when there is no device or no such camera.
    /// </summary>
    private LensOption? DefaultLens()
    {
        var device = _session.Device;
        if (device is null)
        {
            return LensOptions.FirstOrDefault();
        }
        var cam = Capabilities.BestBackMainCamera(device);
        if (cam is null)
        {
            return LensOptions.FirstOrDefault();
        }
        double mainZoom = Capabilities.MainZoom(cam);
        return LensOptions.Where(l => l.CameraId == cam.Id)
                          .OrderBy(l => Math.Abs(l.ZoomRatio - mainZoom)).FirstOrDefault()
               ?? LensOptions.FirstOrDefault();
    }

    /// <summary>
    /// Resolution choice: an exact match, otherwise the nearest lower supported size, otherwise
    /// 1920×1080, otherwise the first option.
    /// </summary>
    private void RebuildModes(int? width, int? height, int? fps, string? codec)
    {
        var cam = SelectedCamera;
        SessionState.Replace(Resolutions, Capabilities.Resolutions(cam));

        ResolutionOption? res = null;
        if (width.HasValue && height.HasValue)
        {
            res = Resolutions.FirstOrDefault(r => r.Width == width && r.Height == height)
                  ?? (Resolutions.Count > 0 ? ProfileClamper.NearestLower(Resolutions, width.Value, height.Value) : null);
        }
        res ??= Resolutions.FirstOrDefault(r => r.Width == 1920 && r.Height == 1080) ?? Resolutions.FirstOrDefault();
        SelectedResolution = res;

        RebuildRatesAndCodecs(fps, codec);
    }

    /// <summary>
    /// Always reached with `_suppress` set: from `RebuildModes` (both callers suppress) or from
    /// `OnSelectedResolutionChanged`.
    /// </summary>
    private void RebuildRatesAndCodecs(int? fps, string? codec)
    {
        var cam = SelectedCamera;
        var res = SelectedResolution;
        SessionState.Replace(FrameRates, res is null
            ? Array.Empty<FpsOption>() : Capabilities.FrameRates(cam, res.Width, res.Height));

        FpsOption? chosen = null;
        if (fps.HasValue)
        {
            // Order: exact non-high-speed, exact of any kind, then the highest non-high-speed
            // below the request. Example: requesting 50 from 24/30/60 falls through to 30;
            // requesting 60 when only a high-speed 60 exists picks it.
            chosen = FrameRates.FirstOrDefault(f => f.Fps == fps && !f.HighSpeed)
                     ?? FrameRates.FirstOrDefault(f => f.Fps == fps)
                     ?? FrameRates.Where(f => !f.HighSpeed && f.Fps < fps).OrderByDescending(f => f.Fps).FirstOrDefault();
        }
        // With no request or no match, prefers the highest normal rate up to 30.
        chosen ??= FrameRates.Where(f => !f.HighSpeed && f.Fps <= 30).OrderByDescending(f => f.Fps).FirstOrDefault()
                   ?? FrameRates.FirstOrDefault();
        SelectedFps = chosen;

        // Codec options depend on the device, the session's decoder list, the camera and the
        // chosen resolution.
        SessionState.Replace(CodecOptions, res is null
            ? Array.Empty<CodecOption>()
            : Capabilities.CodecOptions(_session.Device, _session.DecoderList, cam, res.Width, res.Height));
        // Keeps the requested codec if offered, otherwise h264, otherwise the first option.
        SelectedCodec = CodecOptions.FirstOrDefault(c => c.Codec == codec)
                        ?? CodecOptions.FirstOrDefault(c => c.Codec == "h264")
                        ?? CodecOptions.FirstOrDefault();

        // The new camera may lack the stabilisation chosen before.
        if ((Stabilization == "ois" && !OisAvailable) || (Stabilization == "eis" && !EisAvailable))
        {
            Stabilization = "off";
        }
    }

    private string NormalizeStabilization(string? s)
    {
        return s switch
        {
            "ois" when OisAvailable => "ois",
            "eis" when EisAvailable => "eis",
            _ => "off",
        };
    }

    /// <summary>Aplica un preset/perfil a la interfaz.</summary>
    public void Apply(StreamConfig config, string sourceLabel, BitratePreset preset = BitratePreset.Custom)
    {
        _suppress = true;
        try
        {
            RebuildForDevice(config);
            _suppress = true;
            // `RebuildForDevice`'s `finally` cleared the flag, so it is set again to keep the
            // preset, `CustomMbps` and label changes from marking the draft custom or raising
            // `BitrateChanged`.
            SelectedBitratePreset = BitratePresets.First(p => p.Preset == preset);
            if (preset == BitratePreset.Custom)
            {
                // Rounded to 0.1 Mbps; for example, 12_345_678 bps becomes 12.3.
                CustomMbps = Math.Round(config.Bitrate / 1_000_000.0, 1);
            }
            SourceLabel = sourceLabel;
        }
        finally
        {
            _suppress = false;
        }
        // A single bitrate notification covers the preset and value set above.
        NotifyBitrate();
    }

    /// <summary>Construye la configuración actual a partir de la interfaz.</summary>
    public StreamConfig Build(bool audio)
    {
        // Missing selections fall back to camera "0", 1920×1080 at 30 fps and h264. Audio is
        // enabled only when the device reports it available, and HDR is always off.
        var res = SelectedResolution;
        var fps = SelectedFps;
        return new StreamConfig
        {
            CameraId = SelectedLens?.CameraId ?? "0",
            ZoomRatio = LiveZoom ?? SelectedLens?.ZoomRatio ?? 1.0,
            Width = res?.Width ?? 1920,
            Height = res?.Height ?? 1080,
            Fps = fps?.Fps ?? 30,
            HighSpeed = fps?.HighSpeed ?? false,
            Codec = SelectedCodec?.Codec ?? "h264",
            Bitrate = Math.Max(500_000, ComputedBitrate),
            BitrateMode = BitrateMode,
            Adaptive = Adaptive,
            KeyframeIntervalSec = SelectedKeyframe?.Seconds ?? 2,
            Audio = audio && _session.Device?.Audio?.Available == true,
            Stabilization = Stabilization,
            Hdr = false,
        };
    }

    public bool IsComplete => SelectedLens is not null && SelectedResolution is not null
        && SelectedFps is not null && SelectedCodec is not null;

    /// <summary>
    /// Automatic bitrate ignoring the selected preset, used to seed the custom slider; 20 Mbps when
    /// inputs are incomplete.
    /// </summary>
    private long CurrentNonCustomBitrate()
    {
        if (SelectedResolution is null || SelectedFps is null || SelectedCodec is null)
        {
            return 20_000_000;
        }
        return BitratePlanner.Automatic(SelectedResolution.Width, SelectedResolution.Height,
            SelectedFps.Fps, SelectedCodec.Codec,
            string.IsNullOrEmpty(_session.Transport) ? "wifi" : _session.Transport,
            SelectedCodec.MaxBitrate);
    }

    /// <summary>
    /// Every user-facing change also relabels the draft as "Personalizado".
    /// </summary>
    private void RaiseUserChanged()
    {
        if (_suppress)
        {
            return;
        }
        MarkCustom();
        UserChanged?.Invoke(this, EventArgs.Empty);
    }

    private void MarkCustom() => SourceLabel = L.T("Personalizado");

    /// <summary>
    /// `LiveZoom` is reset before the suppression check, so programmatic lens selection also drops
    /// any live zoom.
    /// </summary>
    partial void OnSelectedLensChanged(LensOption? oldValue, LensOption? newValue)
    {
        LiveZoom = newValue?.ZoomRatio;
        NotifyCamera();
        if (_suppress || newValue is null)
        {
            return;
        }
        // Al cambiar de cámara física reconstruimos resoluciones/códecs.
        if (oldValue is null || oldValue.CameraId != newValue.CameraId)
        {
            _suppress = true;
            try
            {
                RebuildModes(SelectedResolution?.Width, SelectedResolution?.Height,
                             SelectedFps?.Fps, SelectedCodec?.Codec);
            }
            finally
            {
                _suppress = false;
            }
            NotifyBitrate();
        }
        MarkCustom();
        LensChanged?.Invoke(this, newValue);
    }

    partial void OnSelectedResolutionChanged(ResolutionOption? value)
    {
        if (_suppress)
        {
            return;
        }
        // The nested fps/codec setters would each raise `UserChanged`; suppressing them leaves the
        // single event raised at the end.
        _suppress = true;
        try
        {
            RebuildRatesAndCodecs(SelectedFps?.Fps, SelectedCodec?.Codec);
        }
        finally
        {
            _suppress = false;
        }
        NotifyBitrate();
        RaiseUserChanged();
    }

    partial void OnSelectedFpsChanged(FpsOption? value) { NotifyBitrate(); RaiseUserChanged(); }
    partial void OnSelectedCodecChanged(CodecOption? value)
    {
        NotifyBitrate();
        // `MaxCustomMbps` depends on the selected codec's maximum.
        OnPropertyChanged(nameof(MaxCustomMbps));
        RaiseUserChanged();
    }

    partial void OnSelectedBitratePresetChanged(BitratePresetOption? value)
    {
        // Seeds `CustomMbps` only when the user picks `Custom` and `ComputedBitrate` is positive,
        // which needs resolution, fps and codec. Suppression stops `OnCustomMbpsChanged` from
        // firing its own `BitrateChanged`.
        if (value is not null && value.Preset == BitratePreset.Custom && !_suppress && ComputedBitrate > 0)
        {
            // Sembrar el slider con el valor automático actual.
            _suppress = true;
            try
            {
                CustomMbps = Math.Round(CurrentNonCustomBitrate() / 1_000_000.0, 1);
            }
            finally
            {
                _suppress = false;
            }
        }
        OnPropertyChanged(nameof(IsCustomBitrate));
        NotifyBitrate();
        // The flag is checked again, so a programmatic preset change only refreshes bindings.
        if (_suppress)
        {
            return;
        }
        MarkCustom();
        BitrateChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnCustomMbpsChanged(double value)
    {
        // Notified even while suppressed, so the displayed bitrate tracks the value that `Apply`
        // sets.
        NotifyBitrate();
        if (_suppress)
        {
            return;
        }
        MarkCustom();
        BitrateChanged?.Invoke(this, EventArgs.Empty);
    }

    partial void OnBitrateModeChanged(string value) => RaiseUserChanged();
    partial void OnAdaptiveChanged(bool value) => RaiseUserChanged();
    partial void OnSelectedKeyframeChanged(KeyframeOption? value) => RaiseUserChanged();
    partial void OnStabilizationChanged(string value) => RaiseUserChanged();

    private void NotifyCamera()
    {
        OnPropertyChanged(nameof(SelectedCamera));
        OnPropertyChanged(nameof(OisAvailable));
        OnPropertyChanged(nameof(EisAvailable));
    }

    private void NotifyBitrate()
    {
        OnPropertyChanged(nameof(ComputedBitrate));
        OnPropertyChanged(nameof(ComputedBitrateLabel));
        OnPropertyChanged(nameof(SummaryLabel));
    }

    public void Clear()
    {
        // Lists and selections are emptied without raising user events. Clearing `SelectedLens`
        // also clears `LiveZoom`, while the bitrate mode, adaptive flag, key-frame interval and
        // stabilisation keep their values.
        _suppress = true;
        try
        {
            LensOptions.Clear();
            Resolutions.Clear();
            FrameRates.Clear();
            CodecOptions.Clear();
            SelectedLens = null;
            SelectedResolution = null;
            SelectedFps = null;
            SelectedCodec = null;
        }
        finally
        {
            _suppress = false;
        }
        OnPropertyChanged(nameof(HasDevice));
        NotifyCamera();
        NotifyBitrate();
    }
}
