using System.IO;
using System.Net.Http;

namespace NATViewer;

public static class NatService
{
    private const string Source = "https://nms.aim.faa.gov/datanat/nat.json";

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // Twenty seconds caps how long a hanging fetch blocks before the failure path keeps the
        // old tracks.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NATViewer/1.0");
        return client;
    }

    /// <summary>Load the local fix and NAR catalogs once at startup.</summary>
    public static void Init()
    {
        var dataDir = Path.Combine(AppContext.BaseDirectory, "Data");
        Fixes.Load(dataDir);
        NarCatalog.Load(dataDir);
    }

    /// <summary>
    /// Fetch the FAA feed. On failure the caller keeps the previously loaded tracks
    /// and surfaces the reason. A successful fetch also refreshes the shared track cache.
    /// </summary>
    public static async Task<(List<NatTrack> Tracks, string? MergeNote, DateTimeOffset FetchedAt)> FetchAsync(IEnumerable<NatTrack> previous)
    {
        var prev = previous.ToList();
        try
        {
            var tracks = Merge(NatParser.ParseJson(await Http.GetStringAsync(Source)), prev);
            // Only after both parsing and merging succeed is the cache rewritten; a failed fetch
            // leaves it as it was.
            AppSettings.WriteCache(
                tracks.Where(t => t.Direction == TrackDirection.Eastbound),
                tracks.Where(t => t.Direction == TrackDirection.Westbound));
            // MergeNote is null on success; a non-null note carries the exception message for
            // display.
            return (tracks, null, DateTimeOffset.UtcNow);
        }
        catch (Exception e)
        {
            // Even on failure the previous tracks go through Merge, so their NAR lines are
            // reattached and Unknown ones are dropped.
            return (Merge(Array.Empty<NatTrack>(), prev), e.Message, DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Merged by direction. If the feed stops carrying a direction, the previous one
    /// survives — a feed glitch shouldn't read as the tracks changing.
    /// </summary>
    public static List<NatTrack> Merge(IEnumerable<NatTrack> incoming, IEnumerable<NatTrack> previous)
    {
        var inc = incoming.ToList();
        var prev = previous.ToList();

        var east = inc.Where(t => t.Direction == TrackDirection.Eastbound).ToList();
        var west = inc.Where(t => t.Direction == TrackDirection.Westbound).ToList();
        // Unknown-direction tracks are never carried over from previous; only the incoming ones
        // are kept.
        var unknown = inc.Where(t => t.Direction == TrackDirection.Unknown).ToList();
        // Each direction falls back on its own: a bulletin with only eastbound tracks keeps the
        // previous westbound set.
        if (east.Count == 0) east = prev.Where(t => t.Direction == TrackDirection.Eastbound).ToList();
        if (west.Count == 0) west = prev.Where(t => t.Direction == TrackDirection.Westbound).ToList();

        foreach (var t in east) NarCatalog.Attach(t);
        foreach (var t in west) NarCatalog.Attach(t);

        return east.Concat(west).Concat(unknown).ToList();
    }
}
