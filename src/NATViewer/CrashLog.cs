/*
 * Appends diagnostic entries to a per-day log file under the user's local application data folder,
 * and can open that folder in the shell. Each public method catches all exceptions, so a logging
 * failure never reaches the caller. The file name is recomputed from the local date on every
 * write, so entries made after midnight go to a new file.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace NATViewer;

/// <summary>
/// Appends timestamped diagnostics to %LocalAppData%\Meridian\logs\meridian-YYYYMMDD.log,
/// so self-updater failures can be inspected.
/// </summary>
public static class CrashLog
{
    public static string DirectoryPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Meridian", "logs");

    public static string CurrentFile =>
        Path.Combine(DirectoryPath, $"meridian-{DateTime.Now:yyyyMMdd}.log");

    public static void EnsureDir()
    {
        try { Directory.CreateDirectory(DirectoryPath); } catch { }
    }

    /// <summary>
    /// Each entry is the round-trip timestamp, the version in brackets, then "source: message". A
    /// stack is added only when it is not blank, and a trailing empty line separates entries.
    /// </summary>
    public static void Write(string source, string message, string? stack = null)
    {
        try
        {
            EnsureDir();
            var sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("o"));
            sb.Append(" [");
            sb.Append(AppVersion.Marketing);
            sb.Append("] ");
            sb.Append(source);
            sb.Append(": ");
            sb.AppendLine(message);
            if (!string.IsNullOrWhiteSpace(stack))
            {
                sb.AppendLine(stack);
            }
            sb.AppendLine();
            File.AppendAllText(CurrentFile, sb.ToString());
        }
        catch
        {
            // Logging must never break the app.
        }
    }

    /// <summary>
    /// UseShellExecute lets a folder path open in the default file browser. The folder is created
    /// first so this also works before anything has been logged.
    /// </summary>
    public static void OpenFolder()
    {
        try
        {
            EnsureDir();
            Process.Start(new ProcessStartInfo
            {
                FileName = DirectoryPath,
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }
}
