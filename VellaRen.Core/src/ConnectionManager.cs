/*
 * Finds, tests, activates and watches connections of two kinds: Method1 applies a local profile
 * through the broker as a "zapret" request, and Method2 runs a subscription node in an xray
 * session and routes the selected apps to it with a "tun" request. Every public operation runs
 * through RunOperationAsync, which holds a one-slot gate and stores a linked cancellation source
 * in `operation` so that Cancel can stop whatever holds the gate. Two loops started by the
 * constructor share that gate without waiting for it. One runs every 2 seconds to health-check the
 * live connection, react to network changes and drive recovery, and the other refreshes
 * subscriptions every 15 minutes. Results are kept by id, raised through the Result event and
 * saved per network key and service selection.
 */
using System.Collections.Concurrent;

namespace VellaRen.Core;

public sealed class ConnectionManager : IAsyncDisposable
{
    private readonly string baseDir;
    private readonly LocalStore store;
    private readonly IBrokerClient broker;
    private readonly SystemRouteVerifier systemRoute;
    private readonly CountryLookup countries;
    private readonly ConnectionNames names;
    private readonly ProbeRunner probes = new();
    private readonly LinkTests links = new();
    private readonly OrderedScanner scanner = new();
    /// <summary>
    /// One-slot gate held by whichever operation is running. Public operations wait for it, while
    /// the monitor, the refresh loop and UpdateConnectionsAsync try it with a zero timeout and skip
    /// their turn when it is taken.
    /// </summary>
    private readonly SemaphoreSlim operationGate = new(1);
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Latest result per id. Emit overwrites the entry, so a later stage such as "Connected" or
    /// "Error" replaces an earlier one for the same id.
    /// </summary>
    private readonly ConcurrentDictionary<string, ScanResult> results = new();
    /// <summary>
    /// Ids already tried during recovery. It is passed to FindAsync as the exclusion set and is
    /// cleared when the network changes and before each automatic retry.
    /// </summary>
    private readonly HashSet<string> attempted = [];
    /// <summary>
    /// Linked source of the operation that currently holds the gate, or null when the gate is free.
    /// Cancel cancels through this field.
    /// </summary>
    private CancellationTokenSource? operation;
    private XraySession? activeXray;
    private string[] selected = [];
    /// <summary>
    /// Network key captured when the selection was set up. The monitor compares it with
    /// LocalStore.NetworkKey() to detect a network change.
    /// </summary>
    private string network = "";
    private Dictionary<string, string[]> paths = new();
    private ScanResult? active;
    private QualityPolicy quality = new();
    private ConnectionMethod requestedMethod;
    private volatile bool autoSwitch;
    private volatile bool sameCountry;
    /// <summary>
    /// Set by ScheduleRetry when autoSwitch is on. The monitor retries only while it is true, and
    /// Cancel, activation and turning autoSwitch off all clear it.
    /// </summary>
    private volatile bool recoveryWanted;
    /// <summary>
    /// Country that Method2 results must match while sameCountry is on. It is set from the active
    /// Method2 connection, and while it is set FindAsync is forced to Method2.
    /// </summary>
    private string? lockedCountry;
    /// <summary>
    /// failures counts consecutive unhealthy health checks, and three trigger recovery.
    /// failedCycles selects the retry delay and grows with each ScheduleRetry until an activation
    /// succeeds or the selection is set up again.
    /// </summary>
    private int failures, failedCycles;
    private DateTimeOffset nextHealth, nextRetry;
    private readonly Task monitorTask;
    private readonly Task refreshTask;

    public SubscriptionManager Subscriptions { get; }
    public ZapretProfiles Profiles { get; }
    public ConnectionState State { get; private set; }
    public ScanResult? Active => active;
    public DateTimeOffset? ConnectedAt { get; private set; }
    public ProbeOutcome[] LastSystemCheck { get; private set; } = [];
    public string? LockedCountry => lockedCountry;
    public event Action<ConnectionState, string>? StateChanged;
    public event Action<ScanResult>? Result;
    public event Action<string>? Notice;
    public event Action? ResultsReset;
    public event Action<ScanProgress>? Progress;

    public ConnectionManager(string baseDir, LocalStore store, SubscriptionManager? subscriptions = null, IBrokerClient? networkHelper = null)
    {
        this.baseDir = baseDir; this.store = store;
        countries = new CountryLookup(baseDir);
        names = new ConnectionNames(store);
        systemRoute = new SystemRouteVerifier(baseDir);
        broker = networkHelper ?? new BrokerClient(baseDir);
        Subscriptions = subscriptions ?? new SubscriptionManager(store);
        Profiles = new ZapretProfiles(baseDir);
        // Both loops run until `lifetime` is cancelled in DisposeAsync and are awaited there.
        monitorTask = MonitorAsync(lifetime.Token);
        refreshTask = RefreshLoopAsync(lifetime.Token);
    }
    /// <summary>
    /// Handlers run synchronously on the calling thread, which may be a background loop.
    /// </summary>
    private void SetState(ConnectionState state, string message) { State = state; StateChanged?.Invoke(state, message); }
    /// <summary>
    /// The result is stored before the event is raised, so a handler that reads Active or the
    /// stored results sees the new value.
    /// </summary>
    private void Emit(ScanResult result) { results[result.Id] = result; Result?.Invoke(result); }

