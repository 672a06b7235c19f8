using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using PhoneCamPro.Core.Localization;

namespace PhoneCamPro.Services;

/// <summary>
/// Registro de diagnóstico. Las entradas de origen "motor" se guardan en memoria
/// pero no se escriben en el fichero de la UI.
/// Export: .tmp + ZipArchive + movimiento atómico.
/// </summary>
public sealed class DiagnosticsService : IDisposable
{
    public const int MaxEntries = 2000;

    public ObservableCollection<LogEntry> Entries { get; } = [];

    public DiagnosticsService(string dataDir)
    {
        DataDir = dataDir;
        _logsDir = Path.Combine(dataDir, "logs");
        try
        {
            Directory.CreateDirectory(_logsDir);
            string file = Path.Combine(_logsDir, $"ui-{DateTime.Now:yyyyMMdd}.log");
            // Appending with shared read/write lets several instances, or the export, open today's
            // file while it is held open.
            _uiLog = new StreamWriter(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                                      new System.Text.UTF8Encoding(false)) { AutoFlush = true };
            PruneOldUiLogs();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Without a file writer, entries are still kept in memory and go into the exported
            // session log.
            _uiLog = null; // se mantiene el buffer en memoria; el export lo cubre
        }
    }

    /// <summary>
    /// Sólo ui-*.log con más de 14 días; el resto de ficheros de logs/ no se toca.
    /// </summary>
    private void PruneOldUiLogs()
    {
        foreach (string file in Directory.EnumerateFiles(_logsDir, "ui-*.log"))
        {
            try
            {
                // Only ui-*.log files older than 14 days by last write time are deleted; a file
                // that is locked or denied is skipped, not fatal.
                if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-14)) File.Delete(file);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    readonly string _logsDir;
    StreamWriter? _uiLog;
    readonly object _fileLock = new();

    public string DataDir { get; }

    public void Add(string level, string source, string message)
    {
        // A blank or null level becomes "info", and other levels are lowercased so "WARN" and
        // "warn" match; a null message is stored as an empty string.
        var entry = new LogEntry(DateTime.Now, string.IsNullOrWhiteSpace(level) ? "info" : level.ToLowerInvariant(), source, message ?? "");
        Entries.Add(entry);
        while (Entries.Count > MaxEntries) Entries.RemoveAt(0);
        // Entries from "motor" stay only in memory, so the session log in the export is their only
        // copy.
        if (source != "motor") WriteFile(entry);
    }

    public void Info(string message) => Add("info", "ui", message);
    public void Warn(string message) => Add("warn", "ui", message);
    public void Error(string message) => Add("error", "ui", message);

    public void Clear() => Entries.Clear();

    private void WriteFile(LogEntry entry)
    {
        // The lock is shared with Dispose; an I/O error stops further file writes.
        lock (_fileLock)
        {
            try
            {
                _uiLog?.WriteLine(entry.ToString());
            }
            catch (IOException)
            {
                // Disposing releases the file handle; its final flush can fail the same way.
                try { _uiLog?.Dispose(); } catch (IOException) { }
                _uiLog = null;
            }
        }
    }

    /// <param name="zipPath">destino final; se escribe junto a él con .tmp y se mueve al final.</param>
    /// <param name="systemInfo">bloque de texto ya compuesto.</param>
    /// <param name="settingsPath">settings.json a incluir si existe.</param>
    public void Export(string zipPath, string systemInfo, string settingsPath)
    {
        string tmp = zipPath + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
        {
            AddText(zip, "system-info.txt", systemInfo);
            AddText(zip, "ui-log-session.txt", string.Join(Environment.NewLine, Entries.Select(e => e.ToString())));
            if (File.Exists(settingsPath)) AddFile(zip, settingsPath, "settings.json");
            if (Directory.Exists(_logsDir))
            {
                foreach (string file in Directory.EnumerateFiles(_logsDir, "*", SearchOption.AllDirectories))
                {
                    // Zip entry names use forward slashes, so nested paths under logs/ keep their
                    // folders.
                    string rel = Path.GetRelativePath(_logsDir, file).Replace('\\', '/');
                    AddFile(zip, file, "logs/" + rel);
                }
            }
        }
        // The archive is built under a .tmp name and only moved over zipPath once it is fully
        // closed, so an existing archive is never left half-written; if building fails, the .tmp
        // stays behind.
        File.Move(tmp, zipPath, overwrite: true);
    }

    private static void AddText(ZipArchive zip, string name, string text)
    {
        using var w = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new System.Text.UTF8Encoding(false));
        w.Write(text);
    }

    /// <summary>
    /// Opened with shared access so files still held open elsewhere can be read;
    /// a file that can't be read becomes a note entry instead of failing the export.
    /// </summary>
    private static void AddFile(ZipArchive zip, string path, string name)
    {
        try
        {
            using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var dst = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            src.CopyTo(dst);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The note is added under the failed name plus ".unreadable.txt", so the archive still
            // records which file was missing and why.
            AddText(zip, name + ".unreadable.txt", L.F($"No se pudo leer {path}: {ex.Message}"));
        }
    }

    public static string DescribeOs()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine?.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key is null) return Environment.OSVersion.VersionString;
            string name = key.GetValue("ProductName") as string ?? "Windows";
            string disp = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string ?? "";
            string build = key.GetValue("CurrentBuildNumber") as string ?? key.GetValue("CurrentBuild") as string ?? "";
            // UBR is stored as a number, so it is only appended when it reads as an int, giving
            // e.g. "19045.3803".
            string ubr = key.GetValue("UBR") is int u ? "." + u.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            // Windows 11 keeps "Windows 10" in ProductName, so builds 22000 and above are renamed;
            // for example, "Windows 10 Pro" with build 22631 becomes "Windows 11 Pro".
            if (int.TryParse(build, out int b) && b >= 22000) name = name.Replace("Windows 10", "Windows 11");
            string arch = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            // An empty display version leaves a double space, which this collapses, e.g. "Windows
            // 10 Pro  (build 19045.3803) x64" becomes one space.
            return $"{name} {disp} (build {build}{ubr}) {arch}".Replace("  ", " ");
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return Environment.OSVersion.VersionString;
    }

    public void Dispose()
    {
        // Taking the same lock as WriteFile keeps a write from using the writer while it is being
        // disposed.
        lock (_fileLock)
        {
            _uiLog?.Dispose();
            _uiLog = null;
        }
    }
}
