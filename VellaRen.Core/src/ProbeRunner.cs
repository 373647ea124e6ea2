/*
 * Checks whether selected services are reachable, directly or through a local SOCKS5 proxy, by
 * fetching each service's probe URLs over several rounds. Services are probed concurrently, each
 * with its own HttpClient. Every request gets a six-second budget linked to the caller's token. A
 * Discord gateway URL is tested with a WebSocket handshake instead of HTTP. Per service, the pass
 * count, average time, first-URL timings and last error become one ProbeOutcome.
 */
namespace VellaRen.Core;

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;

public sealed class ProbeRunner
{
    public async System.Threading.Tasks.Task<ProbeOutcome[]> RunAsync(
        string[] serviceIds,
        int? socksPort,
        System.Threading.CancellationToken ct,
        int rounds = 3,
        bool stopOnFailure = false) =>
            await RunCustomAsync(Services.Selected(serviceIds), socksPort, ct, rounds, stopOnFailure);

    public async System.Threading.Tasks.Task<ProbeOutcome[]> RunCustomAsync(
        ServiceSpec[] services,
        int? socksPort,
        System.Threading.CancellationToken ct,
        int rounds = 3,
        bool stopOnFailure = false) =>
            await System.Threading.Tasks.Task.WhenAll(
                services.Select(service => ProbeServiceAsync(service, socksPort, ct, rounds, stopOnFailure)));

    private async System.Threading.Tasks.Task<ProbeOutcome> ProbeServiceAsync(
        ServiceSpec service,
        int? socksPort,
        System.Threading.CancellationToken ct,
        int rounds,
        bool stopOnFailure)
    {
        var passed = 0;
        var total = 0;
        var times = new System.Collections.Generic.List<double>();
        var samples = new System.Collections.Generic.List<double>();
        string? error = null;
        WebProxy? proxy = socksPort is { } port ? new WebProxy("socks5://127.0.0.1:" + port) : null;
        using var handler = new SocketsHttpHandler
        {
            UseProxy = proxy is not null,
            Proxy = proxy,
            AllowAutoRedirect = true,
            ConnectTimeout = System.TimeSpan.FromSeconds(4),
            AutomaticDecompression = DecompressionMethods.All
        };
        // The client timeout matches the per-request budget below, while ConnectTimeout limits
        // connection setup to four seconds.
        using var client = new HttpClient(handler) { Timeout = System.TimeSpan.FromSeconds(6) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
        foreach (var round in System.Linq.Enumerable.Range(0, rounds))
        {
            foreach (var endpoint in service.ProbeUrls)
            {
                ct.ThrowIfCancellationRequested();
                total++;
                // A fresh linked source per endpoint lets the six-second timeout cancel one
                // request, while the caller's token still cancels everything.
                using var timeout = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(System.TimeSpan.FromSeconds(6));
                var watch = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // The gateway speaks WebSocket, so its endpoint is checked by reading the
                    // first message rather than by a GET.
                    if (service.Id == "discord" && endpoint.Contains("gateway.discord.gg", System.StringComparison.Ordinal))
                    {
                        using var ws = new ClientWebSocket();
                        if (proxy is not null) ws.Options.Proxy = proxy;
                        await ws.ConnectAsync(
                            new System.Uri("wss://gateway.discord.gg/?v=10&encoding=json"),
                            timeout.Token);
                        var buffer = new byte[8192];
                        using var hello = new System.IO.MemoryStream();
                        WebSocketReceiveResult frame;
                        do
                        {
                            frame = await ws.ReceiveAsync(new System.ArraySegment<byte>(buffer), timeout.Token);
                            hello.Write(buffer, 0, frame.Count);
                            // Stops once more than 64 KiB have arrived, so an endless fragmented
                            // message fails the probe.
                            if (hello.Length > 64 * 1024)
                            {
                                throw new System.IO.IOException("Unexpected gateway response");
                            }
                        }
                        while (!frame.EndOfMessage);
                        using var document = JsonDocument.Parse(hello.ToArray());
                        // Op 10 is the gateway's hello message; any other op fails the probe.
                        if (document.RootElement.GetProperty("op").GetInt32() != 10)
                        {
                            throw new System.IO.IOException("Gateway handshake failed");
                        }
                        // Abort drops the socket without a close handshake, since only the hello
                        // is needed.
                        ws.Abort();
                    }
                    else
                    {
                        using var response = await client.GetAsync(
                            endpoint,
                            HttpCompletionOption.ResponseHeadersRead,
                            timeout.Token);
                        response.EnsureSuccessStatusCode();
                        using var body = await response.Content.ReadAsStreamAsync(timeout.Token);
                        var chunk = new byte[8192];
                        // Reads a single chunk: one non-empty read shows the body started, without
                        // downloading all of it.
                        if (await body.ReadAsync(chunk, timeout.Token) == 0)
                        {
                            throw new System.IO.IOException("Empty service response");
                        }
                    }
                    passed++;
                    times.Add(watch.Elapsed.TotalMilliseconds);
                    // Only the first URL's timings go into samples, giving one comparable latency
                    // series across rounds.
                    if (endpoint == service.ProbeUrls[0])
                    {
                        samples.Add(watch.Elapsed.TotalMilliseconds);
                    }
                }
                catch (System.OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Only the linked timeout lands here; cancellation by the caller's token is
                    // rethrown.
                    error = "Request timed out";
                }
                catch (HttpRequestException exception)
                {
                    error = exception.StatusCode is { } status
                        ? "Service returned HTTP " + (int)status
                        : "Service request failed: " + exception.HttpRequestError.ToString();
                }
                catch (WebSocketException)
                {
                    error = "Gateway handshake failed";
                }
                catch (Exception exception) when (
                    exception is System.IO.IOException or JsonException or System.InvalidOperationException)
                {
                    error = "Invalid service response";
                }
                // With stopOnFailure, the first failed endpoint ends this loop, and the check
                // after it ends the rounds too.
                if (stopOnFailure && passed < total)
                {
                    break;
                }
            }
            // Even without stopOnFailure, a first round with no passes skips the rest: with 3
            // rounds and 2 failing URLs, total stops at 2 rather than 6.
            if ((stopOnFailure && passed < total) || (round == 0 && passed == 0))
            {
                break;
            }
        }
        // Success needs every attempt to pass. The last error is reported only when some attempt
        // failed, so 5 of 6 passing gives false with that error.
        return new ProbeOutcome(
            service.Id,
            passed == total && total > 0,
            times.Count == 0 ? 0 : times.Average(),
            passed,
            total,
            passed == total ? null : error,
            samples.ToArray());
    }
}
