/*
 * Measures latency, jitter, UDP loss and throughput of a network path, either direct or through a
 * SOCKS5 proxy listening on a loopback port. InitialPingAsync runs one round of PingAsync under an
 * overall deadline. PingAsync times HTTP GETs and passes the samples to Jitter. QualityAsync
 * starts from an earlier result, adds UDP figures from UdpLossAsync, then optionally a capped
 * download and a short upload. ProfileMetrics builds a result from probe outcomes already
 * gathered. Each network method creates its own HttpClient through Client, so calls share no
 * connection state.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;

namespace VellaRen.Core;

public sealed class LinkTests
{
    public static readonly string[] PingUrls =
    [
        "https://www.gstatic.com/generate_204",
        "https://cp.cloudflare.com/generate_204",
    ];

    /// <summary>
    /// Mean absolute difference between consecutive samples, or null below two samples; for
    /// example, 10, 14, 11 gives (4 + 3) / 2 = 3.5.
    /// </summary>
    public static double? Jitter(IReadOnlyList<double> times)
        => times.Count >= 2 ? Enumerable.Range(1, times.Count - 1).Average(i => Math.Abs(times[i] - times[i - 1])) : null;

    public static LinkMetrics ProfileMetrics(ProbeOutcome[] outcomes)
    {
        // An outcome with three or more samples loses its first one as warm-up, while shorter ones
        // keep all samples; null sample arrays count as empty.
        var steady = outcomes.Select(o => (o.Samples ?? []).Length >= 3 ? o.Samples![1..] : (o.Samples ?? [])).ToArray();
        var latencies = steady.SelectMany(s => s).ToArray();
        // Jitter is taken per outcome and then averaged, so no difference spans two outcomes, and
        // outcomes with fewer than two steady samples contribute nothing.
        var jitters = steady.Select(Jitter).Where(j => j is not null).Select(j => j!.Value).ToArray();
        return new LinkMetrics(
            latencies.Length is 0 ? null : latencies.Average(),
            jitters.Length is 0 ? null : jitters.Average(),
            null, null, null,
            outcomes.Sum(o => o.Total), outcomes.Sum(o => o.Passed), 0, 0,
            "UDP and bandwidth measurements unavailable for this connection");
    }

    /// <summary>
    /// Without a port the proxy is switched off entirely. The infinite client timeout leaves each
    /// caller to set its own deadline through linked tokens.
    /// </summary>
    private static HttpClient Client(int? port) => new(new SocketsHttpHandler
    {
        Proxy = port is null ? null : new WebProxy("socks5://127.0.0.1:" + port),
        UseProxy = port is not null,
        ConnectTimeout = TimeSpan.FromSeconds(3),
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
    }) { Timeout = Timeout.InfiniteTimeSpan };

    public async Task<LinkMetrics> InitialPingAsync(int? port, CancellationToken ct, string[]? endpoints = null)
    {
        // The linked source fires on caller cancellation or after ConnectionRules.InitialTimeout,
        // whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(ConnectionRules.InitialTimeout);
        try
        {
            return await PingAsync(port, deadline.Token, endpoints, 1);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the deadline reaches here, because the filter lets caller cancellation
            // propagate; the result records one attempt and no successes.
            return new LinkMetrics(null, null, null, null, null, 1, 0, 0, 0);
        }
    }

    public async Task<LinkMetrics> PingAsync(int? port, CancellationToken ct, string[]? endpoints = null, int rounds = 3)
    {
        using var client = Client(port);
        var times = new List<double>();
        var attempts = 0;
        string? chosen = null;
        // Endpoints are tried in order, and the loop stops at the first one that yields any timed
        // success.
        foreach (var endpoint in endpoints ?? PingUrls)
        {
            for (var round = 0; round < rounds; round++)
            {
                ct.ThrowIfCancellationRequested();
                attempts++;
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                attemptCts.CancelAfter(TimeSpan.FromSeconds(3));
                // The first round also pays for connecting, while later rounds on the same client
                // can reuse the connection, which is why the first of three or more samples is
                // skipped below.
                var watch = Stopwatch.StartNew();
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
                    request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptCts.Token);
                    // A non-success status abandons this endpoint without recording a time.
                    if (!response.IsSuccessStatusCode) break;
                    if (response.StatusCode != HttpStatusCode.NoContent)
                    {
                        using var body = await response.Content.ReadAsStreamAsync(attemptCts.Token);
                        var buffer = new byte[2048];
                        // For a reply other than 204, at least one body byte must arrive unless
                        // the declared length is zero; an empty body of unknown or nonzero length
                        // abandons the endpoint.
                        if (await body.ReadAsync(buffer, attemptCts.Token) is 0 && response.Content.Headers.ContentLength != 0) break;
                    }
                    times.Add(watch.Elapsed.TotalMilliseconds);
                    chosen = endpoint;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
                catch (HttpRequestException) { }
                // Timeouts and request errors land here: if nothing has succeeded yet, the
                // remaining rounds for this endpoint are skipped, and after a success a failure
                // only costs that sample.
                if (times.Count is 0) break;
            }
            if (chosen is not null) break;
        }
        // Three successes of 120, 40 and 44 ms leave 40 and 44, giving a latency of 42 and a
        // jitter of 4.
        var steady = times.Count >= 3 ? times.Skip(1).ToArray() : times.ToArray();
        var latency = times.Count is 0 ? (double?)null : steady.Average();
        var jitter = Jitter(steady);
        return new LinkMetrics(latency, jitter, null, null, null, attempts, times.Count, 0, 0);
    }

    public async Task<LinkMetrics> QualityAsync(int? port, LinkMetrics initial, CancellationToken ct, bool speed = true, string? downloadUrl = null, string? uploadUrl = null)
    {
        // A proxy that refuses UDP or cannot be reached leaves UDP unmeasured, not the whole result.
        (int Sent, int Received, double? Jitter) probe = (0, 0, null);
        // UDP is probed only through the proxy, so a direct path reports zero sent and received.
        try { if (port is not null) probe = await UdpLossAsync(port.Value, ct); }
        catch (Exception e) when (e is SocketException or IOException) { }
        // Loss is null rather than 100 when nothing returns, so total UDP failure reads as
        // unavailable; 20 sent and 18 received gives 10 percent. A measured UDP jitter replaces
        // the HTTP jitter.
        var value = initial with { UdpSent = probe.Sent, UdpReceived = probe.Received, PacketLossPercent = probe.Received is 0 ? null : 100.0 * (probe.Sent - probe.Received) / probe.Sent, JitterMs = probe.Jitter ?? initial.JitterMs, UdpNote = probe.Received is 0 ? "UDP measurement unavailable" : "UDP DNS probe sample" };
        if (!speed) return value;
        using var client = Client(port);
        string? note = null; double? down = null, up = null;
        const int downloadLimit = 4 * 1024 * 1024;
        long downloaded = 0;
        // Timing starts before the request, so the rate includes request latency.
        var download = Stopwatch.StartNew();
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(8));
            using var request = new HttpRequestMessage(HttpMethod.Get, downloadUrl ?? "https://speed.cloudflare.com/__down?bytes=4194304");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            response.EnsureSuccessStatusCode();
            using var body = await response.Content.ReadAsStreamAsync(cts.Token);
            var buffer = new byte[64 * 1024];
            // Each read asks for at most what remains below 4 MiB, so the count never passes the
            // cap; an eight-second timeout keeps whatever was read.
            int read;
            while (downloaded < downloadLimit && (read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, downloadLimit - downloaded)), cts.Token)) > 0) downloaded += read;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        catch (HttpRequestException) { }
        catch (IOException) { }
        // Below 64 KiB no rate is reported; 4,194,304 bytes in 2 seconds gives about 16.8 Mbps.
        if (downloaded >= 65536) down = downloaded * 8.0 / download.Elapsed.TotalSeconds / 1e6;

        // Upload endpoints are tried in order until one accepts the payload.
        var endpoints = uploadUrl is null ? new[] { "https://speed.cloudflare.com/__up", "https://ams.speedtest.clouvider.net/backend/empty.php" } : new[] { uploadUrl };
        foreach (var endpoint in endpoints)
        {
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(6));
                // A 256 KiB random payload, whose bytes compression along the path cannot shrink.
                var payload = new byte[256 * 1024];
                Random.Shared.NextBytes(payload);
                var upload = Stopwatch.StartNew();
                using var content = new ByteArrayContent(payload);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                using var response = await client.PostAsync(endpoint, content, cts.Token);
                response.EnsureSuccessStatusCode();
                // Timing runs until the response arrives; 262,144 bytes in 0.5 seconds gives about
                // 4.2 Mbps.
                up = payload.Length * 8.0 / upload.Elapsed.TotalSeconds / 1e6;
                // Clears any note left by an endpoint that failed earlier.
                note = null;
                break;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                note = "Upload measurement timed out";
            }
            catch (HttpRequestException ex)
            {
                // A status code means the server answered with an error, and none means the
                // connection itself failed; the last failing endpoint's note stays.
                note = ex.StatusCode is not null ? "Upload test endpoint refused the request" : "Upload test endpoint unavailable";
            }
        }
        return value with { DownloadMbps = down, UploadMbps = up, UploadNote = note };
    }

    /// <summary>
    /// The TCP control connection stays open for the whole probe, because under SOCKS5 the UDP
    /// association lasts only as long as it does.
    /// </summary>
    public static async Task<(int Sent, int Received, double? Jitter)> UdpLossAsync(int socksPort, CancellationToken ct, IPAddress? destination = null, int destinationPort = 53, int samples = 20)
    {
        destination ??= IPAddress.Parse("1.1.1.1");
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, socksPort, ct);
        var stream = tcp.GetStream();
        // Greeting: version 5 offering one method, no authentication; the two-byte method reply is
        // read to keep the exchange in step.
        await stream.WriteAsync(new byte[] { 5, 1, 0 }, ct);
        var method = new byte[2];
        await stream.ReadExactlyAsync(method, ct);
        // UDP ASSOCIATE request carrying an unspecified IPv4 address and port.
        await stream.WriteAsync(new byte[] { 5, 3, 0, 1, 0, 0, 0, 0, 0, 0 }, ct);
        var response = new byte[10];
        await stream.ReadExactlyAsync(response, ct);
        // Reply byte 1 is the status, and QualityAsync absorbs this IOException.
        if (response[1] is not 0) throw new IOException("SOCKS UDP ASSOCIATE failed");
        // The relay port is read big-endian from reply bytes 8 and 9, and the reply's address is
        // replaced by loopback.
        var relay = new IPEndPoint(IPAddress.Loopback, BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(8)));
        using var udp = new UdpClient(0, AddressFamily.InterNetwork);
        using var escape = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The four-second cap applies only to the reader; sending and waiting below use the
        // caller's token.
        escape.CancelAfter(TimeSpan.FromSeconds(4));
        var token = escape.Token;
        // The sender and the reader both touch these maps, so every write happens under
        // lock(times).
        var times = new Dictionary<ushort, long>();
        var received = new Dictionary<ushort, double>();
        var reader = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var result = await udp.ReceiveAsync(token);
                    var data = result.Buffer;
                    // Only unfragmented datagrams from the relay with room for a header are
                    // accepted.
                    if (!result.RemoteEndPoint.Equals(relay) || data.Length < 12 || data[2] != 0) continue;
                    // Header length follows ATYP: 10 for IPv4, 22 for IPv6, 7 plus the name length
                    // for a domain, and -1 for anything else.
                    var offset = data[3] == 1 ? 10 : data[3] == 4 ? 22 : data[3] == 3 ? 7 + data[4] : -1;
                    // The top bit of the DNS flags byte marks a response, so echoed queries are
                    // ignored.
                    if (offset < 0 || data.Length < offset + 4 || (data[offset + 2] & 128) is 0) continue;
                    var id = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(offset));
                    // Only ids actually sent count, and TryAdd keeps the first reply per id, so
                    // duplicates cannot inflate the total.
                    lock (times) if (times.TryGetValue(id, out var start)) received.TryAdd(id, Stopwatch.GetElapsedTime(start).TotalMilliseconds);
                }
                catch (OperationCanceledException) { break; }
            }
        }, token);
        for (ushort index = 0; index < samples; index++)
        {
            ct.ThrowIfCancellationRequested();
            var id = (ushort)(1000 + index);
            var query = new List<byte>();
            // DNS header: the first two bytes are the id, flags 0x0100 ask for recursion, and
            // there is one question. The SOCKS UDP header (RSV, FRAG, ATYP=IPv4) goes in front of
            // it with the packet below.
            query.AddRange(new byte[] { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
            // The name is encoded as length-prefixed labels.
            foreach (var label in "one.one.one.one".Split('.')) { query.Add((byte)label.Length); query.AddRange(Encoding.ASCII.GetBytes(label)); }
            // A zero label ends the name, followed by type 1 and class 1.
            query.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            // SOCKS UDP header: two reserved zero bytes, FRAG 0, ATYP 1, address, then port. The
            // byte swap followed by BitConverter gives network order on little-endian machines, so
            // 53 is written as 00 35.
            var packet = new List<byte> { 0, 0, 0, 1 }; packet.AddRange(destination.GetAddressBytes()); packet.AddRange(BitConverter.GetBytes((ushort)((destinationPort >> 8) | (destinationPort << 8)))); packet.AddRange(query);
            // The start time is stored before sending so that a fast reply finds its id.
            lock (times) times[id] = Stopwatch.GetTimestamp();
            await udp.SendAsync(packet.ToArray(), relay, ct);
            // With 100 ms spacing, 20 samples take about two seconds.
            await Task.Delay(100, ct);
        }
        // A grace period for late replies.
        await Task.Delay(750, ct);
        escape.Cancel();
        // Closing the socket also ends any pending receive.
        udp.Close();
        try { await reader; } catch (OperationCanceledException) { }
        // Reply times are ordered by id, which is send order, before jitter is taken; the sent
        // count is always the requested sample count.
        return (samples, received.Count, Jitter(received.OrderBy(k => k.Key).Select(k => k.Value).ToArray()));
    }
}
