/*
 * Backs the home screen by turning session state, the stream draft held by the controller and the
 * phone's status into display strings and flags that are computed on each read, so it keeps no
 * copies of those values. Because nothing is cached, every source change must be re-announced: the
 * session, draft, controller and collection handlers map each incoming change to the dependent
 * property names. Commands start and stop the stream, apply auto mode, switch between USB and
 * Wi-Fi through settings and the engine, and control recording. An MP4 recording that needs audio
 * is deferred: ToggleRecord stores a pending path, restarts the stream, and ResumePendingRecord
 * starts it once the session reports the effective configuration.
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

public sealed partial class HomeViewModel : ObservableObject
{
    private readonly EngineService _engine;
    private readonly SettingsService _settings;
    private readonly ProfileService _profiles;
    private readonly NotificationService _notifications;

    /// <summary>
    /// Every subscription is made here and lives as long as the view model.
    /// </summary>
    public HomeViewModel(
        EngineService engine, SessionState session, StreamController controller,
        SettingsService settings, ProfileService profiles,
        NotificationService notifications, QrService qr)
    {
        _engine = engine;
        Session = session;
        Controller = controller;
        _settings = settings;
        _profiles = profiles;
        _notifications = notifications;
        Qr = qr;

        // Assigning through the generated setter runs OnShowStatsChanged whenever the stored value
        // differs from the field's default false. With ShowStats saved as true, construction
        // writes it back, schedules a save and turns the engine's stats overlay on.
        ShowStats = settings.Current.ShowStats;

        Session.PropertyChanged += OnSessionChanged;
        // Device list and address changes alter every USB-derived value, including the transport
        // switch offers.
        Session.UsbDevices.CollectionChanged += (_, _) => NotifyUsb();
        Session.Addresses.CollectionChanged += (_, _) => NotifyUsb();
        Draft.PropertyChanged += OnDraftChanged;
        // Only AutoSummary is forwarded; other controller property changes do not affect anything
        // this view model exposes.
        Controller.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(StreamController.AutoSummary))
                OnPropertyChanged(nameof(AutoSummaryText));
        };
    }

    public SessionState Session { get; }
    public StreamController Controller { get; }
    public StreamDraft Draft => Controller.Draft;
    public QrService Qr { get; }
    public ObservableCollection<StreamProfile> Profiles => _profiles.All;

    [ObservableProperty] private StreamProfile? _selectedProfile;
    [ObservableProperty] private bool _showStats;

    /// <summary>Evita que escribir el nombre de un perfil reaplique sus valores.</summary>
    private bool _syncingProfile;

    /// <summary>
    /// Skips both changes pushed back by OnDraftChanged while it syncs the selection and clears to
    /// null, so only a user pick applies a profile, restarting a running stream.
    /// </summary>
    partial void OnSelectedProfileChanged(StreamProfile? value)
    {
        if (_syncingProfile || value is null) return;
        Controller.ApplyProfile(value, restartIfStreaming: true);
    }

    /// <summary>
    /// Persists the choice and applies it to the engine at once, so the overlay and the saved
    /// setting stay in step.
    /// </summary>
    partial void OnShowStatsChanged(bool value)
    {
        _settings.Current.ShowStats = value;
        _settings.SaveSoon();
        _engine.SetStatsOverlay(value);
    }

    // --- Estado de la fuente de vídeo -------------------------------

    public bool ShowPreview => Session.IsConnected && Session.IsStreaming;
    /// <summary>
    /// While connected, exactly one of ShowPreview, ShowStarting and ShowReady is true, and
    /// ShowEmpty covers the disconnected case. IsActive ignores the connection and decides whether
    /// ToggleStream stops or starts.
    /// </summary>
    public bool ShowStarting => Session.IsConnected && Session.IsStarting && !Session.IsStreaming;
    public bool ShowReady => Session.IsConnected && !Session.IsStreaming && !Session.IsStarting;
    public bool IsActive => Session.IsStreaming || Session.IsStarting;
    public bool ShowEmpty => !Session.IsConnected;

    public string StatusText
    {
        get
        {
            // When disconnected the text depends only on Reconnecting. When connected but
            // reconnecting it names the device model, and otherwise it falls back to the session's
            // title.
            if (!Session.IsConnected) return Session.Reconnecting ? L.T("Reconectando…") : L.T("Ningún teléfono conectado");
            if (Session.Reconnecting) return L.F($"Reconectando con {Session.DeviceModel}…");
            return Session.ConnectedTitle;
        }
    }

    // Chips de estado: el flujo real si existe, si no la selección.
    public string CameraChip => Draft.SelectedLens?.Label ?? "—";

    public string ResolutionChip
    {
        get
        {
            // Each chip tries three sources in order: live stats carrying a positive value, then
            // the effective config while streaming, then the draft selection, else a dash. For
            // example, streaming with stats still reporting width 0 shows the configured size
            // instead.
            if (Session.IsStreaming && Session.Stats is { Width: > 0, Height: > 0 } st)
                return Format.ResolutionShort(st.Width, st.Height);
            if (Session.IsStreaming && Session.EffectiveConfig is { } cfg)
                return Format.ResolutionShort(cfg.Width, cfg.Height);
            return Draft.SelectedResolution?.ShortLabel ?? "—";
        }
    }

    public string FpsChip
    {
        get
        {
            if (Session.IsStreaming && Session.Stats is { Fps: > 0 } st) return Format.Fps(st.Fps);
            if (Session.IsStreaming && Session.EffectiveConfig is { } cfg) return cfg.Fps.ToString();
            return Draft.SelectedFps?.Fps.ToString() ?? "—";
        }
    }

    public string CodecChip
    {
        get
        {
            if (Session.IsStreaming && Session.Stats is { Codec.Length: > 0 } st)
                return Format.Codec(st.Codec);
            if (Session.IsStreaming && Session.EffectiveConfig is { } cfg)
                return Format.Codec(cfg.Codec);
            return Format.Codec(Draft.SelectedCodec?.Codec);
        }
    }

    public string BitrateChip
    {
        get
        {
            // There is no effective-config step here. While streaming, before stats report a
            // positive rate, the draft's computed target is shown under the plain "Bitrate"
            // caption.
            if (Session.IsStreaming && Session.Stats is { BitrateKbps: > 0 } st)
                return Format.BitrateKbps(st.BitrateKbps);
            if (Draft.ComputedBitrate > 0) return Format.Bitrate(Draft.ComputedBitrate);
            return "—";
        }
    }

    public string BitrateChipCaption => Session.IsStreaming ? "Bitrate" : L.T("Bitrate objetivo");

    /// <summary>
    /// Latency exists only for a live stream with a positive measurement. Any other case shows a
    /// dash.
    /// </summary>
    public string LatencyChip =>
        Session.IsStreaming && Session.Stats is { LatencyMs: > 0 } st
            ? Format.Latency(st.LatencyMs) : "—";

    /// <summary>
    /// Only the two known decoder identifiers produce text. Null stats or any other value give an
    /// empty string, which hides the label.
    /// </summary>
    public string DecoderText => Session.Stats?.Decoder switch
    {
        "d3d11va" => L.T("Decodificación por GPU"),
        "software" => L.T("Decodificación por CPU"),
        _ => "",
    };

    /// <summary>
    /// A battery of 80 with Charging true gives "80%" plus the localized charging suffix. When
    /// Charging is false or null, only "80%" is shown.
    /// </summary>
    public string BatteryText =>
        Session.PhoneStatus?.Battery is { } batt
            ? $"{batt}%{(Session.PhoneStatus.Charging == true ? L.T(" · cargando") : "")}"
            : "";

    public bool IsHot => ErrorCatalog.IsHot(Session.PhoneStatus?.ThermalStatus);

    public string ThermalText
    {
        get
        {
            var ts = Session.PhoneStatus?.ThermalStatus;
            // Empty unless the thermal status counts as hot. A present battery temperature is
            // appended with no decimals, so 41.6 shows as 42 °C.
            if (ts is null || !ErrorCatalog.IsHot(ts)) return "";
            return L.F($"Temperatura: {ErrorCatalog.ThermalLabel(ts)}" +
                       $"{(Session.PhoneStatus.BatteryTempC is { } t ? $" · {t:0} °C" : "")}");
        }
    }

    /// <summary>
    /// Compares against the localized "Automático" label, so the summary shows only in automatic
    /// mode and only when the controller has produced one.
    /// </summary>
    public string AutoSummaryText =>
        Draft.SourceLabel == L.T("Automático") && Controller.AutoSummary.Length > 0
            ? L.F($"Modo automático · {Controller.AutoSummary}") : "";

    public string SourceLabel => Draft.SourceLabel;

    // --- Grabación ---------------------------------------------------

    public string RecordingText => Session.IsRecording
        ? $"{Format.Duration(Session.RecordingMs)} · {Format.Bytes(Session.RecordingBytes)}"
        : L.T("Grabar");

    public string AddressesText =>
        Session.Addresses.Count > 0 ? string.Join("  ·  ", Session.Addresses) : L.T("Sin red detectada");

    /// <summary>
    /// These compare against the adb device-state strings: "device" means usable and "unauthorized"
    /// means the debugging prompt is still pending on the phone.
    /// </summary>
    public bool UsbPhoneReady => Session.UsbDevices.Any(d => d.State == "device");
    public bool UsbUnauthorized => Session.UsbDevices.Any(d => d.State == "unauthorized");

    public string UsbHint
    {
        get
        {
            // The hint's priority order matters: a ready phone wins over a pending authorization,
            // and an authorization wins over a missing-ADB notice.
            if (UsbPhoneReady) return L.T("USB conectado · Modo de máxima calidad disponible");
            if (UsbUnauthorized) return L.T("Acepta 'Permitir depuración USB' en el teléfono");
            // ADB es el soporte del transporte USB y solo funciona en Android: si en este PC
            // no se encontró, el teléfono no se puede ver por USB aunque conecte.
            if (Session.UsbEventReceived && !Session.AdbAvailable)
                return L.T("Conexión USB para Android no disponible (falta ADB). Puedes usar Wi-Fi.");
            return L.T("Conecta el teléfono por USB para la máxima calidad y la menor latencia");
        }
    }

    /// <summary>
    /// True when a USB phone is ready, a network address exists, and the current connection is not
    /// USB.
    /// </summary>
    public bool BothTransportsAvailable => UsbPhoneReady && Session.Addresses.Count > 0 && !Session.IsUsb;

    /// <summary>
    /// Offered only when a session is connected over another transport while a USB phone is ready.
    /// </summary>
    public bool OfferUsbSwitch => Session.IsConnected && !Session.IsUsb && UsbPhoneReady;

    // --- Comandos ----------------------------------------------------

    [RelayCommand]
    private void ToggleStream()
    {
        // Also stops while starting, so the same button cancels a start in progress.
        if (Session.IsStreaming || Session.IsStarting) Controller.Stop();
        else Controller.Start();
    }

    [RelayCommand]
    private void AutoMode()
    {
        // A null result means auto mode applied nothing. Otherwise it restarts a live stream,
        // starts one if connected, and does nothing while disconnected.
        if (Controller.ApplyAutoMode(announce: true) is null) return;
        if (Session.IsStreaming) Controller.Restart();
        else if (Session.IsConnected) Controller.Start();
    }

    [RelayCommand]
    private void ToggleRecord()
    {
        // Stopping takes priority over every other check, whatever the stream state.
        if (Session.IsRecording) { _engine.RecordStop(); return; }

        if (!Session.IsStreaming)
        {
            _notifications.Info(L.T("Inicia la cámara para grabar"),
                L.T("La grabación guarda el video recibido, sin recomprimir."), "rec");
            return;
        }

        var folder = RecordingFolder(_settings.Current);
        try
        {
            // An existing folder is left as is. I/O and permission failures are reported and abort
            // the command, while any other exception propagates.
            Directory.CreateDirectory(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _notifications.Error(L.T("No se puede usar la carpeta de grabación"),
                $"{folder}: {ex.Message}", "rec");
            return;
        }

        // Any setting other than "mkv", null included, records to MP4.
        var container = _settings.Current.RecordingContainer == "mkv" ? "mkv" : "mp4";
        // The local timestamp has one-second resolution, so two starts within the same second
        // produce the same file name.
        var path = Path.Combine(folder, $"PhoneCam_{DateTime.Now:yyyyMMdd_HHmmss}.{container}");

        // En MP4, una pista de audio que no llega durante toda la grabación la destruye
        // entera (el motor no la cierra bien). Si el teléfono ofrece micrófono y la
        // transmisión aún no lo lleva, se reinicia con audio y la grabación arranca
        // cuando el teléfono lo confirma (ver ResumePendingRecord).
        bool audioOffered = Session.Device?.Audio?.Available == true;
        // RecordingWantsAudio is set before Restart so the restarted stream can include audio. The
        // path is held in _pendingRecord until ResumePendingRecord sees the new configuration.
        if (audioOffered && Session.EffectiveConfig?.Audio != true)
        {
            Controller.RecordingWantsAudio = true;
            _pendingRecord = (path, container);
            Controller.Restart();
            _notifications.Info(L.T("Activando el micrófono del teléfono…"),
                L.T("La grabación empieza en un momento, con audio."), "rec");
            return;
        }
        if (!audioOffered)
        {
            // El teléfono no ofrece micrófono: la grabación saldrá sin audio, y el usuario
            // tiene que saberlo antes de darse cuenta al reproducir. El motivo casi siempre
            // es el permiso concedido solo mientras el teléfono está desbloqueado.
            _notifications.Warning(L.T("Grabación sin audio"),
                L.T("El teléfono no ofrece micrófono (revisa el permiso de micrófono de PhoneCam Pro en el teléfono)."),
                "rec-audio");
        }
        // Reached when the stream already carries audio or the phone offers no microphone.
        StartRecording(path, container);
    }

    private void StartRecording(string path, string container)
    {
        // A refusal from the engine is only reported; nothing is retried and no state is changed.
        if (!_engine.RecordStart(path, container))
            _notifications.Error(L.T("No se pudo iniciar la grabación"), L.T("El motor no aceptó el comando."), "rec");
    }

    /// <summary>
    /// Holds the path and container of a recording that is waiting for audio. Only ToggleRecord
    /// sets it and only ResumePendingRecord clears it.
    /// </summary>
    private (string, string)? _pendingRecord;

    /// <summary>Se ejecuta al recibir la configuración del stream: si hay una grabación
    /// esperando a que llegue el audio, arranca ahora que la pista existe.</summary>
    private void ResumePendingRecord()
    {
        // The checks run in order. With nothing pending it returns. A disconnect drops the wait
        // and clears the audio request. Not streaming yet, or no config yet, keeps waiting.
        // Otherwise it consumes the request and starts, warning if audio is still absent.
        if (_pendingRecord is not ({ } path, { } container)) return;
        if (!Session.IsConnected) { _pendingRecord = null; Controller.RecordingWantsAudio = false; return; }
        if (!Session.IsStreaming || Session.EffectiveConfig is not { } cfg) return;
        _pendingRecord = null;
        if (!cfg.Audio)
        {
            // Llegó la configuración sin audio: el teléfono se negó a activar el micrófono.
            _notifications.Warning(L.T("Grabación sin audio"),
                L.T("El teléfono no activó el micrófono (revisa el permiso de micrófono de PhoneCam Pro en el teléfono)."),
                "rec-audio");
        }
        StartRecording(path, container);
    }

    /// <summary>Carpeta de grabación con la predeterminada: Vídeos\PhoneCam Pro.</summary>
    public static string RecordingFolder(AppSettings s) =>
        string.IsNullOrWhiteSpace(s.RecordingFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PhoneCam Pro")
            : s.RecordingFolder;

    [RelayCommand]
    private void UseUsb()
    {
        // The setting is persisted before the engine is told. Only a session connected over
        // another transport is disconnected; the notification tells the user the phone will come
        // back over the cable.
        _settings.Current.UsbMonitor = true;
        _settings.SaveSoon();
        _engine.SetUsb(true);
        if (Session.IsConnected && !Session.IsUsb)
        {
            _engine.Disconnect();
            _notifications.Info(L.T("Cambiando a USB…"),
                L.T("El teléfono se reconectará a través del cable."), "transport");
        }
        else
        {
            _notifications.Info(L.T("USB activado"),
                L.T("Abre PhoneCam en el teléfono con el cable conectado."), "transport");
        }
    }

    [RelayCommand]
    private void UseWifi()
    {
        // Turns the USB monitor off and refreshes the QR code, but does not disconnect a session
        // that is already on USB.
        _settings.Current.UsbMonitor = false;
        _settings.SaveSoon();
        _engine.SetUsb(false);
        Qr.EnsureFresh();
        _notifications.Info(L.T("Usando Wi-Fi"),
            L.T("El monitor USB se desactivó. Puedes volver a activarlo en Conexión."), "transport");
    }

    // --- Reacciones ---------------------------------------------------

    private void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Property names not listed here are ignored.
        switch (e.PropertyName)
        {
            case nameof(SessionState.IsConnected):
            case nameof(SessionState.IsStreaming):
            case nameof(SessionState.IsStarting):
            case nameof(SessionState.Reconnecting):
            case nameof(SessionState.Transport):
                OnPropertyChanged(nameof(ShowPreview));
                OnPropertyChanged(nameof(ShowStarting));
                OnPropertyChanged(nameof(IsActive));
                OnPropertyChanged(nameof(ShowReady));
                OnPropertyChanged(nameof(ShowEmpty));
                OnPropertyChanged(nameof(StatusText));
                NotifyChips();
                NotifyUsb();
                // Of this group, only a connection change resumes a pending recording, so a
                // disconnect cancels it.
                if (e.PropertyName == nameof(SessionState.IsConnected)) ResumePendingRecord();
                break;
            case nameof(SessionState.DeviceModel):
            case nameof(SessionState.ConnectedTitle):
                OnPropertyChanged(nameof(StatusText));
                break;
            case nameof(SessionState.Stats):
                NotifyChips();
                break;
            case nameof(SessionState.EffectiveConfig):
                // Ahora el flujo real se conoce: los chips muestran lo definitivo.
                NotifyChips();
                ResumePendingRecord();
                break;
            case nameof(SessionState.PhoneStatus):
                OnPropertyChanged(nameof(BatteryText));
                OnPropertyChanged(nameof(IsHot));
                OnPropertyChanged(nameof(ThermalText));
                break;
            case nameof(SessionState.IsRecording):
                // Clears the audio request when a recording ends. While a recording is still
                // pending, the flag stays set so the restarted stream keeps requesting audio.
                if (!Session.IsRecording && _pendingRecord is null) Controller.RecordingWantsAudio = false;
                OnPropertyChanged(nameof(RecordingText));
                break;
            case nameof(SessionState.RecordingMs):
            case nameof(SessionState.RecordingBytes):
                OnPropertyChanged(nameof(RecordingText));
                break;
            case nameof(SessionState.AdbAvailable):
            // These two flags arrive after the empty state, so the USB hint is recalculated when
            // they do.
            case nameof(SessionState.UsbEventReceived):
                // Llegan después del estado vacío: sin reaccionar aquí, la pista seguiría
                // diciendo "conecta el teléfono" cuando en realidad falta ADB.
                NotifyUsb();
                break;
        }
    }

    /// <summary>
    /// Any draft change can alter a chip. A source label change also selects the matching profile,
    /// whatever Find returns, with the guard set so OnSelectedProfileChanged does not reapply it.
    /// </summary>
    private void OnDraftChanged(object? sender, PropertyChangedEventArgs e)
    {
        NotifyChips();
        if (e.PropertyName == nameof(StreamDraft.SourceLabel))
        {
            OnPropertyChanged(nameof(SourceLabel));
            OnPropertyChanged(nameof(AutoSummaryText));
            _syncingProfile = true;
            try { SelectedProfile = _profiles.Find(Draft.SourceLabel); }
            finally { _syncingProfile = false; }
        }
    }

    /// <summary>
    /// Raises every chip-dependent name, including caption and decoder text, because one source
    /// change can shift which fallback each chip uses.
    /// </summary>
    private void NotifyChips()
    {
        OnPropertyChanged(nameof(CameraChip));
        OnPropertyChanged(nameof(ResolutionChip));
        OnPropertyChanged(nameof(FpsChip));
        OnPropertyChanged(nameof(CodecChip));
        OnPropertyChanged(nameof(BitrateChip));
        OnPropertyChanged(nameof(BitrateChipCaption));
        OnPropertyChanged(nameof(LatencyChip));
        OnPropertyChanged(nameof(DecoderText));
    }

    /// <summary>
    /// AddressesText is included because address collection changes are routed here too.
    /// </summary>
    private void NotifyUsb()
    {
        OnPropertyChanged(nameof(UsbPhoneReady));
        OnPropertyChanged(nameof(UsbUnauthorized));
        OnPropertyChanged(nameof(UsbHint));
        OnPropertyChanged(nameof(BothTransportsAvailable));
        OnPropertyChanged(nameof(OfferUsbSwitch));
        OnPropertyChanged(nameof(AddressesText));
    }
}
