/*
 * Records which network adapter named VellaRen belongs to the TUN engine and later clears its
 * routes and DNS settings. Track runs after the engine creates the adapter and writes the
 * adapter's GUID and IPv4 interface index to a JSON marker. Owns compares an adapter's GUID with
 * that marker. Restore uses the marker to find the same adapter and resets it through a hidden
 * PowerShell process, deleting the marker only when no matching adapter is found.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace VellaRen.Broker;

internal sealed class TunCleanup(string runtimeDir)
{
    private readonly string runtimeDir = runtimeDir;
    private string Marker => Path.Combine(runtimeDir, "owned-tun.json");

    public bool Owns(NetworkInterface adapter)
    {
        // With no marker, or one that is not valid JSON, no adapter is owned.
        if (!File.Exists(Marker)) return false;
        try
        {
            var marker = JsonSerializer.Deserialize<AdapterMarker>(File.ReadAllText(Marker));
            // Braces are trimmed and the GUID reparsed so both sides use the same lowercase
            // hyphenated form, e.g. {ABC...} matches abc....
            return Guid.TryParse(adapter.Id.Trim('{', '}'), out var id)
                && marker?.Id == id.ToString();
        }
        catch (JsonException) { return false; }
    }

    public void Track()
    {
        // The adapter is matched by its fixed name "VellaRen"; it throws if the engine has not
        // created it yet.
        var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == "VellaRen")
            ?? throw new InvalidOperationException("TUN engine started but its adapter is missing");
        var marker = new AdapterMarker(Guid.Parse(adapter.Id.Trim('{', '}')).ToString(),
            adapter.GetIPProperties().GetIPv4Properties().Index);
        File.WriteAllText(Marker, JsonSerializer.Serialize(marker));
    }

    private sealed record AdapterMarker(string Id, int Index);

    public void Restore()
    {
        if (!File.Exists(Marker)) return;
        try
        {
            var marker = JsonSerializer.Deserialize<AdapterMarker>(File.ReadAllText(Marker));
            // Both the fixed name and the recorded GUID must match, so a renamed or recreated
            // adapter is left alone.
            var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.Name == "VellaRen"
                && Guid.TryParse(n.Id.Trim('{', '}'), out var id)
                && id.ToString() == marker?.Id);
            if (adapter is not null)
            {
                // The script repeats the GUID and name match over hidden adapters too, then
                // removes every route on that interface and resets its DNS servers; those two
                // steps ignore their own errors.
                var script = $"$ErrorActionPreference='Stop'; $a=Get-NetAdapter -IncludeHidden | Where-Object {{ $_.InterfaceGuid -eq [Guid]'{marker!.Id}' -and $_.Name -eq 'VellaRen' }}; if ($a) {{ Get-NetRoute -InterfaceIndex $a.InterfaceIndex -ErrorAction SilentlyContinue | Remove-NetRoute -Confirm:$false -ErrorAction SilentlyContinue; Set-DnsClientServerAddress -InterfaceIndex $a.InterfaceIndex -ResetServerAddresses -ErrorAction SilentlyContinue }}";
                var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"))
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-Command", script })
                    start.ArgumentList.Add(a);
                using var process = Process.Start(start)!;
                _ = process.StandardOutput.ReadToEndAsync();
                _ = process.StandardError.ReadToEndAsync();
                // Waits ten seconds, then kills the process tree and leaves the marker in place.
                if (!process.WaitForExit(10000))
                {
                    process.Kill(entireProcessTree: true);
                    throw new TimeoutException("Owned TUN route cleanup timed out");
                }
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("Owned TUN route cleanup failed; run diagnostics before reconnecting");
            }
            // While the adapter still exists the marker is kept after cleanup, so Owns and later
            // Restore calls still recognize it.
            if (adapter is null) File.Delete(Marker);
        }
        catch (JsonException) { throw new InvalidOperationException("Invalid owned TUN recovery marker"); }
    }
}
