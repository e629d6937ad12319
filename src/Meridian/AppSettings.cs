using System;
using System.IO;
using System.Text.Json;

namespace Meridian;

/// <summary>
/// Local settings store for the simulator install paths and the display settings, with the
/// cache of the last good tracks beside it. On first launch, paths are copied once from the
/// legacy NATViewer settings file if present.
/// </summary>
public sealed class AppSettings
{
    public string Msfs2020Community { get; set; } = "";
    public string Msfs2024Community { get; set; } = "";
    public string XPlane11Root { get; set; } = "";
    public string XPlane12Root { get; set; } = "";
    public string P3dRoot { get; set; } = "";
    public string TimeZone { get; set; } = "America/Chicago";
    public int PollMs { get; set; } = 60000;
    public string CoordFormat { get; set; } = "nat";
    public string MapView { get; set; } = "world";
    public string MapTheme { get; set; } = "dark";

    private static string PathFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "Meridian", "sim-paths.json");

    private static string CacheFile => Path.Combine(Path.GetDirectoryName(PathFile)!, "tracks-cache.json");

    /// <summary>Best-effort load — empty strings for any missing fields. If the
    /// new file isn't present yet, sniffs the legacy NATViewer settings file
    /// once and copies the paths across so existing users keep their config.</summary>
    public static AppSettings Load()
    {
        // A missing, unreadable or malformed new file falls through to the legacy import instead
        // of failing.
        try
        {
            // A JSON literal null deserializes to null, which becomes default settings.
            if (File.Exists(PathFile))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(PathFile)) ?? new AppSettings();
        }
        catch { /* fall through to legacy sniff */ }

        // One-time migration: pull paths out of the old NATViewer settings file.
        var result = new AppSettings();
        // The migrated result is not saved here, so the legacy import repeats on each load until
        // Save writes the new file.
        try
        {
            var legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "NATViewer", "settings.json");
            if (File.Exists(legacy))
            {
                // Any parse failure leaves the remaining fields as empty strings.
                using var doc = JsonDocument.Parse(File.ReadAllText(legacy));
                result.Msfs2024Community = Str(doc.RootElement, "Msfs2024Community");
                result.Msfs2020Community = Str(doc.RootElement, "Msfs2020Community");
                result.XPlane12Root      = Str(doc.RootElement, "XPlane12Root");
                result.XPlane11Root      = Str(doc.RootElement, "XPlane11Root");
                result.P3dRoot           = Str(doc.RootElement, "P3dRoot");
            }
        }
        catch { /* best effort */ }
        return result;
    }

    public void Save()
    {
        try
        {
            // Creates the Meridian folder on first save; an existing folder is left as is.
            Directory.CreateDirectory(Path.GetDirectoryName(PathFile)!);
            File.WriteAllText(PathFile, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// The tracks NatService last wrote, eastbound first. A missing or unreadable cache reads as two
    /// empty lists, so a first launch simply waits for the live fetch.
    /// </summary>
    public static (List<NatTrack> East, List<NatTrack> West) ReadCache()
    {
        try
        {
            var cache = JsonSerializer.Deserialize<TrackCache>(File.ReadAllText(CacheFile));
            if (cache is not null) return (cache.East, cache.West);
        }
        catch { /* no usable cache */ }
        return (new List<NatTrack>(), new List<NatTrack>());
    }

    public static void WriteCache(IEnumerable<NatTrack> east, IEnumerable<NatTrack> west)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            File.WriteAllText(CacheFile, JsonSerializer.Serialize(new TrackCache { East = east.ToList(), West = west.ToList() }));
        }
        catch { /* best effort, like Save */ }
    }

    /// <summary>The cache file's shape: one list per direction.</summary>
    private sealed class TrackCache
    {
        public List<NatTrack> East { get; set; } = new();
        public List<NatTrack> West { get; set; } = new();
    }

    /// <summary>
    /// Missing properties and non-string values both read as an empty string, so fields are never
    /// null.
    /// </summary>
    private static string Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
}
