/*
 * Keeps the installed app up to date from a JSON manifest on one fixed update host. A launch check
 * or an on-demand check fetches the manifest and compares its version with the running one. After
 * the user accepts, the code downloads the zip and optionally verifies its hash. It then unpacks
 * the zip and finds the folder holding the built exe. Next it writes apply-job.json beside that
 * exe and starts it with --apply-update, elevated when needed, and quits. In that new process,
 * TryHandleApply reads the job, stops the old copies, copies the files over the install folder and
 * relaunches it.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace NATViewer;

/// <summary>
/// One supported way to update — reads <c>latest.json</c> and the app zip from the update host.
/// Installed copies check at launch; <see cref="CheckNow"/> checks on demand.
/// </summary>
public static class AutoUpdate
{
    public const string ManifestUrl = "https://desk-updates.example/latest.json";

    /// <summary>
    /// One client, shared for the process lifetime by the manifest fetch and the zip download. Its
    /// default headers go out on both requests, which is why DownloadAsync clears Accept.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Set only by CheckNow while a manual check runs and cleared in its finally block. Prompt
    /// reads it so that a launch-time prompt is dropped while a manual check is in progress.
    /// </summary>
    private static bool _busy;

    private static HttpClient CreateClient()
    {
        // The same timeout covers the small manifest request and the large zip download, so it is
        // sized for the download.
        var h = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"Meridian/{AppVersion.Marketing} (flight-sim-ops; +https://desk-updates.example)");
        h.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        return h;
    }

    /// <summary>
    /// Fire-and-forget: returns at once and stays silent when the host is unreachable, when the app
    /// is current, or on a development copy. Errors are only logged. The prompt is queued at
    /// ApplicationIdle, so it waits until the dispatcher has no higher-priority work.
    /// </summary>
    public static void ScheduleLaunchCheck(Window owner) =>
        _ = Task.Run(async () =>
        {
            try
            {
                var info = await FetchManifestAsync().ConfigureAwait(false);
                // A null manifest covers an error status, an empty or HTML body, and a missing
                // version or url. IsNewer is false for equal versions, so re-running the same
                // version never prompts.
                if (info == null || !IsNewer(info.Version, AppVersion.Marketing))
                    return;
                if (IsDevelopmentCopy())
                    return;
                await owner.Dispatcher.InvokeAsync(() => Prompt(owner, info, manual: false),
                    DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                CrashLog.Write("update", ex.Message, ex.ToString());
            }
        });

    /// <summary>
    /// Each outcome is reported in a message box on the UI thread. A second call while one check is
    /// running returns without any message.
    /// </summary>
    public static void CheckNow(Window owner)
    {
        if (_busy) return;
        _busy = true;
        _ = Task.Run(async () =>
        {
            try
            {
                try
                {
                    Manifest? info = await FetchManifestAsync().ConfigureAwait(false);
                    // Every decision runs inside the dispatcher callback because MessageBox and
                    // Prompt need the UI thread. _busy stays true until this callback returns,
                    // which is after the update dialog closes.
                    await owner.Dispatcher.InvokeAsync(() =>
                    {
                        if (info == null)
                        {
                            MessageBox.Show(owner,
                                "Could not reach desk-updates.example to check for an update.",
                                AppVersion.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                            return;
                        }
                        if (!IsNewer(info.Version, AppVersion.Marketing))
                        {
                            MessageBox.Show(owner, $"Meridian {AppVersion.Marketing} is current.",
                                AppVersion.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        if (IsDevelopmentCopy())
                        {
                            MessageBox.Show(owner,
                                $"Meridian {info.Version} is on desk-updates.example.\n\n" +
                                "This copy is Visual Studio / source. Auto-update will not overwrite " +
                                "the project folder.\n\nUnzip the new checkpoint over this folder the " +
                                "same way you always have. The installed program (testers, Program Files) " +
                                "is what updates itself.",
                                AppVersion.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                            return;
                        }
                        // manual: true lets Prompt go ahead even though _busy is still set by this
                        // very check.
                        Prompt(owner, info, manual: true);
                    });
                }
                catch (Exception ex)
                {
                    // Network and JSON errors from the fetch land here, are logged, and are then
                    // shown to the user.
                    CrashLog.Write("update", ex.Message, ex.ToString());
                    await owner.Dispatcher.InvokeAsync(() =>
                        MessageBox.Show(owner, $"Update check failed.\n\n{ex.Message}",
                            AppVersion.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning));
                }
            }
            finally { _busy = false; }
        });
    }

    /// <summary>
    /// A launch prompt arriving while a manual check is in progress is discarded. Only a true
    /// result from ShowDialog (accept) goes on. ApplyAsync is not awaited; it reports its own
    /// failures.
    /// </summary>
    private static void Prompt(Window owner, Manifest info, bool manual)
    {
        if (_busy && !manual) return;

        var dlg = new UpdateDialog(info.Version) { Owner = owner };
        if (dlg.ShowDialog() != true) return;

        _ = ApplyAsync(owner, info);
    }

    private static async Task ApplyAsync(Window owner, Manifest info)
    {
        // The development-copy check is repeated so that no caller can reach the download and
        // install steps from a source folder.
        if (IsDevelopmentCopy())
        {
            MessageBox.Show(owner,
                "Refusing to overwrite a Visual Studio / source folder.",
                AppVersion.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The trailing separator is stripped so the same plain folder path goes into
        // apply-job.json as Dst and into NeedsElevation.
        var installDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (!LooksInstalled(installDir))
        {
            MessageBox.Show(owner,
                "This copy is not an installed Meridian.exe.\n\n" +
                "Visual Studio and source checkouts are not updated in place.",
                AppVersion.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The manifest url must be absolute HTTPS on the update host, with a path that ends in
        // .zip and starts with one of three name prefixes. An http link, another host or a non-zip
        // path is refused before anything is downloaded.
        if (!Uri.TryCreate(info.Url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !uri.Host.Equals("desk-updates.example", StringComparison.OrdinalIgnoreCase) ||
            !uri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
            !(uri.AbsolutePath.StartsWith("/meridian-checkpoint-", StringComparison.OrdinalIgnoreCase) ||
              uri.AbsolutePath.StartsWith("/meridian-app-", StringComparison.OrdinalIgnoreCase) ||
              uri.AbsolutePath.StartsWith("/meridian-setup-", StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(owner,
                "The update file is not a Meridian zip on desk-updates.example. Refusing to download it.",
                AppVersion.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The temp folder is keyed by version, so a retry of the same version reuses it.
        // File.Create overwrites the zip, and the extract folder is deleted before unpacking.
        var tmp = Path.Combine(Path.GetTempPath(), "meridian-update-" + info.Version);
        var zipPath = Path.Combine(tmp, "pkg.zip");
        var extract = Path.Combine(tmp, "extract");
        // This is a second, non-modal dialog in progress mode. It is closed on every exit path
        // below.
        var progress = new UpdateDialog(info.Version, progressMode: true);
        progress.Show();
        progress.Activate();

        try
        {
            Directory.CreateDirectory(tmp);
            progress.SetStatus($"Downloading Meridian {info.Version}…");
            // ConfigureAwait(true) resumes on the UI thread after each await, so the later
            // MessageBox calls run there. The percentage truncates: p = 0.437 shows 43%.
            await DownloadAsync(uri, zipPath, p =>
            {
                progress.SetProgress(p);
                progress.SetStatus($"Downloading Meridian {info.Version}… {(int)(p * 100)}%");
            }).ConfigureAwait(true);

            // The hash is checked only when the manifest supplies one. Sha256FileAsync returns
            // lowercase hex, and the comparison ignores case, so uppercase published hashes also
            // match.
            if (!string.IsNullOrWhiteSpace(info.Sha256))
            {
                progress.SetStatus("Checking the download…");
                progress.SetProgress(0);
                var actual = await Sha256FileAsync(zipPath).ConfigureAwait(true);
                if (!actual.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "The downloaded zip did not match the published checksum. " +
                        "Try again, or download from desk-updates.example.");
            }

            progress.SetStatus("Unpacking…");
            progress.SetProgress(0);
            // Leftovers from an earlier attempt are removed so they cannot end up in the payload
            // that gets copied.
            if (Directory.Exists(extract)) Directory.Delete(extract, recursive: true);
            // Extraction runs on a pool thread. The n == 0 guard keeps an empty archive from
            // dividing by zero.
            await Task.Run(() => ExtractZip(zipPath, extract, (i, n, name) =>
            {
                progress.SetProgress(n == 0 ? 0 : i / (double)n);
                progress.SetStatus($"Unpacking… {i:N0} of {n:N0}");
            })).ConfigureAwait(true);

            var payload = FindAppPayload(extract);
            if (payload == null)
                throw new InvalidOperationException(
                    "That zip is a source checkpoint, not an installed app. " +
                    "Testers update from the published Meridian.exe zip / installer, not the Grok checkpoint.");

            progress.SetStatus("Installing… this window stays up until Meridian reopens.");
            progress.SetProgress(0);
            // The pid is handed to the helper so it can stop this process. A false result leaves
            // the install folder untouched, because only the helper writes into it.
            if (!StartApply(payload, installDir, Environment.ProcessId))
            {
                progress.Close();
                MessageBox.Show(owner,
                    "The update needs permission to write into Program Files. " +
                    "You cancelled it, so Meridian was not changed.",
                    AppVersion.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Only now — elevation accepted, helper running — does Meridian step aside.
            progress.Close();
            QuitRunningDesk(owner);
        }
        catch (Exception ex)
        {
            // Any failure up to this point has changed nothing in the install folder, since
            // copying happens only in the started helper.
            CrashLog.Write("update", ex.Message, ex.ToString());
            progress.Close();
            MessageBox.Show(owner,
                $"Update failed.\n\n{ex.Message}",
                AppVersion.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Returns null for a non-success status, an empty body, a body starting with '&lt;' (markup
    /// rather than JSON), or a manifest lacking version or url. Malformed JSON throws to the caller
    /// instead.
    /// </summary>
    private static async Task<Manifest?> FetchManifestAsync()
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
        using var res = await Http.SendAsync(req).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) return null;
        var text = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (text.TrimStart().StartsWith('<')) return null;
        var m = JsonSerializer.Deserialize<Manifest>(text);
        if (m == null || string.IsNullOrWhiteSpace(m.Version) || string.IsNullOrWhiteSpace(m.Url))
            return null;
        return m;
    }

    /// <summary>
    /// ResponseHeadersRead streams the body rather than buffering it.
    /// </summary>
    private static async Task DownloadAsync(Uri uri, string dest, Action<double> progress)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        // The client's default Accept is cleared so the zip request does not ask for JSON.
        req.Headers.Accept.Clear();
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        res.EnsureSuccessStatusCode();
        // The 500 MB cap (524,288,000 bytes) and the progress both rely on Content-Length. Without
        // that header, total is 0, so neither the cap nor progress reporting applies.
        var total = res.Content.Headers.ContentLength ?? 0L;
        const long maxZip = 500L * 1024 * 1024;
        if (total > maxZip)
            throw new InvalidOperationException("Update zip is larger than 500 MB — refusing.");

        await using var input = await res.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using var output = File.Create(dest);
        // The buffer is 64 KiB, and progress fires once per chunk. With total 10,000,000, after
        // three full chunks read is 196,608, so progress is about 0.0197.
        var buf = new byte[65536];
        long read = 0;
        while (true)
        {
            var n = await input.ReadAsync(buf).ConfigureAwait(false);
            if (n <= 0) break;
            await output.WriteAsync(buf.AsMemory(0, n)).ConfigureAwait(false);
            read += n;
            if (total > 0) progress(read / (double)total);
        }
    }

    private static async Task<string> Sha256FileAsync(string path)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs).ConfigureAwait(false);
        // This yields 64 lowercase hex characters, the form compared against the manifest's
        // sha256.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Segments are compared numerically from the left, and a missing segment counts as 0.
    /// IsNewer("1.10", "1.9") is true because 10 &gt; 9. "1.2" against "1.2.0" is equal, so the
    /// result is false.
    /// </summary>
    internal static bool IsNewer(string remote, string local)
    {
        var a = Parts(remote);
        var b = Parts(local);
        var n = Math.Max(a.Length, b.Length);
        for (var i = 0; i < n; i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    /// <summary>
    /// Each dot-separated piece keeps only its leading digits: "3-beta" gives 3 and "rc1" gives 0.
    /// Empty pieces are dropped, so "" gives an empty array.
    /// </summary>
    private static int[] Parts(string v) =>
        v.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
            .ToArray();

    /// <summary>
    /// True under a debugger, under bin\Debug, or under bin\Release outside a publish folder.
    /// Otherwise it walks upward looking for a publish folder or project files.
    /// </summary>
    public static bool IsDevelopmentCopy()
    {
        if (Debugger.IsAttached) return true;
        // Forward slashes are normalised so the backslash-based Contains checks work with either
        // separator.
        var dir = AppContext.BaseDirectory.Replace('/', '\\');
        if (dir.Contains("\\bin\\Debug\\", StringComparison.OrdinalIgnoreCase)) return true;
        if (dir.Contains("\\bin\\Release\\", StringComparison.OrdinalIgnoreCase)
            && !dir.Contains("\\publish\\", StringComparison.OrdinalIgnoreCase)
            && !dir.TrimEnd('\\').EndsWith("\\publish", StringComparison.OrdinalIgnoreCase))
            return true;
        // Walk up until publish/ or a project file — works for publish/, publish/app/, _RELEASE/src/.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        // The base folder itself is the first one checked, and at most six levels are examined. A
        // publish folder found before a project file means an installed copy.
        for (var i = 0; i < 6 && d != null; i++, d = d.Parent)
        {
            if (string.Equals(d.Name, "publish", StringComparison.OrdinalIgnoreCase)) return false;
            if (File.Exists(Path.Combine(d.FullName, "NATViewer.csproj"))
                || File.Exists(Path.Combine(d.FullName, "NATViewer.sln")))
                return true;
        }
        return false;
    }

    /// <summary>
    /// An install folder must hold the exe plus the engine and runtime folders. An unpacked source
    /// checkout normally fails this.
    /// </summary>
    private static bool LooksInstalled(string dir) =>
        File.Exists(Path.Combine(dir, "Meridian.exe"))
        && Directory.Exists(Path.Combine(dir, "engine"))
        && Directory.Exists(Path.Combine(dir, "runtime"));

    /// <summary>Zip must contain the already-built app (Meridian.exe), not a _RELEASE/src checkpoint.</summary>
    private static string? FindAppPayload(string extract)
    {
        // Looks at the extract root, each top-level folder, and each top-level folder's publish
        // subfolder. The first hit in enumeration order wins.
        static bool Hit(string d) => File.Exists(Path.Combine(d, "Meridian.exe"));

        if (Hit(extract)) return extract;
        foreach (var top in Directory.EnumerateDirectories(extract))
        {
            if (Hit(top)) return top;
            var pub = Path.Combine(top, "publish");
            if (Hit(pub)) return pub;
        }
        return null;
    }

    private static void QuitRunningDesk(Window owner)
    {
        // MainWindow has its own quit path; any other owner is closed and the application is shut
        // down.
        if (owner is MainWindow desk)
            desk.QuitForUpdate();
        else
        {
            owner.Close();
            System.Windows.Application.Current?.Shutdown();
        }
    }

    /// <summary>
    /// Leave the install instructions beside the new Meridian.exe and start it in apply mode,
    /// elevated when the install folder needs it. False when the user declined the prompt.
    /// </summary>
    private static bool StartApply(string payload, string installDir, int pid)
    {
        var exe = Path.Combine(payload, "Meridian.exe");
        if (!File.Exists(exe))
            throw new InvalidOperationException("The update package is missing Meridian.exe.");

        // The job goes into the payload folder because RunApply, running from the new exe, reads
        // it from its own AppContext.BaseDirectory.
        File.WriteAllText(Path.Combine(payload, "apply-job.json"),
            JsonSerializer.Serialize(new ApplyJob { Src = payload, Dst = installDir, Pid = pid }));

        // UseShellExecute must be true for the runas verb to request elevation.
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = "--apply-update",
            UseShellExecute = true,
            WorkingDirectory = payload,
        };
        // This is a plain substring test on "\Program Files", which also matches the x86 variant.
        if (NeedsElevation(installDir))
            psi.Verb = "runas";

        try
        {
            Process.Start(psi);
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private static bool NeedsElevation(string installDir) =>
        installDir.Contains("\\Program Files", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Entry for the copy started with <c>--apply-update</c>: shows its progress window and
    /// installs over the old copy. False when the arguments ask for something else.
    /// </summary>
    public static bool TryHandleApply(string[] args)
    {
        // Returns false for any other first argument, so normal startup continues.
        if (args.Length < 1) return false;
        if (!string.Equals(args[0], "--apply-update", StringComparison.OrdinalIgnoreCase)) return false;

        // OnExplicitShutdown keeps the application alive regardless of which windows close while
        // the apply runs.
        System.Windows.Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var win = new ApplyProgressWindow();
        win.Show();
        win.Activate();

        // PushFrame keeps the UI thread pumping messages, so the progress window stays responsive
        // while the pool thread works. The frame ends when Continue is set to false on the
        // dispatcher thread.
        var done = new DispatcherFrame();
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                RunApply(win);
            }
            catch (Exception ex)
            {
                CrashLog.Write("update-apply", ex.Message, ex.ToString());
                win.Fail(ex.Message);
            }
            finally
            {
                // Runs on success and on failure alike, so PushFrame always returns.
                win.Dispatcher.Invoke(() => done.Continue = false);
            }
        });
        Dispatcher.PushFrame(done);

        // Errors from closing are ignored; true tells the caller the arguments were handled.
        try { win.Close(); } catch { }
        return true;
    }

    /// <summary>
    /// The order matters: read the job, validate it, stop the old copies, copy the files, then
    /// relaunch. Copying before the stop would hit files the old copy still holds.
    /// </summary>
    private static void RunApply(ApplyProgressWindow win)
    {
        var jobPath = Path.Combine(AppContext.BaseDirectory, "apply-job.json");
        if (!File.Exists(jobPath))
            throw new InvalidOperationException("The update did not include its install instructions.");

        var job = JsonSerializer.Deserialize<ApplyJob>(File.ReadAllText(jobPath));
        var src = job?.Src ?? "";
        var dst = job?.Dst ?? "";
        // Missing fields fall back to "" and 0. A pid of 0 is ignored by TryKillPid, and an empty
        // Dst is rejected below.
        var pid = job?.Pid ?? 0;
        // The job is deleted right after reading, and deletion failures are ignored. CopyTree also
        // skips apply-job.json, so it never lands in the install folder.
        try { File.Delete(jobPath); } catch { }

        if (!Directory.Exists(src) || !File.Exists(Path.Combine(src, "Meridian.exe")))
            throw new InvalidOperationException("The update package is missing Meridian.exe.");
        if (string.IsNullOrWhiteSpace(dst))
            throw new InvalidOperationException("The update did not say where Meridian is installed.");

        win.SetStatus("Closing the open Meridian…");
        win.SetProgress(0);
        StopOtherCopies(dst, pid);
        // The pause follows the stop. CopyTree's retries cover any file still held open after it.
        Thread.Sleep(700);

        win.SetStatus("Installing the update…");
        CopyTree(src, dst, (i, n, name) =>
        {
            win.SetProgress(n == 0 ? 0 : i / (double)n);
            win.SetStatus($"Installing… {i:N0} of {n:N0}\n{name}");
        });

        win.SetStatus("Starting Meridian…");
        win.SetProgress(1);
        var exe = Path.Combine(dst, "Meridian.exe");
        // The quotes keep an install path with spaces as one argument.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = "\"" + exe + "\"",
            UseShellExecute = true,
        });
        Thread.Sleep(600);
    }

    /// <summary>Unpack <paramref name="zipPath"/> into <paramref name="dest"/>, reporting as it goes.</summary>
    private static void ExtractZip(string zipPath, string dest, Action<int, int, string> progress)
    {
        Directory.CreateDirectory(dest);
        using ZipArchive zip = ZipFile.OpenRead(zipPath);
        var entries = new List<ZipArchiveEntry>();
        foreach (var e in zip.Entries)
            if (!string.IsNullOrEmpty(e.Name)) entries.Add(e);
        var destFull = Path.GetFullPath(dest);
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Each target is resolved to a full path and must start with the destination path. An
            // entry whose ".." segments leave the folder stops the whole extraction.
            var target = Path.GetFullPath(Path.Combine(dest, entry.FullName));
            if (!target.StartsWith(destFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The update zip contains a file outside its folder.");
            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            entry.ExtractToFile(target, overwrite: true);
            // Reports every 40th entry and the last one. With 100 entries, the counts reported are
            // 1, 41, 81 and 100.
            if (i % 40 == 0 || i == entries.Count - 1)
                progress(i + 1, entries.Count, entry.Name);
        }
    }

    /// <summary>Ask the other Meridian copies (and their WebView2 hosts) to step down.</summary>
    private static void StopOtherCopies(string installDir, int pid)
    {
        // Stops the job's pid first, then every same-named process except this one. Helper
        // processes are stopped only when their executable lies inside the install folder.
        var self = Environment.ProcessId;
        var dir = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // The trailing separator keeps a sibling folder whose name merely begins the same way from
        // matching.
        var prefix = dir + Path.DirectorySeparatorChar;

        TryKillPid(pid);
        // Each listed Process holds an OS handle, so each is disposed once looked at.
        foreach (var p in Process.GetProcessesByName("Meridian"))
            using (p) if (p.Id != self) TryKillPid(p.Id);
        foreach (var name in new[] { "node", "msedgewebview2" })
            foreach (var p in Process.GetProcessesByName(name))
            using (p)
            {
                if (p.Id == self) continue;
                // Only ours — check the path.
                try
                {
                    // Reading MainModule can throw for processes this one cannot inspect; those
                    // are skipped.
                    var fn = p.MainModule?.FileName;
                    if (fn != null && fn.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        TryKillPid(p.Id);
                }
                catch
                {
                }
            }
    }

    /// <summary>Best-effort stop by PID, whole tree.</summary>
    private static void TryKillPid(int pid)
    {
        // This process is never targeted, and pid 0 (from CopyTree's second call) is skipped here.
        if (pid <= 4 || pid == Environment.ProcessId) return;
        try
        {
            using var p = Process.GetProcessById(pid);
            if (p.HasExited) return;
            // The whole tree: a still-open node host still holds file handles in the folder.
            p.Kill(entireProcessTree: true);
            // Waits up to 8 seconds for the tree to exit.
            p.WaitForExit(8000);
        }
        catch
        {
            // Already gone, or not ours to reach — either way it can no longer hold our files.
        }
    }

    /// <summary>
    /// Copy every file under <paramref name="src"/> onto <paramref name="dst"/>, skipping
    /// uninstaller strays and the install instructions, and retrying files still held open.
    /// </summary>
    private static void CopyTree(string src, string dst, Action<int, int, string> progress)
    {
        // Skips files named unins*.exe, unins*.dat and unins*.msg.
        static bool Skip(string name) =>
            name.StartsWith("unins", StringComparison.OrdinalIgnoreCase)
                && (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".dat", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".msg", StringComparison.OrdinalIgnoreCase));

        // All paths are collected first so the progress total is known.
        var files = new List<string>();
        foreach (var f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
            files.Add(f);

        for (var i = 0; i < files.Count; i++)
        {
            var file = files[i];
            var rel = Path.GetRelativePath(src, file);
            var name = Path.GetFileName(file);
            if (Skip(name)) continue;
            if (name.Equals("apply-job.json", StringComparison.OrdinalIgnoreCase))
                continue;

            var target = Path.Combine(dst, rel);
            var parent = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

            // A running copy may still hold the file; stop the copies once, then keep retrying.
            Exception? last = null;
            // Up to 40 attempts 250 ms apart, roughly 10 seconds in total. The sixth failure stops
            // the copies again. Only IOException is retried; other errors propagate at once.
            for (var attempt = 0; attempt < 40; attempt++)
            {
                try { File.Copy(file, target, overwrite: true); last = null; break; }
                catch (IOException ex)
                {
                    last = ex;
                    if (attempt == 5) StopOtherCopies(dst, 0);
                    Thread.Sleep(250);
                }
            }
            // The final IOException aborts the whole copy. Files copied before it have already
            // been replaced.
            if (last != null) throw last;
            if (i % 25 == 0 || i == files.Count - 1)
                progress(i + 1, files.Count, name);
        }
    }

    /// <summary>
    /// Written by StartApply and read by RunApply with default property names, so both sides must
    /// keep these names.
    /// </summary>
    private sealed class ApplyJob
    {
        public int Pid { get; set; }
        public string Src { get; set; } = "";
        public string Dst { get; set; } = "";
    }

    /// <summary>
    /// FetchManifestAsync requires a non-empty version and url; sha256 is optional.
    /// </summary>
    private sealed class Manifest
    {
        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        [JsonPropertyName("released")]
        public string? Released { get; set; }

        [JsonPropertyName("notes")]
        public string? Notes { get; set; }

        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        [JsonPropertyName("url")]
        public string Url { get; set; } = "";
    }
}
