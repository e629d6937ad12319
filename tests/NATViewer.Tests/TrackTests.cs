/*
 * Checks the track pipeline end to end: a bulletin message is wrapped in a one-item JSON feed,
 * parsed into tracks, merged, written to the cache and read back, with each stage asserted against
 * values worked out from the message. Smaller tests cover the cache on bad input, how Merge picks
 * directions, NAR route attachment, fix lookup and coordinate formatting. Tests that touch the
 * user folders wrap themselves in a TempHome so the cache file lands in a fresh temporary folder.
 */
using System.Text.Json;
using Xunit;

namespace NATViewer.Tests;

public class TrackTests
{
    /// <summary>
    /// Three tracks: A and B carry only east levels and Y only west levels, which is why the parse
    /// expects two eastbound tracks and one westbound.
    /// </summary>
    private const string Message =
        "(NAT-1/2 TRACKS FLS 310/390 INCLUSIVE\n" +
        "MAR 10/0100Z TO MAR 10/0800Z\n" +
        "A PORTI 49/50 50/40 51/30 52/20 LIMRI\n" +
        "EAST LVLS 320 340 360\n" +
        "WEST LVLS NIL\n" +
        "EUR RTS WEST NIL\n" +
        "NAR N311A N314D-\n" +
        "B RAFIN 48/50 49/40 50/30 51/20 DINIM\n" +
        "EAST LVLS 310 330\n" +
        "WEST LVLS NIL\n" +
        "NAR N325A-\n" +
        "Y MALOT 53/20 53/30 52/40 51/50 JOOPY\n" +
        "EAST LVLS NIL\n" +
        "WEST LVLS 350 370\n" +
        "NAR NIL-)";

    /// <summary>
    /// Builds a JSON array with one entry in the feed's snake_case shape, with the window in ISO
    /// form alongside the message.
    /// </summary>
    private static string Bulletin(string message) => JsonSerializer.Serialize(new[]
    {
        new { condition_message = message, start_datetime = "2024-03-10T01:00:00Z", end_datetime = "2024-03-10T08:00:00Z" },
    });

    /// <summary>
    /// Smallest valid track: only the letter and direction vary, so Merge and Attach results depend
    /// on those alone.
    /// </summary>
    private static NatTrack Track(string letter, TrackDirection dir) => new()
    {
        Id = letter, Letter = letter, Direction = dir, StartIso = "", EndIso = "", WaypointsText = "",
        Waypoints = [], EastLevels = "NIL", WestLevels = "NIL", Nar = "—",
    };

    [Fact]
    public void Bulletin_parses_merges_and_survives_the_cache()
    {
        using var home = new TempHome();
        NatService.Init();

        var parsed = NatParser.ParseJson(Bulletin(Message));

        Assert.Equal(["A", "B", "Y"], parsed.Select(t => t.Letter));
        Assert.Equal([TrackDirection.Eastbound, TrackDirection.Eastbound, TrackDirection.Westbound], parsed.Select(t => t.Direction));
        var a = parsed[0];
        Assert.Equal("320 340 360", a.EastLevels);
        Assert.Equal("350 370", parsed[2].WestLevels);
        Assert.Equal(new Waypoint("PORTI", 49.5, -53.1, "named"), a.Waypoints[0]);
        Assert.Equal(new Waypoint("LIMRI", 52.0, -15.0, "named"), a.Waypoints[^1]);
        // PORTI, four coordinate points and LIMRI make six, so the named end points are counted
        // alongside the coordinates.
        Assert.Equal(6, a.Waypoints.Count);
        // The trailing hyphen on N314D is expected to be dropped.
        Assert.Equal(["N311A", "N314D"], a.Nars);
        Assert.Equal(["YJT", "YQX", "PORTI"], a.NarRoutes[0].Waypoints.Select(w => w.Name));
        // A NAR line of NIL gives no NARs rather than one named NIL.
        Assert.Empty(parsed[2].Nars);

        var merged = NatService.Merge(parsed, []);
        // Eastbound and westbound are written as separate sequences and read back as a pair.
        AppSettings.WriteCache(merged.Where(t => t.Direction == TrackDirection.Eastbound),
                               merged.Where(t => t.Direction == TrackDirection.Westbound));
        var (east, west) = AppSettings.ReadCache();

        Assert.Equal(["A", "B"], east.Select(t => t.Letter));
        Assert.Equal(["Y"], west.Select(t => t.Letter));
        Assert.Equal(a.Id, east[0].Id);
        Assert.Equal(a.Waypoints, east[0].Waypoints);
        // Comparing a whole waypoint list, not only names, shows positions survive the JSON round
        // trip.
        Assert.Equal(a.NarRoutes[1].Waypoints, east[0].NarRoutes[1].Waypoints);
        Assert.Equal("2024-03-10T08:00:00Z", east[0].EndIso);
    }

