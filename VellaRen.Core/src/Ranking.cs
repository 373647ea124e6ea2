/*
 * Sorts scan results best first: full coverage, then online, then more successful services, then
 * higher stability. Lower quality cost breaks any remaining tie.
 */
namespace VellaRen.Core;

using System.Linq;

public static class Ranking
{
    public static System.Linq.IOrderedEnumerable<ScanResult> Order(
        System.Collections.Generic.IEnumerable<ScanResult> results) =>
        results
            .OrderByDescending(static r => r.FullCoverage)
            .ThenByDescending(static r => r.Online)
            .ThenByDescending(static r => r.Services.Count(static s => s.Success))
            .ThenByDescending(static r => r.Stability)
            .ThenBy(static r => r.QualityCost);
}
