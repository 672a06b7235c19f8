namespace PhoneCamPro.Core.Logic;

public enum Severity
{
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>Un mensaje listo para mostrar al usuario.</summary>
public sealed record FriendlyMessage(string Title, string Detail, Severity Severity);
