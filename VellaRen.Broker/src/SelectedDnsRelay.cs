using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;

namespace VellaRen.Broker;

/// <summary>
/// The local name resolver that the scoped DNS rule points the selected domains at. Queries for
/// those domains and their subdomains are forwarded over DNS over HTTPS, past the local network's
/// resolver; every other name is refused.
/// </summary>
internal sealed class SelectedDnsRelay : IDisposable
{
    private readonly string[] domains;
    private readonly Uri upstream;
    private readonly UdpClient socket;
    private readonly HttpClient client = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(5) };
    private readonly CancellationTokenSource stop = new();

    /// <summary>
    /// Throws SocketException when the port on 127.0.0.1 is already taken.
    /// </summary>
    public SelectedDnsRelay(string[] domains, Uri? upstream = null, int port = 53)
    {
        this.domains = domains.Select(d => d.TrimEnd('.').ToLowerInvariant()).ToArray();
        this.upstream = upstream ?? new Uri("https://1.1.1.1/dns-query");
        socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _ = Task.Run(ReceiveAsync);
    }

    private async Task ReceiveAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try { received = await socket.ReceiveAsync(stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException) { return; }
            // A reset from a client that went away ends only that exchange.
            catch (SocketException) { continue; }
            _ = AnswerAsync(received);
        }
    }

    private async Task AnswerAsync(UdpReceiveResult received)
    {
        var query = received.Buffer;
        if (Question(query) is not var (name, end)) return;
        byte[] reply;
        if (!domains.Any(d => name == d || name.EndsWith("." + d, StringComparison.Ordinal))) reply = Reply(query, end, 5);
        else
        {
            try
            {
                using var content = new ByteArrayContent(query);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");
                using var response = await client.PostAsync(upstream, content, stop.Token);
                response.EnsureSuccessStatusCode();
                reply = await response.Content.ReadAsByteArrayAsync(stop.Token);
                if (reply.Length < 12) throw new IOException("Invalid upstream answer");
                // The answer carries the client's own query id.
                reply[0] = query[0]; reply[1] = query[1];
            }
            catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException)
            {
                if (stop.IsCancellationRequested) return;
                reply = Reply(query, end, 2);
            }
        }
        try { await socket.SendAsync(reply, received.RemoteEndPoint); }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// The first question's name in lower case and where the question ends; null for a packet that
    /// is not a readable query.
    /// </summary>
    private static (string Name, int End)? Question(byte[] packet)
    {
        if (packet.Length < 12 || (packet[2] & 0x80) != 0 || (packet[4] << 8 | packet[5]) == 0) return null;
        var labels = new List<string>();
        var i = 12;
        while (i < packet.Length && packet[i] != 0)
        {
            int length = packet[i];
            if (length > 63 || i + 1 + length >= packet.Length) return null;
            labels.Add(Encoding.ASCII.GetString(packet, i + 1, length));
            i += 1 + length;
        }
        // The closing zero, then two bytes of type and two of class.
        if (i + 5 > packet.Length) return null;
        return (string.Join('.', labels).ToLowerInvariant(), i + 5);
    }

    /// <summary>
    /// An answer with no records and the given code (2 server failure, 5 refused).
    /// </summary>
    private static byte[] Reply(byte[] query, int end, int code)
    {
        var reply = query[..end];
        reply[2] = (byte)(0x80 | (query[2] & 0x79));
        reply[3] = (byte)(0x80 | code);
        reply[4] = 0; reply[5] = 1;
        Array.Clear(reply, 6, 6);
        return reply;
    }

    public void Dispose()
    {
        stop.Cancel();
        socket.Dispose();
        client.Dispose();
    }
}
