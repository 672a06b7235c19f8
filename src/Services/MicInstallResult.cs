namespace PhoneCamPro.Services;

/// <summary>The outcome of installing the virtual microphone driver.</summary>
public sealed record MicInstallResult(MicInstallOutcome Outcome, int ExitCode, string Detail)
{
    /// <summary>
    /// Only Completed uses ExitCode. LaunchFailed and any value outside the named outcomes fall
    /// through to the Detail-based message.
    /// </summary>
    public Core.Logic.FriendlyMessage Message => Outcome switch
    {
        MicInstallOutcome.Completed => Core.Logic.VirtualMic.InstallResult(ExitCode),
        MicInstallOutcome.Cancelled => Core.Logic.VirtualMic.InstallCancelled,
        MicInstallOutcome.ToolMissing => Core.Logic.VirtualMic.ToolMissing,
        _ => Core.Logic.VirtualMic.LaunchFailed(Detail),
    };
}

/// <summary>How a driver-install run ended.</summary>
public enum MicInstallOutcome
{
    /// <summary>The run finished; <see cref="MicInstallResult.ExitCode"/> holds the tool's code.</summary>
    Completed,
    /// <summary>The run was cancelled.</summary>
    Cancelled,
    /// <summary>The install tool was not found.</summary>
    ToolMissing,
    /// <summary>The run could not start for another reason.</summary>
    LaunchFailed,
}
