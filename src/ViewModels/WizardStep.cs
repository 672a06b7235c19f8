namespace PhoneCamPro.ViewModels;

/// <summary>The first-run guide's steps, numbered from 0 in order.</summary>
public enum WizardStep
{
    Bienvenida,
    Instalar,
    Buscar,
    Emparejar,
    Confirmar,
    Listo,
}
