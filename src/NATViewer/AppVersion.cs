namespace NATViewer;

/// <summary>
/// The version the updater compares against the manifest, and the title its message boxes carry.
/// </summary>
public static class AppVersion
{
    /// <summary>The same version tag that CrashLog writes into each entry.</summary>
    public const string Marketing = "0.12.169-beta";

    public const string WindowTitle = "Meridian";
}
