using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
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
    }
}
