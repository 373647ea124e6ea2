using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using VellaRen.Broker;
using VellaRen.Core;

namespace VellaRen.Tests;

// Runs apart from the other tests: the client allows the helper's first ping only 400 ms, which a
// busy test host can overrun.
[CollectionDefinition(nameof(BrokerTests), DisableParallelization = true)]
public class BrokerTestsCollection;

[Collection(nameof(BrokerTests))]
public class BrokerTests
{
    [Fact]
    public void PackageCheckAnswersReady() =>
        Assert.Equal(("Network helper package ready", 0), Temp.Run("VellaRen.Broker", "--package-check"));

    [Fact]
    public async Task RuntimeAnswersPingStopAndFailuresAndKeepsServing()
    {
        using var runtime = new BrokerRuntime(null, null);
        Assert.Equal(new BrokerResponse(true, "Ready", false), await runtime.HandleAsync(new("ping"), default));
        // No engines ship with the repository, so starting one fails with its reason.
        Assert.Equal(new BrokerResponse(false, "Missing engine: zapret/winws.exe"), await runtime.HandleAsync(new("zapret", ["youtube"], "general"), default));
        Assert.False((await runtime.HandleAsync(new("restart"), default)).Success);
        Assert.True((await runtime.HandleAsync(new("stop"), default)).Success);
        Assert.True((await runtime.HandleAsync(new("ping"), default)).Success);
    }

    [Fact]
    public async Task ClientPingsAgainAfterTheHelperStopsAnswering()
    {
        var commands = new List<string>();
        NamedPipeServerStream Listen() => new("VellaRen.Broker.v1", PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        // Plays the helper for the given number of requests, then goes away. Like the helper, it
        // listens again as soon as a request arrives, so the client's next request finds the pipe open.
        async Task Serve(int requests)
        {
            NamedPipeServerStream? next = Listen();
            for (var i = 0; i < requests; i++)
            {
                using var pipe = next!;
                await pipe.WaitForConnectionAsync();
                next = i + 1 < requests ? Listen() : null;
                using var reader = new StreamReader(pipe, leaveOpen: true);
                using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                commands.Add(JsonSerializer.Deserialize<BrokerRequest>((await reader.ReadLineAsync())!, LocalStore.Json)!.Command);
                await writer.WriteLineAsync(JsonSerializer.Serialize(new BrokerResponse(true, "OK"), LocalStore.Json));
            }
        }
        // One exchange outside the client readies the pipe and JSON code on both sides, so the
        // client's 400 ms first ping does not also pay for their cold start.
        var warming = Serve(1);
        using (var pipe = new NamedPipeClientStream(".", "VellaRen.Broker.v1", PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await pipe.ConnectAsync();
            using var reader = new StreamReader(pipe, leaveOpen: true);
            using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(new BrokerRequest("ping")));
            JsonSerializer.Deserialize<BrokerResponse>((await reader.ReadLineAsync())!, LocalStore.Json);
        }
        await warming;
        commands.Clear();
        using var client = new BrokerClient(Temp.Folder());
        var serving = Serve(2);
        await client.SendAsync(new("tun"), default);
        await serving;
        // Nothing answers the pipe now, so connecting times out.
        await Assert.ThrowsAnyAsync<Exception>(() => client.SendAsync(new("tun"), default));
        serving = Serve(2);
        await client.SendAsync(new("stop"), default);
        Assert.Equal(["ping", "tun", "ping", "stop"], commands);
    }

    [Fact]
    public async Task RelayForwardsListedNamesAndRefusesOthers()
    {
        using var upstream = new LocalHttp();
        var port = LocalHttp.FreePort();
        using var relay = new SelectedDnsRelay(["discord.com"], new Uri(upstream.Url("/dns-query")), port);
        using var client = new UdpClient();
        async Task<byte[]> Ask(string name)
        {
            var query = new List<byte> { 0x12, 0x34, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var label in name.Split('.')) { query.Add((byte)label.Length); query.AddRange(Encoding.ASCII.GetBytes(label)); }
            query.AddRange([0, 0, 1, 0, 1]);
            await client.SendAsync(query.ToArray(), new IPEndPoint(IPAddress.Loopback, port));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            return (await client.ReceiveAsync(timeout.Token)).Buffer;
        }
        var listed = await Ask("Media.Discord.com");
        Assert.Equal((0x12, 0x34, 0, 1), (listed[0], listed[1], listed[3] & 15, listed[7]));
        Assert.Equal([192, 0, 2, 5], listed[^4..]);
        var other = await Ask("example.org");
        Assert.Equal((5, 0), (other[3] & 15, other[7]));
    }
}
