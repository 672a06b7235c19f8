/*
 * Backs the video page by keeping five output settings (orientation, fit, rotation, mirror, output
 * resolution) in step with SettingsService.Current. The constructor copies the stored values in,
 * and each later change writes all of them back, hands them to SaveSoon, refreshes the output
 * label and, while connected, sends the output to the controller. Session changes are turned into
 * change notices for the virtual camera properties, and Draft resolution or fps changes do the
 * same for the label. Commands apply, save and delete stream profiles through ProfileService,
 * confirming with dialogs and reporting through notifications.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Logic;
using PhoneCamPro.Core.Models;
using PhoneCamPro.Services;

namespace PhoneCamPro.ViewModels;

/// <summary>
/// Video page: salida, perfiles y cámara virtual.
/// </summary>
public sealed partial class VideoViewModel : ObservableObject
{
    private readonly SessionState _session;
    private readonly SettingsService _settings;
    private readonly ProfileService _profiles;
    private readonly IDialogService _dialogs;
    private readonly NotificationService _notifications;
    /// <summary>
    /// True only while the constructor copies settings into the observable properties. SaveOutput
    /// returns early while it is set, so assigning Orientation first does not write the
    /// still-default Fit, Rotation and Mirror back over the stored values.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// The Value strings are what get stored in settings. The labels are localized once, when the
    /// view model is built.
    /// </summary>
    public IReadOnlyList<ChoiceOption> Orientations { get; } = new[]
    {
        new ChoiceOption("auto", L.T("Automática")),
        new ChoiceOption("landscape", L.T("Horizontal")),
        new ChoiceOption("portrait", L.T("Vertical")),
    };

    public IReadOnlyList<ChoiceOption> FitModes { get; } = new[]
    {
        new ChoiceOption("fit", L.T("Ajustar sin recortar")),
        new ChoiceOption("fill", L.T("Rellenar")),
    };

    /// <summary>
    /// The "stream" entry must stay first: it is the fallback when the stored resolution matches no
    /// option, and its value is written whenever the selection is null.
    /// </summary>
    public IReadOnlyList<ChoiceOption> OutputResolutions { get; } = new[]
    {
        new ChoiceOption("stream", L.T("Igual que la cámara")),
        new ChoiceOption("3840x2160", "3840 × 2160 · 4K"),
        new ChoiceOption("2560x1440", "2560 × 1440 · 1440p"),
        new ChoiceOption("1920x1080", "1920 × 1080 · 1080p"),
        new ChoiceOption("1280x720", "1280 × 720 · 720p"),
    };

    public VideoViewModel(
        SessionState session,
        StreamController controller,
        SettingsService settings,
        ProfileService profiles,
        IDialogService dialogs,
        NotificationService notifications)
    {
        _session = session;
        Controller = controller;
        _settings = settings;
        _profiles = profiles;
        _dialogs = dialogs;
        _notifications = notifications;

        // Each assignment below runs a generated On…Changed hook that calls SaveOutput, so this
        // guard must be set first and cleared only after the last one.
        _loading = true;
        var s = settings.Current;
        Orientation = s.OutputOrientation;
        Fit = s.OutputFit;
        Rotation = s.OutputRotation;
        Mirror = s.OutputMirror;
        // A stored value such as "1600x900" matches no option, so the selection becomes "stream".
        SelectedOutputResolution = OutputResolutions.FirstOrDefault(o => o.Value == s.OutputResolution)
            ?? OutputResolutions[0];
        _loading = false;

        _session.PropertyChanged += OnSessionChanged;
        // Only resolution and fps changes on the draft matter here: the label is recomputed, and
        // the output is resent only while a session is connected.
        Draft.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(StreamDraft.SelectedResolution) or nameof(StreamDraft.SelectedFps))
            {
                OnPropertyChanged(nameof(StreamOutputLabel));
                if (_session.IsConnected) Controller.SendOutput();
            }
        };
        // Runs after _loading is cleared, which is harmless because changing the profile does not
        // call SaveOutput. The selection is null when there are no profiles.
        SelectedProfile = profiles.All.FirstOrDefault();
    }

    public StreamController Controller { get; }
    public StreamDraft Draft => Controller.Draft;

    public ObservableCollection<StreamProfile> Profiles => _profiles.All;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDeleteProfile))]
    [NotifyCanExecuteChangedFor(nameof(DeleteProfileCommand))]
    private StreamProfile? _selectedProfile;

    /// <summary>
    /// False for a null selection or a built-in profile; the attributes above re-query
    /// DeleteProfileCommand whenever the selection changes.
    /// </summary>
    public bool CanDeleteProfile => SelectedProfile is { BuiltIn: false };

    [ObservableProperty]
    private string _orientation = "auto";

    [ObservableProperty]
    private string _fit = "fit";

    [ObservableProperty]
    private int _rotation;

    [ObservableProperty]
    private bool _mirror;

    [ObservableProperty]
    private ChoiceOption? _selectedOutputResolution;

    /// <summary>
    /// Has no backing field and is recomputed from Controller.CurrentOutput on every read, so
    /// SaveOutput and the Draft handler must raise its change notice themselves.
    /// </summary>
    public string StreamOutputLabel
    {
        get
        {
            var o = Controller.CurrentOutput();
            return $"{o.Width} × {o.Height} · {o.Fps} FPS";
        }
    }

    // MARK: Salida

    partial void OnOrientationChanged(string value) => SaveOutput();
    partial void OnFitChanged(string value) => SaveOutput();
    partial void OnRotationChanged(int value) => SaveOutput();
    partial void OnMirrorChanged(bool value) => SaveOutput();
    partial void OnSelectedOutputResolutionChanged(ChoiceOption? value) => SaveOutput();

    /// <summary>
    /// Writes every output field, not only the one that changed, so the stored settings always
    /// match the whole current state. A null resolution is stored as "stream".
    /// </summary>
    private void SaveOutput()
    {
        if (_loading) return;
        var s = _settings.Current;
        s.OutputOrientation = Orientation;
        s.OutputFit = Fit;
        s.OutputRotation = Rotation;
        s.OutputMirror = Mirror;
        s.OutputResolution = SelectedOutputResolution?.Value ?? "stream";
        _settings.SaveSoon();
        OnPropertyChanged(nameof(StreamOutputLabel));
        if (_session.IsConnected) Controller.SendOutput();
    }

    // MARK: Cámara virtual

    public string VcamName => string.IsNullOrWhiteSpace(_session.Vcam.Name) ? "PhoneCam Pro" : _session.Vcam.Name;

    /// <summary>
    /// Checks run in order: engine not ready, then camera not OK (its message, or a default), then
    /// the client count. Null Stats counts as 0 clients, giving "Lista" or the streaming variant. A
    /// negative count reads "En uso", and 3 gives "En uso por 3 aplicaciones".
    /// </summary>
    public string VcamStateText
    {
        get
        {
            if (!_session.EngineReady) return L.T("Esperando al motor…");
            if (!_session.Vcam.Ok)
                return string.IsNullOrWhiteSpace(_session.Vcam.Message) ? L.T("No disponible") : _session.Vcam.Message;
            var clients = _session.Stats?.VcamClients ?? 0;
            return clients switch
            {
                < 0 => L.T("En uso"),
                0 => _session.IsStreaming ? L.T("Lista · ninguna aplicación la está usando") : L.T("Lista"),
                1 => L.T("En uso por 1 aplicación"),
                _ => L.F($"En uso por {clients} aplicaciones"),
            };
        }
    }

    public bool VcamOk => _session.Vcam.Ok;
    public bool VcamInUse => _session.Stats?.VcamInUse ?? false;

    /// <summary>
    /// Cámara virtual, Media Foundation o DirectShow.
    /// </summary>
    public string VcamBackendText => _session.Vcam.Backend switch
    {
        "mediafoundation" => "Media Foundation (Windows 11)",
        "directshow" => "DirectShow",
        _ => L.T("Sin cámara virtual"),
    };

    /// <summary>
    /// Vcam and EngineReady affect the name, state, OK flag and backend text. Stats and IsStreaming
    /// affect only the state text and VcamInUse.
    /// </summary>
    private void OnSessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SessionState.Vcam):
            case nameof(SessionState.EngineReady):
                OnPropertyChanged(nameof(VcamName));
                OnPropertyChanged(nameof(VcamStateText));
                OnPropertyChanged(nameof(VcamOk));
                OnPropertyChanged(nameof(VcamBackendText));
                break;
            case nameof(SessionState.Stats):
            case nameof(SessionState.IsStreaming):
                OnPropertyChanged(nameof(VcamStateText));
                OnPropertyChanged(nameof(VcamInUse));
                break;
        }
    }

    // MARK: Perfiles

    [RelayCommand]
    private void ApplyChanges() => Controller.Restart();

    [RelayCommand]
    private void ApplySelectedProfile()
    {
        // Does nothing when no profile is selected.
        if (SelectedProfile is { } p) Controller.ApplyProfile(p, restartIfStreaming: true);
    }

    [RelayCommand]
    private void AutoMode() => Controller.ApplyAutoMode(announce: true);

    [RelayCommand]
    private void SaveAsProfile()
    {
        // A profile can only be built from a complete draft. Otherwise the user is told to connect
        // a phone and nothing is saved.
        if (!Draft.IsComplete)
        {
            _notifications.Info(L.T("Conecta un teléfono"), L.T("Los perfiles se guardan a partir de una configuración completa."), "profile");
            return;
        }
        // A custom draft suggests "Mi perfil". A draft sourced from a profile such as "1080p"
        // suggests "1080p (personalizado)".
        var suggested = Draft.SourceLabel == L.T("Personalizado") ? L.T("Mi perfil") : Draft.SourceLabel + " (personalizado)";
        var name = _dialogs.Prompt(L.T("Guardar perfil"), L.T("Guarda la configuración actual de video para reutilizarla."),
            suggested, L.T("Guardar"), n =>
            {
                // The validator returns an error text to show, or null to accept. Names are
                // trimmed, must be 1 to 40 characters, and may not use a reserved built-in name.
                n = n.Trim();
                if (n.Length == 0) return L.T("Escribe un nombre.");
                if (n.Length > 40) return L.T("Usa como máximo 40 caracteres.");
                if (ProfileService.IsReservedName(n)) return L.T("Ese nombre corresponde a un perfil integrado.");
                return null;
            });
        // A null result means the dialog was cancelled.
        if (name is null) return;
        var saved = _profiles.SaveUserProfile(name, Draft.Build(false));
        // Selects the stored entry by looking up the saved name. That name is then recorded as the
        // last profile, and auto mode is turned off so the profile is used.
        SelectedProfile = _profiles.Find(saved.Name);
        Draft.SourceLabel = saved.Name;
        _settings.Current.LastProfile = saved.Name;
        _settings.Current.UseAutoMode = false;
        _settings.SaveSoon();
        _notifications.Success(L.F($"Perfil «{saved.Name}» guardado"), saved.Summary, "profile");
    }

    [RelayCommand(CanExecute = nameof(CanDeleteProfile))]
    private void DeleteProfile()
    {
        // Repeats the built-in check from CanDeleteProfile, so a direct call cannot delete a
        // built-in profile either.
        if (SelectedProfile is not { BuiltIn: false } p) return;
        if (!_dialogs.Confirm(L.T("Eliminar perfil"), L.F($"¿Eliminar el perfil «{p.Name}»? Esta acción no se puede deshacer."), L.T("Eliminar"), destructive: true))
            return;
        _profiles.DeleteUserProfile(p.Name);
        // Falls back to the first remaining profile, or null if none are left. The local p keeps
        // the deleted name for the notice below.
        SelectedProfile = _profiles.All.FirstOrDefault();
        _notifications.Info(L.F($"Perfil «{p.Name}» eliminado"), "", "profile");
    }
}
