using VellaRen.Core;
using VellaRen.Desktop;

namespace VellaRen.Tests;

public class ResultPagesTests
{
    private static ScanResult Server(string id, string country, double ping, double? jitter, double? loss, double? down, double? up,
        ConnectionMethod method = ConnectionMethod.Method2, string stage = "Complete") =>
        new(id, id, method, "Sub1", "vless", [new("youtube", true, ping, 3, 3, "")], DateTimeOffset.UtcNow, null,
            new LinkMetrics(ping, jitter, loss, down, up, 3, 3), country, null, stage);

    private static ResultPages Filled(int size = 8)
    {
        var pages = new ResultPages(size);
        pages.Apply([
            Server("a", "DE", 50, 9, 1, 10, 2), Server("b", "NL", 80, 3, 0, 40, 1), Server("d", "US", 120, 20, 5, 5, 9),
            Server("c", "Local", 30, null, null, null, null, ConnectionMethod.Method1), Server("cached", "DE", 40, 1, 0, 90, 90, stage: "Cached")]);
        return pages;
    }

    private static string[] Ids(ResultPage page) => page.Items.Select(r => r.Id).ToArray();

    [Fact]
    public void FiltersKeepLatestHealthyResultsOfMethodAndCountry()
    {
        var pages = Filled();
        Assert.Equal(4, pages.Get(1, true, ConnectionMethod.Auto, false, "All", ResultSort.Quality).MatchingCount);
        Assert.Equal(5, pages.Get(1, false, ConnectionMethod.Auto, false, "All", ResultSort.Quality).MatchingCount);
        Assert.Equal(["c"], Ids(pages.Get(1, true, ConnectionMethod.Method1, false, "All", ResultSort.Quality)));
        Assert.Equal(["a"], Ids(pages.Get(1, true, ConnectionMethod.Method2, false, "DE", ResultSort.Quality)));
        pages.Apply([Server("a", "FR", 50, 9, 1, 10, 2)]);
        Assert.Empty(pages.Get(1, true, ConnectionMethod.Auto, false, "DE", ResultSort.Quality).Items);
        Assert.Equal(5, pages.Count);
    }

    [Fact]
    public void EachSortOrdersBestFirstAndUnmeasuredLast()
    {
        var pages = Filled();
        string[] Order(ResultSort sort, bool latency = false) => Ids(pages.Get(1, true, ConnectionMethod.Auto, latency, "All", sort));
        Assert.Equal(["b", "a", "d", "c"], Order(ResultSort.Quality));
        Assert.Equal(["c", "a", "b", "d"], Order(ResultSort.Ping));
        Assert.Equal(["b", "a", "d", "c"], Order(ResultSort.Jitter));
        Assert.Equal(["b", "a", "d", "c"], Order(ResultSort.Loss));
        Assert.Equal(["b", "a", "d", "c"], Order(ResultSort.Download));
        Assert.Equal(["d", "a", "b", "c"], Order(ResultSort.Upload));
        Assert.Equal(["c", "a", "b", "d"], Order(ResultSort.Upload, latency: true));
    }

    [Fact]
    public void PageNumberIsClampedToThePagesThereAre()
    {
        var pages = Filled(3);
        var last = pages.Get(9, true, ConnectionMethod.Auto, false, "All", ResultSort.Ping);
        Assert.Equal((2, 2, 4, "d"), (last.Number, last.PageCount, last.MatchingCount, Assert.Single(last.Items).Id));
        Assert.Equal(1, pages.Get(0, true, ConnectionMethod.Auto, false, "All", ResultSort.Ping).Number);
        pages.SetPageSize(10);
        pages.Clear();
        var empty = pages.Get(3, true, ConnectionMethod.Auto, false, "All", ResultSort.Ping);
        Assert.Equal((1, 1, 0), (empty.Number, empty.PageCount, empty.MatchingCount));
    }
}

public class DiscordPresenceServiceTests
{
    private sealed class TestClient : IDiscordPresenceClient
    {
        public List<(string Details, bool Force)> Published { get; } = [];
        public bool Cleared, Disposed;
        public event Action? Ready;
        public event Action? Unavailable { add { } remove { } }
        public event Action? Acknowledged;
        public void Initialize() { }
        public void Publish(PresencePresentation presentation, bool force) => Published.Add((presentation.Details, force));
        public void Clear() => Cleared = true;
        public void Dispose() => Disposed = true;
        public void RaiseReady() => Ready?.Invoke();
        public void RaiseAcknowledged() => Acknowledged?.Invoke();
    }

    private static readonly DiscordPresenceConfiguration Valid = new("123456789012345678", "vellaren_logo");

    [Fact]
    public async Task PublishesRepublishesOnReadyAndShowsAcknowledgement()
    {
        var client = new TestClient();
        await using var service = new DiscordPresenceService(Valid, false, _ => client);
        service.SetEnabled(true);
        service.Update(new PresencePresentation("Connected"));
        await service.FlushAsync();
        Assert.Equal([("Ready to connect", false), ("Connected", false)], client.Published);
        Assert.Equal("Waiting for Discord", service.Status);

        client.RaiseReady();
        client.RaiseAcknowledged();
        await service.FlushAsync();
        Assert.Equal(("Connected", true), client.Published[^1]);
        Assert.Equal("Shown on Discord", service.Status);

        service.SetEnabled(false);
        await service.FlushAsync();
        Assert.Equal(("Off", true, true), (service.Status, client.Cleared, client.Disposed));
    }

    [Fact]
    public async Task InvalidConfigurationOrPreviewPublishesNothing()
    {
        var created = 0;
        await using var invalid = new DiscordPresenceService(new("", ""), false, _ => { created++; return new TestClient(); });
        await using var preview = new DiscordPresenceService(Valid, true, _ => { created++; return new TestClient(); });
        invalid.SetEnabled(true);
        preview.SetEnabled(true);
        await invalid.FlushAsync();
        await preview.FlushAsync();
        Assert.Equal(("Discord activity unavailable", "Not shown during previews", 0), (invalid.Status, preview.Status, created));
    }
}
