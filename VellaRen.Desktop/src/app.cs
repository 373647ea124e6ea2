/*
 * Starts the WPF application. It forces en-US culture for new threads and enforces a single
 * instance with a named mutex. It then either runs one headless check selected by a command-line
 * switch and shuts down, or opens the main window. Check runs get a unique mutex name, and some of
 * them turn unhandled UI exceptions into a file and exit code 1.
 */
using System.Windows;
using VellaRen.Core;
namespace VellaRen.Desktop;

public partial class App : Application
{
    /// <summary>
    /// Held for the whole process so the name stays claimed; released in OnExit.
    /// </summary>
    private Mutex? mutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        bool checkRun = e.Args.Any(a =>
            a is "--render-preview" or "--presence-check" or "--ui-regression" or
                 "--smoke" or "--live-check" or "--scan-check" or "--route-check" or
                 "--connection-regression" or "--mode-a-check");
        // A random suffix lets check runs start beside each other and beside a normal instance.
        mutex = new(true, "Local\\VellaRen.Desktop" + (checkRun ? ".Test." + Guid.NewGuid().ToString("N") : ""), out bool owned);
        if (!owned)
        {
            MessageBox.Show("VellaRen is already open.");
            Shutdown();
            return;
        }
        DispatcherUnhandledException += (_, args) =>
        {
            // These runs write the exception to render-error.txt and exit with code 1; every other
            // run shows a message and keeps going.
            if (e.Args.Contains("--render-preview") || e.Args.Contains("--ui-regression") || e.Args.Contains("--connection-regression"))
            {
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "render-error.txt"), args.Exception.ToString());
                args.Handled = true;
                Shutdown(1);
                return;
            }
            MessageBox.Show("Something went wrong. Please try again.", "VellaRen");
            args.Handled = true;
        };
        if (e.Args.Contains("--smoke"))
        {
            // Running the async check on the thread pool and blocking here keeps its continuations
            // off the waiting dispatcher thread.
            Task.Run(() => Smoke.RunAsync(e.Args)).GetAwaiter().GetResult();
            Shutdown();
            return;
        }
        int liveIndex = Array.IndexOf(e.Args, "--live-check");
        // Each of these switches needs a following argument; a switch given last is ignored and
        // startup falls through to the main window. The first matching switch in this order wins.
        if (liveIndex >= 0 && liveIndex + 1 < e.Args.Length)
        {
            Task.Run(() => LiveCheck.RunAsync(e.Args[liveIndex + 1])).GetAwaiter().GetResult();
            Shutdown();
            return;
        }
        int scanIndex = Array.IndexOf(e.Args, "--scan-check");
        if (scanIndex >= 0 && scanIndex + 1 < e.Args.Length)
        {
            Task.Run(() => LiveCheck.ScanAsync(e.Args[scanIndex + 1])).GetAwaiter().GetResult();
            Shutdown();
            return;
        }
        int routeIndex = Array.IndexOf(e.Args, "--route-check");
        if (routeIndex >= 0 && routeIndex + 1 < e.Args.Length)
        {
            Task.Run(() => LiveCheck.RouteAsync(e.Args[routeIndex + 1])).GetAwaiter().GetResult();
            Shutdown();
            return;
        }
        int presenceIndex = Array.IndexOf(e.Args, "--presence-check");
        if (presenceIndex >= 0 && presenceIndex + 1 < e.Args.Length)
        {
            Task.Run(() => PresenceCheck.RunAsync(e.Args[presenceIndex + 1])).GetAwaiter().GetResult();
            Shutdown();
            return;
        }
        int modeAIndex = Array.IndexOf(e.Args, "--mode-a-check");
        if (modeAIndex >= 0 && modeAIndex + 1 < e.Args.Length)
        {
            Task.Run(() => ModeACheck.RunAsync(e.Args[modeAIndex + 1])).GetAwaiter().GetResult();
            Shutdown();
            return;
        }
        MainWindow window = new();
        MainWindow = window;
        window.Show();
        if (e.Args.Contains("--preview")) window.PreviewMode = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        mutex?.Dispose();
        base.OnExit(e);
    }
}
