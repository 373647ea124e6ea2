using System.Diagnostics;
using System.Text.Json;
using VellaRen.Core;

namespace VellaRen.Broker;

internal sealed class ScopedDns(string runtimeDir) : IDisposable
{
    private const string Owner = "VellaRen selected DNS";
    private readonly string runtimeDir = runtimeDir;
    private SelectedDnsRelay? relay;
    private string Marker => Path.Combine(runtimeDir, "owned-dns.json");

    public void Start(string[] serviceIds)
    {
        // Clears any rule and relay left by a previous Start, so at most one owned rule and one
        // relay exist at a time.
        Restore();
        var domains = Services.Selected(serviceIds).SelectMany(s => s.Domains).Distinct().ToArray();
        // Creating the relay fails with a socket error when another resolver already holds its
        // socket; that error becomes a user-facing message.
        try { relay = new SelectedDnsRelay(domains); }
        catch (System.Net.Sockets.SocketException) { throw new InvalidOperationException("The local name resolver is already in use. Try Smart mode."); }
        var marker = new RuleMarker("VellaRen selected DNS " + Guid.NewGuid().ToString("N"));
        File.WriteAllText(Marker, JsonSerializer.Serialize(marker));
        // Each domain is listed bare and with a leading dot so the rule covers the domain and its
        // subdomains, and single quotes are doubled for PowerShell, e.g. example.com gives
        // 'example.com','.example.com'.
        var namespaces = string.Join(',', domains.SelectMany(d => new[] { d, "." + d }).Select(d => "'" + d.Replace("'", "''") + "'"));
        // The script refuses to add the rule if an existing rule's namespace is the root '.',
        // equals a selected name, or ends one of them.
        var script = "$ErrorActionPreference='Stop'; " +
            $"$ns=@({namespaces}); " +
            "$existing=Get-DnsClientNrptRule; " +
            "foreach($r in $existing) { foreach($n in $r.Namespace) { foreach($d in $ns) { if($n -eq '.' -or $n -eq $d -or $d.TrimStart('.').EndsWith($n.TrimStart('.'))) { throw 'An existing name resolution policy covers the selected apps. Try Smart mode.' } } } }; " +
            $"Add-DnsClientNrptRule -Namespace $ns -NameServers '127.0.0.1' -DisplayName '{marker.DisplayName}' -Comment 'VellaRen selected DNS' | Out-Null";
        // On failure Restore removes the marker and relay before the error is rethrown.
        try { Run(script); }
        catch { Restore(); throw; }
    }

    public void Restore()
    {
        if (File.Exists(Marker))
        {
            RuleMarker marker;
            try { marker = JsonSerializer.Deserialize<RuleMarker>(File.ReadAllText(Marker)) ?? throw new JsonException(); }
            catch (JsonException) { throw new InvalidOperationException("Invalid owned name resolver recovery marker"); }
            // The name must be the owner prefix, a space and a 32-digit GUID; checking this keeps
            // the marker from putting arbitrary text into the removal script.
            if (!marker.DisplayName.StartsWith(Owner + " ", StringComparison.Ordinal) ||
                !Guid.TryParseExact(marker.DisplayName[(Owner.Length+1)..], "N", out _))
                throw new InvalidOperationException("Invalid owned name resolver identifier");
            // A rule is removed only if its comment and single loopback name server are unchanged;
            // otherwise the script throws and the marker stays for a later attempt.
            Run(
                "$ErrorActionPreference='Stop'; " +
                $"$rules=Get-DnsClientNrptRule | Where-Object DisplayName -eq '{marker.DisplayName}'; " +
                "foreach($r in $rules) { if($r.Comment -ne 'VellaRen selected DNS' -or @($r.NameServers).Count -ne 1 -or $r.NameServers -ne '127.0.0.1') { throw 'Owned name resolution policy was modified; restore it before reconnecting.' }; Remove-DnsClientNrptRule -Name $r.Name -Force }");
            File.Delete(Marker);
        }
        relay?.Dispose();
        relay = null;
    }

    private sealed record RuleMarker(string DisplayName);

    /// <summary>
    /// Runs a command in the system's Windows PowerShell without a profile and throws on timeout or
    /// on a non-zero exit, using the first line of standard error.
    /// </summary>
    private static void Run(string command)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-Command", command })
            start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        // Both streams are drained in the background so a full pipe cannot stall the child before
        // it exits.
        _ = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        // Waits eight seconds, then kills the whole process tree.
        if (!process.WaitForExit(8000)) { process.Kill(entireProcessTree: true); throw new TimeoutException("Selected app name resolution setup timed out"); }
        if (process.ExitCode != 0)
            throw new InvalidOperationException("Selected app name resolution setup failed: " + errors.GetAwaiter().GetResult().Split('\n')[0].Trim());
    }

    public void Dispose() => Restore();
}
