/*
 * Tests for settings persistence, legacy path import, add-on installation, time formatting, update
 * version comparison and crash logging. Each test that touches files takes a TempHome, whose
 * AppData, LocalAppData and Root folders the assertions then inspect, so a test never reads what
 * another one wrote.
 */
using Xunit;

namespace NATViewer.Tests;

public class AppTests
{
    [Fact]
    public void Settings_survive_save_and_load()
    {
        using var home = new TempHome();
        var s = AppSettings.Load();
        // A fresh home starts with Chicago as the default zone.
        Assert.Equal("America/Chicago", s.TimeZone);
        s.TimeZone = "America/Halifax";
        s.PollMs = 300000;
        s.CoordFormat = "icao";
        s.MapView = "nat";
        s.MapTheme = "light";
        s.XPlane12Root = "/sims/xp12";
        s.Save();

        var back = AppSettings.Load();

        Assert.Equal(("America/Halifax", 300000, "icao", "nat", "light", "/sims/xp12"),
                     (back.TimeZone, back.PollMs, back.CoordFormat, back.MapView, back.MapTheme, back.XPlane12Root));
    }

    [Fact]
    public void Settings_import_the_legacy_sim_paths_until_saved()
    {
        using var home = new TempHome();
        var legacy = Path.Combine(home.AppData, "NATViewer");
        Directory.CreateDirectory(legacy);
        // XPlane11Root is a number here, not a string, and it comes back empty while P3dRoot is
        // still imported.
        File.WriteAllText(Path.Combine(legacy, "settings.json"), """{ "P3dRoot": "/sims/p3d", "XPlane11Root": 11 }""");

        var s = AppSettings.Load();

        Assert.Equal("/sims/p3d", s.P3dRoot);
        Assert.Equal("", s.XPlane11Root);
    }

    [Fact]
    public void Install_puts_the_add_on_in_the_sim_folder_and_keeps_the_folder()
    {
        using var home = new TempHome();
        // Install copies Plugins/xplane from the app folder into Resources/plugins/Meridian under
        // this folder.
        var sim = Directory.CreateDirectory(Path.Combine(home.Root, "X-Plane 12")).FullName;

        var msg = SimPlugins.Install("xp12", sim);

        Assert.Contains("installed in X-Plane 12", msg);
        Assert.True(File.Exists(Path.Combine(sim, "Resources", "plugins", "Meridian", "README.txt")));
        // The folder is kept only because a path was passed to Install.
        Assert.Equal(sim, AppSettings.Load().XPlane12Root);
        Assert.Contains("X-Plane 12", File.ReadAllText(Path.Combine(home.LocalAppData, "Meridian", "sim-paths.json")));
        // Only xp12 now has a saved folder, and its add-on folder exists, so it is the single row.
        var row = Assert.Single(SimPlugins.Snapshot());
        Assert.Equal(("xp12", true), (row.Id, row.Installed));
    }

    [Fact]
    public void Install_refuses_without_a_known_sim_or_folder()
    {
        using var home = new TempHome();
        var missing = Path.Combine(home.Root, "nowhere");

        // Install checks in this order: unknown id, then no folder, then a folder that does not
        // exist.
        Assert.Contains("no add-on", SimPlugins.Install("fs98", home.Root));
        Assert.Contains("Choose the MSFS 2020 folder", SimPlugins.Install("msfs2020", null));
        Assert.Contains("does not exist", SimPlugins.Install("p3d", missing));

        // Each refusal returns before copying or saving, so no folder is created, no path is kept
        // and no row appears.
        Assert.False(Directory.Exists(missing));
        Assert.Equal("", AppSettings.Load().P3dRoot);
        Assert.Empty(SimPlugins.Snapshot());
    }

    [Fact]
    public void Times_show_both_sides_of_a_DST_change()
    {
        // Chicago moves to daylight time at 08:00Z on 10 March 2024.
        Assert.Equal("0100Z–0800Z · 7:00 PM–3:00 AM CST", TimeFmt.ValidWindow("2024-03-10T01:00:00Z", "2024-03-10T08:00:00Z", "America/Chicago"));
        // An unparseable start gives an empty text.
        Assert.Equal("", TimeFmt.ValidWindow("soon", "2024-03-10T08:00:00Z", "America/Chicago"));
        // At 07:59Z Chicago is still on CST and at 08:00Z on CDT, so the window above ends at 3:00
        // AM but carries CST, the name in force at its start.
        Assert.Equal("CST", TimeFmt.Abbrev("America/Chicago", DateTimeOffset.Parse("2024-03-10T07:59:00Z")));
        Assert.Equal("CDT", TimeFmt.Abbrev("America/Chicago", DateTimeOffset.Parse("2024-03-10T08:00:00Z")));
        // An unknown id falls back to UTC in Tz.
        Assert.Equal("UTC", TimeFmt.Abbrev("Nowhere/Atlantis", DateTimeOffset.UtcNow));
        Assert.Equal("Chicago · CST (UTC−6)", TimeFmt.ZoneLabel("America/Chicago", "Chicago", DateTimeOffset.Parse("2024-01-15T12:00:00Z")));
        var noon = DateTimeOffset.Parse("2024-07-04T18:05:09Z");
        Assert.Equal("18:05:09", TimeFmt.Clock(noon, "UTC", false));
        // In July Chicago is UTC−5, so 18:05:09Z reads 1:05:09 PM.
        Assert.Equal("1:05:09 PM", TimeFmt.Clock(noon, "America/Chicago", true));
    }

    [Fact]
    public void Update_versions_compare_part_by_part()
    {
        Assert.True(AutoUpdate.IsNewer("0.12.170-beta", "0.12.169-beta"));
        Assert.True(AutoUpdate.IsNewer("0.13", "0.12.169-beta"));
        // The same numbers without the tag do not count as newer, and a missing trailing zero
        // counts as equal.
        Assert.False(AutoUpdate.IsNewer("0.12.169", "0.12.169-beta"));
        Assert.False(AutoUpdate.IsNewer("0.12", "0.12.0"));
        // Parts compare as numbers, so 9 is less than 12.
        Assert.False(AutoUpdate.IsNewer("0.9.999", "0.12.169-beta"));
    }

    [Fact]
    public void CrashLog_appends_entries_to_the_day_file()
    {
        using var home = new TempHome();

        CrashLog.Write("update", "first", "at Somewhere()");
        CrashLog.Write("plugins", "second");

        var text = File.ReadAllText(CrashLog.CurrentFile);
        Assert.StartsWith(home.LocalAppData, CrashLog.CurrentFile);
        // Each entry carries the Marketing version in brackets, then the source and the message.
        Assert.Contains("[0.12.169-beta] update: first", text);
        Assert.Contains("at Somewhere()", text);
        Assert.Contains("[0.12.169-beta] plugins: second", text);
    }
}
