using System.IO;
using System.Text.Json;

namespace NATViewer;

/// <summary>
/// The named-fix catalog from Data/fixes.json. A name may stand at several places, so every lookup
/// takes the place nearest a reference point.
/// </summary>
public static class Fixes
{
    private static Dictionary<string, (double Lat, double Lon)[]> _places = new(StringComparer.OrdinalIgnoreCase);
    private static IReadOnlySet<string> _oep = new HashSet<string>();

    public static void Load(string dataDir)
    {
        string path = Path.Combine(dataDir, "fixes.json");
        // A new dictionary replaces the old one, as NarCatalog does, so a missing file leaves it empty.
        var places = new Dictionary<string, (double Lat, double Lon)[]>(StringComparer.OrdinalIgnoreCase);
        if (File.Exists(path))
        {
            var dict = JsonSerializer.Deserialize<Dictionary<string, double[][]>>(File.ReadAllText(path));
            if (dict is not null)
                foreach (var kv in dict) places[kv.Key] = kv.Value.Select(p => (p[0], p[1])).ToArray();
        }
        _places = places;
    }

    /// <summary>The same instance NarCatalog fills, so a later catalog reload is seen here too.</summary>
    public static void SetOep(IReadOnlySet<string> oep) => _oep = oep;

    /// <summary>
    /// Like LookupAny, except that an OEP name only counts west of 30W: the OEPs are the North
    /// American entry points, and the same bare name can stand on the other side of the ocean.
    /// </summary>
    public static (double Lat, double Lon)? Lookup(string name, (double, double)? near) =>
        Nearest(name, near, _oep.Contains(name));

    public static (double Lat, double Lon)? LookupAny(string name, (double, double)? near) =>
        Nearest(name, near, false);

    private static (double Lat, double Lon)? Nearest(string name, (double Lat, double Lon)? near, bool westOnly)
    {
        if (!_places.TryGetValue(name, out var all)) return null;
        var candidates = westOnly ? all.Where(p => p.Lon < -30).ToArray() : all;
        if (candidates.Length == 0) return null;
        if (near is not { } n) return candidates[0];
        // Squared degrees, as NarCatalog measures: good enough to tell places an ocean apart.
        return candidates.MinBy(p => (p.Lat - n.Lat) * (p.Lat - n.Lat) + (p.Lon - n.Lon) * (p.Lon - n.Lon));
    }
}
