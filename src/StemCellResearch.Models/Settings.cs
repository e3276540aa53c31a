/*
 * Holds user preferences, persisted as indented JSON in settings.json under the local data folder.
 * Current is loaded once by the static initializer, and a missing, unreadable or malformed file,
 * or a literal null, yields defaults rather than an exception. Save swallows any I/O error, so
 * callers get no failure signal.
 */
using System.Text.Json;

namespace StemCellResearch.Models;

public sealed class Settings
{
    public string? LastStemFolder { get; set; }
    public string StemLayout { get; set; } = "best4";
    public bool StemsAsMp3 { get; set; } = true;

    public string DownloadFormat { get; set; } = "WAV";

    /// <summary>The MVSep API key entered in Preferences.</summary>
    public string? MvSepKey { get; set; }

    /// <summary>The MVSep service's address.</summary>
    public string MvSepUrl { get; set; } = "https://mvsep.com";

    public string? ServerUrl { get; set; }

    public string? ServerToken { get; set; }
    public bool UseServer { get; set; }

    static string FilePath => Path.Combine(AppPaths.LocalData, "settings.json");

    static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        return new();
    }

    public static Settings Current { get; } = Load();

    public void Save()
    {
        try
        {
            // Writing a temporary file and then moving it over the target keeps an interrupted
            // write from truncating settings.json.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, true);
        }
        catch { }
    }
}
