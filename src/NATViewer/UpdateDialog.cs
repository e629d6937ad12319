/*
 * A dialog window with two modes chosen by progressMode. In prompt mode the Update and Cancel
 * buttons report the choice through DialogResult. In progress mode the window is topmost and
 * centred on screen, the buttons are hidden, and the bar is visible. Brushes are looked up by key
 * in the application resources, so Surface, Fg, Border, Hover, Elevated and Accent must exist, or
 * FindResource throws. SetStatus and SetProgress can be called from any thread: they run directly
 * when on the dispatcher and otherwise use a synchronous Invoke.
 */
using System.Windows;
using System.Windows.Controls;

namespace NATViewer;

/// <summary>
/// Borderless update confirmation, styled to match the app.
/// </summary>
internal sealed class UpdateDialog : Window
{
    private readonly TextBlock _status;
    private readonly ProgressBar _bar;
    private readonly Button _update;
    private readonly Button _cancel;

    public UpdateDialog(string version, bool progressMode = false)
    {
        Title = progressMode ? "Updating Meridian" : "Meridian";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        // Only the progress mode stays on top and centres on the screen; the prompt centres on
        // whatever Owner the caller assigns.
        Topmost = progressMode;
        WindowStartupLocation = progressMode
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("Surface");
        Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Fg");
        BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("Border");
        BorderThickness = new Thickness(1);
        Width = 420;
        SizeToContent = SizeToContent.Height;

        _status = new TextBlock
        {
            Text = progressMode
                ? $"Downloading Meridian {version}…"
                : $"Meridian version {version} released, update now?",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 16),
        };
        _bar = new ProgressBar
        {
            Height = 8,
            Minimum = 0,
            Maximum = 1,
            Visibility = progressMode ? Visibility.Visible : Visibility.Collapsed,
            Margin = new Thickness(0, 0, 0, 12),
        };

        _update = MkButton("Update", accent: true);
        _cancel = MkButton("Cancel", accent: false);
        // DialogResult becomes the return value of ShowDialog. It may only be set while the window
        // is shown modally.
        _update.Click += (_, _) => { DialogResult = true; Close(); };
        _cancel.Click += (_, _) => { DialogResult = false; Close(); };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(_update);
        buttons.Children.Add(_cancel);

        // Collapsing both buttons leaves the progress dialog with no built-in way to dismiss it;
        // the empty row takes no space.
        if (progressMode)
        {
            _update.Visibility = Visibility.Collapsed;
            _cancel.Visibility = Visibility.Collapsed;
        }

        var stack = new StackPanel { Margin = new Thickness(22) };
        stack.Children.Add(_status);
        stack.Children.Add(_bar);
        stack.Children.Add(buttons);
        Content = stack;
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
            // The bar is made visible on every call, so reporting progress on a prompt-mode dialog
            // also reveals it. For example, 0.25 shows a quarter filled, 2 is clamped to full, and
            // 0 switches to indeterminate.
            _bar.Visibility = Visibility.Visible;
            _bar.IsIndeterminate = fraction <= 0;
            if (fraction > 0) _bar.Value = Math.Clamp(fraction, 0, 1);
        }
        if (Dispatcher.CheckAccess()) Apply();
        else Dispatcher.Invoke(Apply);
    }

    /// <summary>
    /// Accent buttons use the Hover fill with an Accent border, and the others use Elevated with
    /// Border. The left margin of 8 spaces the buttons apart within the right-aligned row.
    /// </summary>
    private static Button MkButton(string label, bool accent)
    {
        return new Button
        {
            Content = label,
            MinWidth = 96,
            Height = 32,
            Margin = new Thickness(8, 0, 0, 0),
            FontSize = 13,
            Cursor = System.Windows.Input.Cursors.Hand,
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Fg"),
            Background = (System.Windows.Media.Brush)Application.Current.FindResource(accent ? "Hover" : "Elevated"),
            BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource(accent ? "Accent" : "Border"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 0, 14, 0),
        };
    }
}
