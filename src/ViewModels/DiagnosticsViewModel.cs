/*
 * Backs a diagnostics screen by turning the shared SessionState, the engine service and the
 * diagnostics log into bindable text, stat tables and decoder rows. It also runs commands to
 * clear, copy or export the log. The constructor subscribes to session changes and fills every
 * table once, so the view has content before the first event. OnSessionChanged then either
 * rebuilds the tables or raises change notifications for the computed text properties.
 * BuildSystemInfo puts the same session data into one plain-text report, which Export hands to
 * DiagnosticsService together with the saved settings file.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Logic;
using PhoneCamPro.Core.Models;
using PhoneCamPro.Engine;
using PhoneCamPro.Services;

namespace PhoneCamPro.ViewModels;

public sealed partial class DiagnosticsViewModel : ObservableObject
{
    private readonly EngineService _engine;
    private readonly SessionState _session;
    private readonly SettingsService _settings;
    private readonly DiagnosticsService _diagnostics;
    private readonly IDialogService _dialogs;
    private readonly NotificationService _notifications;

    /// <summary>
    /// Exposes the diagnostics service's own collection instead of a copy, so entries removed by
    /// ClearLog disappear from the bound view with no extra notification.
    /// </summary>
    public ObservableCollection<LogEntry> Entries => _diagnostics.Entries;
    public ObservableCollection<StatRow> StreamRows { get; } = new();
    public ObservableCollection<StatRow> PhoneRows { get; } = new();
    public ObservableCollection<DecoderRow> Decoders { get; } = new();

    [ObservableProperty] private bool _autoScroll = true;
    [ObservableProperty] private bool _isExporting;

    /// <summary>
    /// Computed once when the view model is built and never refreshed afterwards.
    /// </summary>
    public string OsText { get; } = DiagnosticsService.DescribeOs();

    public string AppVersion => UpdateService.CurrentVersion;
    /// <summary>
    /// A blank or missing engine version shows as a dash; OnSessionChanged re-raises this property
    /// when EngineReady changes.
    /// </summary>
    public string EngineVersion => string.IsNullOrWhiteSpace(_engine.EngineVersion) ? "—" : _engine.EngineVersion;
    public string GpuText => string.IsNullOrWhiteSpace(_session.Gpu.Name) ? "—" : _session.Gpu.Name;

    /// <summary>
    /// Only the two known backend strings get descriptive names; any other value, including null,
    /// falls through to the localized "none" label.
    /// </summary>
    public string VcamBackendText => _session.Vcam.Backend switch
    {
        "mediafoundation" => "Media Foundation (MFCreateVirtualCamera)",
        "directshow" => "DirectShow",
        _ => L.T("Ninguno"),
    };

    /// <summary>
    /// When the camera is working its name is shown; otherwise the engine's message is shown if it
    /// has text, and the generic "not available" label if it does not.
    /// </summary>
    public string VcamStateText => _session.Vcam.Ok
        ? L.F($"Operativa · «{_session.Vcam.Name}»")
        : (!string.IsNullOrWhiteSpace(_session.Vcam.Message) ? _session.Vcam.Message : L.T("No disponible"));

    public bool VcamOk => _session.Vcam.Ok;

    public DiagnosticsViewModel(EngineService engine, SessionState session, SettingsService settings,
        DiagnosticsService diagnostics, IDialogService dialogs, NotificationService notifications)
    {
        _engine = engine;
        _session = session;
        _settings = settings;
        _diagnostics = diagnostics;
        _dialogs = dialogs;
        _notifications = notifications;

        // Computed properties read the session on every get, so this subscription is what tells
        // the view to re-read them.
        _session.PropertyChanged += OnSessionChanged;
        // The decoder list is a separate collection whose changes do not arrive through
        // PropertyChanged, so it needs its own handler.
        _session.Decoders.CollectionChanged += (_, _) => RebuildDecoders();
        // Initial fill, because neither handler fires for state that already exists at
        // construction.
        RebuildDecoders();
        RebuildStats();
    }

    [RelayCommand]
    private void ClearLog() => _diagnostics.Clear();

    [RelayCommand]
    private void CopyLog()
    {
        // Each entry is rendered with ToString, one per line; an empty log yields an empty string,
        // which is still copied.
        var text = string.Join(Environment.NewLine, Entries.Select(e => e.ToString()));
        try
        {
            // SetText raises COMException when the clipboard cannot be opened, which the handler
            // below reports as a warning rather than a crash.
            System.Windows.Clipboard.SetText(text);
            _notifications.Success(L.T("Registro copiado al portapapeles"), "", "diag", null, null);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            _notifications.Warning(L.T("No se pudo copiar"),
                L.T("Otra aplicación está usando el portapapeles. Inténtalo de nuevo."), "diag");
        }
    }

    [RelayCommand]
    private void OpenLogsFolder() => OpenFolder(_engine.LogsDir);

    [RelayCommand]
    private void Export()
    {
        var path = _dialogs.SaveFile(L.T("Exportar diagnóstico"), L.T("Archivo ZIP (*.zip)|*.zip"),
            $"PhoneCamPro-diagnostico-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        // A null path means the save dialog was cancelled, so nothing is exported and IsExporting
        // never changes.
        if (path is null) return;

        // Stays true for the whole export; the finally block clears it on success, on handled
        // errors and on unhandled exceptions alike.
        IsExporting = true;
        try
        {
            // Writes the current settings to disk before the export receives the settings file
            // path.
            _settings.Save();
            _diagnostics.Export(path, BuildSystemInfo(), _settings.FilePath);
            // GetDirectoryName returns null for a root path, so an empty string is used instead.
            var folder = Path.GetDirectoryName(path) ?? "";
            _notifications.Success(L.T("Diagnóstico exportado"), Path.GetFileName(path), "diag",
                L.T("Mostrar"), () => ShowInExplorer(path, folder));
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _notifications.Error(L.T("No se pudo exportar el diagnóstico"), e.Message, "diag");
        }
        finally
        {
            IsExporting = false;
        }
    }

    private static void ShowInExplorer(string file, string folder)
    {
        // A Win32Exception from launching Explorer is swallowed, so the notification's "show"
        // action never throws.
        try
        {
            // If the exported file has been moved or deleted since the notification appeared, the
            // containing folder is opened instead.
            if (File.Exists(file))
            {
                // Explorer's /select switch opens the parent folder with the file highlighted; the
                // path is quoted so that spaces survive.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", "/select,\"" + file + "\"") { UseShellExecute = true });
            }
            else
            {
                OpenFolder(folder);
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>Abre el Explorador en una carpeta (la crea si no existe).</summary>
    public static void OpenFolder(string folder)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, and it ensures the
            // shell launch below has a real target to open.
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder)
            {
                UseShellExecute = true,
            });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Texto con el estado del sistema, sin secretos (claves privadas, contraseñas).</summary>
    public string BuildSystemInfo()
    {
        // Sections are separated by blank lines: versions and host, GPU and virtual devices, USB
        // links, phone and stream state, and paired devices.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(L.T("PhoneCam Pro — información del sistema"));
        sb.AppendLine(L.F($"Generado: {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}"));
        sb.AppendLine();

        sb.AppendLine(L.F($"Aplicación: {AppVersion}"));
        sb.AppendLine($"Motor: {EngineVersion} (estado: {_engine.Status})");
        // The status title and details are only appended for the Ready and Connected engine
        // states.
        if (_engine.Status is EngineStatus.Ready or EngineStatus.Connected)
        {
            sb.AppendLine($"  {_engine.StatusTitle} {_engine.StatusDetails}");
        }
        sb.AppendLine(L.F($"Sistema operativo: {OsText}"));
        sb.AppendLine($".NET: {Environment.Version} · {(Environment.Is64BitProcess ? "x64" : "x86")}");
        sb.AppendLine($"Equipo: {_session.PcName} · puerto {_session.Port}");
        sb.AppendLine($"Direcciones: {string.Join(", ", _session.Addresses)}");
        sb.AppendLine();

        sb.AppendLine($"GPU: {GpuText} ({_session.Gpu.Vendor})");
        sb.AppendLine("Decodificadores:");
        foreach (var d in _session.Decoders)
        {
            // The codec name is left-aligned and padded to six characters so the HW/SW column
            // lines up.
            sb.AppendLine(L.F($"  {Format.Codec(d.Codec),-6} {(d.Hw ? "HW" : "SW")}  " +
                              $"máx {d.MaxWidth}×{d.MaxHeight}{(d.TenBit ? "  10 bits" : "")}"));
        }
        sb.AppendLine(L.F($"Cámara virtual: {VcamBackendText} · ok={_session.Vcam.Ok} · nombre «{_session.Vcam.Name}» · {_session.Vcam.Message}"));
        // MicInstalled is nullable and is printed as "?" when unknown.
        sb.AppendLine(L.F($"Micrófono virtual: {VirtualMic.Label(VirtualMic.State(_session.MicInstalled, _session.MicCapturing))} · instalado={_session.MicInstalled?.ToString() ?? "?"} · en uso={_session.MicCapturing} · búfer {_session.MicBufferedMs} ms · modo audio «{_settings.Current.AudioMode}» · salida adicional «{_settings.Current.AudioOutputDeviceId}»"));
        sb.AppendLine();

        sb.AppendLine(L.F($"ADB disponible: {_session.AdbAvailable}"));
        foreach (var d in _session.UsbDevices)
        {
            sb.AppendLine(L.F($"  USB {d.Model} [{d.Serial}] estado={d.State} túnel={d.Tunnel}"));
        }
        sb.AppendLine(L.F($"Servicio de dispositivos Apple (iPhone por USB): {_session.AppleUsbAvailable}"));
        foreach (var ios in _session.IosUsbDevices)
        {
            sb.AppendLine($"  iPhone USB [{ios.Serial}] producto={ios.ProductId}");
        }
        sb.AppendLine();

        // Phone details require both a connected session and a non-null Device; otherwise the
        // single "none" line is written.
        if (_session.IsConnected && _session.Device is { } dev)
        {
            sb.AppendLine(L.F($"Teléfono conectado: {dev.Manufacturer} {dev.Model} · {dev.Platform} {dev.OsVersion} · app {dev.AppVersion}"));
            sb.AppendLine($"  Transporte: {_session.Transport} · {_session.Address}");
            foreach (var cam in dev.Cameras)
            {
                // For example, a 1920x1080 mode with fps [30, 60] and codecs [h264, hevc] becomes
                // "1920x1080@30/60[h264/hevc]".
                var modes = string.Join(", ", cam.Modes.Select(m =>
                    $"{m.Width}x{m.Height}@{string.Join('/', m.Fps)}[{string.Join('/', m.Codecs)}]"));
                sb.AppendLine(L.F($"  Cámara {cam.Id} {cam.Facing}/{cam.Lens} «{cam.Name}»: {modes}"));
            }
            foreach (var enc in dev.Encoders)
            {
                sb.AppendLine(L.F($"  Codificador {enc.Codec} {(enc.Hw ? "HW" : "SW")} {enc.Name} " +
                                  $"máx {enc.MaxWidth}×{enc.MaxHeight} {Format.Bitrate(enc.MaxBitrate)}"));
            }
        }
        else
        {
            sb.AppendLine(L.T("Teléfono conectado: ninguno"));
        }

        // The effective configuration, stats and phone status lines are each omitted entirely when
        // their session value is null.
        if (_session.EffectiveConfig is { } c)
        {
            sb.AppendLine(L.F($"Configuración efectiva: cámara {c.CameraId} {c.Width}x{c.Height}@{c.Fps} " +
                              $"{c.Codec} {Format.Bitrate(c.Bitrate)} {c.BitrateMode} adaptativo={c.Adaptive} estabilización={c.Stabilization}"));
        }
        if (_session.Stats is { } s)
        {
            sb.AppendLine(L.F($"Últimas estadísticas: {Format.Fps(s.Fps)} fps (decod. {Format.Fps(s.DecodeFps)}), " +
                              $"{Format.BitrateKbps(s.BitrateKbps)}, latencia {Format.Latency(s.LatencyMs)}, " +
                              $"RTT {s.RttMs:0} ms, {s.Width}x{s.Height} {s.Codec}/{s.Decoder}, descartados tel={s.DroppedPhone} pc={s.DroppedPc}, " +
                              $"salida {s.OutputWidth}x{s.OutputHeight}, clientes vcam={s.VcamClients}"));
        }
        if (_session.PhoneStatus is { } ph)
        {
            sb.AppendLine(L.F($"Estado del teléfono: batería {ph.Battery}% carga={ph.Charging} " +
                              $"temp={ph.BatteryTempC} °C térmico={ph.ThermalStatus} margen={ph.ThermalHeadroom}"));
        }
        sb.AppendLine();

        sb.AppendLine(L.T("Dispositivos emparejados (sin claves):"));
        // With no paired devices this line is written and the loop below adds nothing.
        if (_session.PairedDevices.Count == 0) sb.AppendLine("  (ninguno)");
        foreach (var p in _session.PairedDevices)
        {
            // Only descriptive fields and the id are listed; no key material is read here.
            sb.AppendLine($"  {p.DeviceName} · {p.Model} · {p.Platform} · id {p.DeviceId} · emparejado {p.PairedAt}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Builds display rows from the session's decoder list; a MaxWidth of 0 leaves the limit text
    /// empty, while 3840 and 2160 give "hasta 3840×2160".
    /// </summary>
    private void RebuildDecoders()
        => SessionState.Replace(Decoders, _session.Decoders.Select(d => new DecoderRow(
            Format.CodecLong(d.Codec),
            d.Hw,
            d.MaxWidth > 0 ? $"hasta {d.MaxWidth}×{d.MaxHeight}" : "",
            d.TenBit)));

    private void RebuildStats()
    {
        var s = _session.Stats;
        // With no stats every value shows a dash. RTT is shown only when it is above zero, and
        // each resolution only when its width is non-zero. The two known decoder ids are mapped to
        // friendly names, and any other id is shown as is.
        var stream = new List<StatRow>
        {
            new(L.T("FPS recibidos"), s is null ? "—" : Format.Fps(s.Fps)),
            new(L.T("FPS decodificados"), s is null ? "—" : Format.Fps(s.DecodeFps)),
            new("Bitrate", s is null ? "—" : Format.BitrateKbps(s.BitrateKbps)),
            new(L.T("Latencia"), s is null ? "—" : Format.Latency(s.LatencyMs)),
            new("RTT", s is { RttMs: > 0 } ? $"{s.RttMs:0} ms" : "—"),
            new(L.T("Resolución"), s is { Width: not 0 } ? $"{s.Width} × {s.Height}" : "—"),
            new(L.T("Salida (webcam)"), s is { OutputWidth: not 0 } ? $"{s.OutputWidth} × {s.OutputHeight}" : "—"),
            new(L.T("Códec"), s is null ? "—" : Format.Codec(s.Codec)),
            new(L.T("Decodificador"), s is null ? "—" :
                s.Decoder == "d3d11va" ? "GPU (D3D11VA)" : s.Decoder == "software" ? "CPU (software)" : s.Decoder),
            new(L.T("Descartados teléfono / PC"), s is null ? "—" : $"{s.DroppedPhone} / {s.DroppedPc}"),
            new(L.T("Transporte"), s is null ? "—" : Format.Transport(s.Transport)),
        };
        // The whole list is rebuilt on every update and then handed to SessionState.Replace for
        // the bound collection.
        SessionState.Replace(StreamRows, stream);

        var p = _session.PhoneStatus;
        // "cargando" is appended only when Charging is true, not when it is null. A missing target
        // bitrate is formatted as 0, so a 2 Mbps real bitrate with no target prints the real value
        // followed by Format.Bitrate(0).
        var phone = new List<StatRow>
        {
            new(L.T("Batería"), p?.Battery is { } b ? $"{b}%" + (p.Charging == true ? " · cargando" : "") : "—"),
            new(L.T("Temperatura"), p?.BatteryTempC is { } t ? $"{t:0.0} °C" : "—"),
            new(L.T("Estado térmico"), ErrorCatalog.ThermalLabel(p?.ThermalStatus)),
            new(L.T("FPS del codificador"), p?.Fps is { } f ? Format.Fps(f) : "—"),
            new(L.T("Bitrate real / objetivo"), p?.Bitrate is { } br
                ? Format.Bitrate(br) + " / " + Format.Bitrate(p.TargetBitrate ?? 0) : "—"),
            new(L.T("Cola del codificador"), p?.EncoderQueue is { } q ? q.ToString() : "—"),
        };
        SessionState.Replace(PhoneRows, phone);
    }

    private void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Property names not listed here are ignored, because no other displayed value depends on
        // them.
        switch (e.PropertyName)
        {
            // Stats and PhoneStatus both rebuild both tables, since RebuildStats always
            // regenerates the stream rows and the phone rows together.
            case nameof(SessionState.Stats):
            case nameof(SessionState.PhoneStatus):
                RebuildStats();
                break;
            case nameof(SessionState.Gpu):
                OnPropertyChanged(nameof(GpuText));
                break;
            // The three camera properties all derive from Vcam, so each must be re-raised for its
            // binding to refresh.
            case nameof(SessionState.Vcam):
                OnPropertyChanged(nameof(VcamBackendText));
                OnPropertyChanged(nameof(VcamStateText));
                OnPropertyChanged(nameof(VcamOk));
                break;
            // The engine version is exposed through the engine service, so it is refreshed
            // whenever readiness changes.
            case nameof(SessionState.EngineReady):
                OnPropertyChanged(nameof(EngineVersion));
                break;
        }
    }
}
