/*
 * Loads Zapret profiles from an assets JSON file and turns one profile into an engine command line
 * for the chosen services. ArgumentsAsync writes the selected services' domains, the YouTube
 * domains and the resolved Discord IPv4 addresses into files in the runtime directory. It then
 * keeps only the profile groups relevant to those services, rewrites their list and path tokens to
 * point at those files and the engine folder, and joins the groups with --new.
 */
using System.Net;
using System.Net.Sockets;

namespace VellaRen.Core;

public sealed record ZapretProfile(string Id, string[][] Groups);

public sealed class ZapretProfiles
{
    public ZapretProfile[] All { get; }

    public ZapretProfiles(string baseDir)
    {
        // A JSON null yields an empty profile list instead of null.
        All = System.Text.Json.JsonSerializer.Deserialize<ZapretProfile[]>(
            File.ReadAllText(Path.Combine(baseDir, "assets", "zapret-profiles.json")), LocalStore.Json) ?? [];
    }

    public async Task<string[]> ArgumentsAsync(string id, string[] serviceIds, string baseDir, string runtimeDir, CancellationToken ct)
    {
        // SingleOrDefault also throws, with InvalidOperationException, if two profiles share the
        // same Id.
        var profile = All.SingleOrDefault(p => p.Id == id) ?? throw new ArgumentException("Unknown Zapret profile");
        var selected = Services.Selected(serviceIds);
        Directory.CreateDirectory(runtimeDir);
        var hostDomains = selected.SelectMany(s => s.Domains).Distinct().ToArray();
        var hosts = Path.Combine(runtimeDir, "selected-hosts.txt");
        var google = Path.Combine(runtimeDir, "youtube-hosts.txt");
        await File.WriteAllLinesAsync(hosts, hostDomains, ct);
        // Holds only YouTube's domains; the file is written empty when YouTube is not selected.
        await File.WriteAllLinesAsync(google, selected.Where(s => s.Id == "youtube").SelectMany(s => s.Domains), ct);
        var ips = new HashSet<string>();
        if (serviceIds.Contains("discord"))
        {
            foreach (var name in new[] { "gateway.discord.gg", "discord.media", "discord.com" })
            {
                try
                {
                    // Each name gets two seconds; timeouts and resolution errors skip that name,
                    // and only IPv4 addresses are kept as /32 entries.
                    foreach (var address in await Dns.GetHostAddressesAsync(name, ct).WaitAsync(TimeSpan.FromSeconds(2), ct))
                        if (address.AddressFamily == AddressFamily.InterNetwork) ips.Add(address + "/32");
                }
                catch (Exception ex) when (ex is SocketException or TimeoutException) { }
            }
        }
        var voiceIps = Path.Combine(runtimeDir, "discord-ips.txt");
        // Written even when empty, so the path exists for any group that refers to it.
        await File.WriteAllLinesAsync(voiceIps, ips, ct);
        var engine = Path.Combine(baseDir, "engines", "zapret");
        var args = new List<string>
        {
            "--wf-tcp=80,443,2053,2083,2087,2096,8443",
            serviceIds.Contains("discord") && ips.Count > 0 ? "--wf-udp=443,19294-19344,50000-50100" : "--wf-udp=443"
        };
        var appliedGroups = 0;
        foreach (var group in profile.Groups)
        {
            // Groups using the catch-all ipset or the game filter are always dropped.
            if (group.Any(t => t.Contains("ipset-all") || t.Contains("GameFilter"))) continue;
            var isVoice = group.Any(t => t.Contains("discord.media") || t.StartsWith("--filter-l7=discord"));
            var isYoutube = group.Any(t => t.Contains("list-google"));
            var isGeneral = group.Any(t => t.Contains("list-general.txt"));
            if (isVoice && !serviceIds.Contains("discord")) continue;
            if (isYoutube && !serviceIds.Contains("youtube")) continue;
            // A group must be a voice, YouTube or general-list group to survive.
            if (!isVoice && !isYoutube && !isGeneral) continue;
            // Discord layer-7 groups depend on the resolved IP set, so they are dropped when
            // resolution found nothing.
            if (group.Any(t => t.StartsWith("--filter-l7=discord")) && ips.Count == 0) continue;
            var selectedTokens = new List<string>();
            foreach (var token in group)
            {
                // Exclusion lists and user list tokens are removed; a hostlist is redirected to
                // the YouTube or the selected-hosts file.
                if (token.StartsWith("--hostlist-exclude=") || token.StartsWith("--ipset-exclude=") || token.Contains("list-general-user")) continue;
                if (token.StartsWith("--hostlist=")) selectedTokens.Add("--hostlist=" + (isYoutube ? google : hosts));
                else selectedTokens.Add(token.Replace("^!", "!").Replace("{Engine}/", engine + Path.DirectorySeparatorChar));
            }
            if (group.Any(t => t.StartsWith("--filter-l7=discord"))) selectedTokens.Add("--ipset=" + voiceIps);
            // Every kept group after the first is preceded by --new, so three kept groups produce
            // two separators.
            if (appliedGroups++ > 0) args.Add("--new");
            args.AddRange(selectedTokens);
        }
        // A profile with no kept group is rejected rather than running the engine with capture
        // options alone.
        if (appliedGroups == 0) throw new InvalidOperationException("This profile has no rule for the selected services");
        return args.ToArray();
    }
}
