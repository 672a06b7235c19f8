namespace PhoneCamPro.Core.Localization;

/// <summary>
/// Textos de la interfaz. El español es el idioma de origen y no se distribuye ningún otro
/// catálogo, así que ambos métodos devuelven el texto tal cual.
/// </summary>
public static class L
{
    /// <summary>Texto fijo.</summary>
    public static string T(string text) => text;

    /// <summary>Texto que ya lleva valores interpolados.</summary>
    public static string F(string text) => text;
}
