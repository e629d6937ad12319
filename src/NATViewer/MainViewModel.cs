/*
 * Holds the state behind the NAT track viewer window: the loaded tracks as TrackVm items, the
 * current selection and the settings, which are saved through AppSettings as soon as they change.
 * A one-second timer updates the UTC and local clocks. A poll timer calls RefreshAsync, which
 * fetches tracks from NatService and passes them to ApplyTracks to rebuild the list. ApplyTracks
 * keeps the selected track and each track's NAR picks across reloads. Every change the map shows
 * raises MapDirty, and listeners then call BuildMapState for a fresh snapshot. Start must be
 * called once after construction to show cached tracks and begin the first fetch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;

namespace NATViewer;

public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Fires every second so the clock strings stay current.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Its interval is set only in RestartPoll, which also starts it.
    /// </summary>
    private readonly DispatcherTimer _poll = new();
    /// <summary>
    /// True while a fetch is running; RefreshAsync returns at once when it is set, so refreshes
    /// never overlap.
    /// </summary>
    private bool _busy;
    private string _timeZone = "America/Chicago";
    /// <summary>
    /// The poll period in milliseconds as an invariant-culture string, so it matches the Id of an
    /// entry in PollChoices.
    /// </summary>
    private string _pollId = "60000";
    private string _selectedId;
    private string _utcClock = "", _localClock = "", _localAbbr = "";
    private string _status = "Official FAA feed";
    private string _error;
    /// <summary>
    /// Time of the last applied data; BuildMapState reports it as a UTC round-trip string.
    /// </summary>
    private DateTimeOffset _retrieved = DateTimeOffset.UtcNow;

    public ObservableCollection<TrackVm> Tracks { get; } = new();
    public IReadOnlyList<Choice> ZoneChoices { get; }
    public IReadOnlyList<Choice> PollChoices { get; }

    public ICommand SelectCommand { get; }
    public ICommand RefreshCommand { get; }

    /// <summary>
    /// Raised after any change to tracks, selection or display settings; listeners pull
    /// BuildMapState.
    /// </summary>
    public event Action MapDirty;
    /// <summary>
    /// Raised only by Select with a non-null track, not by the other selection paths.
    /// </summary>
    public event Action<TrackVm> SelectionMoved;
    public event PropertyChangedEventHandler PropertyChanged;

    public MainViewModel()
    {
        _settings = AppSettings.Load();
        _timeZone = _settings.TimeZone;
        _pollId = _settings.PollMs.ToString(CultureInfo.InvariantCulture);

        var now = DateTimeOffset.UtcNow;
        // Labels are computed for the current instant; RebuildZoneLabels later rewrites them in
        // place.
        ZoneChoices = TimeFmt.Zones.Select(z => new Choice
        {
            Id = z.id,
            Label = TimeFmt.ZoneLabel(z.id, z.city, now)
        }).ToList();
        PollChoices = TimeFmt.Polls.Select(p => new Choice
        {
            Id = p.ms.ToString(CultureInfo.InvariantCulture),
            Label = p.label
        }).ToList();

        // Parameters that are not TrackVm are ignored.
        SelectCommand = new RelayCommand(p => { if (p is TrackVm vm) Select(vm); });
        // The task is discarded; fetch failures are reported through Error inside RefreshAsync.
        RefreshCommand = new RelayCommand(_ => { _ = RefreshAsync(); });

        // Fills the clocks now so they are not blank for the first second.
        TickClocks();
        _clock.Tick += (_, _) => TickClocks();
        _clock.Start();

        // A tick that arrives during a running fetch is dropped by the _busy check.
        _poll.Tick += async (_, _) => await RefreshAsync();
        RestartPoll();
    }

    public string CoordFormatId => _settings.CoordFormat;
    public string MapView => _settings.MapView;
    public string MapTheme => _settings.MapTheme;

    public string TimeZone
    {
        get => _timeZone;
        set
        {
            // Unchanged, null or blank values are ignored; other values are not checked against
            // ZoneChoices.
            if (_timeZone == value || string.IsNullOrWhiteSpace(value)) return;
            _timeZone = value;
            _settings.TimeZone = value; _settings.Save();
            // Each track re-renders its times in the new zone.
            foreach (var vm in Tracks) vm.Refresh(_settings.CoordFormat, value);
            TickClocks();
            OnPropertyChanged(nameof(TimeZone));
            RebuildZoneLabels();
            MapDirty?.Invoke();
        }
    }

    public string PollId
    {
        get => _pollId;
        set
        {
            // Non-numeric values are ignored. A number is saved as given, but RestartPoll raises
            // the interval to at least 15 s, so "5000" is stored while polling runs every 15 s.
            if (_pollId == value || !int.TryParse(value, out var ms)) return;
            _pollId = value;
            _settings.PollMs = ms; _settings.Save();
            RestartPoll();
            OnPropertyChanged(nameof(PollId));
            MapDirty?.Invoke();
        }
    }

    public string SelectedId
    {
        get => _selectedId;
        private set
        {
            if (_selectedId == value) return;
            _selectedId = value;
            OnPropertyChanged(nameof(SelectedId));
        }
    }

    public string UtcClock { get => _utcClock; private set { _utcClock = value; OnPropertyChanged(nameof(UtcClock)); } }
    public string LocalClock { get => _localClock; private set { _localClock = value; OnPropertyChanged(nameof(LocalClock)); } }
    public string LocalAbbr { get => _localAbbr; private set { _localAbbr = value; OnPropertyChanged(nameof(LocalAbbr)); } }
    public string Status { get => _status; private set { _status = value; OnPropertyChanged(nameof(Status)); } }
    public string Error
    {
        get => _error;
        // Error feeds HasError and IsEmpty, so both are announced along with it.
        private set { _error = value; OnPropertyChanged(nameof(Error)); OnPropertyChanged(nameof(HasError)); OnPropertyChanged(nameof(IsEmpty)); }
    }

    public bool HasError => !string.IsNullOrEmpty(Error);
    public bool HasTracks => Tracks.Count > 0;
    /// <summary>
    /// True only when there are no tracks and no error, so the empty state and the error state
    /// never show together.
    /// </summary>
    public bool IsEmpty => Tracks.Count == 0 && !HasError;

    public void Start()
    {
        // Re-reads the settings and re-announces TimeZone and PollId so that bindings made after
        // construction show the saved values.
        _timeZone = _settings.TimeZone;
        _pollId = _settings.PollMs.ToString(CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(TimeZone));
        OnPropertyChanged(nameof(PollId));
        RebuildZoneLabels();
        // Cached tracks are shown first with no error and the current time as the retrieval stamp;
        // the live fetch below then replaces them.
        var (first, second) = AppSettings.ReadCache();
        if (first.Count + second.Count > 0)
            ApplyTracks([.. first, .. second], null, DateTimeOffset.UtcNow, "Cached tracks");
        _ = RefreshAsync();
    }

    public void SetCoordFormat(string id)
    {
        // The id is saved without any check against a list of formats.
        if (_settings.CoordFormat == id) return;
        _settings.CoordFormat = id; _settings.Save();
        foreach (var vm in Tracks) vm.Refresh(id, _settings.TimeZone);
        OnPropertyChanged(nameof(CoordFormatId));
        MapDirty?.Invoke();
    }

    public void SetMapView(string id)
    {
        if (_settings.MapView == id) return;
        _settings.MapView = id; _settings.Save();
        OnPropertyChanged(nameof(MapView));
        MapDirty?.Invoke();
    }

    public void SetMapTheme(string id)
    {
        // Only "dark" and "light" are accepted; other values are ignored without notice.
        if (id != "dark" && id != "light") return;
        if (_settings.MapTheme == id) return;
        _settings.MapTheme = id; _settings.Save();
        OnPropertyChanged(nameof(MapTheme));
        MapDirty?.Invoke();
    }

    public void Select(TrackVm vm)
    {
        // At most one track is flagged; a null vm clears every flag.
        foreach (var t in Tracks) t.IsSelected = ReferenceEquals(t, vm);
        SelectedId = vm?.Id;
        MapDirty?.Invoke();
        if (vm != null) SelectionMoved?.Invoke(vm);
    }

    /// <summary>Select a track by its id, even before it loads.</summary>
    public void SelectById(string id)
    {
        if (string.IsNullOrEmpty(id)) { Select(null); return; }
        var vm = Tracks.FirstOrDefault(t => t.Id == id);
        if (vm != null) { Select(vm); return; }
        // The id is not loaded yet, so all flags are cleared but the id is kept; ApplyTracks later
        // selects the matching track through prevSelected.
        foreach (var t in Tracks) t.IsSelected = false;
        SelectedId = id;
        MapDirty?.Invoke();
    }

    /// <summary>Apply a NAR selection: selects the track and sets its picks.</summary>
    public void SetNarPicks(string trackId, IEnumerable<string> ids)
    {
        // An unknown trackId does nothing, and the picks are not stored for later.
        var vm = Tracks.FirstOrDefault(t => t.Id == trackId);
        if (vm == null) return;
        foreach (var t in Tracks) t.IsSelected = ReferenceEquals(t, vm);
        SelectedId = vm.Id;
        vm.SetPicked(ids);
        MapDirty?.Invoke();
    }

    public async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true;
        // Any earlier Error stays visible until ApplyTracks replaces it.
        Status = "Fetching official NAT message…";
        try
        {
            var (tracks, error, at) = await NatService.FetchAsync(Tracks.Select(t => t.Track).ToList());
            ApplyTracks(tracks, error, at, FormatRetrieved(at));
        }
        catch (Exception e) { Error = e.Message; Status = "Could not load tracks"; }
        finally { _busy = false; }
    }

    private void ApplyTracks(List<NatTrack> tracks, string error, DateTimeOffset retrieved, string status)
    {
        _retrieved = retrieved;
        // Remembered before the rebuild so the same track can be selected again by id.
        var prevSelected = SelectedId;

        // keep per-track NAR picks across reloads
        var prevPicks = new Dictionary<string, string[]>(StringComparer.Ordinal);
        // Picks are keyed by track id; if two tracks share an id, the later one wins.
        foreach (var vm in Tracks) prevPicks[vm.Id] = vm.Picked.ToArray();

        // Old items are unhooked before they are dropped, so they stop calling OnNarChanged.
        foreach (var vm in Tracks) vm.Changed -= OnNarChanged;
        Tracks.Clear();
        // A header is shown on the first track and wherever the direction differs from the track
        // before it; directions East, East, West give headers on the first and third items.
        string last = "";
        foreach (var t in tracks)
        {
            var vm = new TrackVm(t);
            vm.Refresh(_settings.CoordFormat, _settings.TimeZone);
            if (prevPicks.TryGetValue(t.Id, out var picks)) vm.SetPicked(picks);
            vm.ShowHeader = t.Direction.ToString() != last;
            last = t.Direction.ToString();
            vm.Changed += OnNarChanged;
            Tracks.Add(vm);
        }

        // Falls back to the first track when the previous one is gone; an empty list leaves the
        // selection null.
        var sel = Tracks.FirstOrDefault(t => t.Id == prevSelected) ?? Tracks.FirstOrDefault();
        foreach (var t in Tracks) t.IsSelected = ReferenceEquals(t, sel);
        SelectedId = sel?.Id;
        // The service error is assigned even when tracks came back, and may be null.
        Error = error;
        Status = status;
        // The list was rebuilt, so the count-based properties are announced here.
        OnPropertyChanged(nameof(HasTracks));
        OnPropertyChanged(nameof(IsEmpty));
        MapDirty?.Invoke();
    }

    private void OnNarChanged(TrackVm vm)
    {
        // interacting with a track's NARs selects that track
        foreach (var t in Tracks) t.IsSelected = ReferenceEquals(t, vm);
        // Changing NARs on an unselected track moves the selection to that track, but
        // SelectionMoved is not raised.
        SelectedId = vm.Id;
        MapDirty?.Invoke();
    }

    /// <summary>Snapshot for the map page: tracks as DTOs + current display state.</summary>
    public MapState BuildMapState()
    {
        // Each TrackVm is flattened into a DtoTrack, with its waypoints and NAR routes converted
        // through ToDtoWp.
        var tracks = Tracks.Select(vm => new DtoTrack
        {
            Id = vm.Id,
            Letter = vm.Letter,
            Direction = vm.Track.Direction.ToString(),
            Timeframe = "",
            StartIso = vm.Track.StartIso,
            EndIso = vm.Track.EndIso,
            WaypointsText = vm.Track.WaypointsText,
            EastLevels = vm.Track.EastLevels,
            WestLevels = vm.Track.WestLevels,
            Nar = vm.Track.Nar,
            Nars = vm.Track.Nars.ToList(),
            Waypoints = vm.Track.Waypoints.Select(ToDtoWp).ToList(),
            NarRoutes = vm.Track.NarRoutes.Select(r => new DtoNar
            {
                Id = r.Id,
                Waypoints = r.Waypoints.Select(ToDtoWp).ToList()
            }).ToList(),
            System = "nat"
        }).ToList();

        return new MapState
        {
            Tracks = tracks,
            SelectedId = SelectedId,
            CoordFormat = _settings.CoordFormat,
            MapView = _settings.MapView,
            MapTheme = _settings.MapTheme,
            NarPicks = Tracks.ToDictionary(t => t.Id, t => t.Picked.ToArray(), StringComparer.Ordinal),
            TimeZone = TimeZone,
            PollMs = _settings.PollMs,
            RetrievedAt = _retrieved.ToUniversalTime().ToString("o"),
            Error = Error,
            OepNames = NarCatalog.OepNames.ToList()
        };
    }

    internal static DtoWp ToDtoWp(Waypoint w) => new() { Name = w.Name, Lat = w.Lat, Lon = w.Lon, Kind = w.Kind };

    // ---- timers ----
    private void RestartPoll()
    {
        // Stopping before starting restarts the countdown, so the new interval counts from now.
        _poll.Stop();
        // The floor is 15 s: PollMs 60000 polls every 60 s, while 5000 polls every 15 s.
        _poll.Interval = TimeSpan.FromMilliseconds(Math.Max(15_000, _settings.PollMs));
        _poll.Start();
    }

    private void TickClocks()
    {
        var now = DateTimeOffset.UtcNow;
        UtcClock = TimeFmt.Clock(now, "UTC", false);
        // Local time uses the saved zone; TimeFmt.Clock receives true here and false for UTC.
        LocalClock = TimeFmt.Clock(now, _settings.TimeZone, true);
        LocalAbbr = TimeFmt.Abbrev(_settings.TimeZone, now);
    }

    private void RebuildZoneLabels()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var c in ZoneChoices)
        {
            // Every choice id comes from TimeFmt.Zones, so First always finds a match.
            var zone = TimeFmt.Zones.First(z => z.id == c.Id);
            c.Label = TimeFmt.ZoneLabel(c.Id, zone.city, now);
        }
        // Raised even though the list instance is the same, so bindings re-read the rewritten
        // labels.
        OnPropertyChanged(nameof(ZoneChoices));
    }

    private string FormatRetrieved(DateTimeOffset at)
    {
        var tz = TimeFmt.Tz(_settings.TimeZone);
        // The fetch time is converted into the chosen zone and formatted in en-US as the month
        // abbreviation, day and 12-hour time with AM/PM, followed by the zone abbreviation.
        var local = TimeZoneInfo.ConvertTime(at, tz);
        var when = local.ToString("MMM d, h:mm tt", CultureInfo.GetCultureInfo("en-US"));
        return $"Last updated {when} {TimeFmt.Abbrev(_settings.TimeZone, at)}";
    }

    /// <summary>
    /// Every caller passes the property name explicitly, so the caller-name default is not used.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
