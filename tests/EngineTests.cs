using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using VellaRen.Broker;
using VellaRen.Core;

namespace VellaRen.Tests;

/// <summary>Runs the stand-in proxy engine (stubs/xray, handing on to v2ray) against a local v2ray server.</summary>
public class EngineTests
{
    [Fact]
    public async Task SessionPingsLocalEndpointThroughLocalServer()
    {
        var root = Temp.Folder();
        Directory.CreateDirectory(Path.Combine(root, "engines", "xray"));
        var engine = Path.Combine(root, "engines", "xray", "xray.exe");
        File.Copy(Temp.RepositoryFile("stubs/xray/xray.exe"), engine);
        File.WriteAllText(Path.Combine(root, "engines", "manifest.json"),
            $"{{\"xray/xray.exe\":\"{Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(engine)))}\"}}");

        var id = Guid.NewGuid().ToString();
        var serverPort = LocalHttp.FreePort();
        var serverConfig = Path.Combine(root, "server.json");
        File.WriteAllText(serverConfig, $$"""
            {"inbounds":[{"listen":"127.0.0.1","port":{{serverPort}},"protocol":"vmess","settings":{"clients":[{"id":"{{id}}","alterId":0} ] } } ],
             "outbounds":[{"protocol":"freedom"}]}
            """);
        using var server = ProcessLease.Start("/usr/bin/v2ray", ["-config", serverConfig]);
        await server.WaitReadyAsync(serverPort, default);

        using var web = new LocalHttp();
        var link = "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{{\"ps\":\"local\",\"add\":\"127.0.0.1\",\"port\":\"{serverPort}\",\"id\":\"{id}\",\"aid\":\"0\",\"net\":\"tcp\"}}"));
        using var session = await XraySession.StartAsync(SubscriptionParser.ParseLine(link, "Test"), root, Path.Combine(root, "runtime"), default);
        var metrics = await new LinkTests().PingAsync(session.Port, default, [web.Url("/generate_204")]);
        Assert.True(session.Running);
        Assert.Equal((3, 3), (metrics.ProbesSent, metrics.ProbesReceived));

        // The UDP loss probe asks a local DNS server through the proxy; it refuses every name, and
        // each refusal answers its query.
        var dnsPort = LocalHttp.FreePort();
        using var dns = new SelectedDnsRelay([], null, dnsPort);
        var udp = await LinkTests.UdpLossAsync(session.Port, default, IPAddress.Loopback, dnsPort, 5);
        Assert.Equal((5, 5), (udp.Sent, udp.Received));
        // Without a proxy to ask, the quality measurement still ends, with UDP reported unavailable.
        var unavailable = await new LinkTests().QualityAsync(LocalHttp.FreePort(), metrics, default, speed: false);
        Assert.Equal((0, "UDP measurement unavailable"), (unavailable.UdpSent, unavailable.UdpNote));
    }
}
