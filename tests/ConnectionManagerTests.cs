using System.Net;
using VellaRen.Core;

namespace VellaRen.Tests;

public class ConnectionManagerTests
{
    private const string Link = "trojan://secret@203.0.113.7:443?security=tls&sni=example.org#First";

    private static AppSettings ModeA() => new() { Method = ConnectionMethod.Method1, SelectedServices = ["youtube"] };

    private static (ConnectionManager Manager, TestBroker Broker) Create(HttpMessageHandler? internet = null)
    {
        var store = new LocalStore(Temp.Folder());
        var broker = new TestBroker();
        var subscriptions = new SubscriptionManager(store, internet ?? new LocalHandler(_ => new HttpResponseMessage(HttpStatusCode.NotFound)));
        return (new ConnectionManager(AppContext.BaseDirectory, store, subscriptions, broker), broker);
    }

    [Fact]
    public async Task UpdateConnectionsReadsLocalSubscription()
    {
        var (manager, _) = Create(new LocalHandler(request => request.RequestUri!.AbsolutePath.EndsWith("/Sub1.txt")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Link + "\nvless://id@198.51.100.2:8443?type=ws#Second\n") }
            : new HttpResponseMessage(HttpStatusCode.NotFound)));
        await using (manager)
            Assert.Equal(2, await manager.UpdateConnectionsAsync(CancellationToken.None));
    }

    [Fact]
    public async Task ScanWithModeAGivesOneResultPerProfile()
    {
        var (manager, broker) = Create();
        await using var _ = manager;
        var seen = new HashSet<string>();
        manager.Result += r => { lock (seen) seen.Add(r.Id); };
        await manager.ScanAllAsync(ModeA(), ConnectionMethod.Method1);
        Assert.Equal(manager.Profiles.All.Select(p => p.Id).Order(), seen.Order());
        Assert.Equal(ConnectionState.Idle, manager.State);
        Assert.Equal(manager.Profiles.All.Length, broker.Commands.Count(c => c == "zapret"));
    }

    [Fact]
    public async Task ConnectThatFindsNothingFaultsAndDisconnectEndsIdle()
    {
        var (manager, _) = Create();
        await using var _ = manager;
        string? message = null;
        manager.StateChanged += (_, m) => message = m;
        await manager.ConnectAsync(ModeA());
        Assert.Equal((ConnectionState.Faulted, "No matching connection found"), (manager.State, message));
        await manager.DisconnectAsync();
        Assert.Equal((ConnectionState.Idle, "Disconnected"), (manager.State, message));
    }
}
