/*
 * Runs probes for the comma-separated service ids under one shared deadline, then either
 * serializes the results alone or, in audit mode, wraps them with DNS answers, direct HTTP status
 * codes and a hashed egress line.
 */
using System.Text.Json;
using VellaRen.Core;

// Runs the selected probes and prints the results as JSON. With `--audit`
// the output also carries DNS lookups, direct (proxy-free) reachability and
// a hash of the direct egress IP.
//
// Exit code: 0 = all probes passed, 1 = some failed, 2 = bad invocation or error.

static async Task<int> Run(string[] args)
{
    try
    {
        // Returns 2 without printing anything, unlike the catch path, which prints "[]".
        if (args.Length != 2 || (args[0] != "--services" && args[0] != "--audit")) return 2;
        // An input such as "a,,b" yields ["a","b"].
        var ids = args[1].Split(',', StringSplitOptions.RemoveEmptyEntries);
        Services.Selected(ids);
        // The probes, DNS lookups and direct requests all share this one 25-second budget.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        var results = await new ProbeRunner().RunAsync(ids, null, timeout.Token, 1, false);
        if (args[0] == "--audit")
        {
            var dns = new Dictionary<string, string[]>();
            // Uses the first probe URL's host for each service, and a repeated host overwrites its
            // earlier entry.
            foreach (var host in Services.Selected(ids).Select(s => new Uri(s.ProbeUrls[0]).Host).Append("www.cloudflare.com"))
            {
                try { dns[host] = (await System.Net.Dns.GetHostAddressesAsync(host, timeout.Token)).Select(a => a.ToString()).ToArray(); }
                catch { dns[host] = []; }
            }
            string? directIpHash = null;
            var directSites = new Dictionary<string, int>();
            foreach (var host in new[] { "www.google.com", "www.cloudflare.com" })
            {
                try
                {
                    using var client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(8) };
                    using var r = await client.GetAsync("https://" + host, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                    // Any status, even an error status, is recorded; 0 marks an exception or a
                    // timeout.
                    directSites[host] = (int)r.StatusCode;
                }
                catch { directSites[host] = 0; }
            }
            try
            {
                using var client = new HttpClient(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(5) };
                var trace = await client.GetStringAsync("https://www.cloudflare.com/cdn-cgi/trace", timeout.Token);
                // The whole "ip=..." line is hashed, and directIpHash stays null if no such line
                // is found.
                string? ipLine = trace.Split('\n').FirstOrDefault(l => l.StartsWith("ip="));
                if (ipLine is not null) directIpHash = Node.Hash(ipLine);
            }
            catch { }
            Console.WriteLine(JsonSerializer.Serialize(new { results, dns, directIpHash, directSites }));
        }
        else
        {
            Console.WriteLine(JsonSerializer.Serialize(results));
        }
        // An empty result list gives 0, because All returns true when there are no items.
        return results.All(r => r.Success) ? 0 : 1;
    }
    catch
    {
        Console.WriteLine("[]");
        return 2;
    }
}

return Run(args).GetAwaiter().GetResult();
