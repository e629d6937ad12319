using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace NATViewer;

/// <summary>A waypoint on a track/route (named fix or a coordinate).</summary>
public sealed record Waypoint(string Name, double Lat, double Lon, string Kind);

/// <summary>An NAR's position filing: a subset of waypoints ordered by longitude.</summary>
public sealed class NarRoute
{
    public required string Id { get; init; }
    public required List<Waypoint> Waypoints { get; init; }
}

/// <summary>One NAT track.</summary>
public sealed class NatTrack
{
    public required string Id { get; init; }
    public required string Letter { get; init; }
    public required TrackDirection Direction { get; init; }
    public required string StartIso { get; init; }
    public required string EndIso { get; init; }
    public required string WaypointsText { get; init; }
    public required List<Waypoint> Waypoints { get; set; }
    public required string EastLevels { get; init; }
    public required string WestLevels { get; init; }
    public required string Nar { get; set; }

    public List<string> Nars { get; set; } = new();
    public List<NarRoute> NarRoutes { get; set; } = new();

    public string Title => "Track " + Letter;
    public string DirectionShort => Direction == TrackDirection.Eastbound ? "EB"
                                  : Direction == TrackDirection.Westbound ? "WB" : "—";
}

/// <summary>UI state for one track row.</summary>
public sealed class TrackVm : INotifyPropertyChanged
{
    private bool _selected;
    private bool _narMenuOpen;

    public NatTrack Track { get; }
    public string RouteText { get; private set; } = "";
    public string LevelsText { get; private set; } = "";
    public string ValidText { get; private set; } = "";
    public string NarListText { get; private set; } = "NIL";
    public string NarSummary { get; private set; } = "Select…";
    public System.Windows.Media.Brush NarSummaryBrush { get; private set; } = System.Windows.Media.Brushes.Gray;

    /// <summary>Dropdown rows with their own bindable On state, so toggles repaint.</summary>
    public ObservableCollection<NarPickVm> NarItems { get; } = new();
    /// <summary>
    /// Picks match filed ids case-insensitively, so "n311a" and "N311A" count as the same NAR.
    /// </summary>
    private readonly HashSet<string> _picked = new(StringComparer.OrdinalIgnoreCase);

    public TrackVm(NatTrack track)
    {
        Track = track;
        ToggleNarCommand = new RelayCommand(p =>
        {
            if (p is string id) ToggleNar(id);
        });
        DisplayBothCommand = new RelayCommand(_ => SetAllNars(!AllNarsOn));
    }

    public string Id => Track.Id;
    public string Title => Track.Title;
    public string Direction => Track.Direction.ToString();
    public string DirectionShort => Track.DirectionShort;
    public string Letter => Track.Letter;
    public bool IsEast => Track.Direction == TrackDirection.Eastbound;
    public List<string> NarIds => Track.Nars;
    public bool HasNars => Track.Nars.Count > 0;
    public bool HasMultipleNars => Track.Nars.Count > 1;
    public bool ShowHeader { get; set; }

    public bool IsSelected
    {
        get => _selected;
        set { if (_selected == value) return; _selected = value; OnPropertyChanged(); }
    }

    public bool NarMenuOpen
    {
        get => _narMenuOpen;
        set { if (_narMenuOpen == value) return; _narMenuOpen = value; OnPropertyChanged(); }
    }

    public bool HasPicked => _picked.Count > 0;
    /// <summary>
    /// True only when the track files at least one NAR and every filed id is picked; with no NARs
    /// filed this stays false, so DisplayBothCommand turns picks on.
    /// </summary>
    public bool AllNarsOn => Track.Nars.Count > 0 && Track.Nars.All(_picked.Contains);
    public ICommand ToggleNarCommand { get; }
    public ICommand DisplayBothCommand { get; }
    public IReadOnlyCollection<string> Picked => _picked;

    public event Action<TrackVm>? Changed;

    public void Refresh(string coordFormat, string timeZone)
    {
        RouteText = CoordFormat.FormatRoute(Track.WaypointsText, Track.Waypoints, coordFormat);
        // A track with no single direction shows whichever of its east and west levels are not
        // NIL.
        LevelsText = Track.Direction == TrackDirection.Eastbound ? Track.EastLevels
                   : Track.Direction == TrackDirection.Westbound ? Track.WestLevels
                   : JoinLevels(Track);
        ValidText = TimeFmt.ValidWindow(Track.StartIso, Track.EndIso, timeZone);
        NarListText = Track.Nars.Count > 0 ? string.Join(" / ", Track.Nars) : "NIL";
        // Rows are rebuilt from the current picks rather than updated in place, so a changed Nars
        // list leaves no stale rows.
        NarItems.Clear();
        for (int i = 0; i < Track.Nars.Count; i++)
        {
            string id = Track.Nars[i];
            // The colour follows the NAR's position in Track.Nars, so the same filing order gives
            // the same colours on every refresh; the sixth NAR reuses the first colour.
            NarItems.Add(new NarPickVm(id, NarCatalog.Color(i), _picked.Contains(id)));
        }
        UpdateNarSummary();
        OnPropertyChanged(nameof(RouteText));
        OnPropertyChanged(nameof(LevelsText));
        OnPropertyChanged(nameof(ValidText));
        OnPropertyChanged(nameof(NarListText));
        OnPropertyChanged(nameof(HasNars));
        OnPropertyChanged(nameof(HasMultipleNars));
        OnPropertyChanged(nameof(AllNarsOn));
    }

