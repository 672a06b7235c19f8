using System.Text.Json;
using PhoneCamPro.Core.Json;
using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Services;

/// <summary>The program's settings, kept in settings.json in the data folder.</summary>
public sealed class SettingsService
{
    /// <summary>How long SaveSoon waits for more changes before writing.</summary>
    public static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(500);

    private readonly object _lock = new();
    private readonly Timer _timer;

    public SettingsService(string dataDir)
    {
        FilePath = Path.Combine(dataDir, "settings.json");
        // A deferred write that fails is dropped; the next save or the one at exit writes again.
        _timer = new Timer(_ =>
        {
            try { Save(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        });
        try
        {
            if (File.Exists(FilePath))
                Current = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonDefaults.Options) ?? new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // A damaged or unreadable file starts over from the defaults.
        }
    }

    public AppSettings Current { get; } = new();
    public string FilePath { get; }

    /// <summary>Writes now, through a temporary file so a crash never leaves half a file.</summary>
    public void Save()
    {
        lock (_lock)
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, JsonDefaults.Options));
            File.Move(tmp, FilePath, overwrite: true);
        }
    }

    /// <summary>Writes once after a short quiet time, so a burst of changes is one write.</summary>
    public void SaveSoon() => _timer.Change(SaveDelay, Timeout.InfiniteTimeSpan);
}
