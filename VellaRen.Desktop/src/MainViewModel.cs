/*
 * Acts as the view model for the desktop window, sitting between the WPF bindings, the persisted
 * AppSettings, a ConnectionManager and a Discord presence service. Manager events can arrive off
 * the UI thread, so they are posted back through Dispatch. Scan results instead go into a
 * concurrent queue that a 250 ms dispatcher timer drains into ResultPages, and RebuildPage then
 * projects the current filtered page into reused ResultRow objects in VisibleResults. Long
 * operations go through RunWorkAsync, which refuses to start while Busy and keeps the cancellation
 * source that the Connect and Manual commands cancel. Each settings change is written to disk
 * immediately through SaveSettings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using VellaRen.Core;

namespace VellaRen.Desktop;

/// <summary>
/// DisposeAsync must be awaited when the window closes so the flush timer stops and the presence
/// service and manager are released.
/// </summary>
public sealed class MainViewModel : Observable, IAsyncDisposable
{
    readonly LocalStore store;
    readonly AppSettings settings;
    readonly ConnectionManager manager;
    readonly DiscordPresenceService presence;
    /// <summary>
    /// Keyed by result Id so the same ResultRow instance survives every rebuild, which lets
    /// SelectedResult compare by reference; it is emptied only by Reset.
    /// </summary>
    readonly Dictionary<string, ResultRow> rowCache = [];
    readonly ResultPages pages = new(8);
    readonly Dictionary<string, SubscriptionStatus> sourceStatus = [];
    /// <summary>
    /// Batches incoming results so the list is rebuilt at most about four times a second, however
    /// fast the manager reports them.
    /// </summary>
    readonly DispatcherTimer flush = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Filled straight from manager.Result without dispatching, which is why a concurrent queue is
    /// used.
    /// </summary>
    readonly ConcurrentQueue<ScanResult> pending = new();
    /// <summary>
    /// Holds the untranslated message key; StatusMessage translates it each time it is read.
    /// </summary>
    string rawMessage = "Ready";
    bool sortLatency;
    /// <summary>
    /// The result-list filter, kept apart from settings.Method; the SelectedMethod setter moves it
    /// to match the new method.
    /// </summary>
    ConnectionMethod resultMethod;
    /// <summary>
    /// localWork makes Busy true while RunWorkAsync runs even if the manager itself is idle;
    /// disposed stops queued UI callbacks.
    /// </summary>
    bool localWork, disposed;
    int pageNumber = 1, pageCount = 1, matchingCount;
    ResultRow? selectedResult;
    CancellationTokenSource? work;
    ScanProgress progress = new("Ready", 0, 0, 0, false);
    ResultSort selectedSort = ResultSort.Quality;

    public Dictionary<string, string> Text => Localizer.Get();
    public event Action<ConnectionState, string?, DateTimeOffset?>? ConnectionChanged;
    public ObservableCollection<ServiceTile> ServiceTiles { get; } = [];
    public ObservableCollection<ResultRow> VisibleResults { get; } = [];
    public MethodOption[] MethodOptions => [
        new(ConnectionMethod.Auto, Text["Auto"]),
        new(ConnectionMethod.Method1, Text["ModeA"]),
        new(ConnectionMethod.Method2, Text["ModeB"])];
    public MethodOption[] ResultMethodOptions => [
        new(ConnectionMethod.Auto, Text["All"]),
        new(ConnectionMethod.Method1, Text["ModeA"]),
        new(ConnectionMethod.Method2, Text["ModeB"])];

    /// <summary>
    /// Changing the method also changes the result filter, rebuilds the page, then persists, and
    /// raises both properties because both changed.
    /// </summary>
    public ConnectionMethod SelectedMethod {
        get => settings.Method;
        set {
            if (settings.Method == value) return;
            settings.Method = value;
            resultMethod = value;
            RebuildPage();
            SaveSettings();
            Changed(nameof(SelectedMethod));
            Changed(nameof(ResultMethod));
        }
    }
    public ConnectionState State => manager.State;
    public bool IsConnected => State == ConnectionState.Connected;
    public bool Busy => localWork || State is ConnectionState.Connecting or ConnectionState.Scanning;
    /// <summary>
    /// Selection is editable only when nothing is running and no connection is up.
    /// </summary>
    public bool CanEditSelection => !Busy && State != ConnectionState.Connected;
    public string StateLabel => Text[State.ToString()];
    public string StatusMessage {
        get {
            // With no service chosen while idle, the prompt replaces any stored message;
            // "Refreshed" is looked up in Text directly, every other key goes through
            // Localizer.Message.
            if (ServiceTiles.All(s => !s.Selected) && State == ConnectionState.Idle)
                return Text["ChooseFirst"];
            return rawMessage == "Refreshed" ? Text["Refreshed"] : Localizer.Message(rawMessage);
        }
    }
    public string ConnectLabel => Text[Busy ? "Cancel" : State == ConnectionState.Connected ? "Disconnect" : "Connect"];
    /// <summary>
    /// Shows Disconnect only when connected and either nothing is selected or the selection is the
    /// active server, the same test ManualCommand uses to decide between disconnecting and
    /// connecting.
    /// </summary>
    public string ManualConnectLabel => Text[Busy ? "Cancel"
        : State == ConnectionState.Connected && (SelectedResult is null || SelectedResult.Result.Id == manager.Active?.Id)
        ? "Disconnect" : "Connect"];
    /// <summary>
    /// Wraps the active result in a temporary ResultRow only to reuse its Name formatting.
    /// </summary>
    public string ActiveDescription => manager.Active is null ? "" : new ResultRow(manager.Active).Name;
    public string SelectionLabel => $"{ServiceTiles.Count(s => s.Selected)} {Text["SelectedCount"]}";
    /// <summary>
    /// matchingCount is the filtered total from the last RebuildPage, while CatalogueCount is the
    /// unfiltered size of pages.
    /// </summary>
    public string ResultCount => $"{matchingCount:N0} {Text["ResultsCount"]}";
    public int CatalogueCount => pages.Count;
    public string PageLabel => $"Page {pageNumber} of {pageCount}";
    public bool EmptyResults => VisibleResults.Count == 0;
    public bool HealthyOnly => true;
    public int PageCapacity => pages.PageSize;

    /// <summary>
    /// Goes back to page 1 because the old page number refers to the old page size.
    /// </summary>
    public void SetPageCapacity(int value) {
        if (pages.PageSize == value) return;
        pages.SetPageSize(value);
        pageNumber = 1;
        RebuildPage();
    }
    public bool AutoSwitch {
        get => settings.AutoSwitch;
        set {
            settings.AutoSwitch = value;
            SaveSettings();
            Changed(nameof(AutoSwitch));
            Changed(nameof(CanLockCountry));
        }
    }
    public bool SameCountry {
        get => settings.SameCountry;
        set {
            settings.SameCountry = value;
            SaveSettings();
            Changed(nameof(SameCountry));
            Changed(nameof(RecoveryCountry));
        }
    }
    public string DiscordPresenceStatus => presence.Status;
    public bool CanLockCountry => settings.AutoSwitch;
    /// <summary>
    /// Three states: no lock, country not locked yet, or locked to manager.LockedCountry.
    /// </summary>
    public string RecoveryCountry => !settings.SameCountry ? "Any allowed country"
        : manager.LockedCountry is null ? "Locks to the country of your next server connection"
        : "Locked to " + CountryLookup.Name(manager.LockedCountry);
    public bool SortLatency {
        get => sortLatency;
        set {
            if (sortLatency == value) return;
            sortLatency = value;
            RebuildPage();
            Changed(nameof(SortLatency));
        }
    }
    public ConnectionMethod ResultMethod {
        get => resultMethod;
        set {
            if (resultMethod == value) return;
            resultMethod = value;
            pageNumber = 1;
            RebuildPage();
            Changed(nameof(ResultMethod));
        }
    }
    public ResultRow? SelectedResult {
        get => selectedResult;
        // Reference comparison works because RebuildPage reuses cached rows; the two commands are
        // refreshed because whether they can run depends on the selection.
        set { if (ReferenceEquals(selectedResult, value)) return; selectedResult = value; Changed(nameof(SelectedResult)); Changed(nameof(ManualConnectLabel)); ManualCommand?.Refresh(); QualityCommand?.Refresh(); }
    }
    /// <summary>
    /// Shows the newest UpdatedAt across all sources in local HH:mm and the summed count, e.g.
    /// sources of 120 and 30 show 150.
    /// </summary>
    public string SubscriptionInfo => sourceStatus.Count == 0
        ? Text["NoNewOptions"]
        : $"{Text["LastUpdated"]} · {sourceStatus.Values.Max(s => s.UpdatedAt)?.ToLocalTime():HH:mm}   •   {sourceStatus.Values.Sum(s => s.Count):N0}";
    public double ProgressValue => progress.Percent;
    public string ProgressText => progress.Total == 0 ? progress.Stage : $"{progress.Stage}  -  {progress.Completed:N0} / {progress.Total:N0}";
    // Never let overlapping events make real progress appear to
    // move backwards.
    public void SetProgress(ScanProgress value) {
        // Example: at stage "Scanning" with 50 of 200 done, a late event reporting 40 of 200 is
        // ignored and 60 of 200 is taken; a new stage or total is always taken.
        if (value.Stage == progress.Stage && value.Total == progress.Total && value.Completed < progress.Completed) return;
        progress = value;
        Changed(nameof(ProgressValue)); Changed(nameof(ProgressText));
    }
    public CountryOption[] CountryOptions { get; }
    public string Country {
        get => settings.Quality.Country;
        set {
            // Null and unchanged values are ignored so the page is not reset to 1 needlessly.
            if (value == settings.Quality.Country || value is null) return;
            settings.Quality.Country = value;
            SaveSettings();
            pageNumber = 1;
            RebuildPage();
            Changed(nameof(Country));
        }
    }
    public SortOption[] SortOptions { get; }
    public ResultSort SelectedSort {
        get => selectedSort;
        set { selectedSort = value; sortLatency = false; RebuildPage(); Changed(nameof(SelectedSort)); }
    }
    public LimitOption[] PingLimits { get; }
    public LimitOption[] JitterLimits { get; }
    public LimitOption[] LossLimits { get; }
    public LimitOption[] DownloadLimits { get; }
    public LimitOption[] UploadLimits { get; }
    public double MaxPing {
        // -1 stands for no limit: the setter stores null for any negative value and the getter
        // maps null back to -1, matching the -1 entries in the limit option arrays.
        get => settings.Quality.MaxPing ?? -1;
        set {
            settings.Quality.MaxPing = value < 0 ? null : value;
            SaveSettings();
            Changed(nameof(MaxPing));
        }
    }
    public double MaxJitter {
        get => settings.Quality.MaxJitter ?? -1;
        set {
            settings.Quality.MaxJitter = value < 0 ? null : value;
            SaveSettings();
            Changed(nameof(MaxJitter));
        }
    }
    public double MaxLoss {
        get => settings.Quality.MaxLoss ?? -1;
        set {
            settings.Quality.MaxLoss = value < 0 ? null : value;
            SaveSettings();
            Changed(nameof(MaxLoss));
        }
    }
    public double MinDownload {
        get => settings.Quality.MinDownload ?? -1;
        set {
            settings.Quality.MinDownload = value < 0 ? null : value;
            SaveSettings();
            Changed(nameof(MinDownload));
        }
    }
    public double MinUpload {
        get => settings.Quality.MinUpload ?? -1;
        set {
            settings.Quality.MinUpload = value < 0 ? null : value;
            SaveSettings();
            Changed(nameof(MinUpload));
        }
    }
    public Command ConnectCommand { get; }
    public Command ScanCommand { get; }
    public Command QualityCommand { get; }
    public Command ManualCommand { get; }
    public Command RefreshCommand { get; }
    public Command NextCommand { get; }
    public Command PreviousCommand { get; }

    public MainViewModel() {
        var options = new List<string> { "All" };
        var countriesFile = Path.Combine(AppContext.BaseDirectory, "assets", "geo", "countries.json");
        // A missing countries file leaves only "All"; keys are upper-cased before Distinct so case
        // variants collapse, then sorted by display name.
        IEnumerable<string> countries = !File.Exists(countriesFile)
            ? Array.Empty<string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(countriesFile))!
                .Keys.Select(k => k.ToUpperInvariant()).OrderBy(CountryLookup.Name);
        CountryOptions = [.. options.Concat(countries).Distinct().Where(c => c != "IR").Select(c => new CountryOption(c))];
        SortOptions = [
            new(ResultSort.Quality, "Best quality"),
            new(ResultSort.Ping, "Lowest ping"),
            new(ResultSort.Jitter, "Lowest jitter"),
            new(ResultSort.Loss, "Lowest loss"),
            new(ResultSort.Download, "Fastest download"),
            new(ResultSort.Upload, "Fastest upload")];

        // The -1 option is labelled "Under 500 ms", and the constructor clears any saved MaxPing
        // of 500 or more, so such a value falls back to this option.
        PingLimits = [new(-1, "Under 500 ms"), new(100, "100 ms"), new(200, "200 ms"), new(400, "400 ms")];
        JitterLimits = [new(-1, "Any"), new(10, "10 ms"), new(25, "25 ms"), new(50, "50 ms")];
        LossLimits = [new(-1, "Any"), new(0, "0%"), new(5, "5%"), new(10, "10%")];
        DownloadLimits = [new(-1, "Any"), new(5, "5 Mbps"), new(10, "10 Mbps"), new(25, "25 Mbps")];
        UploadLimits = [new(-1, "Any"), new(1, "1 Mbps"), new(3, "3 Mbps"), new(5, "5 Mbps")];

        // A screenshot or connection smoke check never changes
        // the signed-in user's real household settings.
        var isolatedUiRun = Environment.GetCommandLineArgs().Any(a =>
            a == "--render-preview" || a == "--ui-regression" || a == "--connection-regression");
        // Isolated runs get a fresh temporary folder named with a new Guid each time; otherwise
        // null is passed and the location is left to LocalStore.
        store = new(isolatedUiRun
            ? Path.Combine(Path.GetTempPath(), "VellaRen-preview-" + Guid.NewGuid().ToString("N"))
            : null);
        settings = store.Read<AppSettings>("settings.json", new());
        resultMethod = settings.Method;
        // A saved "IR", "Unknown" or "Local" country is not among CountryOptions, so it is reset
        // to "All".
        if (settings.Quality.Country is "IR" or "Unknown" or "Local")
            settings.Quality.Country = "All";
        if (settings.Quality.MaxPing >= 500)
            settings.Quality.MaxPing = null;
        // Existing users may have stale single-service selections
        // from the old UI. Start each current version clean.
        if (settings.UiVersion < 2) {
            settings.SelectedServices = [];
            settings.CustomProcessPaths.Clear();
            settings.UiVersion = 2;
            SaveSettings();
        }
        // icons.json must exist and hold an entry for every service Id; otherwise File.ReadAllText
        // or the dictionary indexer throws and construction fails.
        var icons = JsonSerializer.Deserialize<Dictionary<string, string>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "assets", "icons.json")))!;
        foreach (var service in Services.All)
            ServiceTiles.Add(new(service, settings.SelectedServices.Contains(service.Id), icons[service.Id]));
        // Each tick or untick persists the whole selection at once and refreshes dependent state.
        foreach (var tile in ServiceTiles) tile.PropertyChanged += (_, e) => {
            if (e.PropertyName == nameof(ServiceTile.Selected)) SaveSelections(); };

        manager = new(AppContext.BaseDirectory, store, null, null);
        presence = new(
            DiscordPresenceConfiguration.Load(AppContext.BaseDirectory),
            DiscordPresenceService.SuppressedFor(Environment.GetCommandLineArgs()),
            null);
        presence.StatusChanged += _ => Dispatch(() => Changed(nameof(DiscordPresenceStatus)));
        // Presence is updated directly on whatever thread raises the event, without going through
        // Dispatch.
        manager.StateChanged += (_, _) =>
            presence.Update(PresencePresentation.From(manager.State, manager.Active, manager.ConnectedAt));
        manager.StateChanged += (state, message) => {
            // Active and ConnectedAt are read when the event fires, before dispatching, so the UI
            // gets the values that belong to this state change.
            var activeName = manager.Active?.Name;
            var connectedAt = manager.ConnectedAt;
            Dispatch(() => { rawMessage = message; RefreshState(); ConnectionChanged?.Invoke(state, activeName, connectedAt); });
        };
        manager.Notice += message => Dispatch(() => { rawMessage = message; Changed(nameof(StatusMessage)); });
        manager.Result += pending.Enqueue;
        manager.Progress += p => Dispatch(() => SetProgress(p));
        // Invoke rather than BeginInvoke, so queued results and pages are cleared before the
        // handler returns to the manager.
        manager.ResultsReset += () => {
            if (Application.Current.Dispatcher.CheckAccess()) Reset();
            else Application.Current.Dispatcher.Invoke(Reset);
        };
        manager.Subscriptions.Status += s => Dispatch(() => { sourceStatus[s.Id] = s; Changed(nameof(SubscriptionInfo)); });

        // Saves the selection and resolves process paths for the selected services before the
        // action, all inside one RunWorkAsync so a single token cancels every step.
        async Task WithSelectionAsync(Func<CancellationToken, Task> action) => await RunWorkAsync(async token => {
            SaveSelections();
            settings.CustomProcessPaths = await ApplicationDiscovery.ResolveAsync(settings.SelectedServices, token);
            await action(token);
        });
        ConnectCommand = new(async () => {
            // While busy the button cancels both the local work and the manager; disconnecting
            // runs outside RunWorkAsync.
            if (Busy) { work?.Cancel(); manager.Cancel(); return; }
            if (State == ConnectionState.Connected) { await manager.DisconnectAsync(); return; }
            await WithSelectionAsync(token => manager.ConnectAsync(settings, token));
        }, () => Busy || State == ConnectionState.Connected || ServiceTiles.Any(s => s.Selected));
        // Scans use the saved connection method, not the result-list filter.
        ScanCommand = new(() => WithSelectionAsync(token => manager.ScanAllAsync(settings, settings.Method, token)), CanSearch);
        QualityCommand = new(async () => {
            var result = SelectedResult?.Result;
            if (result is not null) await WithSelectionAsync(token => manager.MeasureAsync(result, settings, token));
        }, () => CanSearch() && SelectedResult?.Result.Error is null && SelectedResult is not null);
        ManualCommand = new(async () => {
            if (Busy) { work?.Cancel(); manager.Cancel(); return; }
            if (State == ConnectionState.Connected && (SelectedResult is null || SelectedResult.Result.Id == manager.Active?.Id)) {
                await manager.DisconnectAsync();
                return;
            }
            var result = SelectedResult?.Result;
            if (result is not null) await WithSelectionAsync(token => manager.ConnectManualAsync(result, settings, token));
        }, () => Busy || State == ConnectionState.Connected
            || (SelectedResult?.Result.Online is true && ServiceTiles.Any(s => s.Selected)));
        // The status becomes "Unavailable" when the update finds zero connections; a thrown error
        // ends up with the same message in RunWorkAsync.
        RefreshCommand = new(async () => await RunWorkAsync(async token => {
            var found = await manager.UpdateConnectionsAsync(token);
            rawMessage = found == 0 ? "Unavailable" : "Refreshed";
            Changed(nameof(StatusMessage));
        }), () => !Busy);
        // RebuildPage takes the page number back from pages and refreshes both paging commands at
        // its end.
        NextCommand = new(() => { pageNumber++; RebuildPage(); return Task.CompletedTask; }, () => pageNumber < pageCount);
        PreviousCommand = new(() => { pageNumber--; RebuildPage(); return Task.CompletedTask; }, () => pageNumber > 1);
        flush.Tick += (_, _) => FlushResults();
        flush.Start();
        // Presence is given the current state before it is enabled.
        presence.Update(PresencePresentation.From(manager.State, manager.Active, manager.ConnectedAt));
        presence.SetEnabled(true);
    }

    bool CanSearch() => !Busy && State != ConnectionState.Connected && ServiceTiles.Any(s => s.Selected);

    void SaveSettings() {
        // Only IO and access errors are swallowed, so a failed write leaves the in-memory settings
        // in use for this session; other exceptions propagate.
        try {
            store.Write("settings.json", settings);
            // The null-conditional is needed because the UiVersion migration calls SaveSettings
            // before manager is assigned.
            manager?.UpdateRecoveryOptions(settings);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    void SaveSelections() {
        settings.SelectedServices = ServiceTiles.Where(s => s.Selected).Select(s => s.Id).ToArray();
        SaveSettings();
        RefreshState();
    }

    async Task RunWorkAsync(Func<CancellationToken, Task> action) {
        // A second command while busy is dropped, not queued.
        if (Busy) return;
        using var cancel = new CancellationTokenSource();
        try {
            // work is set before awaiting so Connect or Manual can cancel it.
            work = cancel; localWork = true;
            SetProgress(new("Preparing", 0, 0, 0, false)); RefreshState();
            await action(cancel.Token);
        } catch (OperationCanceledException) { rawMessage = "Operation cancelled"; }
        catch (Exception) { rawMessage = "Unavailable"; }
        finally { work = null; localWork = false; RefreshState(); }
    }

    void Dispatch(Action action) {
        // Checked twice because disposal can happen between queuing the callback and running it.
        if (disposed) return;
        Application.Current.Dispatcher.BeginInvoke(() => { if (!disposed) action(); });
    }

    void Reset() {
        // Queued results are discarded first so the next tick cannot reapply results from before
        // the reset.
        while (pending.TryDequeue(out _)) { }
        pages.Clear();
        rowCache.Clear();
        pageNumber = 1;
        RebuildPage();
    }

    void FlushResults() {
        var batch = new List<ScanResult>();
        // At most 500 results per tick; e.g. 1,200 queued are applied as 500, 500 and 200 over
        // three ticks.
        for (var i = 0; i < 500 && pending.TryDequeue(out var result); i++) batch.Add(result);
        if (batch.Count == 0) return;
        pages.Apply(batch);
        RebuildPage();
    }

    void RebuildPage() {
        // The selection is remembered by Id and restored after the rebuild, becoming null if that
        // result is no longer on the page.
        var oldId = SelectedResult?.Result.Id;
        // The true argument matches HealthyOnly, which always returns true.
        var page = pages.Get(pageNumber, true, resultMethod, sortLatency, Country, SelectedSort);
        // The page returned decides the current number, so an out-of-range request is replaced by
        // whatever ResultPages gives back.
        pageNumber = page.Number;
        pageCount = page.PageCount;
        matchingCount = page.MatchingCount;
        var rows = new List<ResultRow>();
        foreach (var result in page.Items) {
            if (!rowCache.TryGetValue(result.Id, out var row)) rowCache[result.Id] = row = new(result);
            else row.Update(result);
            rows.Add(row);
        }
        // The collection is replaced only when the Id order differs; otherwise rows are updated in
        // place and the list is not reset.
        if (!VisibleResults.Select(r => r.Result.Id).SequenceEqual(rows.Select(r => r.Result.Id))) {
            VisibleResults.Clear();
            foreach (var row in rows) VisibleResults.Add(row);
        }
        SelectedResult = VisibleResults.FirstOrDefault(r => r.Result.Id == oldId);
        foreach (var name in new[] { nameof(PageLabel), nameof(ResultCount), nameof(EmptyResults) }) Changed(name);
        NextCommand?.Refresh();
        PreviousCommand?.Refresh();
    }

    /// <summary>
    /// Raises every property and command that depends on State or Busy, since any change to either
    /// can change them all.
    /// </summary>
    void RefreshState() {
        foreach (var name in new[] { nameof(State), nameof(IsConnected), nameof(Busy), nameof(CanEditSelection), nameof(StateLabel),
            nameof(StatusMessage), nameof(ConnectLabel), nameof(ManualConnectLabel), nameof(ActiveDescription), nameof(SelectedMethod), nameof(SelectionLabel), nameof(RecoveryCountry), nameof(CanLockCountry) })
            Changed(name);
        foreach (var command in new[] { ConnectCommand, ScanCommand, QualityCommand, ManualCommand, RefreshCommand }) command?.Refresh();
    }

    /// <summary>
    /// Flushes at once instead of waiting for the timer, but still applies at most 500 results per
    /// call.
    /// </summary>
    internal void InjectResults(IEnumerable<ScanResult> results) { foreach (var result in results) pending.Enqueue(result); FlushResults(); }
    internal ConnectionManager CheckManager => manager;
    internal DiscordPresenceService CheckPresence => presence;

    public async ValueTask DisposeAsync() {
        if (disposed) return;
        // Set first so any Dispatch callbacks already queued do nothing; presence is disposed
        // before the manager.
        disposed = true;
        work?.Cancel();
        flush.Stop();
        await presence.DisposeAsync();
        await manager.DisposeAsync();
    }
}
