using Xunit;

// The catalogs, the settings and the user folders are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NATViewer.Tests;

/// <summary>
/// Points the user folders at a fresh temporary home for one test. On Linux they follow
/// XDG_DATA_HOME and XDG_CONFIG_HOME, and GetFolderPath gives "" for a folder that does not exist,
/// so both are created first.
/// </summary>
public sealed class TempHome : IDisposable
{
    private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public string Root { get; } = Directory.CreateTempSubdirectory("meridian-test-").FullName;
    public string LocalAppData => Path.Combine(Root, "data");
    public string AppData => Path.Combine(Root, "config");

    public TempHome()
    {
        Directory.CreateDirectory(LocalAppData);
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}
