/*
 * Drives a first-run guide through the WizardStep values in enum order, from Bienvenida to Listo,
 * and gives the view localized labels and status text. Step changes raise notifications for the
 * derived properties and re-check whether the pairing QR should be refreshed. Session events come
 * in from outside. A pair request jumps ahead to the code confirmation step, and a connection
 * jumps to the final step, but neither ever moves the guide backward. Finishing or skipping closes
 * the guide and saves a completed flag in settings.
 */
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Logic;
using PhoneCamPro.Services;

namespace PhoneCamPro.ViewModels;

/// <summary>The first-run guide that walks the user from install to a working connection.</summary>
public sealed partial class WizardViewModel : ObservableObject
{
    private readonly SettingsService _settings;

    public WizardViewModel(SettingsService settings, SessionState session, QrService qr)
    {
        _settings = settings;
        Session = session;
        Qr = qr;
        Session.PropertyChanged += OnSessionChanged;
        // The USB and address texts read the collections directly, so they are re-announced
        // whenever those collections change.
        Session.UsbDevices.CollectionChanged += delegate { OnPropertyChanged(nameof(UsbText)); };
        Session.Addresses.CollectionChanged += delegate { OnPropertyChanged(nameof(AddressesText)); };
    }

    public SessionState Session { get; }
    public QrService Qr { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StepIndex), nameof(IsFirst), nameof(IsLast), nameof(NextLabel), nameof(StepTitle))]
    private WizardStep _step = WizardStep.Bienvenida;

    [ObservableProperty]
    private bool _isOpen;

    public int StepIndex => (int)Step;
    /// <summary>
    /// Counts the steps as Listo's value plus one, so this holds only while steps are numbered from
    /// zero and Listo stays last in the enum.
    /// </summary>
    public int StepCount => (int)WizardStep.Listo + 1;

    public bool IsFirst => Step == WizardStep.Bienvenida;
    public bool IsLast => Step == WizardStep.Listo;

    public string NextLabel => Step switch
    {
        WizardStep.Bienvenida => L.T("Empezar"),
        WizardStep.Listo => L.T("Ir a PhoneCam Pro"),
        _ => L.T("Siguiente"),
    };

    public string StepTitle => Step switch
    {
        WizardStep.Bienvenida => L.T("Bienvenido a PhoneCam Pro"),
        WizardStep.Instalar => L.T("Instala PhoneCam en tu teléfono"),
        WizardStep.Buscar => L.T("Abre la app en el teléfono"),
        WizardStep.Emparejar => L.T("Empareja tu teléfono"),
        WizardStep.Confirmar => L.T("Confirma el código"),
        _ => L.T("¡Todo listo!"),
    };

    public string AddressesText =>
        Session.Addresses.Count > 0 ? string.Join(" · ", Session.Addresses) : L.T("sin red");

    public string UsbText
    {
        get
        {
            // A ready device takes priority over an unauthorized one; when there is neither, a
            // general tip is shown.
            if (Session.UsbDevices.Any(d => d.State == "device"))
            {
                return L.T("USB conectado · Modo de máxima calidad disponible");
            }
            if (Session.UsbDevices.Any(d => d.State == "unauthorized"))
            {
                return L.T("Acepta 'Permitir depuración USB' en el teléfono");
            }
            return L.T("Consejo: conecta el teléfono por USB para la máxima calidad y la menor latencia.");
        }
    }

    public string ConnectedText => Session.IsConnected
        ? L.F($"{Session.DeviceName} está conectado por {Format.Transport(Session.Transport)}.")
        : "";

    [ObservableProperty]
    private string _pendingDeviceName = "";

    [ObservableProperty]
    private string _pendingCode = "";

    public void Open(bool fromStart = true)
    {
        // Open(false) reopens the guide on whatever step it was last on.
        if (fromStart)
        {
            Step = WizardStep.Bienvenida;
        }
        IsOpen = true;
        // Opening can land directly on the pairing step without a step change, so the QR check
        // also runs here.
        UpdateQrActivity();
    }

    partial void OnStepChanged(WizardStep value) => UpdateQrActivity();

    [RelayCommand]
    private void Next()
    {
        if (IsLast)
        {
            Finish();
            return;
        }
        // Incrementing is safe only because IsLast was checked first, which keeps Step inside the
        // enum.
        Step = Step + 1;
    }

    [RelayCommand]
    private void Back()
    {
        if (!IsFirst)
        {
            Step = Step - 1;
        }
    }

    [RelayCommand]
    private void Skip() => Finish();

    private void Finish()
    {
        IsOpen = false;
        // Both Skip and the last Next end here, so either path records the guide as completed.
        _settings.Current.WizardCompleted = true;
        _settings.Save();
        UpdateQrActivity();
    }

    // The QR is kept fresh only while the pairing step is on screen.
    private void UpdateQrActivity()
    {
        if (IsOpen && Step == WizardStep.Emparejar)
        {
            Qr.EnsureFresh();
        }
    }

    /// <summary>Called when the phone asks to pair with us.</summary>
    public void OnPairRequest(Core.Models.PairRequestEvent request)
    {
        PendingDeviceName = request.DeviceName;
        // The code is stored already formatted for display, and both pending fields are set even
        // while the guide is closed.
        PendingCode = Format.PairCode(request.Code);
        // Relies on enum order: from Bienvenida through Emparejar the guide jumps to Confirmar,
        // while at Confirmar or Listo it stays where it is.
        if (IsOpen && Step < WizardStep.Confirmar)
        {
            Step = WizardStep.Confirmar;
        }
    }

    public void OnPaired()
    {
        // Any earlier step jumps straight to Listo, so Confirmar is skipped if the connection
        // arrives first.
        if (IsOpen && Step < WizardStep.Listo)
        {
            Step = WizardStep.Listo;
        }
    }

    private void OnSessionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only connection-related properties matter here. Each one refreshes ConnectedText, and
        // any of them arriving while connected advances the guide through OnPaired.
        if (e.PropertyName is nameof(SessionState.IsConnected) or nameof(SessionState.DeviceName) or nameof(SessionState.Transport))
        {
            OnPropertyChanged(nameof(ConnectedText));
            if (Session.IsConnected)
            {
                OnPaired();
            }
        }
    }
}
