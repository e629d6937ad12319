using System.Diagnostics;
using System.IO;

namespace NATViewer;

/// <summary>
/// The Meridian add-on for each simulator whose folder AppSettings keeps or that is running: whether it is in place,
/// and installing it from the copy shipped in the app's Plugins folder.
/// </summary>
public static class SimPlugins
{
    /// <summary>
    /// Target is where the add-on's folder stands under the simulator's saved folder: an MSFS package
    /// in Community, an X-Plane plugin under the root, a Meridian folder under the Prepar3D root.
    /// Folder reads and writes the AppSettings field that keeps that saved folder.
    /// </summary>
    private static readonly (string Id, string Name, string[] Processes, string Payload, string Target,
        Func<AppSettings, string> Folder, Action<AppSettings, string> SetFolder)[] Sims =
    {
        ("msfs2020", "MSFS 2020", ["FlightSimulator"], "msfs", "meridian-ownship",
            s => s.Msfs2020Community, (s, p) => s.Msfs2020Community = p),
        ("msfs2024", "MSFS 2024", ["FlightSimulator2024"], "msfs", "meridian-ownship",
            s => s.Msfs2024Community, (s, p) => s.Msfs2024Community = p),
        // X-Plane 11 and 12 can both run as "X-Plane", the name XPlaneHost also looks for.
        ("xp11", "X-Plane 11", ["X-Plane", "X-Plane 11"], "xplane", Path.Combine("Resources", "plugins", "Meridian"),
            s => s.XPlane11Root, (s, p) => s.XPlane11Root = p),
        ("xp12", "X-Plane 12", ["X-Plane", "X-Plane 12"], "xplane", Path.Combine("Resources", "plugins", "Meridian"),
            s => s.XPlane12Root, (s, p) => s.XPlane12Root = p),
        ("p3d", "Prepar3D", ["Prepar3D"], "p3d", "Meridian",
            s => s.P3dRoot, (s, p) => s.P3dRoot = p),
    };

    public static List<PluginRow> Snapshot()
    {
        var settings = AppSettings.Load();
        // One pass over the process list serves every row; the hub asks several times a second.
        var running = Process.GetProcesses().Select(p => p.ProcessName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = new List<PluginRow>();
        foreach (var sim in Sims)
        {
            var folder = sim.Folder(settings);
            var isRunning = sim.Processes.Any(running.Contains);
            // A simulator with no saved folder gets a row only while it runs, so the add-on can be
            // offered and its folder chosen; with nowhere to check, its add-on counts as missing.
            if (string.IsNullOrWhiteSpace(folder) && !isRunning) continue;
            rows.Add(new PluginRow
            {
                Id = sim.Id,
                Name = sim.Name,
                Running = isRunning,
                Installed = !string.IsNullOrWhiteSpace(folder) && Directory.Exists(Path.Combine(folder, sim.Target)),
            });
        }
        return rows;
    }

    /// <summary>
    /// Copies the add-on into path, and then keeps path as that simulator's folder; with no path,
    /// into the saved folder. Returns one sentence for the user.
    /// </summary>
    public static string Install(string id, string? path)
    {
        var sim = Sims.FirstOrDefault(s => s.Id == id);
        if (sim.Id is null) return $"Meridian has no add-on for \"{id}\".";
        var settings = AppSettings.Load();
        var folder = string.IsNullOrWhiteSpace(path) ? sim.Folder(settings) : path;
        if (string.IsNullOrWhiteSpace(folder)) return $"Choose the {sim.Name} folder first; nothing was installed.";
        if (!Directory.Exists(folder)) return $"The {sim.Name} folder {folder} does not exist; nothing was installed.";
        try
        {
            var src = Path.Combine(AppContext.BaseDirectory, "Plugins", sim.Payload);
            var dst = Path.Combine(folder, sim.Target);
            foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(dst, Path.GetRelativePath(src, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            CrashLog.Write("plugins", ex.Message, ex.ToString());
            return $"The {sim.Name} add-on could not be installed: {ex.Message}";
        }
        if (!string.IsNullOrWhiteSpace(path))
        {
            sim.SetFolder(settings, path);
            settings.Save();
        }
        return $"The Meridian add-on is installed in {sim.Name}. Restart the simulator to load it.";
    }
}