    public void UpdateRecoveryOptions(AppSettings settings)
    {
        // The serialize/deserialize round trip produces a separate QualityPolicy instance, so
        // later edits to settings.Quality do not change the policy in use until this method is
        // called again.
        quality = System.Text.Json.JsonSerializer.Deserialize<QualityPolicy>(System.Text.Json.JsonSerializer.Serialize(settings.Quality))!;
        autoSwitch = settings.AutoSwitch;
        sameCountry = settings.SameCountry;
        // Turning sameCountry off drops the lock. Turning it on locks to the active connection
        // only when that connection is Method2 in a known foreign country.
        if (!sameCountry) lockedCountry = null;
        else if (active?.Method == ConnectionMethod.Method2 && ConnectionRules.KnownForeignCountry(active.CountryCode)) lockedCountry = active.CountryCode;
        // Turning autoSwitch off abandons a pending retry and cancels a recovery that is in
        // progress.
        if (!autoSwitch) { recoveryWanted = false; if (State == ConnectionState.Recovering) Cancel(); }
    }
    private void InitializeSelection(AppSettings settings, bool preserveResults = false)
    {
        // Computed before the fields below are overwritten. It compares the sorted previous ids
        // with the sorted new setting and checks that the network key has not changed.
        bool sameSelection = selected.Order().SequenceEqual(settings.SelectedServices.Order()) && network == LocalStore.NetworkKey();
        selected = Services.Selected(settings.SelectedServices).Select(s => s.Id).ToArray();
        paths = settings.CustomProcessPaths;
        network = LocalStore.NetworkKey();
        requestedMethod = settings.Method;
        // A new selection starts recovery from scratch: no country lock, no tried ids, and the
        // first retry delay.
        lockedCountry = null;
        attempted.Clear();
        failedCycles = 0;
        recoveryWanted = false;
        UpdateRecoveryOptions(settings);
        countries.Clear();
        // History is reloaded unless the caller asked to keep results and both the selection and
        // the network are unchanged. Manual connect and measure pass preserveResults so the list
        // the user picked from stays on screen.
        if (!preserveResults || !sameSelection) ReloadHistory();
    }
    private void ReloadHistory()
    {
        results.Clear();
        ResultsReset?.Invoke();
        // Results loaded from storage are marked "Cached" so they can be told apart from results
        // tested in this session.
        foreach (var result in store.History(network, selected))
            Emit(result with { Stage = "Cached" });
    }
    /// <summary>
    /// When nothing holds the gate but the state is Recovering (waiting between retries), no
    /// operation exists to end the wait, so the state is moved to Idle here. The source can be
    /// disposed by a finishing operation between the null check and Cancel, which is why that
    /// exception is ignored.
    /// </summary>
    public void Cancel() { recoveryWanted = false; try { operation?.Cancel(); } catch (ObjectDisposedException) { } if (operation is null && State == ConnectionState.Recovering) SetState(ConnectionState.Idle, "Operation cancelled"); }
    private async Task RunOperationAsync(Func<CancellationToken, Task> action, CancellationToken ct)
    {
        await operationGate.WaitAsync(ct);
        // The source is linked to both the caller's token and the lifetime token, so disposing the
        // manager also cancels the running operation.
        operation = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        try { await action(operation.Token); }
        catch (OperationCanceledException) { recoveryWanted = false; await StopEnginesAsync(); SetState(ConnectionState.Idle, "Operation cancelled"); }
        catch (Exception e)
        {
            // Engines are stopped on any failure. With autoSwitch on and a non-empty selection,
            // the failure becomes a scheduled retry for the monitor; otherwise the state becomes
            // Faulted with a readable message.
            await StopEnginesAsync();
            if (autoSwitch && selected.Length > 0) ScheduleRetry(FriendlyError(e));
            else SetState(ConnectionState.Faulted, FriendlyError(e));
        }
        finally { Save(); operation.Dispose(); operation = null; operationGate.Release(); }
    }
    public Task ConnectAsync(AppSettings settings, CancellationToken ct = default) => RunOperationAsync(async token =>
    {
        await StopEnginesAsync();
        InitializeSelection(settings);
        SetState(ConnectionState.Connecting, "Preparing Windows connection");
        // The broker must be running before scanning because Method1 tests apply their profiles
        // through it.
        await broker.EnsureAsync(token);
        SetState(ConnectionState.Scanning, "Testing connection options");
        // Quick search: profile testing stops at the first accepted profile or after 60 seconds.
        var found = await FindAsync(settings.Method, false, token);
        // With autoSwitch on, an empty search leads to a timed retry instead of a fault.
        if (found is null && autoSwitch) { ScheduleRetry("No matching connection found"); return; }
        if (found is null) { SetState(ConnectionState.Faulted, "No matching connection found"); return; }
        await ActivateAsync(found, token);
    }, ct);

