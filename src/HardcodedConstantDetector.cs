using System.Xml.Linq;
using static System.StringComparison;

/// <summary>
/// Quality signal for library elements whose attribute recurs as a literal.
/// Per element: how often it is used as `idref` (a reference) vs as a
/// `value="..."` constant (the anti-pattern). High `idrefShare` = properly
/// factored; low = the library also exists as copy-paste.
///
/// An element gets constant findings when its reference share
/// >= MinIdrefShare: each of its value uses is then reported. An element
/// with no refs at all never reaches that share and is ignored.
/// `maxLength` with `value="0"` is a sentinel and is never counted as a
/// constant.
/// </summary>
public static class HardcodedConstantDetector
{
    public const double MinIdrefShare = 0.5;

    public static bool IsSentinel(string element, string value) => element == "maxLength" && value == "0";

    public static (List<ElementStat> Stats, List<ConstantFinding> Findings) Run(
        IEnumerable<(string Rel, XElement Root)> defined)
    {
        // Only direct children of each root are read, so deeper elements never count as uses.
        var uses = defined.SelectMany(f => f.Root.Elements()
                .Select(c => (f.Rel, Element: c.Name.LocalName, IdRef: (string)c.Attribute("idref"), Value: (string)c.Attribute("value"))))
            .ToList();

        var idrefUses = uses.Where(u => u.IdRef != null).ToLookup(u => u.Element);
        // A use that has both idref and value counts only as a reference, never as a constant.
        var valueUses = uses.Where(u => u.IdRef == null && u.Value != null && !IsSentinel(u.Element, u.Value)).ToLookup(u => u.Element);

        var stats = new List<ElementStat>();
        var findings = new List<ConstantFinding>();
        // Most-referenced elements come first, and ties are ordered by name. Every name comes from
        // one of the two lookups, so idr + val is at least 1 and the division never divides by
        // zero.
        foreach (var name in idrefUses.Select(g => g.Key).Union(valueUses.Select(g => g.Key)).OrderByDescending(n => idrefUses[n].Count()).ThenBy(n => n))
        {
            var idr = idrefUses[name].Count();
            var val = valueUses[name].Count();
            var share = (double)idr / (idr + val);
            // The comparison is inclusive: 1 ref and 1 value gives 0.5, which is hot; 1 ref and 2
            // values gives 0.33, which is not.
            var hot = share >= MinIdrefShare;
            var hosts = idrefUses[name].GroupBy(u => u.IdRef).OrderByDescending(g => g.Count()).Select(g => (Host: g.Key, Count: g.Count())).ToList();
            // Stats are recorded for every element, hot or not. Only the findings below are
            // limited to hot ones.
            stats.Add(new ElementStat(name, idr, val, share, valueUses[name].Select(u => u.Value).Distinct().Count(), hot,
                hosts.Count, hosts.Count > 0 ? hosts[0].Host : null, hosts.Count > 0 ? hosts[0].Count : 0));

            if (!hot)
            {
                continue;
            }

            // This counts distinct files that reference the element, not reference uses.
            var refHosts = idrefUses[name].Select(u => u.Rel).Distinct().Count();
            // This counts uses of each literal across all files, so every finding carries how
            // often its exact value recurs.
            var valueHostCounts = valueUses[name].GroupBy(u => u.Value).ToDictionary(g => g.Key, g => g.Count());
            foreach (var u in valueUses[name])
            {
                findings.Add(new ConstantFinding(u.Rel, name, u.Value!, valueHostCounts[u.Value!], refHosts,
                    hosts.Select(h => (h.Host, h.Count)).ToList()));
            }
        }

        return (stats, findings);
    }
}
