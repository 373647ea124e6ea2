/*
 * Walks subscription sources in order and returns the first acceptable node it finds. For each
 * source it loads nodes through the caller's delegate and drops those already seen. It screens the
 * rest, then measures online candidates in ranked groups of ten. The best accepted result of the
 * first group with any acceptance ends the search. Progress is reported at every step, and null
 * means no source yielded a match.
 */
namespace VellaRen.Core;

using System.Linq;

public sealed class OrderedScanner
{
    public async System.Threading.Tasks.Task<ScanResult?> FindAsync(
        System.Func<SubscriptionSource, System.Threading.CancellationToken, System.Threading.Tasks.Task<Node[]>> load,
        System.Func<SubscriptionSource, Node[], System.Threading.CancellationToken, System.Threading.Tasks.Task<ScanResult[]>> screen,
        System.Func<Node, System.Threading.CancellationToken, System.Threading.Tasks.Task<ScanResult>> measure,
        System.Func<ScanResult, bool> accepts,
        System.Action<ScanProgress> progress,
        System.Collections.Generic.ISet<string>? excluded,
        System.Threading.CancellationToken ct)
    {
        // Copies the excluded set so the caller's set is not changed; IDs collected from earlier
        // sources are skipped in later ones.
        var seen = new System.Collections.Generic.HashSet<string>(excluded ?? new System.Collections.Generic.HashSet<string>());
        for (var sourceIndex = 0; sourceIndex < SubscriptionManager.Sources.Length; sourceIndex++)
        {
            ct.ThrowIfCancellationRequested();
            var source = SubscriptionManager.Sources[sourceIndex];
            var sourceStage = $"{sourceIndex + 1}/{SubscriptionManager.Sources.Length}";
            progress(new ScanProgress($"{sourceStage} · Updating", 0, 0, 0, false));
            var gathered = await load(source, ct);
            // HashSet.Add returns false for an ID already present, so a node repeated within or
            // across sources is kept once.
            var nodes = gathered.Where(n => seen.Add(n.Id)).ToArray();
            var screened = await screen(source, nodes, ct);
            // Node IDs are unique after the filter above, so ToDictionary meets no duplicate key.
            var lookup = nodes.ToDictionary(n => n.Id);
            var candidates = Ranking.Order(screened.Where(static r => r.Online)).ToArray();
            var wave = 0;
            // Groups of ten: 23 candidates give groups of 10, 10 and 3. A later group is measured
            // only if no result in the earlier groups was accepted.
            foreach (var group in candidates.Chunk(10))
            {
                ct.ThrowIfCancellationRequested();
                var verified = new System.Collections.Generic.List<ScanResult>();
                var done = 0;
                var stage = $"{sourceStage} · Quality group {++wave}";
                progress(new ScanProgress(stage, 0, group.Length, 0, false));
                foreach (var candidate in group)
                {
                    var result = await measure(lookup[candidate.Id], ct);
                    if (accepts(result))
                    {
                        verified.Add(result);
                    }
                    progress(new ScanProgress(stage, ++done, group.Length, 100.0 * done / group.Length, false));
                }
                // Re-ranks the accepted results so the best of the group wins, not the first one
                // measured.
                var selected = Ranking.Order(verified).FirstOrDefault();
                if (selected is not null)
                {
                    progress(new ScanProgress(sourceStage + " · Finished", nodes.Length, nodes.Length, 100, true));
                    return selected;
                }
            }
            progress(new ScanProgress(sourceStage + " · No matching connections", nodes.Length, nodes.Length, 100, false));
        }
        progress(new ScanProgress("Finished · No matching connections", SubscriptionManager.Sources.Length, SubscriptionManager.Sources.Length, 100, true));
        return null;
    }
}
