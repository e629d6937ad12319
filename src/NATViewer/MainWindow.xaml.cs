using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace NATViewer;

/// <summary>
/// The main window: the track sidebar bound to MainViewModel, and the map page in WebView2,
/// which gets the whole state as JSON and answers with HostMsg messages.
/// </summary>
public partial class MainWindow : Window
{
    readonly MainViewModel _vm;
    readonly OwnshipHub _hub = new();
    /// <summary>The page has no message listener until it says "ready", so posts wait for it.</summary>
    bool _ready;

    public MainWindow()
    {
        InitializeComponent();
        Title = AppVersion.WindowTitle;
        // The catalogs load before the view model exists, since its tracks resolve fixes and NARs.
        NatService.Init();
        _vm = new MainViewModel();
        DataContext = _vm;

        // The options are value tuples, whose fields WPF bindings cannot read, so the picker is
        // filled here. Each sample begins with its label, so the sample alone names the format.
        foreach (var (id, _, sample) in CoordFormat.Options)
        {
            var item = new ComboBoxItem { Content = sample, Tag = id };
            CoordBox.Items.Add(item);
            if (id == _vm.CoordFormatId) CoordBox.SelectedItem = item;
        }

        _vm.MapDirty += PostState;
        _vm.SelectionMoved += t => (TrackList.ItemContainerGenerator.ContainerFromItem(t) as FrameworkElement)?.BringIntoView();
        _hub.Changed += _ => PostState();
        Loaded += OnLoaded;
        Closed += (_, _) => _hub.Dispose();
        _vm.Start();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // SimConnect delivers its messages to a window, so the hub gets the handle before it starts.
        _hub.AttachWindow(new WindowInteropHelper(this).Handle);
        _hub.Start();
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        AutoUpdate.ScheduleLaunchCheck(this);
        try
        {
            // An install under Program Files is read-only, so the browser profile lives in LocalAppData.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Meridian", "WebView2");
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await Web.EnsureCoreWebView2Async(env);
            Web.CoreWebView2.WebMessageReceived += OnWebMessage;
            Web.Source = new Uri(Path.Combine(AppContext.BaseDirectory, "Map", "index.html"));
        }
        catch (Exception ex)
        {
            // Without the WebView2 runtime the sidebar still works; the reason goes to the log.
            CrashLog.Write("webview", ex.Message, ex.ToString());
        }
    }

    void PostState()
    {
        if (!_ready) return;
        var s = _vm.BuildMapState();
        s.Ownship = _hub.Snapshot;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        Web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(s));
    }

    void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var m = JsonSerializer.Deserialize<HostMsg>(e.WebMessageAsJson);
        switch (m?.Type)
        {
            case "ready": _ready = true; PostState(); break;
            case "select": _vm.SelectById(m.Id ?? ""); break;
            case "narPicks" when m.Id is not null: _vm.SetNarPicks(m.Id, m.Nars ?? []); break;
            case "mapView" when m.Value is not null: _vm.SetMapView(m.Value); break;
            case "mapTheme" when m.Value is not null: _vm.SetMapTheme(m.Value); break;
            case "installPlugin" when m.Id is not null:
                var pick = new OpenFolderDialog { Title = $"Choose the {m.Name} folder" };
                if (pick.ShowDialog(this) == true)
                    MessageBox.Show(this, _hub.Install(m.Id, pick.FolderName), AppVersion.WindowTitle);
                break;
            case "dismissPrompt": _hub.DismissPrompt(); break;
        }
    }

    void CoordBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The first selection, made while filling the picker, is the saved id, which the view model ignores.
        if (CoordBox.SelectedItem is ComboBoxItem { Tag: string id }) _vm.SetCoordFormat(id);
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is TrackVm t) Clipboard.SetText(t.RouteText);
    }

    void CheckUpdates_Click(object sender, RoutedEventArgs e) => AutoUpdate.CheckNow(this);

    void Logs_Click(object sender, RoutedEventArgs e) => CrashLog.OpenFolder();

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void QuitForUpdate()
    {
        Close();
        Application.Current.Shutdown();
    }
}
