/*
 * Combines three simulator hosts into one Ownship snapshot and raises Changed each time that
 * snapshot is rebuilt. Merge runs at Start, on every host change and on every four-second timer
 * tick. It picks the first host in session in a fixed order, then the first with a simulator
 * running, and otherwise a disconnected placeholder. Each merge also reads the plugin rows and can
 * raise a prompt for at most one running-but-uninstalled plugin. That prompt carries over through
 * later merges until DismissPrompt or Install clears it.
 */
using System.Windows.Threading;

namespace NATViewer;

/// <summary>
/// Owns the SimConnect host and the X-Plane hosts, merges them into one Ownship
/// stream, and drives sim-plugin detection. In-session a live simulator always wins —
/// a leftover X-Plane host must not mask MSFS flying.
/// </summary>
public sealed class OwnshipHub : IDisposable
{
    private readonly SimConnectHost _sim = new();
    private readonly XPlaneWebHost _xpWeb = new();
    private readonly XPlaneHost _xpUdp = new();
    /// <summary>
    /// Ticks re-run Merge so plugin detection refreshes even when no host reports a change.
    /// </summary>
    private readonly DispatcherTimer _prompt = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Never cleared, so each plugin id prompts at most once per hub.
    /// </summary>
    private readonly HashSet<string> _prompted = new();
    private bool _disposed;

    public Ownship Snapshot { get; private set; } = Ownship.Disconnected();
    public event Action<Ownship>? Changed;

    public void Start()
    {
        // Handlers are attached before the hosts start, so changes a host raises while starting
        // still reach Merge.
        _sim.Changed += _ => Merge();
        _xpWeb.Changed += _ => Merge();
        _xpUdp.Changed += _ => Merge();
        _sim.Start();
        _xpWeb.Start();
        _xpUdp.Start();
        _prompt.Tick += (_, _) => Merge();
        _prompt.Start();
        // Fills Snapshot before the first host event or timer tick.
        Merge();
    }

    public void AttachWindow(nint hwnd) => _sim.AttachWindow(hwnd);

    private void Merge()
    {
        var sim = _sim.Snapshot;
        var xp = _xpWeb.Snapshot;
        var xpUdp = _xpUdp.Snapshot;
        // The web host is also chosen when its API is up, even without a running simulator.
        var merged =
            sim.InSession ? sim :
            xp.InSession ? xp :
            xpUdp.InSession ? xpUdp :
            sim.SimulatorRunning ? sim :
            xp.SimulatorRunning || _xpWeb.ApiUp ? xp :
            xpUdp.SimulatorRunning ? xpUdp :
            new Ownship { Connected = false, InSession = false, Note = "Start MSFS, X-Plane, or Prepar3D — your aircraft appears when you are in a flight." };

        var plugins = SimPlugins.Snapshot().ToList();
        PluginPrompt? prompt = null;
        foreach (var row in plugins)
        {
            if (row.Running && !row.Installed && !_prompted.Contains(row.Id))
            {
                _prompted.Add(row.Id);
                prompt = new PluginPrompt { Id = row.Id, Name = row.Name };
                // Only the first qualifying row prompts; the others are not recorded, so later
                // merges can prompt for them.
                break;
            }
        }

        // When no new prompt is raised, an existing undismissed prompt is kept.
        Snapshot = CloneWith(merged, plugins, prompt ?? Snapshot.PluginPrompt);
        Changed?.Invoke(Snapshot);
    }

    public void DismissPrompt()
    {
        // Keeps the current data and plugin rows and clears only the prompt.
        Snapshot = CloneWith(Snapshot, Snapshot.Plugins, null);
        Changed?.Invoke(Snapshot);
    }

    public string Install(string id, string? path = null)
    {
        var msg = SimPlugins.Install(id, path);
        DismissPrompt();
        // Re-merges so the plugin rows reflect the install; this can raise a prompt for another
        // plugin.
        Merge();
        return msg;
    }

    /// <summary>
    /// Any Ownship property not copied here resets to its default in every snapshot.
    /// </summary>
    private static Ownship CloneWith(Ownship src, List<PluginRow> plugins, PluginPrompt? prompt)
        => new()
        {
            Connected = src.Connected,
            SimConnectFound = src.SimConnectFound,
            SimulatorRunning = src.SimulatorRunning,
            InSession = src.InSession,
            CameraState = src.CameraState,
            DllPath = src.DllPath,
            Note = src.Note,
            SimName = src.SimName,
            Lat = src.Lat,
            Lon = src.Lon,
            AltFt = src.AltFt,
            Heading = src.Heading,
            GsKt = src.GsKt,
            VsFpm = src.VsFpm,
            IasKt = src.IasKt,
            Mach = src.Mach,
            GForce = src.GForce,
            FuelLb = src.FuelLb,
            GroundElevFt = src.GroundElevFt,
            N1 = src.N1,
            WindKt = src.WindKt,
            WindDir = src.WindDir,
            TotalWeightLb = src.TotalWeightLb,
            EmptyWeightLb = src.EmptyWeightLb,
            Throttle = src.Throttle,
            FlapsPct = src.FlapsPct,
            MagHdg = src.MagHdg,
            OatC = src.OatC,
            QnhMb = src.QnhMb,
            TasKt = src.TasKt,
            OnGround = src.OnGround,
            ParkingBrake = src.ParkingBrake,
            Autopilot = src.Autopilot,
            GearDown = src.GearDown,
            Combust1 = src.Combust1,
            Title = src.Title,
            AtcId = src.AtcId,
            Airline = src.Airline,
            FlightNumber = src.FlightNumber,
            AtcModel = src.AtcModel,
            Plugins = plugins,
            PluginPrompt = prompt,
        };

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The timer is stopped first so no later tick merges hosts that are already disposed.
        _prompt.Stop();
        _sim.Dispose();
        _xpWeb.Dispose();
        _xpUdp.Dispose();
    }
}
