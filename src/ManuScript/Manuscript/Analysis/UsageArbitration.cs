/*
 * Gives each attribute-per-element pair a verdict of referential, coincidental or uncertain, and
 * records which numbered rule decided it. The rules are tried in order: a name suffix, then the
 * pair's own share of values that are model ids, then that share pooled over every element in the
 * section that has the same attribute.
 */
namespace ManuScript.Manuscript.Analysis;

public enum UsageClass { Replicated, Visualization, Unresolved }

public sealed record UsageRecord(UsageHit Hit, global::UsageClass Class, string ControlKind, string? ResolvedTo, bool Certain, double Ratio);

public static class UsageArbitration
{
    /// <summary>
    /// A share at or above 0.9 is referential and below 0.1 is coincidental, so 9 resolved values
    /// out of 10 give exactly 0.9 and count as referential.
    /// </summary>
    public const double ReferentialRatio = 0.9, CoincidentalRatio = 0.1;
    public const int MinValues = 3;

    private static readonly string[] NameSignals = ["Ref", "ref", "IdRef", "Cond"];

    /// <summary>
    /// The suffix match is ordinal and case-sensitive, so "xRef" and "xref" match but "XREF" does
    /// not.
    /// </summary>
    public static bool HasNameSignal(string attribute) => NameSignals.Any(s => attribute.EndsWith(s, StringComparison.Ordinal));

    public static void Arbitrate(IReadOnlyDictionary<(string,string,string), PairStat> pairs)
    {
        // A section where referential and coincidental elements mix says nothing about either by itself.
        var bySection = pairs.Values.GroupBy(p => (p.Section, p.Attribute)).ToDictionary(g => g.Key, g => g.ToList());

        foreach (var p in pairs.Values)
        {
            if (HasNameSignal(p.Attribute)) { p.Verdict = PairVerdict.Referential; p.Rule = "1 name"; continue; }

            if (p.Total >= MinValues)
            {
                if (p.Ratio >= ReferentialRatio) { p.Verdict = PairVerdict.Referential;  p.Rule = "2 element ratio"; continue; }
                if (p.Ratio < CoincidentalRatio) { p.Verdict = PairVerdict.Coincidental; p.Rule = "2 element ratio"; continue; }
                p.Verdict = PairVerdict.Uncertain; p.Rule = "4 between thresholds"; continue;
            }

            // Only pairs with fewer than three values of their own reach this point; for example 2
            // of 2 here plus 3 of 3 on another element gives 5 of 5, which is referential by rule
            // 3.
            var all = bySection[(p.Section, p.Attribute)];
            var total = all.Sum(g => g.Total);
            var mixed = all.Any(g => g.Ratio >= ReferentialRatio) && all.Any(g => g.Ratio < CoincidentalRatio);
            var ratio = total == 0 ? 0 : (double)all.Sum(g => g.Resolved) / total;

            if (total < MinValues)                            { p.Verdict = PairVerdict.Uncertain; p.Rule = "4 too few values"; continue; }
            if (!mixed && ratio >= ReferentialRatio)          { p.Verdict = PairVerdict.Referential;  p.Rule = "3 section ratio"; continue; }
            if (!mixed && ratio <  CoincidentalRatio)         { p.Verdict = PairVerdict.Coincidental; p.Rule = "3 section ratio"; continue; }
            p.Verdict = PairVerdict.Uncertain; p.Rule = mixed ? "4 section disagrees" : "4 between thresholds";
        }
    }
}
