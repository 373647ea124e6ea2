namespace VellaRen.Core;

public sealed record ResultPage(int Number, int PageCount, int MatchingCount, ScanResult[] Items);

/// <summary>
/// The latest result per Id, filtered, ordered and cut into pages for the results list.
/// </summary>
public sealed class ResultPages(int pageSize)
{
    private readonly Dictionary<string, ScanResult> results = [];

    public int PageSize { get; private set; } = Math.Max(1, pageSize);
    public int Count => results.Count;

    public void SetPageSize(int value) => PageSize = Math.Max(1, value);
    public void Clear() => results.Clear();
    public void Apply(IEnumerable<ScanResult> batch) { foreach (var result in batch) results[result.Id] = result; }

    /// <summary>
    /// Method Auto keeps every method and country "All" every country; the page number is clamped
    /// to the pages there are.
    /// </summary>
    public ResultPage Get(int number, bool healthyOnly, ConnectionMethod method, bool sortLatency, string country, ResultSort sort)
    {
        var matching = results.Values.Where(r =>
            (!healthyOnly || ConnectionRules.Visible(r)) &&
            (method == ConnectionMethod.Auto || r.Method == method) &&
            (country == "All" || r.CountryCode == country)).ToArray();
        var ordered = sortLatency ? Lowest(matching, ConnectionRules.Ping) : sort switch
        {
            ResultSort.Ping => Lowest(matching, ConnectionRules.Ping),
            ResultSort.Jitter => Lowest(matching, r => r.Metrics?.JitterMs),
            ResultSort.Loss => Lowest(matching, r => r.Metrics?.PacketLossPercent),
            ResultSort.Download => Lowest(matching, r => -r.Metrics?.DownloadMbps),
            ResultSort.Upload => Lowest(matching, r => -r.Metrics?.UploadMbps),
            _ => Ranking.Order(matching),
        };
        var pageCount = Math.Max(1, (matching.Length + PageSize - 1) / PageSize);
        var page = Math.Clamp(number, 1, pageCount);
        return new ResultPage(page, pageCount, matching.Length, ordered.Skip((page - 1) * PageSize).Take(PageSize).ToArray());
    }

    // Lowest value first; results without the value go last.
    private static IEnumerable<ScanResult> Lowest(IEnumerable<ScanResult> results, Func<ScanResult, double?> value) =>
        results.OrderBy(r => value(r) is null).ThenBy(r => value(r));
}
