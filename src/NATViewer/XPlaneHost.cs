using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Threading;

namespace NATViewer;

/// <summary>
/// X-Plane via RREF, the network protocol built into X-Plane 11 and 12: the sim is asked
/// four times a second, over UDP, for a fixed set of datarefs. Nothing has to be installed, no
/// plugin and no SDK, and X-Plane is never started by this app. It has to be running, and
/// "Network incoming" has to be allowed on port 49000.
/// </summary>
public sealed class XPlaneHost : IDisposable
{
    /// <summary>
    /// Four polls a second, so values reach the map at most a quarter second after they arrive on
    /// the socket.
    /// </summary>
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };

    /// <summary>
    /// Stays null when binding fails; Subscribe and Drain then do nothing and the snapshot only
    /// ever reports the process state.
    /// </summary>
    UdpClient? _udp;
    DateTime _lastPkt = DateTime.MinValue, _lastSub = DateTime.MinValue;
    bool _disposed;

    bool _latched;

    /// <summary>
    /// Every value arrives as a 32-bit float and is widened here; the flags at 7 and 8 are read as
    /// true above 0.5.
    /// </summary>
    double _lat, _lon, _altM, _hdg, _gsMs, _ias, _vsFpm, _onGnd, _paused, _flightTime;
    /// <summary>
    /// One flag per Refs index, set the first time that index arrives and never cleared, so Fresh
    /// only needs latitude and longitude seen once.
    /// </summary>
    readonly bool[] _got = new bool[10];

    /// <summary>Index order is what the RREF callback matches back to a value.</summary>
    static readonly (int Idx, string Ref)[] Refs =
    {
        (0, "sim/flightmodel/position/latitude"),
        (1, "sim/flightmodel/position/longitude"),
        (2, "sim/flightmodel/position/elevation"),
        (3, "sim/flightmodel/position/true_psi"),
        (4, "sim/flightmodel/position/groundspeed"),
        (5, "sim/flightmodel/position/indicated_airspeed"),
        (6, "sim/flightmodel/position/vh_ind_fpm"),
        (7, "sim/flightmodel/failures/onground_any"),
        (8, "sim/time/paused"),
        (9, "sim/time/total_flight_time_sec"),
    };

    public Ownship Snapshot { get; private set; } = Ownship.Disconnected();
    public event Action<Ownship>? Changed;

    /// <summary>
    /// Whether X-Plane is running at all. Found by name rather than asked for, so checking it
    /// never hands the sim another open socket.
    /// </summary>
    public bool ProcessRunning =>
        ProcessExists("X-Plane") || ProcessExists("X-Plane 11") || ProcessExists("X-Plane 12");

    public void Start()
    {
        try
        {
            // The 40 ms timeouts keep a blocking send or receive from stalling the UI thread the
            // timer runs on.
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); // any free port, loopback only
            _udp.Client.ReceiveTimeout = 40;
            _udp.Client.SendTimeout = 40;
        }
        catch (Exception ex)
        {
            CrashLog.Write("xplane-udp", "bind failed", ex.ToString());
        }

        // The first Pump runs at once, so a snapshot is published before the first 250 ms tick.
        _tick.Tick += (_, _) => Pump();
        _tick.Start();
        Pump();
    }

    void Pump()
    {
        if (_disposed) return;

        // Draining before subscribing means replies to this tick's request are read on the next
        // tick, not this one.
        Drain();

        // Subscribing only while the process exists avoids sending to a closed port; the 8 second
        // gap keeps the resend well inside Fresh's 3 second window once data flows.
        if (ProcessRunning && (DateTime.UtcNow - _lastSub).TotalSeconds > 8)
        {
            Subscribe();
            _lastSub = DateTime.UtcNow;
        }

        Publish();
    }

    /// <summary>
    /// Asks X-Plane for each dataref at 4 Hz. Reasserting the subscription every few seconds
    /// keeps it alive across sim restarts.
    /// </summary>
    void Subscribe()
    {
        if (_udp is null) return;
        var target = new IPEndPoint(IPAddress.Loopback, 49000);

        foreach (var (idx, dref) in Refs)
        {
            // Layout: "RREF", a zero byte, frequency at 5, index at 9, then a zero-padded dataref
            // name from 13, 413 bytes in all.
            var pkt = new byte[5 + 8 + 400];
            Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes("RREF"), 0, pkt, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(4), 0, pkt, 5, 4);            // frequency, times/sec
            Buffer.BlockCopy(BitConverter.GetBytes(idx), 0, pkt, 9, 4);
            var name = System.Text.Encoding.ASCII.GetBytes(dref);
            // At most 399 name bytes are copied, so at least one zero byte always ends the name.
            Buffer.BlockCopy(name, 0, pkt, 13, Math.Min(name.Length, 399));

            try { _udp.Send(pkt, pkt.Length, target); } catch { /* sim not listening right now */ }
        }
    }

    void Drain()
    {
        if (_udp is null) return;
        var from = new IPEndPoint(IPAddress.Any, 0);

        // At most 40 datagrams per tick, so a burst cannot hold the UI thread; anything left waits
        // for the next tick.
        for (int n = 0; n < 40; n++)
        {
            if (_udp.Available <= 0) break;

            byte[] buf;
            try { buf = _udp.Receive(ref from); }
            catch { break; }

            // Anything that is not an RREF reply is skipped rather than ending the loop, so the
            // rest of the queue is still read.
            if (buf.Length < 9 || buf[0] != (byte)'R' || buf[1] != (byte)'R' || buf[2] != (byte)'E' || buf[3] != (byte)'F')
                continue;

            _lastPkt = DateTime.UtcNow;

            // After the 5 byte header, each 8 byte record is an int index and a float value; a
            // trailing partial record is ignored.
            for (int off = 5; off + 8 <= buf.Length; off += 8)
            {
                int idx = BitConverter.ToInt32(buf, off);
                float val = BitConverter.ToSingle(buf, off + 4);
                // An index outside 0..9 is skipped and never marks a value as seen.
                if (idx < 0 || idx >= _got.Length) continue;
                _got[idx] = true;

                switch (idx)
                {
                    case 0: _lat = val; break;
                    case 1: _lon = val; break;
                    case 2: _altM = val; break;
                    case 3: _hdg = val; break;
                    case 4: _gsMs = val; break;
                    case 5: _ias = val; break;
                    case 6: _vsFpm = val; break;
                    case 7: _onGnd = val; break;
                    case 8: _paused = val; break;
                    case 9: _flightTime = val; break;
                }
            }
        }
    }

    /// <summary>
    /// Example: packets stop at 10:00:00 and the data reads as stale from 10:00:03 on.
    /// </summary>
    bool Fresh => (DateTime.UtcNow - _lastPkt).TotalSeconds < 3 && _got[0] && _got[1];

    /// <summary>
    /// Whether a flight is loaded. Requires the sim running, recent data, a position away
    /// from 0,0, and once seen unpaused, flying for a while or moving, stays latched until
    /// the data stops or the position returns to 0,0.
    /// </summary>
    bool InSession()
    {
        if (!ProcessRunning || !Fresh) { _latched = false; return false; }

        // 0.0,0.0 is where X-Plane comes up with nothing saved.
        if (Math.Abs(_lat) <= 0.01 && Math.Abs(_lon) <= 0.01) { _latched = false; return false; }

        // Any one sign is enough: unpaused, more than a second of flight time, or moving faster
        // than 0.5 m/s. Once latched, pausing again does not clear it.
        if (_paused < 0.5 || _flightTime > 1.0 || Math.Abs(_gsMs) > 0.5)
            _latched = true;

        return _latched;
    }

    void Publish()
    {
        var running = ProcessRunning;
        // InSession reads ProcessRunning again, so the process list can be queried twice per tick.
        var inSession = InSession();

        var o = new Ownship
        {
            Connected = inSession,
            SimulatorRunning = running,
            SimName = running ? "X-Plane" : null,
            Note = !running ? "X-Plane is not running."
                 : !Fresh ? "X-Plane is running. Enable Network incoming (port 49000) or install the Meridian plugin."
                 : inSession ? "Live ownship from X-Plane."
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
        };

        Snapshot = o;
        Changed?.Invoke(o);
    }

    static bool ProcessExists(string name)
    {
        try { return System.Diagnostics.Process.GetProcessesByName(name).Length > 0; }
        catch { return false; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _tick.Stop();
        try { _udp?.Dispose(); } catch { }
    }
}
