/*
 * Records one tested connection method and derives coverage, pass ratio, average latency, online
 * state and a ranking cost from its service outcomes and optional live metrics.
 */
namespace VellaRen.Core;

using System.Text.Json.Serialization;

public sealed record ScanResult(
    string Id,
    string Name,
    ConnectionMethod Method,
    string Source,                 // link, host, or path
    string Protocol,
    ProbeOutcome[] Services,       // one ProbeOutcome per service the method targets
    DateTimeOffset TestedAt,
    string? Error = null,          // set only when the method/endpoint could not run at all
    LinkMetrics? Metrics = null,   // live RTT/jitter/loss/throughput
    string CountryCode = "Unknown",
    string? ServerIp = null,
    string Stage = "Complete")
{
    [JsonIgnore] public bool FullCoverage => Error is null && Services is { Length: > 0 } && Services.All(s => s.Success);
    /// <summary>
    /// Passed probes divided by total probes across all services, so 7 of 10 gives 0.7. Zero probes
    /// gives 0.
    /// </summary>
    [JsonIgnore] public double Stability => Services.Sum(s => s.Total) is > 0 and var t ? (double)Services.Sum(s => s.Passed) / t : 0;
    /// <summary>
    /// Averages only the services that passed at least once. If none passed, the result is positive
    /// infinity.
    /// </summary>
    [JsonIgnore] public double LatencyMs => Services.Where(s => s.Passed > 0).Select(s => s.LatencyMs).DefaultIfEmpty(double.PositiveInfinity).Average();
    [JsonIgnore] public bool Online => Error is null && (Metrics?.Online == true || Services.Any(s => s.Passed > 0));
    /// <summary>
    /// Lower ranks better. A missing ping, jitter or loss is replaced by a penalty value, and
    /// throughput lowers the cost on a log2 scale, so 15 Mbps down subtracts 15*4 = 60.
    /// </summary>
    [JsonIgnore] public double QualityCost =>
        (Metrics?.PingMs ?? (double.IsFinite(LatencyMs) ? LatencyMs : 1e5))
        + 4 * (Metrics?.JitterMs ?? 50)
        + 40 * (Metrics?.PacketLossPercent ?? 10)
        - 15 * Math.Log2(1 + (Metrics?.DownloadMbps ?? 0))
        - 8 * Math.Log2(1 + (Metrics?.UploadMbps ?? 0));
}
