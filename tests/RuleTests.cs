using System.Net;
using System.Security.Cryptography;
using System.Text;
using VellaRen.Core;

namespace VellaRen.Tests;

public class RuleTests
{
    [Fact]
    public void ParseLineReadsEachProtocolAndMarksTheRest()
    {
        var vmess = "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"ps\":\"Frankfurt\",\"add\":\"vm.example\",\"port\":\"8080\",\"id\":\"a\"}"));
        var parsed = new[]
        {
            vmess,
            "vless://id@vl.example:443?type=ws#Vless%20one",
            "trojan://pass@tr.example:8443#Trojan",
            "ss://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("aes-256-gcm:pw")) + "@ss.example:8388#Shadow",
        }.Select(line => SubscriptionParser.ParseLine(line, "Sub1")).ToArray();
        Assert.Equal(
            [("Frankfurt", "vmess", "vm.example", 8080), ("Vless one", "vless", "vl.example", 443), ("Trojan", "trojan", "tr.example", 8443), ("Shadow", "ss", "ss.example", 8388)],
            parsed.Select(n => (n.Name, n.Protocol, n.Host, n.Port)));
        Assert.All(parsed, n => Assert.True(n.Supported && n.Source == "Sub1" && n.Id == Node.Hash(n.Raw)));

        var other = SubscriptionParser.ParseLine("hysteria2://pw@h.example:443#H", "Sub1");
        Assert.Equal(("hysteria2", false), (other.Protocol, other.Supported));
        Assert.Equal("Invalid configuration", SubscriptionParser.ParseLine("vmess://not-json", "Sub1").Name);
        Assert.Equal("Invalid configuration", SubscriptionParser.ParseLine("just text", "Sub1").Name);
    }

    [Fact]
    public void TlsServerNameFallsBackToTheHostWhenSniIsEmpty()
    {
        var vmess = "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"add\":\"vm.example\",\"port\":\"443\",\"id\":\"a\",\"tls\":\"tls\",\"sni\":\"\"}"));
        string ServerName(string link) => System.Text.Json.Nodes.JsonNode.Parse(XrayConfig.Build(SubscriptionParser.ParseLine(link, "Sub1"), 1080))!
            ["outbounds"]![0]!["streamSettings"]!["tlsSettings"]!["serverName"]!.ToString();
        Assert.Equal("vm.example", ServerName(vmess));
        Assert.Equal("vl.example", ServerName("vless://id@vl.example:443?security=tls&sni=#V"));
    }

    [Fact]
    public async Task SubscriptionKeepsSavedCopyOnNotModifiedAndOnUnsupportedResponse()
    {
        var responses = new Queue<Func<HttpRequestMessage, HttpResponseMessage>>();
        responses.Enqueue(_ =>
        {
            var ok = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("trojan://p@tr.example:443#A") };
            ok.Headers.ETag = new("\"v1\"");
            return ok;
        });
        responses.Enqueue(request => new HttpResponseMessage(request.Headers.IfNoneMatch.ToString() == "\"v1\"" ? HttpStatusCode.NotModified : HttpStatusCode.OK));
        responses.Enqueue(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("hysteria2://p@h.example:443#B") });
        var store = new LocalStore(Temp.Folder());
        using var manager = new SubscriptionManager(store, new LocalHandler(request => responses.Dequeue()(request)));
        var source = SubscriptionManager.Sources[0];

        Assert.Equal("A", Assert.Single((await manager.RefreshSourceAsync(source, true, default)).Nodes).Name);
        var notModified = await manager.RefreshSourceAsync(source, true, default);
        Assert.Equal(("A", null), (Assert.Single(notModified.Nodes).Name, notModified.Status.Error));
        var unsupported = await manager.RefreshSourceAsync(source, true, default);
        Assert.Equal("A", Assert.Single(unsupported.Nodes).Name);
        Assert.NotNull(unsupported.Status.Error);
        Assert.Equal("A", Assert.Single(new SubscriptionManager(store, new LocalHandler(_ => throw new HttpRequestException())).Nodes).Name);
    }

    [Fact]
    public async Task ShippedCountryDatabaseMapsBothFamilies()
    {
        var lookup = new CountryLookup(AppContext.BaseDirectory);
        var found = await Task.WhenAll(new[] { "8.8.8.8", "77.88.8.8", "193.0.6.139", "2001:4860:4860::8888", "2a02:6b8::feed:ff", "127.0.0.1", "::1" }
            .Select(ip => lookup.FindAsync(IPAddress.Parse(ip))));
        Assert.Equal(["US", "RU", "NL", "US", "RU", "Unknown", "Unknown"], found);
    }

    [Fact]
    public void StoreSealsSecretsAndKeepsHistoryPerNetwork()
    {
        var folder = Temp.Folder();
        var store = new LocalStore(folder);
        store.WriteSecret("sub.bin", "trojan://secret"u8.ToArray());
        Assert.Equal("trojan://secret"u8.ToArray(), new LocalStore(folder).ReadSecret("sub.bin"));
        Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(folder, "sub.bin")));
        Assert.Null(store.ReadSecret("none.bin"));
        var sealedData = File.ReadAllBytes(Path.Combine(folder, "sub.bin"));
        sealedData[^1] ^= 1;
        File.WriteAllBytes(Path.Combine(folder, "sub.bin"), sealedData);
        Assert.ThrowsAny<CryptographicException>(() => store.ReadSecret("sub.bin"));

        var result = new ScanResult("id1", "Node", ConnectionMethod.Method2, "Sub1", "trojan", [new("youtube", true, 40, 3, 3, "")], DateTimeOffset.UtcNow, CountryCode: "DE");
        store.SaveHistory("home-network-0000", ["youtube"], [result]);
        Assert.Equal(("id1", "DE", true), Assert.Single(store.History("home-network-0000", ["youtube"])) is var r ? (r.Id, r.CountryCode, r.FullCoverage) : default);
        Assert.Empty(store.History("office-network-00", ["youtube"]));
        Assert.Empty(store.History("home-network-0000", ["discord"]));
    }
}
