using PhoneCamPro.Core.Localization;

namespace PhoneCamPro.Core.Logic;

/// <summary>Textos para los estados del teléfono.</summary>
public static class ErrorCatalog
{
    /// <summary>Los estados térmicos del teléfono, de menor a mayor.</summary>
    private static readonly string[] ThermalLevels =
        ["none", "light", "moderate", "severe", "critical", "emergency", "shutdown"];

    public static string ThermalLabel(string? status) => status switch
    {
        null or "" => "—",
        "none" => L.T("Normal"),
        "light" => L.T("Ligero"),
        "moderate" => L.T("Moderado"),
        "severe" => L.T("Grave"),
        "critical" => L.T("Crítico"),
        "emergency" => L.T("Emergencia"),
        "shutdown" => L.T("Apagado inminente"),
        var s => s,
    };

    /// <summary>Desde "severe": el teléfono ya limita el rendimiento.</summary>
    public static bool IsHot(string? status) =>
        Array.IndexOf(ThermalLevels, status) >= Array.IndexOf(ThermalLevels, "severe");
}
