/*
 * Starts an engine executable as a hidden child process, discards its output, and lets callers
 * wait until it accepts connections on a loopback port or ends. The lease owns the Process:
 * callers start it, await WaitReadyAsync, may await ExitCodeAsync, and dispose it to kill the
 * whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace VellaRen.Core;

/// <summary>
/// One engine process started without a window. Disposing it ends the process and its children.
/// </summary>
public sealed class ProcessLease : IDisposable
{
    private readonly Process process;

    private ProcessLease(Process process) => this.process = process;

    public bool Running => !process.HasExited;

    public static ProcessLease Start(string file, IEnumerable<string> args)
    {
        // The working directory is the executable's own folder, so relative paths the engine opens
        // resolve beside it.
        var info = new ProcessStartInfo(file)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(file)!
        };
        // ArgumentList passes each value as one argument even when it contains spaces.
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info) ?? throw new InvalidOperationException("Engine could not start");
        // Engine output is drained and dropped so a full pipe never blocks the engine.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return new ProcessLease(process);
    }

    /// <summary>
    /// Returns once 127.0.0.1:port accepts a connection; throws when the process exits first or
    /// after 10 seconds.
    /// </summary>
    public async Task WaitReadyAsync(int port, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            if (process.HasExited) throw new InvalidOperationException("Engine stopped during startup");
            try
            {
                using var client = new TcpClient();
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each connect attempt stops after 500 ms; that timeout is swallowed below, while
                // cancellation of ct propagates.
                attempt.CancelAfter(500);
                await client.ConnectAsync(IPAddress.Loopback, port, attempt.Token);
                return;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            catch (SocketException) { }
            // The deadline is checked only after a failed attempt, so the final attempt can end up
            // to about 600 ms past 10 seconds.
            if (DateTime.UtcNow >= deadline) throw new TimeoutException("Engine did not start in time");
            await Task.Delay(100, ct);
        }
    }

    public async Task<int> ExitCodeAsync(CancellationToken ct)
    {
        await process.WaitForExitAsync(ct);
        return process.ExitCode;
    }

    public void Dispose()
    {
        // Kill(true) ends the children too; errors from a process that exits in between are
        // ignored.
        try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(5000); } }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        process.Dispose();
    }
}
