using System.Diagnostics;
using System.IO;

namespace NATViewer;

/// <summary>
/// The Meridian add-on for each simulator whose folder AppSettings keeps: whether it is in place,
/// and installing it from the copy shipped in the app's Plugins folder.
/// </summary>
public static class SimPlugins
{
    /// <summary>
    /// Target is where the add-on's folder stands under the simulator's saved folder: an MSFS package
    /// in Community, an X-Plane plugin under the root, a Meridian folder under the Prepar3D root.
    /// </summary>
    private static readonly (string Id, string Name, string[] Processes, string Payload, string Target)[] Sims =
    {
        ("msfs2020", "MSFS 2020", ["FlightSimulator"], "msfs", "meridian-ownship"),
        ("msfs2024", "MSFS 2024", ["FlightSimulator2024"], "msfs", "meridian-ownship"),
        // X-Plane 11 and 12 can both run as "X-Plane", the name XPlaneHost also looks for.
        ("xp11", "X-Plane 11", ["X-Plane", "X-Plane 11"], "xplane", Path.Combine("Resources", "plugins", "Meridian")),
        ("xp12", "X-Plane 12", ["X-Plane", "X-Plane 12"], "xplane", Path.Combine("Resources", "plugins", "Meridian")),
        ("p3d", "Prepar3D", ["Prepar3D"], "p3d", "Meridian"),
    };

    public static List<PluginRow> Snapshot()
    {
        var settings = AppSettings.Load();
        // One pass over the process list serves every row; the hub asks several times a second.
        var running = Process.GetProcesses().Select(p => p.ProcessName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var rows = new List<PluginRow>();
        foreach (var sim in Sims)
        {
            var folder = Folder(settings, sim.Id);
            // A simulator with no saved folder has nowhere to check, so it gets no row.
            if (string.IsNullOrWhiteSpace(folder)) continue;
            rows.Add(new PluginRow
            {
                Id = sim.Id,
                Name = sim.Name,
                Running = sim.Processes.Any(running.Contains),
                Installed = Directory.Exists(Path.Combine(folder, sim.Target)),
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
        var folder = string.IsNullOrWhiteSpace(path) ? Folder(settings, id) : path;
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
            SetFolder(settings, id, path);
            settings.Save();
        }
        return $"The Meridian add-on is installed in {sim.Name}. Restart the simulator to load it.";
    }

    private static string Folder(AppSettings s, string id) => id switch
    {
        "msfs2020" => s.Msfs2020Community,
        "msfs2024" => s.Msfs2024Community,
        "xp11" => s.XPlane11Root,
        "xp12" => s.XPlane12Root,
        "p3d" => s.P3dRoot,
        _ => "",
    };

    private static void SetFolder(AppSettings s, string id, string path)
    {
        switch (id)
        {
            case "msfs2020": s.Msfs2020Community = path; break;
            case "msfs2024": s.Msfs2024Community = path; break;
            case "xp11": s.XPlane11Root = path; break;
            case "xp12": s.XPlane12Root = path; break;
            case "p3d": s.P3dRoot = path; break;
        }
    }
}
