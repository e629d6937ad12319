using System.Globalization;
using System.Linq;

namespace NATViewer;

/// <summary>
/// Renders a stored lat/lon. The value is always the decimal coordinate; this is a
/// pure display/copy conversion, applied to the sidebar and when copying a route as
/// text. Includes degrees and decimal minutes, plus compact formats common in
/// flight plans.
/// </summary>
public static class CoordFormat
{
    /// <summary>(id, label, sample) for the settings picker.</summary>
    public static readonly (string id, string label, string sample)[] Options =
    {
        ("nat",   "49/50",                                "49/50 · 5530/50"),
        ("arinc", "4950N",                                "4950N · 5530N050W"),
        ("nlatwlon", "N49W050",                            "N49W050 · N5530W050"),
        ("latnlonw", "49N050W",                            "49N050W · 5530N050W"),
        ("latlonshort", "49N50W",                          "49N50W · 5530N50W"),
        ("icao",  "4900N05000W",                           "4900N05000W · 5530N05000W"),
        ("slashdm","4900.0N/05000.0W",                     "4900.0N/05000.0W"),
        ("fms",   "N4900.0 W05000.0",                      "N4900.0 W05000.0"),
        ("degmin","49°00'N 050°00'W",                      "49°00'N 050°00'W · 55°30'N 050°00'W"),
        ("avionics","N49°00.00' W050°00.00'",              "N49°00.00' W050°00.00'"),
        ("garmin","N 49°00.00' W 050°00.00'",              "N 49°00.00' W 050°00.00'"),
        ("decimal","49.0000N 050.0000W",                   "49.0000N 050.0000W · 55.5000N 050.0000W"),
    };

    // Zero padding to a fixed width (two digits for latitude, three for longitude).
    private static string Pad(int n, int w) => n.ToString(CultureInfo.InvariantCulture).PadLeft(w, '0');
    // Round a fractional-minute value to whole minutes as the two-character NAT
    // formats expect (9.97→"10", 50.03→"50").
    private static string Min2(double p) => Pad((int)Math.Round(p), 2);

