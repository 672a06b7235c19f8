using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace PhoneCamPro.Services;

/// <summary>
/// Launches the bundled <c>PhoneCamAudioTool.exe install</c>, a small
/// command-line program that puts the virtual-audio drivers in place.
/// The tool is started elevated; this class reports the outcome and the exit code.
/// </summary>
public sealed class MicDriverInstaller
{
    /// <summary>
    /// Win32 ERROR_CANCELLED; Process.Start raises it when the user declines the UAC prompt.
    /// </summary>
    private const int ErrorCancelled = 1223;

    public string ToolPath { get; } = Path.Combine(AppContext.BaseDirectory, "PhoneCamAudioTool.exe");

    public async Task<MicInstallResult> InstallAsync()
    {
        // Checked first so a missing tool is told apart from a launch failure.
        if (!File.Exists(ToolPath))
            return new MicInstallResult(MicInstallOutcome.ToolMissing, ExitCode: -1, ToolPath);

        // "runas" only takes effect with UseShellExecute true; without it no elevation prompt
        // appears.
        var startInfo = new ProcessStartInfo(ToolPath, "install")
        {
            UseShellExecute  = true,
            Verb             = "runas",           // UAC elevation
            WindowStyle      = ProcessWindowStyle.Hidden,
            WorkingDirectory = AppContext.BaseDirectory,
        };

        Process? process;
        try
        {
            process = Process.Start(startInfo);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return new MicInstallResult(MicInstallOutcome.Cancelled, ExitCode: -1, "");
        }
        catch (Win32Exception ex)
        {
            return new MicInstallResult(MicInstallOutcome.LaunchFailed, ExitCode: -1, ex.Message);
        }

        // Process.Start can return null even without throwing, so this is reported as a failed
        // launch too.
        if (process is null)
            return new MicInstallResult(MicInstallOutcome.LaunchFailed, ExitCode: -1, "");

        using (process)
        {
            // ConfigureAwait(true) resumes on the caller's context, so a WPF caller can touch UI
            // state after the tool exits.
            await process.WaitForExitAsync().ConfigureAwait(true);
            return new MicInstallResult(MicInstallOutcome.Completed, process.ExitCode, "");
        }
    }
}