    [Fact]
    public void Cache_that_is_missing_or_unreadable_reads_as_empty()
    {
        using var home = new TempHome();
        Assert.Empty(AppSettings.ReadCache().East);
        Directory.CreateDirectory(Path.Combine(home.LocalAppData, "Meridian"));
        // A file that is there but not valid JSON must read as empty too, not throw.
        File.WriteAllText(Path.Combine(home.LocalAppData, "Meridian", "tracks-cache.json"), "{not json");
        var (east, west) = AppSettings.ReadCache();
        Assert.Empty(east);
        Assert.Empty(west);
    }

    [Fact]
    public void Merge_keeps_the_previous_direction_the_feed_lacks()
    {
        var incoming = new[] { Track("C", TrackDirection.Eastbound), Track("U", TrackDirection.Unknown) };
        var previous = new[] { Track("A", TrackDirection.Eastbound), Track("Z", TrackDirection.Westbound), Track("Q", TrackDirection.Unknown) };

        var merged = NatService.Merge(incoming, previous);

        // C replaces eastbound A; no westbound arrives, so Z is kept; incoming U wins over old Q.
        // The order asserted is east, west, then unknown.
        Assert.Equal(["C", "Z", "U"], merged.Select(t => t.Letter));
    }

    [Fact]
    public void Attach_adds_the_landfall_only_on_a_short_hop()
    {
        NatService.Init();
        var track = Track("A", TrackDirection.Eastbound);
        // PORTI is the first waypoint, the point each NAR's last fix is measured against.
        track.Waypoints = [new("PORTI", 49.5, -53.1, "named"), new("49/50", 49, -50, "coord")];
        track.Nar = "N301A N314D";

        NarCatalog.Attach(track);

        // N301A ends at ALLRY, over four degrees from PORTI; N314D ends at YQX, close by.
        Assert.Equal(["YYR", "ALLRY"], track.NarRoutes[0].Waypoints.Select(w => w.Name));
        Assert.Equal(["YQY", "YQX", "PORTI"], track.NarRoutes[1].Waypoints.Select(w => w.Name));
    }

    [Fact]
    public void Fixes_take_the_nearest_place_and_OEPs_only_west_of_30W()
    {
        var dir = Directory.CreateTempSubdirectory("meridian-fixes-").FullName;
        try
        {
            // TWINS has two positions, one east and one west of 30W; EASTS has only one east of
            // it.
            File.WriteAllText(Path.Combine(dir, "fixes.json"), """{ "TWINS": [[50, -15], [50, -50]], "EASTS": [[45, -10]] }""");
            File.WriteAllText(Path.Combine(dir, "nar-oep.json"), """["TWINS", "EASTS"]""");
            NatService.Init();
            Fixes.Load(dir);
            NarCatalog.Load(dir);

            // The lowercase name still matches, and from (51,-20) the nearer TWINS position,
            // (50,-15), is chosen.
            Assert.Equal((50, -15), Fixes.LookupAny("twins", (51, -20)));
            Assert.Equal((50, -15), Fixes.LookupAny("TWINS", null));
            // Lookup skips (50,-15), east of 30W, and returns (50,-50) despite it being farther
            // away.
            Assert.Equal((50, -50), Fixes.Lookup("TWINS", (51, -20)));
            Assert.Null(Fixes.Lookup("EASTS", (45, -10)));
            Assert.Null(Fixes.LookupAny("NOONE", null));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
            // Catalogs are process-wide, so Init runs again once the two test fixes are gone.
            NatService.Init();
        }
    }

    [Fact]
    public void Coordinates_format_in_each_style_and_routes_convert_only_coordinates()
    {
        // Half a degree shows as minutes: 55.5 gives 5530; west longitude loses its sign.
        Assert.Equal("5530/50", CoordFormat.Format(55.5, -50, "nat"));
        Assert.Equal("49/120", CoordFormat.Format(49, -120, "nat"));
        // Whole degrees in ARINC squeeze to four digits plus N; 55.5 falls back to the longer
        // form.
        Assert.Equal("4950N", CoordFormat.Format(49, -50, "arinc"));
        Assert.Equal("5530N050W", CoordFormat.Format(55.5, -50, "arinc"));
        Assert.Equal("4900N05000W", CoordFormat.Format(49, -50, "icao"));
        Assert.Equal("N4900.0 W05000.0", CoordFormat.Format(49, -50, "fms"));
        Assert.Equal("49.0000N 050.0000W", CoordFormat.Format(49, -50, "decimal"));

        var wps = new List<Waypoint> { new("PORTI", 49.5, -53.1, "named"), new("49/50", 49, -50, "coord"), new("5530/40", 55.5, -40, "coord") };
        // Only the coordinate tokens change; names, including LIMRI that is absent from the list,
        // pass through, and the double space and newline both become single spaces.
        Assert.Equal("PORTI 4900N05000W 5530N04000W LIMRI", CoordFormat.FormatRoute("PORTI  49/50\n5530/40 LIMRI", wps, "icao"));
    }
}
