/*
 * Filters scan results. Accepts passes a result only when its country matches and every limit that
 * is set holds; a limit left unset passes anything.
 */
namespace VellaRen.Core;

// A strict country plus inclusive ceilings and floors for the measurements the scanner
// already returns. Every limit is optional.

public sealed class QualityPolicy
{
    public string Country { get; set; } = "All";
    public double? MaxPing { get; set; }
    public double? MaxJitter { get; set; }
    public double? MaxLoss { get; set; }
    public double? MinDownload { get; set; }
    public double? MinUpload { get; set; }

    public bool CountryMatches(ScanResult r) => Country == "All" || r.CountryCode == Country;

    /// <summary>
    /// When there is no live ping, the average service latency is used instead. An infinite
    /// latency, meaning no service passed, counts as missing.
    /// </summary>
    public bool Accepts(ScanResult r) =>
        CountryMatches(r) &&
        Below(r.Metrics?.PingMs ?? (double.IsFinite(r.LatencyMs) ? r.LatencyMs : null), MaxPing) &&
        Below(r.Metrics?.JitterMs, MaxJitter) &&
        Below(r.Metrics?.PacketLossPercent, MaxLoss) &&
        Above(r.Metrics?.DownloadMbps, MinDownload) &&
        Above(r.Metrics?.UploadMbps, MinUpload);

    /// <summary>
    /// A missing value fails any limit that is set, so a result with no upload measurement is
    /// rejected once MinUpload has a value.
    /// </summary>
    static bool Below(double? value, double? limit) => limit is null || (value is double v && v <= limit.Value);
    static bool Above(double? value, double? limit) => limit is null || (value is double v && v >= limit.Value);
}
