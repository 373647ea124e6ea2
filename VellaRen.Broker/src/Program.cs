/*
 * Starts the broker either as a Windows service or as an elevated process bound to an owner SID
 * and a parent process ID. A machine-wide mutex lets only one engine run at a time.
 */
using System.ServiceProcess;
using System.Security.Principal;

namespace VellaRen.Broker;

internal static class Program
{
    public static void Main(string[] args)
    {
        // This check is answered before the mutex is taken, so it still works while an engine is
        // running.
        if (args.Contains("--package-check"))
        {
            Console.WriteLine("Network helper package ready");
            return;
        }

        using var singleton = new Mutex(true, @"Global\VellaRen.Broker.Engine", out var createdNew);
        // A second instance exits silently. The mutex stays held until Main returns, which in
        // service mode is after ServiceBase.Run returns.
        if (!createdNew) return;
        if (args.Contains("--service"))
        {
            ServiceBase.Run(new BrokerService());
            return;
        }

        var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
        if (!principal.IsInRole(WindowsBuiltInRole.Administrator)) return;

        var ownerIndex = Array.IndexOf(args, "--owner-sid");
        var parentIndex = Array.IndexOf(args, "--parent");
        // Each flag needs a following value, and --parent must parse as an int. Otherwise the
        // process exits without running.
        if (ownerIndex < 0 || parentIndex < 0 || ownerIndex + 1 >= args.Length ||
            parentIndex + 1 >= args.Length ||
            !int.TryParse(args[parentIndex + 1], out var parentId)) return;

        using var runtime = new BrokerRuntime(args[ownerIndex + 1], parentId);
        runtime.RunAsync(CancellationToken.None).GetAwaiter().GetResult();
    }
}

internal sealed class BrokerService : ServiceBase
{
    private readonly CancellationTokenSource lifetime = new();
    private BrokerRuntime? runtime;
    private Task? runTask;

    public BrokerService()
    {
        ServiceName = "VellaRenBroker";
        CanStop = true;
    }

    protected override void OnStart(string[] args)
    {
        runtime = new BrokerRuntime(null, null);
        // Runs on the thread pool so OnStart returns promptly. In service mode, owner and parent
        // are both null.
        runTask = Task.Run(() => runtime.RunAsync(lifetime.Token));
    }

    protected override void OnStop()
    {
        // Asks for 30 extra seconds, then waits for the cancelled run to finish before disposing
        // the runtime.
        RequestAdditionalTime(30000);
        lifetime.Cancel();
        if (runTask != null)
            try { runTask.GetAwaiter().GetResult(); }
            catch (OperationCanceledException) { }
        runtime?.Dispose();
    }
}
