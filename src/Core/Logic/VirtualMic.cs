using PhoneCamPro.Core.Localization;

namespace PhoneCamPro.Core.Logic;

/// <summary>
/// InUse is only reached when the mic is installed and capturing; see State.
/// </summary>
public enum MicState
{
    Unknown,
    NotInstalled,
    Installed,
    InUse,
}

/// <summary>Mensajes y estado del micrófono virtual.</summary>
public static class VirtualMic
{
    /// <summary>Windows Installer ERROR_SUCCESS_REBOOT_REQUIRED.</summary>
    private const int RebootRequired = 3010;

    /// <summary>
    /// 0 is success and 3010 is installed-but-reboot. Any other code is an error that shows the
    /// code.
    /// </summary>
    public static FriendlyMessage InstallResult(int exitCode) => exitCode switch
    {
        0 => new(L.T("Micrófono virtual instalado"),
            L.T("Ya puedes elegir «PhoneCam Pro» como micrófono en tus aplicaciones."), Severity.Success),
        RebootRequired => new(L.T("Micrófono virtual instalado"),
            L.T("Reinicia el equipo para terminar la instalación."), Severity.Warning),
        _ => new(L.T("No se pudo instalar el micrófono virtual"),
            L.F($"El instalador terminó con el código {exitCode}."), Severity.Error),
    };

    public static FriendlyMessage InstallCancelled { get; } = new(L.T("Instalación cancelada"),
        L.T("No se concedió el permiso de administrador."), Severity.Warning);

    public static FriendlyMessage ToolMissing { get; } = new(L.T("Falta el instalador del micrófono"),
        L.T("No se encontró PhoneCamAudioTool.exe. Reinstala PhoneCam Pro."), Severity.Error);

    /// <summary>
    /// A blank detail falls back to a generic message.
    /// </summary>
    public static FriendlyMessage LaunchFailed(string detail) => new(L.T("No se pudo iniciar el instalador"),
        string.IsNullOrWhiteSpace(detail) ? L.T("Windows no pudo abrir PhoneCamAudioTool.exe.") : detail, Severity.Error);

    /// <summary>Sin dato de instalación el estado es desconocido.</summary>
    public static MicState State(bool? installed, bool capturing) => installed switch
    {
        null => MicState.Unknown,
        false => MicState.NotInstalled,
        true => capturing ? MicState.InUse : MicState.Installed,
    };

    /// <summary>
    /// Unknown and any value not listed show as unknown.
    /// </summary>
    public static string Label(MicState state) => state switch
    {
        MicState.NotInstalled => L.T("No instalado"),
        MicState.Installed => L.T("Instalado"),
        MicState.InUse => L.T("En uso"),
        _ => L.T("Desconocido"),
    };
}