    /// <summary>
    /// Tests options without connecting, so results accumulate for manual choice.
    /// </summary>
    public Task ScanAllAsync(AppSettings settings, ConnectionMethod method, CancellationToken ct = default) => RunOperationAsync(async token =>
    {
        // Refused with a notice rather than an exception, which would stop the live connection.
        if (active is not null) { Notice?.Invoke("Disconnect before testing connections"); return; }
        InitializeSelection(settings); SetState(ConnectionState.Scanning, "Testing connection options");
        // With full set, every profile is tested without the 60-second budget. The returned pick
        // is ignored because the user chooses from the results.
        await FindAsync(method, true, token);
        SetState(ConnectionState.Idle, "Full scan complete; choose an option from results");
    }, ct);
    public Task ConnectManualAsync(ScanResult result, AppSettings settings, CancellationToken ct = default) => RunOperationAsync(async token =>
    {
        await StopEnginesAsync();
        // Keeps the results list intact, because the result being connected came from it.
        InitializeSelection(settings, preserveResults: true);
        SetState(ConnectionState.Connecting, "Preparing Windows connection"); await broker.EnsureAsync(token);
        SetState(ConnectionState.Scanning, "Revalidating the manually selected option");
        Progress?.Invoke(new ScanProgress("Checking selected connection", 0, 1, 0, false));
        // The stored result may be stale, so it is tested again. FindNode throws when the node has
        // left the subscription or is unsupported, and RunOperationAsync turns that into a fault
        // or a retry.
        var fresh = result.Method == ConnectionMethod.Method1 ? await TestProfileAsync(result.Id, token) : await TestNodeAsync(FindNode(result.Id), token);
        Emit(fresh);
        // A failed revalidation faults directly, even with autoSwitch on, because the user chose
        // this specific result.
        if (!Accepts(fresh)) { SetState(ConnectionState.Faulted, "The selected connection does not meet your requirements"); return; }
        await ActivateAsync(fresh, token);
    }, ct);
    /// <summary>
    /// The country lock applies only while sameCountry is on.
    /// </summary>
    private bool Accepts(ScanResult r) => ConnectionRules.Accepts(r, quality, sameCountry ? lockedCountry : null);
    private async Task<ScanResult?> FindAsync(ConnectionMethod method, bool full, CancellationToken ct, ISet<string>? excluded = null)
    {
        // Profiles are reported with country "Local", so a locked foreign country can only be met
        // by subscription nodes.
        if (sameCountry && lockedCountry is not null) method = ConnectionMethod.Method2;
        // Profiles are considered only for Auto or Method1, and only when the country filter is
        // "All" or "Local". Method1 with any other country skips this block and returns null at
        // the next check.
        if ((method is ConnectionMethod.Auto or ConnectionMethod.Method1) && quality.Country is "All" or "Local")
        {
            await broker.EnsureAsync(ct);
            // The best previously seen profile that covered every selected service is tried first.
            var known = Ranking.Order(results.Values.Where(r => r.Method == ConnectionMethod.Method1 && r.FullCoverage)).Select(r => r.Id).Take(1);
            // Quick mode tries the known best profile and then four fixed profile ids, while full
            // mode tries every profile. Distinct removes the known id if it is also one of the
            // fixed four, and ids that are excluded or absent from Profiles.All are dropped.
            var ids = (full ? Profiles.All.Select(p => p.Id) : known.Concat(["general", "general (EXP)", "general (ALT5)", "general (ALT6)"])).Distinct().Where(id => (excluded is null || !excluded.Contains(id)) && Profiles.All.Any(p => p.Id == id)).ToArray();
            var tested = new List<ScanResult>(); var done = 0;
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                if (!full) budget.CancelAfter(TimeSpan.FromSeconds(60));
                // When the 60-second budget runs out, the cancellation surfaces here. The filter
                // separates that case, which keeps what was tested and stops, from cancellation by
                // the caller, which propagates. Quick mode also stops at the first accepted
                // profile.
                foreach (var id in ids) { try { Progress?.Invoke(new("Testing connections", done, ids.Length, 100.0 * done / Math.Max(1, ids.Length), false)); var r = await TestProfileAsync(id, budget.Token); tested.Add(r); Emit(r); done++; if (!full && Accepts(r)) break; } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; } }
                // The best accepted profile is chosen by ranking, not by the order in which
                // profiles were tested.
                var method1 = Ranking.Order(tested).FirstOrDefault(Accepts);
                // Falls through to subscription servers only for Auto when no profile was
                // accepted.
                if (method1 is not null || method == ConnectionMethod.Method1) { Progress?.Invoke(new("Finished", done, ids.Length, 100, true)); return method1; }
            }
        }
        if (method is not (ConnectionMethod.Auto or ConnectionMethod.Method2)) return null;
        // The subscription scanner is given a forced per-source refresh, the screening pass, a
        // full node test that also emits its result, and the acceptance rule, together with the
        // exclusion set.
        return await scanner.FindAsync(async (source, token) => (await Subscriptions.RefreshSourceAsync(source, true, token)).Nodes,
            (source, nodes, token) => ScreenSourceAsync(source, nodes, token), async (node, token) => { var tested = await TestNodeAsync(node, token); Emit(tested); return tested; }, Accepts,
            value => Progress?.Invoke(value), excluded, ct);
    }
    /// <summary>
    /// Screening runs in two phases. First it resolves every node's location in parallel and files
    /// a result for each unsupported or out-of-country node. Then it starts the remaining nodes in
    /// xray batches and gives each one a quick ping.
    /// </summary>
    private async Task<ScanResult[]> ScreenSourceAsync(SubscriptionSource source, Node[] nodes, CancellationToken ct)
    {
        var prepared = new ConcurrentDictionary<string, (Node Node, ServerLocation Location)>();
        var screened = new ConcurrentBag<ScanResult>();
        int completed = 0;
        // For the second of five sources this gives "2/5 · Testing". A source that is not in the
        // list gets index -1 and shows as "0/5".
        var stage = (Array.IndexOf(SubscriptionManager.Sources, source) + 1) + "/" + SubscriptionManager.Sources.Length + " · Testing";
        Progress?.Invoke(new ScanProgress(stage.Replace("Testing", "Preparing"), 0, nodes.Length, 0, false));
        await Parallel.ForEachAsync(nodes, new ParallelOptions { MaxDegreeOfParallelism = 32, CancellationToken = ct }, async (node, token) =>
        {
            if (!node.Supported)
            {
                Add(new ScanResult(node.Id, "Connection unavailable", ConnectionMethod.Method2, node.Source, node.Protocol, [], DateTimeOffset.UtcNow, node.UnsupportedReason, null, "Unknown", null, "Complete"));
                return;
            }
            var location = await countries.ResolveAsync(node.Host, token);
            var draft = new ScanResult(node.Id, names.For(node.Id, location.Code), ConnectionMethod.Method2, node.Source, node.Protocol, [], DateTimeOffset.UtcNow, null, null, location.Code, location.Ip, "Complete");
            // A node is filtered out when its country is unknown or not foreign, when no IP was
            // resolved, when the policy's country filter rejects it, or when it is outside the
            // locked country.
            if (!ConnectionRules.KnownForeignCountry(location.Code) || location.Ip is null || !quality.CountryMatches(draft) || (sameCountry && lockedCountry is not null && location.Code != lockedCountry))
            {
                Add(draft with { Error = "Country excluded", Stage = "Filtered" });
                return;
            }
            // The node is pointed at the resolved IP, so xray connects to the same address whose
            // country was checked.
            prepared[node.Id] = (node with { ConnectAddress = location.Ip }, location);
        });
        // Name assignments made during the parallel lookups are saved once, after all of them have
        // finished.
        names.Save();
        // When every node was filtered or unsupported, xray is never started.
        if (prepared.IsEmpty) return screened.ToArray();
        new EngineFiles(baseDir).Verify("xray/xray.exe");
        // Called from parallel loops, so the progress counter is advanced with Interlocked. For
        // example, 250 results out of 1,000 nodes report 25%.
        void Add(ScanResult result)
        {
            screened.Add(result); Emit(result);
            var value = Interlocked.Increment(ref completed);
            Progress?.Invoke(new(stage, value, nodes.Length, 100.0 * value / Math.Max(1, nodes.Length), false));
        }
        // Prepared nodes keep their subscription order and are started in groups of up to 500. For
        // example, 1,200 nodes give batches of 500, 500 and 200.
        foreach (var chunk in nodes.Where(node => prepared.ContainsKey(node.Id)).Select(node => prepared[node.Id].Node).Chunk(500))
        {
            var batchNodes = chunk;
            if (batchNodes.Length == 0) continue;
            // Assigned on every path that reaches `using (batch)`, because every failure path
            // either continues or throws first.
            XrayBatch batch = null!;
            bool batchFailed = false;
            try { batch = await XrayBatch.StartAsync(batchNodes, baseDir, Path.Combine(store.Root, "runtime"), ct); }
            #pragma warning disable CA1031
            catch (OperationCanceledException) { throw; }
            catch (Exception) { batchFailed = true; }
            #pragma warning restore CA1031
            if (batchFailed)
            {
                // A malformed address, REALITY field, or TLS value must invalidate
                // only the offending config. Never retry a large chunk serially:
                // subscription feeds can contain thousands of aggregate servers.
                async Task<Node[]> ValidateAsync(Node[] candidates)
                {
                    // Bisects a rejected group so that only the bad configs are dropped. With 8
                    // nodes and one bad config at index 1, the calls check 8, then 4 and 4, then 2
                    // and 2, then 1 and 1, for seven validations in total.
                    if (await XrayBatch.ValidateAsync(candidates, baseDir, Path.Combine(store.Root, "runtime"), ct)) return candidates;
                    if (candidates.Length == 1) { Reject(candidates[0]); return []; }
                    // The split rounds down: 5 nodes split into 2 and 3.
                    var middle = candidates.Length / 2;
                    var first = await ValidateAsync(candidates[..middle]);
                    return first.Concat(await ValidateAsync(candidates[middle..])).ToArray();
                }
                void Reject(Node node)
                {
                    var location = prepared[node.Id].Location;
                    Add(new ScanResult(node.Id, names.For(node.Id, location.Code), ConnectionMethod.Method2, node.Source, node.Protocol, [], DateTimeOffset.UtcNow, "Configuration rejected", null, location.Code, location.Ip, "Complete"));
                }
                var valid = await ValidateAsync(batchNodes);
                if (valid.Length == 0) continue;
                // The batch is restarted with only the validated nodes. If it still fails to
                // start, every one of them is rejected so that each node still gets a result.
                try { batch = await XrayBatch.StartAsync(valid, baseDir, Path.Combine(store.Root, "runtime"), ct); batchNodes = valid; }
                catch (OperationCanceledException) { throw; }
                catch { foreach (var node in valid) Reject(node); continue; }
            }
            // Disposing the batch stops its xray process after all pings have finished.
            using (batch)
                await Parallel.ForEachAsync(batchNodes, new ParallelOptions { MaxDegreeOfParallelism = ConnectionRules.InitialConcurrency, CancellationToken = ct }, async (node, inner) =>
                {
                    // Each node in a batch listens on its own local port, looked up by node id.
                    var metrics = await links.InitialPingAsync(batch.Ports[node.Id], inner);
                    var location = prepared[node.Id].Location;
                    // Stage "Screened" marks a quick ping only. The full test later replaces this
                    // result with a "Complete" one.
                    Add(new(node.Id, names.For(node.Id, location.Code), ConnectionMethod.Method2, node.Source, node.Protocol, [], DateTimeOffset.UtcNow, metrics.Online ? null : "Proxy request timed out", metrics, location.Code, location.Ip, "Screened"));
                });
        }
        return screened.ToArray();
    }
    /// <summary>
    /// Applies a profile through the broker and probes the selected services directly (no proxy
    /// port) over three rounds. The broker is stopped in finally with CancellationToken.None, so a
    /// cancelled test does not leave the profile applied.
    /// </summary>
    private async Task<ScanResult> TestProfileAsync(string id, CancellationToken ct)
    {
        try
        {
            await broker.SendAsync(new BrokerRequest("zapret", selected, id), ct);
            var outcomes = await probes.RunAsync(selected, null, ct, rounds: 3);
            var metrics = LinkTests.ProfileMetrics(outcomes);
            // The display name uses the profile's 1-based position padded to three digits: index 4
            // gives "Connection - node 005", and an unknown id gives "000".
            return new ScanResult(id, "Connection - node " + (Array.FindIndex(Profiles.All, p => p.Id == id) + 1).ToString("000"), ConnectionMethod.Method1, "Local", "", outcomes, DateTimeOffset.UtcNow, null, metrics, "Local", null, "Complete");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { return new ScanResult(id, "Connection unavailable", ConnectionMethod.Method1, "Local", "", [], DateTimeOffset.UtcNow, FriendlyError(e), null, "Unknown", null, "Complete"); }
        finally { await broker.StopAsync(CancellationToken.None); }
    }
    /// <summary>
    /// Runs the gates from cheapest to most expensive: country, proxy reachability, delay, app
    /// probes, then quality measurement. The first gate that fails returns a "Complete" result
    /// carrying its error.
    /// </summary>
    private async Task<ScanResult> TestNodeAsync(Node node, CancellationToken ct)
    {
        var location = await countries.ResolveAsync(node.Host, ct);
        var name = names.For(node.Id, location.Code);
        if (!ConnectionRules.KnownForeignCountry(location.Code) || location.Ip is null || (sameCountry && lockedCountry is not null && location.Code != lockedCountry)) return new ScanResult(node.Id, name, ConnectionMethod.Method2, node.Source, node.Protocol, [], DateTimeOffset.UtcNow, "Country excluded", null, location.Code, location.Ip, "Complete");
        XraySession? session = null;
        LinkMetrics? metrics = null;
        try {
            session = await XraySession.StartAsync(node with { ConnectAddress = location.Ip }, baseDir, Path.Combine(store.Root, "runtime"), ct);
            metrics = await links.PingAsync(session.Port, ct, rounds: 3);
            if (!metrics.Online) return new ScanResult(node.Id, name, ConnectionMethod.Method2, node.Source, node.Protocol, [], DateTimeOffset.UtcNow, "Proxy request timed out", metrics, location.Code, location.Ip, "Complete");
            // 500 ms is a hard cap that applies whatever the policy says. With MaxPing 200, a 250
            // ms node fails; with MaxPing 800, a 600 ms node still fails.
            if (metrics.PingMs >= 500 || (quality.MaxPing is { } maxPing && metrics.PingMs > maxPing)) return new ScanResult(node.Id, name, ConnectionMethod.Method2, node.Source, node.Protocol, [], DateTimeOffset.UtcNow, "Connection delay exceeds the limit", metrics, location.Code, location.Ip, "Complete");
            var outcomes = await probes.RunAsync(selected, session.Port, ct, rounds: 3);
            // Every selected service must pass through the proxy port, not just most of them.
            if (!outcomes.All(o => o.Success)) return new ScanResult(node.Id, name, ConnectionMethod.Method2, node.Source, node.Protocol, outcomes, DateTimeOffset.UtcNow, "Selected apps did not pass", metrics, location.Code, location.Ip, "Complete");
            // The interim "Measuring quality" result lets the list update before the longer
            // quality measurement runs.
            Emit(new ScanResult(node.Id, name, ConnectionMethod.Method2, node.Source, node.Protocol, outcomes, DateTimeOffset.UtcNow, null, metrics, location.Code, location.Ip, "Measuring quality"));
            metrics = await links.QualityAsync(session.Port, metrics, ct);
            return new ScanResult(node.Id, name, ConnectionMethod.Method2, node.Source, node.Protocol, outcomes, DateTimeOffset.UtcNow, null, metrics, location.Code, location.Ip, "Complete");
        } catch (OperationCanceledException) { throw; } catch (Exception e) { return new ScanResult(node.Id, name, ConnectionMethod.Method2, node.Source, node.Protocol, [], DateTimeOffset.UtcNow, FriendlyError(e), metrics, location.Code, location.Ip, "Complete"); } finally { session?.Dispose(); }
    }
    public Task MeasureAsync(ScanResult result, AppSettings settings, CancellationToken ct) => RunOperationAsync(async token =>
    {
        if (active is not null) { Notice?.Invoke("Disconnect before testing another connection"); return; }
        InitializeSelection(settings, preserveResults: true);
        SetState(ConnectionState.Scanning, "Measuring connection quality");
        Progress?.Invoke(new ScanProgress("Measuring quality", 0, 1, 0, false));
        var fresh = result.Method == ConnectionMethod.Method2 ? await TestNodeAsync(FindNode(result.Id), token) : await TestProfileAsync(result.Id, token);
        Emit(fresh);
        Progress?.Invoke(new ScanProgress("Finished", 1, 1, 100, true));
        SetState(ConnectionState.Idle, "Full scan complete; choose an option from results");
    }, ct);
    /// <summary>
    /// Does not queue behind a running operation. If the gate is busy, it returns the current node
    /// count immediately.
    /// </summary>
    public async Task<int> UpdateConnectionsAsync(CancellationToken ct)
    {
        if (!await operationGate.WaitAsync(0, ct)) return Subscriptions.Nodes.Count;
        operation = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        try {
            var done = 0;
            Progress?.Invoke(new ScanProgress("Updating connections", 0, SubscriptionManager.Sources.Length, 0, false));
            // Advances once per source status event. For example, 3 of 4 sources done reports 75%.
            void Advance(SubscriptionStatus status) { var value = Interlocked.Increment(ref done); Progress?.Invoke(new("Updating connections", value, SubscriptionManager.Sources.Length, 100.0 * value / SubscriptionManager.Sources.Length, false)); }
            Subscriptions.Status += Advance;
            try { await Subscriptions.RefreshAsync(true, operation.Token); }
            finally { Subscriptions.Status -= Advance; }
            var current = Subscriptions.Nodes.Select(n => n.Id).ToHashSet();
            // Method2 results whose node has left every subscription are marked unavailable,
            // except the active connection.
            foreach (var result in results.Values.Where(r => r.Method == ConnectionMethod.Method2 && r.Id != active?.Id && !current.Contains(r.Id)).ToArray()) Emit(result with { Error = "No longer available" });
            Progress?.Invoke(new ScanProgress("Updated", SubscriptionManager.Sources.Length, SubscriptionManager.Sources.Length, 100, true));
            return current.Count;
        } finally { operation.Dispose(); operation = null; operationGate.Release(); }
    }
    private Node FindNode(string id) => Subscriptions.Nodes.FirstOrDefault(n => n.Id == id && n.Supported) ?? throw new InvalidOperationException("Connection is no longer available. Update and test again.");
    private async Task ActivateAsync(ScanResult result, CancellationToken ct)
    {
        // The policy may have changed since the result was tested, so acceptance is checked again
        // before anything is started.
        if (!Accepts(result)) throw new InvalidOperationException("Connection does not meet the selected requirements");
        SetState(ConnectionState.Connecting, "Activating " + result.Name);
        Progress?.Invoke(new ScanProgress("Establishing connection", 0, 1, 85, false));
        // Stops any previous engine before a new one starts.
        await StopEnginesAsync();
        if (result.Method == ConnectionMethod.Method1)
            await broker.SendAsync(new BrokerRequest("zapret", selected, result.Id), ct);
        else
        {
            var node = FindNode(result.Id);
            // The host is resolved again, preferring the tested IP. A different IP or country
            // means the test no longer describes this server.
            var location = await countries.ResolveAsync(node.Host, ct, force: true, preferredIp: result.ServerIp);
            if (!ConnectionRules.KnownForeignCountry(location.Code) || location.Ip is null || location.Ip != result.ServerIp || location.Code != result.CountryCode)
                throw new InvalidOperationException("Server address changed. A fresh test is required.");
            activeXray = await XraySession.StartAsync(node with { ConnectAddress = location.Ip }, baseDir, Path.Combine(store.Root, "runtime"), ct);
            // If the broker refuses the tun route, the xray session is disposed so it does not
            // keep running with nothing routed to it.
            try { await broker.SendAsync(new BrokerRequest("tun", selected, null, activeXray.Port, paths, location.Ip), ct); }
            catch { activeXray.Dispose(); activeXray = null; throw; }
        }
        SetState(ConnectionState.Connecting, "Verifying selected app access");
        var checks = await systemRoute.RunAsync(selected, ct);
        // One retry after 500 ms covers a route that is not yet ready right after activation.
        if (!checks.All(r => r.Success))
        {
            SetState(ConnectionState.Connecting, "Checking connection again");
            await Task.Delay(500, ct);
            checks = await systemRoute.RunAsync(selected, ct);
        }
        LastSystemCheck = checks;
        // The failure is recorded on the result before throwing. RunOperationAsync or RecoverAsync
        // then stops the engines and decides what to do next.
        if (!checks.All(r => r.Success)) { Emit(result with { Stage = "Error", Error = "Windows access check failed", Services = checks }); throw new InvalidOperationException("Windows access check failed. Try another connection."); }
        ConnectedAt = DateTimeOffset.UtcNow; active = result with { Stage = "Connected" }; Emit(active);
        if (sameCountry && active.Method == ConnectionMethod.Method2) lockedCountry = active.CountryCode;
        // A successful activation resets all recovery state, and the first health check runs 10
        // seconds later.
        failures = 0; failedCycles = 0; recoveryWanted = false; nextHealth = DateTimeOffset.UtcNow.AddSeconds(10);
        SetState(ConnectionState.Connected, "Connected");
        Progress?.Invoke(new ScanProgress("Connected", 1, 1, 100, true));
    }
    /// <summary>
    /// Cancel runs first so that a running operation releases the gate. Without it, this wait would
    /// last until that operation finished.
    /// </summary>
    public async Task DisconnectAsync() { Cancel(); await operationGate.WaitAsync(); try { recoveryWanted = false; await StopEnginesAsync(); SetState(ConnectionState.Idle, "Disconnected"); } finally { operationGate.Release(); } }
    /// <summary>
    /// Stopping uses CancellationToken.None so that it completes even while an operation is being
    /// cancelled. A stored "Connected" result goes back to "Complete".
    /// </summary>
    private async Task StopEnginesAsync()
    {
        await broker.StopAsync(CancellationToken.None);
        activeXray?.Dispose(); activeXray = null;
        if (active is not null && results.TryGetValue(active.Id, out var stored) && stored.Stage == "Connected") Emit(stored with { Stage = "Complete" });
        active = null; ConnectedAt = null;
    }
    private void Save()
    {
        // History is written only when the network key is at least 16 characters and services are
        // selected. Write failures become a notice instead of an exception.
        try { names.Save(); if (network.Length >= 16 && selected.Length > 0) store.SaveHistory(network, selected, results.Values); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Notice?.Invoke("Results could not be saved"); }
    }
    /// <summary>
    /// The delay is chosen from the current cycle count before it is increased, so the first retry
    /// uses cycle 0.
    /// </summary>
    private void ScheduleRetry(string reason)
    {
        recoveryWanted = autoSwitch;
        nextRetry = DateTimeOffset.UtcNow + ConnectionRules.RetryDelay(failedCycles++);
        SetState(autoSwitch ? ConnectionState.Recovering : ConnectionState.Faulted, autoSwitch ? "Waiting for fresh connections" : reason);
        Progress?.Invoke(new(autoSwitch ? "Waiting for fresh connections" : reason, 0, 0, 0, false));
    }
    private async Task RecoverAsync(CancellationToken ct)
    {
        SetState(ConnectionState.Recovering, "Connection changed; testing a replacement");
        await StopEnginesAsync();
        var currentNetwork = LocalStore.NetworkKey();
        // After a network change, cached results and locations from the old network are discarded
        // before any candidate is chosen.
        if (network != currentNetwork) { network = currentNetwork; countries.Clear(); attempted.Clear(); ReloadHistory(); }
        // Cached results are retried first, each id at most once per recovery (attempted), limited
        // to the user's requested method unless Auto; each is tested afresh because the cached
        // metrics may be stale.
        while (ConnectionRules.RecoveryCandidates(results.Values, quality, attempted, sameCountry ? lockedCountry : null).FirstOrDefault(r => requestedMethod == ConnectionMethod.Auto || r.Method == requestedMethod) is { } saved)
        {
            // The id is recorded before testing so that a failed candidate is never chosen again
            // and the loop ends.
            attempted.Add(saved.Id);
            ScanResult fresh;
            try
            {
                fresh = saved.Method == ConnectionMethod.Method1 ? await TestProfileAsync(saved.Id, ct) : await TestNodeAsync(FindNode(saved.Id), ct);
            }
            catch (OperationCanceledException) { throw; }
            catch { Emit(saved with { Error = "Connection unavailable" }); continue; }
            Emit(fresh);
            if (Accepts(fresh)) { try { await ActivateAsync(fresh, ct); return; } catch (OperationCanceledException) { throw; } catch { Emit(fresh with { Error = "Connection unavailable" }); await StopEnginesAsync(); } }
        }
        // After the cached candidates run out, a quick search runs that skips every id already
        // tried.
        var candidate = await FindAsync(requestedMethod, false, ct, attempted);
        if (candidate is not null) { try { await ActivateAsync(candidate, ct); return; } catch (OperationCanceledException) { throw; } catch { attempted.Add(candidate.Id); Emit(candidate with { Error = "Connection unavailable" }); await StopEnginesAsync(); } }
        // Reached only when nothing could be activated, so the monitor retries after the next
        // delay.
        ScheduleRetry("No healthy replacement found");
    }
    /// <summary>
    /// Every 15 minutes, subscriptions are refreshed with force set to false. A tick is skipped
    /// while the manager is busy or while the gate is taken.
    /// </summary>
    private async Task RefreshLoopAsync(CancellationToken ct)
    {
        try { using var timer = new PeriodicTimer(TimeSpan.FromMinutes(15));
            while (await timer.WaitForNextTickAsync(ct)) {
                var busy = State is ConnectionState.Connecting or ConnectionState.Scanning or ConnectionState.Recovering;
                if (busy || !await operationGate.WaitAsync(0, ct)) continue;
                operation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                try { await Subscriptions.RefreshAsync(false, operation.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
                catch (Exception e) { Notice?.Invoke(FriendlyError(e)); }
                finally { operation.Dispose(); operation = null; operationGate.Release(); }
            } }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Every 2 seconds: invalidates results after a network change while idle or faulted, runs
    /// scheduled recovery retries, and health-checks the live connection.
    /// </summary>
    private async Task MonitorAsync(CancellationToken ct)
    {
        try { using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            while (await timer.WaitForNextTickAsync(ct)) {
                // A network change counts only when services are selected.
                var changed = selected.Length > 0 && LocalStore.NetworkKey() != network;
                bool invalidate = State is ConnectionState.Idle or ConnectionState.Faulted && changed;
                bool retry = State == ConnectionState.Recovering && recoveryWanted && autoSwitch && (changed || DateTimeOffset.UtcNow >= nextRetry);
                // `&&` binds before `||`: without a connection, a retry or an invalidation, the
                // tick is skipped without touching the gate. Otherwise the gate is tried without
                // waiting, and the tick is skipped if it is held.
                if (State != ConnectionState.Connected && !retry && !invalidate || !await operationGate.WaitAsync(0, ct)) continue;
                operation = CancellationTokenSource.CreateLinkedTokenSource(ct); var token = operation.Token;
                var worked = false;
                // A `continue` inside this try still runs the finally block, which saves only when
                // real work was done, releases the gate, and moves an abandoned recovery back to
                // Idle.
                try {
                    if (invalidate) { network = LocalStore.NetworkKey(); countries.Clear(); attempted.Clear(); ReloadHistory(); Progress?.Invoke(new ScanProgress("Network changed · Test connections again", 0, 0, 0, false)); continue; }
                    // While offline, the retry is scheduled again with the next, longer delay.
                    // Otherwise the tried ids and locations are cleared, subscriptions are
                    // refreshed and recovery starts.
                    if (retry) { worked = true; if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) { ScheduleRetry("Internet unavailable"); continue; } attempted.Clear(); countries.Clear(); await Subscriptions.RefreshAsync(true, token); await RecoverAsync(token); continue; }
                    var changedNow = LocalStore.NetworkKey() != network;
                    var died = activeXray is { Running: false };
                    // The full health check runs at most every 10 seconds unless the network
                    // changed or xray exited.
                    if (!changedNow && !died && DateTimeOffset.UtcNow < nextHealth) continue;
                    worked = true; nextHealth = DateTimeOffset.UtcNow.AddSeconds(10);
                    var status = await broker.SendAsync(new BrokerRequest("ping"), token);
                    var healthy = status.Running && !died;
                    if (healthy && !changedNow)
                    {
                        using var healthDeadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                        // The app check is limited to 8 seconds. A timeout counts as unhealthy and
                        // is not treated as cancelling the monitor.
                        healthDeadline.CancelAfter(TimeSpan.FromSeconds(8));
                        try { LastSystemCheck = await systemRoute.RunAsync(selected, healthDeadline.Token); healthy = LastSystemCheck.All(o => o.Success); }
                        catch (OperationCanceledException) when (!token.IsCancellationRequested) { healthy = false; }
                    }
                    // For example, two failed checks leave failures at 2, and a passing check
                    // resets it to 0. A network change, an exited xray or a stopped broker jumps
                    // straight to 3.
                    failures = healthy && !changedNow ? 0 : failures + 1;
                    if (changedNow || died || !status.Running) failures = 3;
                    if (failures < 3) continue;
                    // The lost connection is added to attempted so that recovery does not pick it
                    // first.
                    if (active is not null) { attempted.Add(active.Id); Emit(active with { Error = "Connection lost", Stage = "Complete" }); }
                    if (!autoSwitch) { await StopEnginesAsync(); SetState(ConnectionState.Faulted, "Manual connection is unavailable. Select another result or reconnect."); continue; }
                    recoveryWanted = true; await RecoverAsync(token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { recoveryWanted = false; await StopEnginesAsync(); SetState(ConnectionState.Idle, "Operation cancelled"); }
                catch (OperationCanceledException) { return; }
                catch (Exception e) { await StopEnginesAsync(); ScheduleRetry(FriendlyError(e)); }
                finally { if (worked) Save(); operation.Dispose(); operation = null; if (State == ConnectionState.Recovering && !recoveryWanted) SetState(ConnectionState.Idle, "Operation cancelled"); operationGate.Release(); }
            } }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// The order matters: SocketException derives from Win32Exception, so it is checked first. Only
    /// the listed exception types pass their own message through; every other type gets a generic
    /// message.
    /// </summary>
    public static string FriendlyError(Exception e)
        => e is TimeoutException ? "Connection or engine startup timed out"
        : e is System.Net.Sockets.SocketException ? "Server or DNS is unreachable"
        : e is System.ComponentModel.Win32Exception ? "Windows could not start the connection or administrator permission was declined"
        : e is IOException or InvalidOperationException or NotSupportedException or ArgumentException ? e.Message
        : "Connection failed; review app status";
    public async ValueTask DisposeAsync()
    {
        // Cancelling `lifetime` first stops both loops and any linked operation. DisconnectAsync
        // then takes the gate and stops the engines. The loops swallow their cancellation, so
        // awaiting them does not throw.
        lifetime.Cancel(); Cancel(); await DisconnectAsync();
        await Task.WhenAll([monitorTask, refreshTask]);
        Subscriptions.Dispose(); broker.Dispose(); lifetime.Dispose(); operationGate.Dispose();
    }
}
