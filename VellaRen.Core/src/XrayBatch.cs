/*
 * Runs several nodes through a single Xray process and checks such batches beforehand. Config
 * merges each node's standalone Xray config into one document, giving every node its own inbound
 * routed only to its own outbound. StartAsync reserves a free loopback port per node, writes the
 * merged config to a fresh runtime directory, starts the process and waits for readiness.
 * ValidateAsync builds the same config with synthetic ports and asks Xray for a test run in a
 * throwaway directory. Dispose ends the process and deletes the batch directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace VellaRen.Core;

public sealed class XrayBatch : IDisposable
{
    private readonly ProcessLease lease;
    private readonly string directory;

    /// <summary>
    /// Local inbound port per node Id; in StartAsync a repeated Id overwrites the earlier entry, so
    /// both nodes share one port.
    /// </summary>
    public IReadOnlyDictionary<string, int> Ports { get; }

    public bool Running => lease.Running;

    private XrayBatch(ProcessLease lease, string directory, Dictionary<string, int> ports)
    {
        this.lease = lease;
        this.directory = directory;
        Ports = ports;
    }

    // Builds one config for one process: every inbound on a per-node local port, each
    // routed to its own outbound by tag.
    private static string Config(Node[] nodes, IReadOnlyDictionary<string, int> ports)
    {
        var inbounds = new JsonArray();
        var outbounds = new JsonArray();
        var rules = new JsonArray();
        for (var i = 0; i < nodes.Length; i++)
        {
            // Only the first inbound and first outbound of each per-node config are kept; tags
            // come from the array position, so the node at index 2 gets in-2, routed by a field
            // rule to out-2.
            var part = JsonNode.Parse(XrayConfig.Build(nodes[i], ports[nodes[i].Id]))!;
            var inbound = part["inbounds"]![0]!.DeepClone();
            var outbound = part["outbounds"]![0]!.DeepClone();
            inbound!["tag"] = $"in-{i}";
            outbound!["tag"] = $"out-{i}";
            inbounds.Add(inbound);
            outbounds.Add(outbound);
            rules.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = new JsonArray($"in-{i}"), ["outboundTag"] = $"out-{i}" });
        }
        return new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "none" },
            ["inbounds"] = inbounds,
            ["outbounds"] = outbounds,
            ["routing"] = new JsonObject { ["domainStrategy"] = "AsIs", ["rules"] = rules }
        }.ToJsonString(LocalStore.Json);
    }

    // A batch whose config cannot be built or fails Xray's test run is rejected as a whole.
    public static async Task<bool> ValidateAsync(Node[] nodes, string root, string runtime, CancellationToken ct)
    {
        var directory = Path.Combine(runtime, "validate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            // Synthetic ports: only the shape of the config matters here.
            var ports = nodes.Select((node, i) => (node.Id, Port: 25400 + i)).ToDictionary(p => p.Id, p => p.Port);
            string config;
            try { config = Config(nodes, ports); }
            catch (Exception exception) when (exception is ArgumentException or FormatException or NotSupportedException or System.Text.Json.JsonException)
            { return false; }
            var file = Path.Combine(directory, "config.json");
            await File.WriteAllTextAsync(file, config, ct);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The test run gets at most five seconds on top of the caller's token.
            deadline.CancelAfter(TimeSpan.FromSeconds(5));
            using var process = ProcessLease.Start(new EngineFiles(root).Verify("xray/xray.exe"), ["run", "-test", "-config", file]);
            try { return await process.ExitCodeAsync(deadline.Token) == 0; }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
        }
        finally { try { Directory.Delete(directory, true); } catch (IOException) { } }
    }

    public static async Task<XrayBatch> StartAsync(Node[] nodes, string root, string runtime, CancellationToken ct)
    {
        var directory = Path.Combine(runtime, "batch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var reservations = new List<TcpListener>();
        var ports = new Dictionary<string, int>();
        ProcessLease? lease = null;
        try
        {
            foreach (var node in nodes)
            {
                // Port 0 lets the OS pick a free port; keeping each listener open until all are
                // made stops two nodes from receiving the same port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                reservations.Add(listener);
                ports[node.Id] = ((IPEndPoint)listener.LocalEndpoint).Port;
            }
            var file = Path.Combine(directory, "config.json");
            await File.WriteAllTextAsync(file, Config(nodes, ports), ct);
            // The reservations must be released before Xray starts, or it could not bind the ports
            // written into its config.
            foreach (var listener in reservations) listener.Stop();
            reservations.Clear();
            lease = ProcessLease.Start(new EngineFiles(root).Verify("xray/xray.exe"), ["run", "-config", file]);
            // Waits until the process is ready on the first and the last inbound.
            await lease.WaitReadyAsync(ports.Values.First(), ct);
            await lease.WaitReadyAsync(ports.Values.Last(), ct);
            return new XrayBatch(lease, directory, ports);
        }
        catch
        {
            lease?.Dispose();
            try { Directory.Delete(directory, true); } catch (IOException) { }
            throw;
        }
        finally { foreach (var listener in reservations) listener.Stop(); }
    }

    /// <summary>
    /// Stops the process and removes its config directory; an IOException from the deletion is
    /// swallowed.
    /// </summary>
    public void Dispose()
    {
        lease.Dispose();
        try { Directory.Delete(directory, true); } catch (IOException) { }
    }
}
