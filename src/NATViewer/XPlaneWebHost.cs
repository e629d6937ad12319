/*
 * Polls X-Plane 12's local web API every 400 ms and turns the replies into an Ownship snapshot.
 * Each tick first looks up numeric ids for any dataref names still unresolved, then reads each
 * resolved id's value, stores it in the matching field, and publishes a fresh snapshot through
 * Snapshot and Changed. Whether the API counts as up depends on when a value was last read
 * successfully. A flight session latches on once the sim looks unpaused, flown or moving, and
 * resets when the API goes quiet or the position is back near 0,0. Start begins polling and
 * Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace NATViewer;

/// <summary>
/// X-Plane 12: the sim's local Web API on localhost port 8086. A dataref has to be
/// resolved to a numeric id before its value can be read.
///
/// Unlike port 49000 this is plain request/response, so there is nothing buffered and nothing
/// to drain.
/// </summary>
public sealed class XPlaneWebHost : IDisposable
{
    const string Root = "http://127.0.0.1:8086";

    /// <summary>
    /// A request that hangs throws after 700 ms, and that failure is caught per dataref.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = TimeSpan.FromMilliseconds(700) };
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Maps each dataref name to its id. Entries are only ever added, and its count decides whether
    /// resolution runs again.
    /// </summary>
    readonly Dictionary<string, int> _ids = new(StringComparer.Ordinal);

    bool _up;
    /// <summary>
    /// Stamped only on a successful value read. MinValue keeps ApiUp false until the first read.
    /// </summary>
    DateTime _lastOk = DateTime.MinValue;
    bool _disposed;
    /// <summary>
    /// Carries the session state from one tick to the next, so InSession can hold true after the
    /// sim is paused again.
    /// </summary>
    bool _latched;

    /// <summary>
    /// Raw sim units: elevation is in metres and groundspeed in metres per second. Publish converts
    /// both.
    /// </summary>
    double _lat, _lon, _altM, _hdg, _gsMs, _ias, _vsFpm, _onGnd, _paused, _flightTime;
    string _title = "", _tail = "";

    /// <summary>
    /// Apply switches on these exact strings, so any name added here also needs a case there.
    /// </summary>
    static readonly string[] Names =
    {
        "sim/flightmodel/position/latitude",
        "sim/flightmodel/position/longitude",
        "sim/flightmodel/position/elevation",
        "sim/flightmodel/position/true_psi",
        "sim/flightmodel/position/groundspeed",
        "sim/flightmodel/position/indicated_airspeed",
        "sim/flightmodel/position/vh_ind_fpm",
        "sim/flightmodel/failures/onground_any",
        "sim/time/paused",
        "sim/time/total_flight_time_sec",
        "sim/aircraft/view/acf_descrip",
        "sim/aircraft/view/acf_tailnum",
    };

    public Ownship Snapshot { get; private set; } = Ownship.Disconnected();
    public event Action<Ownship>? Changed;

    /// <summary>Whether the sim's web server answered within the last few polls.</summary>
    public bool ApiUp => _up && (DateTime.UtcNow - _lastOk).TotalSeconds < 4;

    public void Start()
    {
        // The handler runs on the dispatcher thread, so every field update and Changed call
        // happens there.
        _tick.Tick += async (_, _) => await TickAsync();
        _tick.Start();
        // Runs one tick now so the first snapshot does not wait for the interval.
        _ = TickAsync();
    }

    async Task TickAsync()
    {
        if (_disposed) return;
        try
        {
            // Resolution is retried on every tick while any name is missing. Names already
            // resolved are skipped.
            if (_ids.Count < Names.Length) await ResolveIdsAsync();
            // With no ids there is nothing to read, so a snapshot is published with the API
            // reported down.
            if (_ids.Count == 0) { _up = false; Publish(); return; }

            await PullValuesAsync();
            // A partial read still counts as up. PullValuesAsync swallows each dataref's own
            // failure and stamps _lastOk only on a value read, so once the sim stops answering
            // ApiUp drops after four seconds and the last position is not shown as live.
            _up = true;
        }
        catch
        {
            _up = false;
        }
        Publish();
    }

    /// <summary>One small GET per dataref, once, in exchange for an id the value URL can hold.</summary>
    async Task ResolveIdsAsync()
    {
        foreach (var name in Names)
        {
            if (_ids.ContainsKey(name)) continue;
            try
            {
                // EscapeDataString encodes the slashes as %2F, so the whole name travels as a
                // single query value.
                using var resp = await _http.GetAsync($"{Root}/api/v2/datarefs?filter[name]={Uri.EscapeDataString(name)}");
                if (!resp.IsSuccessStatusCode) continue;

                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                if (doc.RootElement.TryGetProperty("data", out var data))
                {
                    // The filter can return several entries. Only an exact name match is kept.
                    foreach (var d in data.EnumerateArray())
                        if (d.TryGetProperty("name", out var n) && n.GetString() == name &&
                            d.TryGetProperty("id", out var id))
                        { _ids[name] = id.GetInt32(); break; }
                }
            }
            catch { /* resolved on a later tick */ }
        }
    }

    async Task PullValuesAsync()
    {
        // Iterates over a copy, so the dictionary can change across the awaits without breaking
        // the loop.
        foreach (var kv in _ids.ToArray())
        {
            try
            {
                using var resp = await _http.GetAsync($"{Root}/api/v2/datarefs/{kv.Value}/value");
                if (!resp.IsSuccessStatusCode) continue;

                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // A reply without "data" is skipped and does not refresh _lastOk.
                if (!doc.RootElement.TryGetProperty("data", out var data)) continue;

                // Scalars come back bare; anything typed comes back wrapped in {"value": ...}.
                var val = data;
                if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("value", out var wrapped))
                    val = wrapped;

                Apply(kv.Key, val);
                _lastOk = DateTime.UtcNow;
            }
            catch { /* one dataref being slow does not cost us the others */ }
        }
    }

    void Apply(string name, JsonElement val)
    {
        // Examples: [12.5, 3] gives 12.5, true gives 1, and "abc" gives 0. Any unreadable value
        // becomes 0, which for latitude and longitude reads as the 0,0 menu position.
        double Num()
        {
            if (val.ValueKind == JsonValueKind.Number && val.TryGetDouble(out var d)) return d;
            if (val.ValueKind == JsonValueKind.True) return 1;
            if (val.ValueKind == JsonValueKind.False) return 0;
            if (val.ValueKind == JsonValueKind.String && double.TryParse(val.GetString(), out var d2)) return d2;
            if (val.ValueKind == JsonValueKind.Array && val.GetArrayLength() > 0)
            {
                var first = val[0];
                if (first.ValueKind == JsonValueKind.Number && first.TryGetDouble(out var d3)) return d3;
            }
            return 0;
        }
        string Str()
        {
            if (val.ValueKind == JsonValueKind.String) return val.GetString() ?? "";
            // Non-strings return their raw JSON text; for example, the number 7 becomes "7".
            return val.ToString();
        }

        // Names without a case leave every field unchanged.
        switch (name)
        {
            case "sim/flightmodel/position/latitude": _lat = Num(); break;
            case "sim/flightmodel/position/longitude": _lon = Num(); break;
            case "sim/flightmodel/position/elevation": _altM = Num(); break;
            case "sim/flightmodel/position/true_psi": _hdg = Num(); break;
            case "sim/flightmodel/position/groundspeed": _gsMs = Num(); break;
            case "sim/flightmodel/position/indicated_airspeed": _ias = Num(); break;
            case "sim/flightmodel/position/vh_ind_fpm": _vsFpm = Num(); break;
            case "sim/flightmodel/failures/onground_any": _onGnd = Num(); break;
            case "sim/time/paused": _paused = Num(); break;
            case "sim/time/total_flight_time_sec": _flightTime = Num(); break;
            case "sim/aircraft/view/acf_descrip": _title = Str().Trim(); break;
            case "sim/aircraft/view/acf_tailnum": _tail = Str().Trim(); break;
        }
    }

    bool InSession()
    {
        if (!ApiUp) { _latched = false; return false; }
        if (Math.Abs(_lat) <= 0.01 && Math.Abs(_lon) <= 0.01) { _latched = false; return false; }

        // Example: a freshly loaded flight with paused=1, flight time 0 and groundspeed 0 is not
        // in session. Once it is unpaused the latch sets and stays set through later pauses.
        if (_paused < 0.5 || _flightTime > 1.0 || Math.Abs(_gsMs) > 0.5)
            _latched = true;
        return _latched;
    }

    void Publish()
    {
        var inSession = InSession();

        // Every value is null outside a session. Altitude uses 3.28084 ft per metre and
        // groundspeed 1.94384 kt per m/s, so 250 m/s becomes about 486 kt.
        var o = new Ownship
        {
            Connected = inSession,
            SimulatorRunning = ApiUp,
            SimName = ApiUp ? "X-Plane 12" : null,
            Note = !ApiUp ? "X-Plane Web API is off (localhost:8086)."
                 : inSession ? "Live ownship from X-Plane 12."
                 : "X-Plane is on the menu. Load a flight to plot your aircraft.",
            InSession = inSession,
            Lat = !inSession ? null : _lat,
            Lon = !inSession ? null : _lon,
            AltFt = !inSession ? null : _altM * 3.28084,
            Heading = !inSession ? null : _hdg,
            GsKt = !inSession ? null : _gsMs * 1.94384,
            IasKt = !inSession ? null : _ias,
            VsFpm = !inSession ? null : _vsFpm,
            OnGround = !inSession ? null : _onGnd > 0.5,
            Title = inSession && _title.Length > 0 ? _title : null,
            AtcId = inSession && _tail.Length > 0 ? _tail : null,
        };

        Snapshot = o;
        // Raised on every tick, even when no value has changed.
        Changed?.Invoke(o);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _tick.Stop();
        // After this, _disposed makes any later tick return at once.
        _http.Dispose();
    }
}
