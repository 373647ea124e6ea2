/*
 * Reaches a privileged helper process over a named pipe, sending one JSON request line per
 * connection and reading one JSON response line. EnsureAsync first pings a shared pipe name, then
 * a per-user name, and failing both launches VellaRen.Broker.exe elevated and polls until it
 * answers. SendAsync requires that setup and sends one request at a time. A failed exchange clears
 * the ready flag, so the next call repeats the discovery.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace VellaRen.Core;

public sealed class BrokerClient(string baseDir) : IBrokerClient
{
    /// <summary>
    /// gate lets one request use the pipe at a time; initialization keeps concurrent EnsureAsync
    /// callers from probing or launching the helper in parallel.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly SemaphoreSlim initialization = new(1, 1);
    private Process? startedHelper;
    private string pipeName = "VellaRen.Broker.v1";
    private bool ready;

    /// <summary>
    /// The SID's hash gives each Windows user account its own pipe name.
    /// </summary>
    public static string PortablePipe(string sid) => $"VellaRen.Broker.v1.{Node.Hash(sid)[..16]}";

    public async Task EnsureAsync(CancellationToken ct)
    {
        await initialization.WaitAsync(ct);
        try
        {
            await EnsureCoreAsync(ct);
        }
        finally
        {
            initialization.Release();
        }
    }

    private async Task EnsureCoreAsync(CancellationToken ct)
    {
        if (ready)
        {
            return;
        }
        try
        {
            // The catch filter lets the caller's cancellation propagate, while a probe that only
            // timed out after 400 ms falls through to the next step.
            if ((await SendToAsync("VellaRen.Broker.v1", new BrokerRequest("ping"), 400, ct)).Success)
            {
                pipeName = "VellaRen.Broker.v1";
                ready = true;
                return;
            }
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or OperationCanceledException && !ct.IsCancellationRequested)
        {
        }

        // pipeName is set before launching, so the polling below and later requests target the
        // per-user pipe.
        var sid = WindowsIdentity.GetCurrent().User!.Value;
        pipeName = PortablePipe(sid);
        try
        {
            if ((await SendToAsync(pipeName, new BrokerRequest("ping"), 400, ct)).Success)
            {
                ready = true;
                return;
            }
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException or OperationCanceledException && !ct.IsCancellationRequested)
        {
        }

        var helper = Path.Combine(baseDir, "VellaRen.Broker.exe");
        if (!File.Exists(helper))
        {
            throw new FileNotFoundException("Network helper missing. Use the complete published package.");
        }
        // With shell execution, the runas verb asks for elevation; if the user declines,
        // Process.Start throws and that exception reaches the caller.
        var info = new ProcessStartInfo(helper)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };
        info.ArgumentList.Add("--owner-sid");
        info.ArgumentList.Add(sid);
        info.ArgumentList.Add("--parent");
        info.ArgumentList.Add(Environment.ProcessId.ToString());
        // A helper this instance started earlier and that is still running is reused instead of
        // launched again.
        if (startedHelper is null || startedHelper.HasExited)
        {
            startedHelper?.Dispose();
            startedHelper = Process.Start(info) ?? throw new InvalidOperationException("Network helper could not start");
        }
        // Up to 100 attempts, each a ping of at most 350 ms plus a 200 ms pause, give the helper
        // roughly 20 to 55 seconds to answer.
        for (var i = 0; i < 100; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (startedHelper.HasExited && startedHelper.ExitCode != 0)
            {
                throw new InvalidOperationException("Network helper could not start");
            }
            // Unlike the earlier probes, UnauthorizedAccessException is not caught here and ends
            // the wait.
            try
            {
                if ((await SendToAsync(pipeName, new BrokerRequest("ping"), 350, ct)).Success)
                {
                    ready = true;
                    return;
                }
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or OperationCanceledException && !ct.IsCancellationRequested)
            {
            }
            await Task.Delay(200, ct);
        }
        throw new TimeoutException("Network helper could not start");
    }

    public async Task<BrokerResponse> SendAsync(BrokerRequest request, CancellationToken ct)
    {
        await EnsureAsync(ct);
        await gate.WaitAsync(ct);
        try
        {
            var response = await SendToAsync(pipeName, request, 15000, ct);
            // A reply with Success false becomes an InvalidOperationException carrying its
            // message; this leaves ready set, since the pipe itself worked.
            return response.Success ? response : throw new InvalidOperationException(response.Message);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            // A broken pipe or a helper that no longer answers clears ready, so the next call
            // pings again and may restart the helper.
            ready = false;
            throw;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task StopAsync(CancellationToken ct)
    {
        // Without a confirmed helper there is nothing to stop, so no helper is launched just to
        // stop it.
        if (!ready)
        {
            return;
        }
        try
        {
            await SendAsync(new BrokerRequest("stop"), ct);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException or OperationCanceledException)
        {
            ready = false;
        }
    }

    private static async Task<BrokerResponse> SendToAsync(string name, BrokerRequest request, int timeout, CancellationToken ct)
    {
        // One linked token bounds connect, write and read together, so timeout is the whole
        // exchange's budget, not each step's.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(ct);
        source.CancelAfter(timeout);
        // Identification level lets the helper learn the caller's identity without acting as that
        // user.
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        await pipe.ConnectAsync(timeout, source.Token);
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
        // Both wrappers leave the pipe open, and the writer emits no byte-order mark, so the
        // request line begins directly with JSON.
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
        await writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), source.Token);
        // A null line means the helper closed the pipe before replying.
        return await reader.ReadLineAsync(source.Token) is { } line
            ? JsonSerializer.Deserialize<BrokerResponse>(line, LocalStore.Json) ?? throw new IOException("Invalid helper response")
            : throw new IOException("Network helper disconnected");
    }

    public void Dispose()
    {
        // This releases only the process handle; the helper process itself is not stopped here.
        startedHelper?.Dispose();
        initialization.Dispose();
        gate.Dispose();
    }
}
