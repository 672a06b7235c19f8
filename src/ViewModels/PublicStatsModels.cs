/*
 * Turns the session's live statistics into display strings and flags for a small overlay, and
 * defines labeled options for keyframe-interval and bitrate-preset choices. Each getter reads the
 * current Stats and shows a dash (or zero drops) when it is null.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Logic;
using PhoneCamPro.Services;

namespace PhoneCamPro.ViewModels;

/// <summary>Small inline readout overlay: FPS / bitrate / decode / resolution / latency / drops.</summary>
public sealed class StatsOverlayViewModel : ObservableObject
{
    private readonly SessionState _session;

    public StatsOverlayViewModel(SessionState session)
    {
        _session = session;
        _session.PropertyChanged += OnSessionChanged;
    }

    public string Fps => _session.Stats is { } s ? $"{Format.Fps(s.Fps)} FPS" : "— FPS";
    public string Bitrate => _session.Stats is { } s ? Format.BitrateKbps(s.BitrateKbps) : "—";
    public string Codec => _session.Stats is { } s
        ? $"{Format.Codec(s.Codec)} · {(s.Decoder == "d3d11va" ? "GPU" : s.Decoder == "software" ? "CPU" : s.Decoder)}"
        : "—";
    /// <summary>
    /// A zero width counts as unknown, so a dash shows even when stats exist.
    /// </summary>
    public string Resolution => _session.Stats is { } s && s.Width > 0 ? $"{s.Width}×{s.Height}" : "—";
    public string Latency => _session.Stats is { } s ? Format.Latency(s.LatencyMs) : "—";
    public string Dropped => _session.Stats is { } s ? $"{s.DroppedPhone + s.DroppedPc}" : "0";
    public bool HasDrops => _session.Stats is { } s && (s.DroppedPhone + s.DroppedPc) > 0;
    /// <summary>
    /// Strictly above 120 ms counts as high, so exactly 120 does not.
    /// </summary>
    public bool LatencyHigh => _session.Stats is { } s && s.LatencyMs > 120;

    private void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Every getter reads only Stats, so other session changes need no notification.
        if (e.PropertyName != nameof(SessionState.Stats)) return;
        OnPropertyChanged(nameof(Fps));
        OnPropertyChanged(nameof(Bitrate));
        OnPropertyChanged(nameof(Codec));
        OnPropertyChanged(nameof(Resolution));
        OnPropertyChanged(nameof(Latency));
        OnPropertyChanged(nameof(Dropped));
        OnPropertyChanged(nameof(HasDrops));
        OnPropertyChanged(nameof(LatencyHigh));
    }
}

/// <summary>Labeled keyframe-interval option.</summary>
public sealed record KeyframeOption(int Seconds)
{
    /// <summary>
    /// Only one second uses the fixed singular text; any other count, such as 2, is formatted into
    /// the plural text.
    /// </summary>
    public string Label => Seconds == 1 ? L.T("Cada 1 segundo") : L.F($"Cada {Seconds} segundos");
}

/// <summary>Labeled bitrate preset.</summary>
public sealed record BitratePresetOption(BitratePreset Preset, string Label, string Description);
