/*
 * Turns a JSON array of bulletin items into track records. Each item's message text is split into
 * lines, and each line of a single capital letter followed by whitespace becomes a candidate
 * track. The next lines, up to seven of them, are scanned for the eastbound levels, westbound
 * levels and NAR details of that track. Route tokens are classified as coordinates or five-letter
 * names. Each name is resolved through the fix list using the nearest coordinate in the same route
 * as a hint. Relocalize uses the same waypoint building to rebuild a stored track from its raw
 * text.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NATViewer;

/// <summary>
/// Parses the FAA NAT message feed into NatTrack records.
/// Named waypoints resolve through the fix list, paired with the nearest coordinate fix
/// in the same route — a bare name can be ambiguous.
/// </summary>
public static class NatParser
{
    /// <summary>
    /// Two latitude digits, optional two minute digits, a slash, then two or three longitude digits
    /// taken as degrees west; "5230/20" gives lat 52.5, lon -20.
    /// </summary>
    private static readonly Regex Coord = new(@"^(\d{2})(\d{2})?/(\d{2,3})$", RegexOptions.Compiled);
    /// <summary>
    /// Four digits plus N: "5020N" gives lat 50, lon -20; only a two-digit longitude fits this
    /// form.
    /// </summary>
    private static readonly Regex CoordN = new(@"^(\d{2})(\d{2})N$", RegexOptions.Compiled);
    /// <summary>
    /// "50N020W" gives lat 50, lon -20.
    /// </summary>
    private static readonly Regex CoordNW = new(@"^(\d{2})N(\d{2,3})W$", RegexOptions.Compiled);

    /// <summary>
    /// The bulletin is a JSON array; the message text sits in condition_message.
    /// </summary>
    public static List<NatTrack> ParseJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var tracks = new List<NatTrack>();
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            // Missing or null properties become empty strings, so an item without message text
            // produces no tracks.
            var text = item.TryGetProperty("condition_message", out var c) ? c.GetString() ?? "" : "";
            var start = item.TryGetProperty("start_datetime", out var s) ? s.GetString() ?? "" : "";
            var end = item.TryGetProperty("end_datetime", out var e) ? e.GetString() ?? "" : "";
            var lines = text.Replace("\r\n", "\n").Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                // Level lines such as "EAST LVLS ..." fail here because the second character is a
                // letter, not whitespace.
                var m = Regex.Match(lines[i].Trim(), @"^([A-Z])\s+(.+)$");
                if (!m.Success) continue;
                var letter = m.Groups[1].Value;
                var waypointsText = m.Groups[2].Value.Trim();
                // These keyword lines fit the letter-plus-text shape but are not routes.
                if (Regex.IsMatch(waypointsText, @"^(LVLS|RTS|NAR|REMARKS)"))
                    continue; // "E LVLS AL AN", "R RTS B", a "J ..." mid-message fragment

                // Drops trailing hyphens and dashes left at the end of the route line.
                waypointsText = waypointsText.Trim().TrimEnd('-', '–', '—', ' ').Trim();
                // A null separator array splits on any whitespace, and empty entries are
                // discarded.
                var toks = waypointsText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                var waypoints = BuildWaypoints(toks);

                // Defaults are used when no matching detail line follows: NIL for levels and an em
                // dash for NAR.
                var (east, west, nar) = ("NIL", "NIL", "—");
                // Looks at no more than seven following lines and stops early at the next line
                // shaped like a track.
                for (var k = i + 1; k < Math.Min(i + 8, lines.Length); k++)
                {
                    var nxt = lines[k].Trim();
                    if (nxt.StartsWith("EAST LVLS")) east = Clean(nxt["EAST LVLS".Length..]);
                    else if (nxt.StartsWith("WEST LVLS")) west = Clean(nxt["WEST LVLS".Length..]);
                    else if (nxt.StartsWith("NAR")) nar = Clean(nxt["NAR".Length..], "—");
                    else if (Regex.IsMatch(nxt, @"^[A-Z]\s+")) break;
                }

                // A direction is set only when exactly one side has levels; both sides or neither
                // gives Unknown.
                var dir = east != "NIL" && west == "NIL" ? TrackDirection.Eastbound
                       : west != "NIL" && east == "NIL" ? TrackDirection.Westbound
                       : TrackDirection.Unknown;

                var t = new NatTrack
                {
                    Id = $"{letter}-{start}-{waypointsText}",
                    Letter = letter,
                    Direction = dir,
                    StartIso = start,
                    EndIso = end,
                    WaypointsText = waypointsText,
                    Waypoints = waypoints,
                    EastLevels = east,
                    WestLevels = west,
                    Nar = nar,
                };
                NarCatalog.Attach(t); // NAR route line, straight from the catalog
                tracks.Add(t);
            }
        }
        // Sorts by the enum order of Direction, then alphabetically by letter.
        return tracks
            .OrderBy(t => t.Direction)
            .ThenBy(t => t.Letter)
            .ToList();
    }

    /// <summary>Relocalize a track's waypoints from its raw text.</summary>
    public static void Relocalize(NatTrack track)
    {
        if (string.IsNullOrWhiteSpace(track.WaypointsText)) return;
        var wps = BuildWaypoints(track.WaypointsText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // The existing waypoints are kept when fewer than two resolve, for example when fix
        // lookups fail.
        if (wps.Count >= 2) track.Waypoints = wps;
    }

    private static string Clean(string value, string empty = "NIL")
    {
        // "310 320 -" becomes "310 320"; a blank result returns the caller's default.
        var v = value.Trim().TrimEnd('-', '–', '—', ' ').Trim();
        return string.IsNullOrWhiteSpace(v) ? empty : v;
    }

    private static List<Waypoint> BuildWaypoints(string[] tokens)
    {
        // classify every token first — bare named fixes resolve against the nearest coordinate
        var items = new (string text, double lat, double lon, string kind)?[tokens.Length];
        for (var i = 0; i < tokens.Length; i++)
        {
            var tok = tokens[i];
            // Tokens that are neither coordinates nor five letters stay null and are skipped
            // below.
            if (TryCoord(tok, out var lat, out var lon))
                items[i] = (tok, lat, lon, "coord");
            else if (tok.Length == 5 && tok.All(char.IsLetter))
                items[i] = (tok, double.NaN, double.NaN, "named");
        }

        var list = new List<Waypoint>();
        for (var i = 0; i < items.Length; i++)
        {
            if (items[i] is not { } it) continue;
            if (it.kind == "coord") { list.Add(new Waypoint(it.text, it.lat, it.lon, "coord")); continue; }
            var near = NearestCoord(items, i);
            // The nearest coordinate may be null when the route has none, and that null is passed
            // to the lookup.
            var fix = Fixes.Lookup(it.text, near);
            // A named fix that cannot be resolved is dropped from the route.
            if (fix != null) list.Add(new Waypoint(it.text, fix.Value.Lat, fix.Value.Lon, "named"));
        }
        return list;
    }

    /// <summary>Nearest coordinate-form token walking outward from index i.</summary>
    private static (double, double)? NearestCoord((string text, double lat, double lon, string kind)?[] items, int index)
    {
        // Checks the earlier side first at each distance, so when two coordinates are equally
        // near, the earlier one wins; returns null when the route has no coordinate at all.
        for (var d = 1; d < items.Length; d++)
        {
            var before = index - d >= 0 ? items[index - d] : null;
            var after = index + d < items.Length ? items[index + d] : null;
            if (before is { kind: "coord" } b) return (b.lat, b.lon);
            if (after is { kind: "coord" } a) return (a.lat, a.lon);
        }
        return null;
    }

    private static bool TryCoord(string token, out double lat, out double lon)
    {
        // Both outputs are zero whenever no pattern matches.
        lat = lon = 0;
        var m = Coord.Match(token);
        if (m.Success)
        {
            var deg = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var min = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            var lonV = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // Minutes become a fraction of a degree, so 30 adds 0.5. Longitude is negated because
            // every form is read as degrees west.
            lat = deg + min / 60.0;
            lon = -lonV;
            return true;
        }
        m = CoordN.Match(token);
        if (m.Success) { lat = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture); lon = -int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture); return true; }
        m = CoordNW.Match(token);
        if (m.Success) { lat = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture); lon = -int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture); return true; }
        return false;
    }
}
