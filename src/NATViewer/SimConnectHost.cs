using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace NATViewer;

/// <summary>
/// MSFS 2020, MSFS 2024 and Prepar3D through SimConnect. SimConnect.dll is found and loaded at run
/// time, so the app builds without any simulator SDK and only reports the DLL missing without it.
/// </summary>
public sealed class SimConnectHost : IDisposable
{
    /// <summary>Two pumps a second against 1 Hz data, so no record waits long in the queue.</summary>
    readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };

    // Numbers from SimConnect.h: SIMCONNECT_DATATYPE FLOAT64, STRING64, STRING256; SIMCONNECT_RECV_ID
    // EXCEPTION, OPEN, QUIT, SIMOBJECT_DATA; SIMCONNECT_PERIOD_SECOND; SIMCONNECT_UNUSED.
    const uint F64 = 4, S64 = 7, S256 = 9;
    const uint RecvException = 1, RecvOpen = 2, RecvQuit = 3, RecvSimObjectData = 8;
    const uint PeriodSecond = 4, Unused = 0xFFFFFFFF;
    const uint DefineId = 1, RequestId = 1, UserObject = 0; // SIMCONNECT_OBJECT_ID_USER

    /// <summary>
    /// The records are packed to 1 byte: a 12-byte SIMCONNECT_RECV header, then dwRequestID (12),
    /// dwObjectID, dwDefineID, dwFlags, dwentrynumber, dwoutof, dwDefineCount (36), and dwData at 40.
    /// </summary>
    const int DataOffset = 40;

    static readonly (string Proc, string Name)[] Sims =
    {
        ("FlightSimulator", "MSFS 2020"),
        ("FlightSimulator2024", "MSFS 2024"),
        ("Prepar3D", "Prepar3D"),
    };

    /// <summary>Definition order is arrival order; offsets are summed from it in Open.</summary>
    static readonly (string Var, string? Unit, uint Type, Action<Ownship, object> Set)[] Defs =
    {
        ("PLANE LATITUDE", "degrees", F64, (o, v) => o.Lat = (double)v),
        ("PLANE LONGITUDE", "degrees", F64, (o, v) => o.Lon = (double)v),
        ("PLANE ALTITUDE", "feet", F64, (o, v) => o.AltFt = (double)v),
        ("GROUND ALTITUDE", "feet", F64, (o, v) => o.GroundElevFt = (double)v),
        ("GROUND VELOCITY", "knots", F64, (o, v) => o.GsKt = (double)v),
        ("VERTICAL SPEED", "feet per minute", F64, (o, v) => o.VsFpm = (double)v),
        ("AIRSPEED INDICATED", "knots", F64, (o, v) => o.IasKt = (double)v),
        ("AIRSPEED TRUE", "knots", F64, (o, v) => o.TasKt = (double)v),
        ("AIRSPEED MACH", "mach", F64, (o, v) => o.Mach = (double)v),
        ("PLANE HEADING DEGREES TRUE", "degrees", F64, (o, v) => o.Heading = (double)v),
        ("PLANE HEADING DEGREES MAGNETIC", "degrees", F64, (o, v) => o.MagHdg = (double)v),
        ("G FORCE", "gforce", F64, (o, v) => o.GForce = (double)v),
        ("FUEL TOTAL QUANTITY WEIGHT", "pounds", F64, (o, v) => o.FuelLb = (double)v),
        ("TOTAL WEIGHT", "pounds", F64, (o, v) => o.TotalWeightLb = (double)v),
        ("EMPTY WEIGHT", "pounds", F64, (o, v) => o.EmptyWeightLb = (double)v),
        ("TURB ENG N1:1", "percent", F64, (o, v) => o.N1 = (double)v),
        ("GENERAL ENG THROTTLE LEVER POSITION:1", "percent", F64, (o, v) => o.Throttle = (double)v),
        ("TRAILING EDGE FLAPS LEFT PERCENT", "percent", F64, (o, v) => o.FlapsPct = (double)v),
        ("AMBIENT WIND VELOCITY", "knots", F64, (o, v) => o.WindKt = (double)v),
        ("AMBIENT WIND DIRECTION", "degrees", F64, (o, v) => o.WindDir = (double)v),
        ("AMBIENT TEMPERATURE", "celsius", F64, (o, v) => o.OatC = (double)v),
        // Not KOHLSMAN SETTING MB: that is indexed in MSFS and reads 1013 once standard is set.
        ("SEA LEVEL PRESSURE", "millibars", F64, (o, v) => o.QnhMb = (double)v),
        ("SIM ON GROUND", "bool", F64, (o, v) => o.OnGround = (double)v > 0.5),
        ("BRAKE PARKING POSITION", "bool", F64, (o, v) => o.ParkingBrake = (double)v > 0.5),
        ("AUTOPILOT MASTER", "bool", F64, (o, v) => o.Autopilot = (double)v > 0.5),
        ("GEAR HANDLE POSITION", "bool", F64, (o, v) => o.GearDown = (double)v > 0.5),
        ("GENERAL ENG COMBUSTION:1", "bool", F64, (o, v) => o.Combust1 = (double)v > 0.5),
        ("CAMERA STATE", "number", F64, (o, v) => o.CameraState = (int)(double)v),
        ("TITLE", null, S256, (o, v) => o.Title = (string)v),
        ("ATC ID", null, S64, (o, v) => o.AtcId = (string)v),
        ("ATC AIRLINE", null, S64, (o, v) => o.Airline = (string)v),
        ("ATC FLIGHT NUMBER", null, S64, (o, v) => o.FlightNumber = (string)v),
        ("ATC MODEL", null, S64, (o, v) => o.AtcModel = (string)v),
    };

    delegate int OpenFn(out nint h, [MarshalAs(UnmanagedType.LPStr)] string name, nint hwnd, uint userEvent, nint eventHandle, uint configIndex);
    delegate int AddFn(nint h, uint defineId, [MarshalAs(UnmanagedType.LPStr)] string datum, [MarshalAs(UnmanagedType.LPStr)] string? units, uint type, float epsilon, uint datumId);
    delegate int RequestFn(nint h, uint requestId, uint defineId, uint objectId, uint period, uint flags, uint origin, uint interval, uint limit);
    delegate int NextFn(nint h, out nint data, out uint size);
    delegate int CloseFn(nint h);

    nint _lib, _h, _hwnd;
    OpenFn? _fnOpen;
    AddFn? _fnAdd;
    RequestFn? _fnRequest;
    NextFn? _fnNext;
    CloseFn? _fnClose;
    string? _dllPath;
    bool _loadFailed, _linked, _latched, _disposed;
    DateTime _lastTry = DateTime.MinValue, _lastData = DateTime.MinValue;

    /// <summary>Byte offset of each Defs row in a data record, -1 for a row left out.</summary>
    readonly int[] _off = new int[Defs.Length];
    /// <summary>Last value of each Defs row; null until it arrives, or for an empty string.</summary>
    readonly object?[] _val = new object?[Defs.Length];
    int _count, _end;

    public Ownship Snapshot { get; private set; } = Ownship.Disconnected();
    public event Action<Ownship>? Changed;

    /// <summary>
    /// For SimConnect_Open. A link opened before it arrives works without it: messages are polled.
    /// </summary>
    public void AttachWindow(nint hwnd) => _hwnd = hwnd;

    public void Start()
    {
        // The first Pump runs at once, so a snapshot is published before the first tick.
        _tick.Tick += (_, _) => Pump();
        _tick.Start();
        Pump();
    }

    void Pump()
    {
        if (_disposed) return;
        var sim = RunningSim();
        _dllPath ??= FindDll();

        try
        {
            if (sim is null) Close();
            // Every five seconds while the simulator refuses, which it does until it has loaded.
            else if (_h == 0 && _dllPath is not null && (DateTime.UtcNow - _lastTry).TotalSeconds >= 5)
            {
                _lastTry = DateTime.UtcNow;
                Open(sim);
            }
            if (_h != 0) Drain();
        }
        catch (Exception ex)
        {
            // A failed call or a broken pipe: drop the link; the five second retry reopens it.
            CrashLog.Write("simconnect", "connection dropped", ex.ToString());
            Close();
        }

        Publish(sim);
    }

    /// <summary>The app folder first, so a DLL shipped beside the app wins over the SDK's copy.</summary>
    static string? FindDll()
    {
        var app = Path.Combine(AppContext.BaseDirectory, "SimConnect.dll");
        if (File.Exists(app)) return app;
        var sdk = Environment.GetEnvironmentVariable("MSFS_SDK");
        if (string.IsNullOrEmpty(sdk)) return null;
        var lib = Path.Combine(sdk, "SimConnect SDK", "lib", "SimConnect.dll");
        return File.Exists(lib) ? lib : null;
    }

    /// <summary>Tried once per run: a DLL that fails to load will not load on the next try either.</summary>
    bool Load()
    {
        if (_loadFailed) return false;
        try
        {
            _lib = NativeLibrary.Load(_dllPath!);
            _fnOpen = Fn<OpenFn>("SimConnect_Open");
            _fnAdd = Fn<AddFn>("SimConnect_AddToDataDefinition");
            _fnRequest = Fn<RequestFn>("SimConnect_RequestDataOnSimObject");
            _fnNext = Fn<NextFn>("SimConnect_GetNextDispatch");
            _fnClose = Fn<CloseFn>("SimConnect_Close");
            return true;
        }
        catch (Exception ex)
        {
            _loadFailed = true;
            CrashLog.Write("simconnect", "could not load " + _dllPath, ex.ToString());
            if (_lib != 0) NativeLibrary.Free(_lib);
            _lib = 0;
            return false;
        }
    }

    T Fn<T>(string name) => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_lib, name));

    void Open(string sim)
    {
        if (_lib == 0 && !Load()) return;
        // User message 0 is fine: nothing waits on the window, GetNextDispatch is polled instead.
        if (_fnOpen!(out var h, "Meridian", _hwnd, 0, 0, 0) < 0) return;
        _h = h;

        int off = DataOffset;
        _count = 0;
        for (int i = 0; i < Defs.Length; i++)
        {
            var d = Defs[i];
            // Prepar3D has no CAMERA STATE; leaving it out keeps later datums at these offsets.
            if (sim == "Prepar3D" && d.Var == "CAMERA STATE") { _off[i] = -1; continue; }
            Marshal.ThrowExceptionForHR(_fnAdd!(h, DefineId, d.Var, d.Unit, d.Type, 0, Unused));
            _off[i] = off;
            off += d.Type == F64 ? 8 : d.Type == S64 ? 64 : 256;
            _count++;
        }
        _end = off;

        // SECOND, not a frame period: an oceanic map gains nothing from 30 records a second, and
        // 1 Hz keeps the UI thread quiet while staying well inside the 3 second freshness window.
        Marshal.ThrowExceptionForHR(_fnRequest!(h, RequestId, DefineId, UserObject, PeriodSecond, 0, 0, 0, 0));
    }

    void Drain()
    {
        // At most 50 records per tick, so a burst cannot hold the UI thread.
        for (int n = 0; n < 50 && _h != 0; n++)
        {
            // A failed HRESULT here only means the queue is empty.
            if (_fnNext!(_h, out var p, out var cb) < 0 || p == 0) return;

            switch ((uint)Marshal.ReadInt32(p, 8))
            {
                case RecvOpen: _linked = true; break;
                case RecvQuit: Close(); return;
                case RecvException:
                    // Logged, not fatal: Read drops any record whose layout no longer matches.
                    CrashLog.Write("simconnect", $"exception {Marshal.ReadInt32(p, 12)} on packet {Marshal.ReadInt32(p, 16)}, parameter {Marshal.ReadInt32(p, 20)}");
                    break;
                case RecvSimObjectData: Read(p, cb); break;
            }
        }
    }

    void Read(nint p, uint cb)
    {
        // A record whose datum count or size differs from the definition would put every offset
        // out, so it is dropped whole.
        if ((uint)Marshal.ReadInt32(p, 12) != RequestId || Marshal.ReadInt32(p, 36) != _count || cb < _end) return;

        for (int i = 0; i < Defs.Length; i++)
        {
            int off = _off[i];
            if (off < 0) continue;
            var type = Defs[i].Type;
            if (type == F64) { _val[i] = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p, off)); continue; }

            // Fixed-size strings end at the first zero byte, or at the field's end.
            var s = Marshal.PtrToStringAnsi(p + off, type == S64 ? 64 : 256);
            int z = s.IndexOf('\0');
            s = (z >= 0 ? s[..z] : s).Trim();
            _val[i] = s.Length == 0 ? null : s;
        }
        _lastData = DateTime.UtcNow;
    }

    /// <summary>Example: records stop at 10:00:00 and the data reads as stale from 10:00:03 on.</summary>
    bool Fresh => _h != 0 && (DateTime.UtcNow - _lastData).TotalSeconds < 3;

    /// <summary>
    /// Whether a flight is loaded: recent data, a position away from 0,0, and an in-flight camera.
    /// Once seen, a moving aircraft stays latched across other camera states, until the data stops
    /// or the position returns to 0,0.
    /// </summary>
    bool InSession(bool running, Ownship d)
    {
        if (!running || !Fresh || d.Lat is not double lat || d.Lon is not double lon
            || (Math.Abs(lat) <= 0.01 && Math.Abs(lon) <= 0.01))
        {
            _latched = false;
            return false;
        }

        // MSFS reports 2-10 in a flight and higher values on menus, world map and hangar, where a
        // position still arrives; a few in-flight views (replay) also fall outside, hence the latch
        // while moving. Prepar3D has no CAMERA STATE, so data arriving is enough there.
        bool flightView = d.CameraState is null or (>= 2 and <= 10);
        _latched = flightView || (_latched && d.GsKt > 1);
        return _latched;
    }

    void Publish(string? sim)
    {
        var running = sim is not null;
        var name = sim == "Prepar3D" ? "Prepar3D" : "MSFS";

        var vals = new Ownship();
        for (int i = 0; i < Defs.Length; i++)
            if (_val[i] is { } v) Defs[i].Set(vals, v);
        var inSession = InSession(running, vals);

        // Values stay null out of session; the camera state is kept since it tells why.
        var o = inSession ? vals : new Ownship { CameraState = vals.CameraState };
        o.Connected = _linked;
        o.SimConnectFound = _dllPath is not null;
        o.SimulatorRunning = running;
        o.InSession = inSession;
        o.DllPath = _dllPath;
        o.SimName = sim;
        o.Note = !running ? "MSFS is not running."
               : _dllPath is null ? "SimConnect.dll was not found."
               : _loadFailed ? "SimConnect.dll could not be loaded."
               : !_linked ? $"{name} is running. Connecting through SimConnect…"
               : inSession ? $"Live ownship from {name}."
               : $"{name} is on the menu. Load a flight to plot your aircraft.";

        Snapshot = o;
        Changed?.Invoke(o);
    }

    static string? RunningSim()
    {
        foreach (var (proc, name) in Sims)
        {
            try
            {
                var ps = Process.GetProcessesByName(proc);
                foreach (var p in ps) p.Dispose();
                if (ps.Length > 0) return name;
            }
            catch { /* process list unavailable; treat as not running */ }
        }
        return null;
    }

    void Close()
    {
        if (_h != 0) try { _fnClose?.Invoke(_h); } catch { }
        _h = 0;
        _linked = false;
        _latched = false;
        _lastData = DateTime.MinValue;
        Array.Clear(_val);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _tick.Stop();
        Close();
        // Freed only after Close, since the delegates point into the library.
        if (_lib != 0) NativeLibrary.Free(_lib);
        _lib = 0;
    }
}
