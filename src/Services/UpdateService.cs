namespace PhoneCamPro.Services;

public static class UpdateService
{
    /// <summary>The program's own version, from its assembly.</summary>
    public static string CurrentVersion { get; } =
        typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
