/*
 * Keeps one running instance per session through a named auto-reset event: a later launch finds it
 * already created, signals it and exits. The first instance waits on it in a background loop and
 * brings its main window back from the tray.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Meridian;

public partial class App : Application
{
    /// <summary>
    /// Explicit Windows Application User Model ID for the running process, so
    /// taskbar grouping and pins use a stable identity instead of the
    /// executable path.
    /// </summary>
    public const string ModelId = "Meridian.SimOps.Meridian";

    private EventWaitHandle? _showEvent;
    private CancellationTokenSource? _showCts;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    protected override void OnStartup(StartupEventArgs e)
    {
        // Identity first, before anything that creates a window.
        try { SetCurrentProcessExplicitAppUserModelID(ModelId); } catch { /* platform support */ }

        base.OnStartup(e);
        if (AutoUpdate.TryHandleApply(e.Args)) { Shutdown(); return; }

        // created is false when the name already exists, marking this launch as a second instance.
        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\Meridian.SimOps.Meridian", out var created);
        if (!created)
        {
            try { _showEvent.Set(); } catch { }
            Shutdown();
            return;
        }

        _showCts = new CancellationTokenSource();
        var wait = _showEvent;
        var cts = _showCts;
        _ = Task.Run(() =>
        {
            while (!cts.IsCancellationRequested)
            {
                // The 400 ms timeout lets the loop recheck cancellation; a failed wait ends the
                // loop.
                try { if (!wait.WaitOne(400)) continue; } catch { break; }
                // The loop runs off the UI thread, so the window call goes through the dispatcher.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (MainWindow is MainWindow mw) mw.ShowFromTray();
                }));
            }
        });

        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancelling stops the loop at its next timeout.
        try { _showCts?.Cancel(); } catch { }
        try { _showEvent?.Dispose(); } catch { }
        base.OnExit(e);
    }
}
