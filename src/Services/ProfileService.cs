/*
 * Keeps one observable list of stream profiles: four built-in ones first, then the user's, read
 * from profiles.json at construction. Names compare case-insensitively. Saving or deleting a user
 * profile changes the list and then rewrites the file with only the user profiles, so built-ins
 * are never stored. A file that cannot be read or parsed loads no user profiles.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using PhoneCamPro.Core.Json;
using PhoneCamPro.Core.Localization;
using PhoneCamPro.Core.Models;

namespace PhoneCamPro.Services;

/// <summary>
/// The built-in profiles, whose names are reserved, and the user's own, kept in profiles.json in
/// the data folder.
/// </summary>
public sealed class ProfileService
{
    /// <summary>
    /// These are marked BuiltIn. Their names, together with Automático and Personalizado, are
    /// reserved, and any field not set here keeps StreamConfig's default.
    /// </summary>
    private static readonly StreamProfile[] BuiltIn =
    [
        new(L.T("Videollamada"), true, new StreamConfig
            { Width = 1280, Height = 720, Fps = 30, Codec = "h264", Bitrate = 4_000_000, Adaptive = true }),
        new(L.T("Streaming"), true, new StreamConfig
            { Width = 1920, Height = 1080, Fps = 60, Codec = "h264", Bitrate = 12_000_000 }),
        new(L.T("Máxima calidad"), true, new StreamConfig
            { Width = 3840, Height = 2160, Fps = 30, Codec = "h265", Bitrate = 40_000_000, Stabilization = "ois" }),
        new(L.T("Baja latencia"), true, new StreamConfig
            { Width = 1280, Height = 720, Fps = 60, Codec = "h264", Bitrate = 6_000_000, KeyframeIntervalSec = 1 }),
    ];

    private readonly string _filePath;

    public ProfileService(string dataDir)
    {
        _filePath = Path.Combine(dataDir, "profiles.json");
        // Built-ins are listed first, then the saved profiles in file order.
        foreach (var p in BuiltIn) All.Add(p);
        foreach (var p in LoadUserProfiles()) All.Add(p);
    }

    public ObservableCollection<StreamProfile> All { get; } = [];

    /// <summary>The built-in names, and the labels the draft uses for the automatic and custom sources.</summary>
    public static bool IsReservedName(string name) =>
        BuiltIn.Any(p => Same(p.Name, name)) || Same(name, L.T("Automático")) || Same(name, L.T("Personalizado"));

    public StreamProfile? Find(string? name) =>
        name is null ? null : All.FirstOrDefault(p => Same(p.Name, name));

    /// <summary>Saves under the trimmed name, replacing a user profile of that name.</summary>
    public StreamProfile SaveUserProfile(string name, StreamConfig config)
    {
        // The name is trimmed before the search, so " Gaming " replaces an existing "gaming".
        var profile = new StreamProfile(name.Trim(), false, config);
        var old = All.FirstOrDefault(p => !p.BuiltIn && Same(p.Name, profile.Name));
        // A replacement keeps the old index, so the list keeps its order. Only user profiles
        // match, so a built-in is never overwritten.
        if (old is not null) All[All.IndexOf(old)] = profile;
        else All.Add(profile);
        Store();
        return profile;
    }

    public void DeleteUserProfile(string name)
    {
        var old = All.FirstOrDefault(p => !p.BuiltIn && Same(p.Name, name));
        // Built-ins never match, and an unknown name returns without writing the file.
        if (old is null) return;
        All.Remove(old);
        Store();
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private IEnumerable<StreamProfile> LoadUserProfiles()
    {
        try
        {
            if (!File.Exists(_filePath)) return [];
            var list = JsonSerializer.Deserialize<List<StreamProfile>>(File.ReadAllText(_filePath), JsonDefaults.Options) ?? [];
            // Reserved names are dropped and BuiltIn is forced to false, so the file can neither
            // add nor shadow a built-in.
            return list.Where(p => !IsReservedName(p.Name)).Select(p => p with { BuiltIn = false });
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable or malformed file is treated as having no user profiles.
            return [];
        }
    }

    private void Store()
    {
        // The data folder is created here, because the first save may come before the folder
        // exists.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.WriteAllText(_filePath, JsonSerializer.Serialize(All.Where(p => !p.BuiltIn), JsonDefaults.Options));
    }
}