    /// <summary>
    /// The output is ASCII and culture-invariant apart from the degree sign. The hemisphere letter
    /// comes from the sign, and zero counts as N or E.
    /// </summary>
    public static string Format(double lat, double lon, string id)
    {
        var absLat = Math.Abs(lat);
        var absLon = Math.Abs(lon);
        // The whole-minute forms round the coordinate to the minute before the split, so 59.6
        // minutes carries into the degrees and 49.9933 gives "50", not "4960".
        if (id is not ("slashdm" or "fms" or "avionics" or "garmin" or "decimal"))
        {
            absLat = Math.Round(absLat * 60) / 60;
            absLon = Math.Round(absLon * 60) / 60;
        }
        // Degrees and minutes are split from the absolute value. For example, 55.5 gives 55
        // degrees and 30.0 minutes.
        int latDeg = (int)Math.Floor(absLat);
        int lonDeg = (int)Math.Floor(absLon);
        double latMin = (absLat - latDeg) * 60;
        double lonMin = (absLon - lonDeg) * 60;
        string ns = lat >= 0 ? "N" : "S";
        string ew = lon >= 0 ? "E" : "W";

        int latMinR = (int)Math.Round(latMin);
        int lonMinR = (int)Math.Round(lonMin);

        // Compact forms: omit the minutes of any part whose minutes round to zero.
        string CompactLat() => latMinR == 0
            ? latDeg.ToString(CultureInfo.InvariantCulture)
            : $"{latDeg}{Min2(latMin)}";
        // The longitude width is a parameter because the ARINC and long forms always use three
        // digits, while the short form uses the ATC width.
        string CompactLon(int width)
        {
            var d = Pad(lonDeg, width);
            return lonMinR == 0 ? d : d + Min2(lonMin);
        }

        // Longitudes under 100 degrees use two digits in the NAT and short forms, so 50 becomes
        // "50" and 120 becomes "120".
        int atcLonWidth = lonDeg >= 100 ? 3 : 2;
        return id switch
        {
            "nat" => latMinR == 0
                ? $"{latDeg}/{Pad(lonDeg, atcLonWidth)}"
                : $"{latDeg}{Min2(latMin)}/{Pad(lonDeg, atcLonWidth)}",
            "arinc" =>
                latMinR == 0 && lonMinR == 0
                    ? $"{Pad(latDeg, 2)}{Pad(lonDeg, 2)}{ns}"
                    : $"{CompactLat()}{ns}{CompactLon(3)}{ew}",
            "nlatwlon" => $"{ns}{CompactLat()}{ew}{CompactLon(3)}",
            "latnlonw" => $"{CompactLat()}{ns}{CompactLon(3)}{ew}",
            "latlonshort" => $"{CompactLat()}{ns}{CompactLon(atcLonWidth)}{ew}",
            "icao" => $"{Pad(latDeg, 2)}{Min2(latMin)}{ns}{Pad(lonDeg, 3)}{Min2(lonMin)}{ew}",
            "slashdm" => $"{Pad(latDeg, 2)}{latMin.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(4, '0')}{ns}/{Pad(lonDeg, 3)}{lonMin.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(4, '0')}{ew}",
            "fms" => $"{ns}{Pad(latDeg, 2)}{latMin.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(4, '0')} {ew}{Pad(lonDeg, 3)}{lonMin.ToString("0.0", CultureInfo.InvariantCulture).PadLeft(4, '0')}",
            "degmin" => $"{latDeg}°{Min2(latMin)}'{ns} {Pad(lonDeg, 3)}°{Min2(lonMin)}'{ew}",
            "avionics" => $"{ns}{latDeg}°{latMin.ToString("0.00", CultureInfo.InvariantCulture).PadLeft(5, '0')}' {ew}{Pad(lonDeg, 3)}°{lonMin.ToString("0.00", CultureInfo.InvariantCulture).PadLeft(5, '0')}'",
            // Space after each hemisphere prefix.
            "garmin" => $"{ns} {latDeg}°{latMin.ToString("0.00", CultureInfo.InvariantCulture).PadLeft(5, '0')}' {ew} {Pad(lonDeg, 3)}°{lonMin.ToString("0.00", CultureInfo.InvariantCulture).PadLeft(5, '0')}'",
            "decimal" => $"{absLat.ToString("0.0000", CultureInfo.InvariantCulture)}{ns} {absLon.ToString("0.0000", CultureInfo.InvariantCulture).PadLeft(8, '0')}{ew}",
            _ => $"{latDeg}/{lonDeg}",
        };
    }

    /// <summary>The displayed code for a coordinate waypoint (the name for anything else).</summary>
    public static string FormatWaypoint(Waypoint wp, string id) =>
        wp.Kind == "coord" && double.IsFinite(wp.Lat) && double.IsFinite(wp.Lon)
            ? Format(wp.Lat, wp.Lon, id) : wp.Name;

    /// <summary>
    /// A route string with any coordinate-waypoint tokens converted to the chosen
    /// display format, so copying a flight plan reflects the displayed coordinates.
    /// All other tokens pass through.
    /// </summary>
    public static string FormatRoute(string text, IEnumerable<Waypoint> waypoints, string id)
    {
        // Duplicate names keep the first waypoint, so ToDictionary never throws. Matching is exact
        // and case-sensitive.
        var byName = waypoints.GroupBy(w => w.Name).ToDictionary(g => g.Key, g => g.First());
        // Splitting on any whitespace and rejoining with single spaces also collapses line breaks
        // and repeated spaces in the copied route.
        return string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(token =>
            byName.TryGetValue(token, out var w) && w.Kind == "coord"
            && double.IsFinite(w.Lat) && double.IsFinite(w.Lon)
                ? Format(w.Lat, w.Lon, id) : token));
    }
}
