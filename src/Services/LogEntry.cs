/*
 * Formats a timestamped log line for display, with the time rendered in the invariant culture and
 * a shortened level tag.
 */
using System;
using System.Globalization;

namespace PhoneCamPro.Services;

/// <summary>One line in the in-app log viewer.</summary>
public sealed record LogEntry(DateTime Time, string Level, string Source, string Message)
{
    public string TimeText => Time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture);
    /// <summary>
    /// Only WARNING is shortened; other levels pass through upper-cased.
    /// </summary>
    public string LevelText => Level.ToUpperInvariant() switch
    {
        "WARNING" => "WARN",
        var l => l,
    };

    public override string ToString()
    {
        return $"{Time:yyyy-MM-dd HH:mm:ss.fff} [{LevelText,-5}] {Source}: {Message}";
    }
}