    private static string JoinLevels(NatTrack t)
    {
        var parts = new List<string>();
        if (t.EastLevels != "NIL") parts.Add("East " + t.EastLevels);
        if (t.WestLevels != "NIL") parts.Add("West " + t.WestLevels);
        // If both directions are NIL, the result is "NIL" rather than an empty string.
        return parts.Count > 0 ? string.Join(" · ", parts) : "NIL";
    }

    public void ToggleNar(string id)
    {
        // HashSet.Add returns false when the id is already present, so one call both adds and
        // removes.
        if (!_picked.Add(id)) _picked.Remove(id);
        foreach (var row in NarItems)
            if (string.Equals(row.Id, id, StringComparison.OrdinalIgnoreCase)) row.On = _picked.Contains(id);
        UpdateNarSummary();
        // Each toggle closes the dropdown, so the menu shows one change per opening.
        NarMenuOpen = false;
        // Changed is raised after the summary is updated, so handlers read the new picks and
        // summary.
        Changed?.Invoke(this);
    }

    public void SetAllNars(bool on)
    {
        // Clearing first means turning everything on leaves no ids that are no longer filed.
        _picked.Clear();
        if (on) foreach (string id in Track.Nars) _picked.Add(id);
        foreach (var row in NarItems) row.On = on;
        UpdateNarSummary();
        NarMenuOpen = false;
        Changed?.Invoke(this);
    }

    /// <summary>Restore picks; ids not filed on this track are skipped.</summary>
    public void SetPicked(IEnumerable<string> ids)
    {
        _picked.Clear();
        foreach (string id in ids)
            if (Track.Nars.Contains(id, StringComparer.OrdinalIgnoreCase)) _picked.Add(id);
        foreach (var row in NarItems) row.On = _picked.Contains(row.Id);
        UpdateNarSummary();
    }

    private void UpdateNarSummary()
    {
        if (_picked.Count == 0)
        {
            NarSummary = "Select…";
            // A dimmer grey marks the placeholder text; the lighter colour below marks real picks.
            NarSummaryBrush = Frozen(154, 163, 173);
        }
        else
        {
            // The summary follows filing order rather than pick order, so "N311A · N314D" reads
            // the same whichever was picked first.
            NarSummary = string.Join(" · ", Track.Nars.Where(_picked.Contains));
            NarSummaryBrush = Frozen(232, 234, 237);
        }
        OnPropertyChanged(nameof(NarSummary));
        OnPropertyChanged(nameof(NarSummaryBrush));
        OnPropertyChanged(nameof(HasPicked));
        OnPropertyChanged(nameof(AllNarsOn));
    }

    private static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // Frozen brushes are immutable and can be shared across threads without change
        // notifications.
        brush.Freeze();
        return brush;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>One row in a track's NAR dropdown with its own On state.</summary>
public sealed class NarPickVm : INotifyPropertyChanged
{
    private bool _on;
    public string Id { get; }
    public string Color { get; }
    public System.Windows.Media.Brush Brush { get; }

    public bool On
    {
        get => _on;
        set { if (_on == value) return; _on = value; OnPropertyChanged(); OnPropertyChanged(nameof(ActionLabel)); }
    }

    public string ActionLabel => On ? "On" : "Plot";

    public NarPickVm(string id, string color, bool on)
    {
        Id = id;
        Color = color;
        Brush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
            .ConvertFromString(color)!;
        Brush.Freeze();
        // This runs before any handler is attached, so setting On here raises nothing.
        On = on;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _run;
    public RelayCommand(Action<object?> run) => _run = run;
    public bool CanExecute(object? p) => true;
    public void Execute(object? p) => _run(p);
    /// <summary>
    /// CanExecute is always true, so the event is never needed and subscriptions are dropped.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
}

public sealed class Choice
{
    public required string Id { get; init; }
    public required string Label { get; set; }
    public override string ToString() => Label;
}
