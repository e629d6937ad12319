/*
 * A borderless, always-on-top window, built entirely in code, that reports an install step in
 * progress. SetStatus and SetProgress may be called from any thread: they run directly when
 * already on the window's dispatcher and otherwise marshal there with a synchronous
 * Dispatcher.Invoke. Fail turns the window into an error report showing the message and the
 * CrashLog folder path, hides the bar, adds an OK button, and does not return until that button is
 * clicked. The three fields are created once in the constructor and reused by these later calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NATViewer;

/// <summary>
/// Box that appears after the user clicks Update: shows a moving bar while the
/// updater installs the new version. On failure the message and the log folder
/// are shown until the user confirms.
/// </summary>
internal sealed class ApplyProgressWindow : Window
{
    private readonly TextBlock _status;
    private readonly ProgressBar _bar;
    /// <summary>
    /// Kept as a field so Fail can append its OK button after construction.
    /// </summary>
    private readonly StackPanel _stack;

    public ApplyProgressWindow()
    {
        Title = "Updating Meridian";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        Background = new SolidColorBrush(Color.FromRgb(23, 26, 30));
        Foreground = new SolidColorBrush(Color.FromRgb(232, 234, 237));
        BorderBrush = new SolidColorBrush(Color.FromRgb(42, 48, 56));
        BorderThickness = new Thickness(1);

        _status = new TextBlock
        {
            Text = "Installing the Meridian update…",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 16),
        };
        // The range 0..1 lets SetProgress write a fraction straight into Value; the bar starts
        // indeterminate until a positive fraction arrives.
        _bar = new ProgressBar
        {
            Height = 10,
            Minimum = 0,
            Maximum = 1,
            IsIndeterminate = true,
            Foreground = new SolidColorBrush(Color.FromRgb(126, 184, 212)),
            Background = new SolidColorBrush(Color.FromRgb(30, 34, 40)),
        };
        // Bar sits at the BOTTOM, under the text, so it's clear which is which
        // and the failure path reads naturally.
        _stack = new StackPanel { Margin = new Thickness(22) };
        _stack.Children.Add(new TextBlock { Text = "Meridian", FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(126, 184, 212)), Margin = new Thickness(0, 0, 0, 8) });
        _stack.Children.Add(_status);
        _stack.Children.Add(_bar);
        Content = _stack;
    }

    public void SetStatus(string text)
    {
        void Apply() => _status.Text = text;
        if (Dispatcher.CheckAccess()) Apply();
        else Dispatcher.Invoke(Apply);
    }

    public void SetProgress(double fraction)
    {
        void Apply()
        {
            // A fraction of zero or less falls back to the moving animation; 0.4 shows 40% filled,
            // and 1.7 is clamped to 1.
            _bar.IsIndeterminate = fraction <= 0;
            if (fraction > 0) _bar.Value = Math.Clamp(fraction, 0, 1);
        }
        if (Dispatcher.CheckAccess()) Apply();
        else Dispatcher.Invoke(Apply);
    }

    public void Fail(string message)
    {
        // The delegate blocks inside a nested frame, so a background caller stays blocked in
        // Invoke until the user dismisses the message.
        Dispatcher.Invoke(() =>
        {
            _status.Text = "Meridian could not finish the update.\n\n" + message +
                "\n\nLogs: " + CrashLog.DirectoryPath;
            _bar.Visibility = Visibility.Collapsed;
            var btn = new Button
            {
                Content = "OK",
                MinWidth = 96,
                Height = 32,
                Margin = new Thickness(0, 16, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                FontSize = 13,
                Cursor = System.Windows.Input.Cursors.Hand,
                Foreground = new SolidColorBrush(Color.FromRgb(232, 234, 237)),
                Background = new SolidColorBrush(Color.FromRgb(42, 65, 80)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(126, 184, 212)),
                BorderThickness = new Thickness(1),
            };
            // PushFrame runs a nested message loop, so the window keeps drawing and taking input
            // while this call waits; clicking OK clears Continue, the loop ends and Fail returns.
            var frame = new System.Windows.Threading.DispatcherFrame();
            btn.Click += (_, _) => { frame.Continue = false; };
            _stack.Children.Add(btn);
            // Focus goes to the button so keyboard input reaches it straight away.
            btn.Focus();
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        });
    }
}
