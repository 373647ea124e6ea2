/*
 * Runs a named-pipe server where each connection carries one JSON request line and gets back one
 * JSON response line. HandleAsync runs commands one at a time through a one-slot semaphore. Every
 * start command first calls Stop, which disposes the current engine lease and restores DNS and TUN
 * state, so at most one engine lease is held. RunAsync restores leftover state before serving,
 * then creates a fresh pipe instance per client and hands it to ServeAsync without awaiting. When
 * cancelled, or when the watched parent exits, it takes the gate and stops. Mode B writes a
 * sing-box config, starts the engine and waits for its adapter before tracking it.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using VellaRen.Core;

namespace VellaRen.Broker;

/// <summary>
/// The pipe server that BrokerClient talks to: one JSON request line in, one JSON response line
/// out per connection. It runs one engine at a time, zapret with scoped DNS for Mode A or sing-box
/// TUN for Mode B, and undoes what it set up when it stops.
/// </summary>
internal sealed class BrokerRuntime : IDisposable
{
    /// <summary>
    /// Null selects the shared pipe open to authenticated users. Otherwise the pipe name comes from
    /// BrokerClient.PortablePipe for this SID, and only this SID gets read and write access.
    /// </summary>
    private readonly string? ownerSid;
    /// <summary>
    /// When set, RunAsync cancels itself once this process exits.
    /// </summary>
    private readonly int? parentProcessId;
    private readonly string baseDir = AppContext.BaseDirectory;
    private readonly string runtimeDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VellaRen", "Broker");
    private readonly ZapretProfiles profiles;
    private readonly ScopedDns dns;
    private readonly TunCleanup tun;
    // Commands run one at a time, whichever connection they arrive on.
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// The lease of the running engine, or null. It is only changed while gate is held: in
    /// HandleAsync, in StartTunAsync called from it, and in the guarded Stop calls of RunAsync and
    /// Dispose.
    /// </summary>
    private ProcessLease? engine;

    public BrokerRuntime(string? ownerSid, int? parentProcessId)
    {
        this.ownerSid = ownerSid;
        this.parentProcessId = parentProcessId;
        profiles = new ZapretProfiles(baseDir);
        dns = new ScopedDns(runtimeDir);
        tun = new TunCleanup(runtimeDir);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Whatever an earlier run left behind is undone before serving.
        tun.Restore();
        dns.Restore();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (parentProcessId is { } parent) _ = WatchParentAsync(Process.GetProcessById(parent), stop);
        try
        {
            while (true)
            {
                // A new server instance is made for every connection. MaxAllowedServerInstances
                // lets it be created while earlier instances are still being served.
                var pipe = CreatePipe();
                try { await pipe.WaitForConnectionAsync(stop.Token); }
                catch { await pipe.DisposeAsync(); throw; }
                // Not awaited, so the loop goes straight back to accept the next client while this
                // one is answered; ServeAsync disposes the pipe.
                _ = ServeAsync(pipe, stop.Token);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally
        {
            // Cancelling first signals in-flight exchanges. The gate is then awaited with no
            // token, so shutdown waits for a running command to finish before Stop tears down its
            // engine.
            stop.Cancel();
            await gate.WaitAsync(CancellationToken.None);
            try { Stop(); } finally { gate.Release(); }
        }
    }

    // On demand the helper ends with the program that started it.
    private static async Task WatchParentAsync(Process parent, CancellationTokenSource stop)
    {
        using (parent)
        {
            try { await parent.WaitForExitAsync(stop.Token); stop.Cancel(); }
            catch (OperationCanceledException) { }
        }
    }

    private NamedPipeServerStream CreatePipe()
    {
        // As a service any signed-in user may connect; on demand only the owner may.
        var allowed = ownerSid is null ? new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null) : new SecurityIdentifier(ownerSid);
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(allowed, PipeAccessRights.ReadWrite, AccessControlType.Allow));
        // Granting CreateNewInstance to the broker's own account lets it keep creating instances
        // under this name; clients get only read and write.
        security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User!, PipeAccessRights.CreateNewInstance, AccessControlType.Allow));
        var name = ownerSid is null ? "VellaRen.Broker.v1" : BrokerClient.PortablePipe(ownerSid);
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe)
        {
            try
            {
                // Both reader and writer leave the pipe open, because the await using block owns
                // it. UTF8Encoding(false) writes no byte order mark, so the response line starts
                // directly with JSON.
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
                // A client that closes without sending a line gets no answer.
                if (await reader.ReadLineAsync(ct) is not { } line) return;
                BrokerResponse response;
                // A body of "null" deserializes to null and becomes an empty command, which the
                // switch answers with "Unknown command".
                try { response = await HandleAsync(JsonSerializer.Deserialize<BrokerRequest>(line, LocalStore.Json) ?? new BrokerRequest(""), ct); }
                catch (JsonException) { response = new BrokerResponse(false, "Invalid request"); }
                await writer.WriteLineAsync(JsonSerializer.Serialize(response, LocalStore.Json).AsMemory(), ct);
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Answers one request. A failure answers Success false with its message and leaves no engine
    /// running.
    /// </summary>
    internal async Task<BrokerResponse> HandleAsync(BrokerRequest request, CancellationToken ct)
    {
        // The try starts only after the slot is taken, so a cancelled wait throws without reaching
        // the Release in finally.
        await gate.WaitAsync(ct);
        try
        {
            switch (request.Command)
            {
                // Reports whether a lease exists and says its process is running.
                case "ping": return new BrokerResponse(true, "Ready", engine is { Running: true });
                case "stop": Stop(); return new BrokerResponse(true, "Stopped");
                case "zapret":
                    // Stopping first tears down the previous engine and its DNS or TUN changes
                    // before the new mode starts.
                    Stop();
                    var args = await profiles.ArgumentsAsync(request.ProfileId ?? "", request.Services ?? [], baseDir, runtimeDir, ct);
                    engine = ProcessLease.Start(new EngineFiles(baseDir).Verify("zapret/winws.exe"), args);
                    // Scoped DNS is set up after the engine starts; if this throws, the catch
                    // below disposes the new engine.
                    dns.Start(request.Services ?? []);
                    return new BrokerResponse(true, "Local connection started", true);
                case "tun":
                    Stop();
                    await StartTunAsync(request, ct);
                    return new BrokerResponse(true, "Server connection started", true);
                default: return new BrokerResponse(false, "Unknown command");
            }
        }
        catch (Exception e)
        {
            // Disposing the lease made by a failed start means a failure leaves no engine; the
            // exception message becomes the response text.
            engine?.Dispose();
            engine = null;
            return new BrokerResponse(false, e.Message);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Callers must hold gate. The engine goes first, then DNS and then TUN state are restored.
    /// </summary>
    private void Stop()
    {
        engine?.Dispose();
        engine = null;
        dns.Restore();
        tun.Restore();
    }

    private async Task StartTunAsync(BrokerRequest request, CancellationToken ct)
    {
        // The config is rewritten at the same path on each start.
        Directory.CreateDirectory(runtimeDir);
        var file = Path.Combine(runtimeDir, "sing-box.json");
        await File.WriteAllTextAsync(file, TunConfig(request, OutboundNetwork.Current()), ct);
        engine = ProcessLease.Start(new EngineFiles(baseDir).Verify("sing-box/sing-box.exe"), ["run", "-c", file]);
        // The adapter appears shortly after the engine starts; it is tracked once it is there.
        for (var attempt = 0; !NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == "VellaRen"); attempt++)
        {
            // An engine that exits early fails at once instead of waiting out the timeout.
            if (!engine.Running) throw new InvalidOperationException("TUN engine stopped during startup");
            // Attempts 0 to 49 each wait 200 ms, so about 10 seconds pass before this throws. The
            // loop ends as soon as an interface named as interface_name in TunConfig appears.
            if (attempt == 50) throw new TimeoutException("TUN engine did not create its adapter");
            await Task.Delay(200, ct);
        }
        tun.Track();
    }

    /// <summary>
    /// The TUN adapter "VellaRen" sends the selected apps' programs and domains to the local SOCKS
    /// port; the server itself and everything else go direct.
    /// </summary>
    internal static string TunConfig(BrokerRequest request, OutboundNetwork network)
    {
        // ServerHost must be an IP literal. A missing value throws ArgumentException and a host
        // name makes Parse throw; HandleAsync turns either into a failure response.
        var server = IPAddress.Parse(request.ServerHost ?? throw new ArgumentException("Server address missing"));
        var domains = Services.Selected(request.Services ?? []).SelectMany(s => s.Domains).Distinct();
        var programs = (request.ProcessPaths ?? []).Values.SelectMany(p => p).Distinct().ToArray();
        var rules = new JsonArray(
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" },
            new JsonObject { ["ip_cidr"] = XrayConfig.Strings([server + (server.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? "/32" : "/128")]), ["outbound"] = "direct" });
        // The process rule exists only when there are programs; the domain rule is always added,
        // even with no domains.
        if (programs.Length > 0) rules.Add(new JsonObject { ["process_path"] = XrayConfig.Strings(programs), ["outbound"] = "proxy" });
        rules.Add(new JsonObject { ["domain_suffix"] = XrayConfig.Strings(domains), ["outbound"] = "proxy" });
        // With IPv6 the TUN adapter also gets an IPv6 address and DNS prefers IPv4; without it DNS
        // is IPv4 only.
        return new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn" },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray(new JsonObject { ["type"] = "udp", ["tag"] = "local", ["server"] = network.Dns }),
                ["strategy"] = network.Ipv6 ? "prefer_ipv4" : "ipv4_only"
            },
            ["inbounds"] = new JsonArray(new JsonObject
            {
                ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = "VellaRen",
                ["address"] = XrayConfig.Strings(network.Ipv6 ? ["172.19.0.1/30", "fdfe:dcba:9876::1/126"] : ["172.19.0.1/30"]),
                ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "system"
            }),
            ["outbounds"] = new JsonArray(
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" },
                new JsonObject { ["type"] = "socks", ["tag"] = "proxy", ["server"] = "127.0.0.1", ["server_port"] = request.SocksPort, ["version"] = "5" }),
            ["route"] = new JsonObject { ["rules"] = rules, ["final"] = "direct", ["auto_detect_interface"] = true, ["default_domain_resolver"] = "local" }
        }.ToJsonString(LocalStore.Json);
    }

    /// <summary>
    /// The gate is waited on synchronously, so Dispose blocks until a running command finishes,
    /// then stops and releases the semaphore.
    /// </summary>
    public void Dispose()
    {
        gate.Wait();
        try { Stop(); } finally { gate.Release(); }
        gate.Dispose();
    }
}
