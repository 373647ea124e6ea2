/*
 * Implements the command-line check modes. Each mode builds a report object and a pass flag inside
 * a lambda given to Report.RunAsync, which prints the report as JSON and sets the exit code. The
 * live, scan and Mode A checks run a ConnectionManager over a LocalStore in a new temporary
 * folder, so they do not use the user's own store. The presence check drives
 * DiscordPresenceService and waits at most 15 seconds for a settled status.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using VellaRen.Core;

namespace VellaRen.Desktop;

/// <summary>
/// Runs one check mode: prints its JSON report to standard output and sets the exit code, 0 when
/// it passed, 1 when it did not and 2 when it could not run.
/// </summary>
internal static class Report
{
    public static async Task RunAsync(Func<Task<(object Report, bool Passed)>> check)
    {
        try
        {
            // An exception from the check itself gives exit code 2 and an Error report; a check
            // that runs but fails gives 1.
            var (report, passed) = await check();
            Console.WriteLine(JsonSerializer.Serialize(report));
            Environment.ExitCode = passed ? 0 : 1;
        }
        catch (Exception e)
        {
            Console.WriteLine(JsonSerializer.Serialize(new { Error = e.Message }));
            Environment.ExitCode = 2;
        }
    }
}

/// <summary>
/// --smoke: checks the installed package.
/// </summary>
public static class Smoke
{
    public static Task RunAsync(string[] args) => Report.RunAsync(async () =>
    {
        var baseDir = AppContext.BaseDirectory;
        var helper = Path.Combine(baseDir, "VellaRen.Broker.exe");
        var helperAnswer = "Network helper missing";
        if (File.Exists(helper))
        {
            // The helper runs with --package-check. Its output is read to the end before waiting
            // for exit, so a full output pipe cannot stall it.
            using var process = Process.Start(new ProcessStartInfo(helper, "--package-check") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })!;
            // Trimmed, because the answer must equal "Network helper package ready" exactly below.
            helperAnswer = (await process.StandardOutput.ReadToEndAsync()).Trim();
            await process.WaitForExitAsync();
        }
        // A missing or unreadable icons.json throws, which gives exit code 2.
        var icons = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(baseDir, "assets", "icons.json")))!;
        var report = new
        {
            Helper = helperAnswer,
            CheckProgram = File.Exists(Path.Combine(baseDir, "VellaRen.Check.exe")),
            Engines = new EngineFiles(baseDir).Versions(),
            Profiles = new ZapretProfiles(baseDir).All.Length,
            MissingIcons = Services.All.Select(s => s.Id).Where(id => !icons.ContainsKey(id)).ToArray(),
        };
        // The smoke check passes only when all four conditions hold.
        return (report, report.Helper == "Network helper package ready" && report.CheckProgram && report.Profiles > 0 && report.MissingIcons.Length == 0);
    });
}

/// <summary>
/// --live-check, --scan-check and --route-check for comma-separated service ids, on a store in a
/// fresh temporary folder.
/// </summary>
public static class LiveCheck
{
    /// <summary>
    /// Empty and blank entries are dropped, so "a, ,b" gives ["a","b"].
    /// </summary>
    private static string[] Ids(string ids) => ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// A new GUID folder per call gives each check an empty store.
    /// </summary>
    private static ConnectionManager Manager() =>
        new(AppContext.BaseDirectory, new LocalStore(Path.Combine(Path.GetTempPath(), "VellaRen-check-" + Guid.NewGuid().ToString("N"))));

    public static Task RunAsync(string ids) => Report.RunAsync(async () =>
    {
        await using var manager = Manager();
        var message = "";
        // Only the last state message is kept.
        manager.StateChanged += (_, value) => message = value;
        await manager.ConnectAsync(new AppSettings { SelectedServices = Ids(ids) });
        // The report is captured before disconnecting, so it shows the state the connect attempt
        // reached.
        var report = new { State = manager.State.ToString(), Message = message, manager.Active, manager.LastSystemCheck };
        await manager.DisconnectAsync();
        return (report, report.State == nameof(ConnectionState.Connected));
    });

    public static Task ScanAsync(string ids, ConnectionMethod method = ConnectionMethod.Auto) => Report.RunAsync(async () =>
    {
        await using var manager = Manager();
        var message = "";
        var results = new ConcurrentDictionary<string, ScanResult>();
        manager.StateChanged += (_, value) => message = value;
        // The latest result per Id is kept.
        manager.Result += result => results[result.Id] = result;
        await manager.ScanAllAsync(new AppSettings { SelectedServices = Ids(ids), Method = method }, method);
        // The scan passes if any result has full coverage.
        return (new { State = manager.State.ToString(), Message = message, Results = results.Values.ToArray() }, results.Values.Any(r => r.FullCoverage));
    });

    public static Task RouteAsync(string ids) => Report.RunAsync(async () =>
    {
        var outcomes = await new SystemRouteVerifier(AppContext.BaseDirectory).RunAsync(Ids(ids), CancellationToken.None);
        // Passes only when every outcome succeeded; an empty outcome list passes.
        return (outcomes, outcomes.All(o => o.Success));
    });
}

/// <summary>
/// --mode-a-check: the scan with the local profiles only.
/// </summary>
public static class ModeACheck
{
    /// <summary>
    /// Method1 restricts the scan to the local profiles.
    /// </summary>
    public static Task RunAsync(string ids) => LiveCheck.ScanAsync(ids, ConnectionMethod.Method1);
}

/// <summary>
/// --presence-check: publishes the text as Discord activity, printing the client's diagnostic
/// lines, and reports whether Discord acknowledged it.
/// </summary>
public static class PresenceCheck
{
    public static Task RunAsync(string text) => Report.RunAsync(async () =>
    {
        // Continuations run asynchronously, so completing this from the status event does not run
        // the waiting code inline on the event's thread.
        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var presence = new DiscordPresenceService(DiscordPresenceConfiguration.Load(AppContext.BaseDirectory), false, config =>
        {
            var client = new DiscordSdkPresenceClient(config);
            client.Diagnostic += Console.WriteLine;
            return client;
        });
        // Both the shown and the unavailable status settle the wait; only the first counts as a
        // pass.
        presence.StatusChanged += status => { if (status is "Shown on Discord" or "Discord activity unavailable") settled.TrySetResult(); };
        presence.Update(new PresencePresentation(text));
        presence.SetEnabled(true);
        // After 15 seconds the wait ends without an error, and the status is read as it stands.
        await Task.WhenAny(settled.Task, Task.Delay(TimeSpan.FromSeconds(15)));
        var status = presence.Status;
        return (new { Status = status, Acknowledged = status == "Shown on Discord" }, status == "Shown on Discord");
    });
}
