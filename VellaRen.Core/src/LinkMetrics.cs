namespace VellaRen.Core;

using System.Text.Json.Serialization;

// Live measurements of the active tunnel, gathered once connected. Every field is
// nullable because each probe is independent and best-effort.

public sealed record LinkMetrics(
    double? PingMs = null,
    double? JitterMs = null,
    double? PacketLossPercent = null,
    double? DownloadMbps = null,
    double? UploadMbps = null,
    int ProbesSent = 0,
    int ProbesReceived = 0,
    int UdpSent = 0,
    int UdpReceived = 0,
    string? UdpNote = null,
    string? UploadNote = null)
{
    /// <summary>
    /// Reachability comes only from answered probes, so a zero count means offline even if
    /// throughput figures are set.
    /// </summary>
    [JsonIgnore] public bool Online => ProbesReceived > 0;
}
