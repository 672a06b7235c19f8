using PhoneCamPro.Core.Localization;
using PhoneCamPro.Engine;
using PhoneCamPro.Services;
using PhoneCamPro.ViewModels;

namespace PhoneCamPro;

/// <summary>
/// The start: creates the real services and view models in the order their constructors need
/// and joins the engine's events to them. It holds no WPF type, so App and the tests start the
/// program the same way.
/// </summary>
public sealed class AppHost
{
    public AppHost(string dataDir, string enginePath, IDialogService dialogs)
    {
        Log = new DiagnosticsService(dataDir);
        Settings = new SettingsService(dataDir);
        Session = new SessionState();
        Notifications = new NotificationService();
        Profiles = new ProfileService(dataDir);
        Engine = new EngineService(enginePath, Path.Combine(dataDir, "logs"), Session);
        Qr = new QrService(Session, Engine);
        Controller = new StreamController(Engine, Session, new StreamDraft(Session), Settings, Notifications,
            Profiles, new AutoModeService());
        Home = new HomeViewModel(Engine, Session, Controller, Settings, Profiles, Notifications, Qr);
        Video = new VideoViewModel(Session, Controller, Settings, Profiles, dialogs, Notifications);
        Diagnostics = new DiagnosticsViewModel(Engine, Session, Settings, Log, dialogs, Notifications);
        Wizard = new WizardViewModel(Settings, Session, Qr);
        StatsOverlay = new StatsOverlayViewModel(Session);

        // Home shows the pairing QR while no phone is connected: it is made once the engine has
        // told the PC's name and addresses, renewed when a phone leaves, and the engine gets its
        // token. The engine also gets the saved stats overlay choice, which Home could not send
        // before the engine ran.
        Session.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(SessionState.EngineReady) || !Session.EngineReady) return;
            Qr.EnsureFresh();
            Engine.SetStatsOverlay(Home.ShowStats);
        };
        Engine.Connected += (_, _) => Controller.InitializeForDevice();
        Engine.Disconnected += (_, _) =>
        {
            Controller.Draft.Clear();
            Qr.EnsureFresh();
        };
        Engine.PairRequested += (_, request) =>
        {
            Wizard.OnPairRequest(request);
            dialogs.ShowPairRequest(request, accept => Engine.AnswerPair(request.DeviceName, accept));
        };
        Engine.PairCancelled += (_, deviceName) => dialogs.DismissPairRequest(deviceName);
        Engine.Paired += (_, _) => Wizard.OnPaired();
        Engine.Log += (_, line) => Log.Add(line.Level, "motor", line.Message);
        Engine.StreamStopped += (_, _) =>
        {
            // Only an end the user did not ask for is told.
            if (!Controller.StopRequested)
                Notifications.Warning(L.T("La cámara se detuvo"),
                    L.T("El teléfono dejó de enviar video. Revisa Diagnóstico."), "stream-ended");
            Controller.StopRequested = false;
        };
    }

    public DiagnosticsService Log { get; }
    public SettingsService Settings { get; }
    public SessionState Session { get; }
    public NotificationService Notifications { get; }
    public ProfileService Profiles { get; }
    public EngineService Engine { get; }
    public QrService Qr { get; }
    public StreamController Controller { get; }
    public HomeViewModel Home { get; }
    public VideoViewModel Video { get; }
    public DiagnosticsViewModel Diagnostics { get; }
    public WizardViewModel Wizard { get; }
    public StatsOverlayViewModel StatsOverlay { get; }
    public MicDriverInstaller MicInstaller { get; } = new();

    /// <summary>Starts the engine and, on the first run, opens the wizard.</summary>
    public void Start()
    {
        Log.Info(L.F($"PhoneCam Pro {UpdateService.CurrentVersion} iniciado"));
        Engine.Start(Settings.Current.UsbMonitor);
        if (!Settings.Current.WizardCompleted) Wizard.Open();
    }

    /// <summary>Runs the virtual microphone driver's installer and tells how it went.</summary>
    public async Task InstallMicDriverAsync()
    {
        var message = (await MicInstaller.InstallAsync()).Message;
        Notifications.Show("mic", message.Title, message.Detail, message.Severity);
    }

    public void Shutdown()
    {
        Settings.Save();
        Engine.Stop();
        Log.Dispose();
    }
}
