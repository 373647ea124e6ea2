namespace VellaRen.Core;

/// <summary>
/// The proxy engine for one node on its own loopback SOCKS port: a one-node XrayBatch.
/// </summary>
public sealed class XraySession : IDisposable
{
    private readonly XrayBatch batch;

    private XraySession(XrayBatch batch, int port) { this.batch = batch; Port = port; }

    public int Port { get; }

    /// <summary>
    /// False once the engine process has exited.
    /// </summary>
    public bool Running => batch.Running;

    public static async Task<XraySession> StartAsync(Node node, string baseDir, string runtimeDir, CancellationToken ct)
    {
        var batch = await XrayBatch.StartAsync([node], baseDir, runtimeDir, ct);
        return new XraySession(batch, batch.Ports[node.Id]);
    }

    public void Dispose() => batch.Dispose();
}
