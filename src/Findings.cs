using System.Linq;

/// <summary>Definitions of the findings this program can report, as re-runnable checks. The
/// <see cref="Implemented"/> table lists every check this host has. <see cref="Ran"/> prints each check whose input was
/// read, with 0 when it found nothing, so "not reported" can mean "was checked and found nothing".</summary>
public static class Findings
{
    /// <summary>A category string, used with <see cref="Finding.Category"/>.</summary>
    public const string Defect = "defect", Risk = "risk", Inconsistency = "inconsistency";

    /// <summary>A check name.</summary>
    public const string LiteralWhereIdref = "literal-where-idref",
                        DanglingRefs = "dangling-refs",
                        AlwaysRun = "always-run",
                        DuplicateIteration = "duplicate-iteration",
                        ExternalRequest = "external-request",
                        LookupKeyMissing = "lookup-key-missing";

    /// <summary>The data a check reads. <c>Index</c> reads the model's primitive indexes; <c>VerifiedGraph</c> the
    /// dependency graph, which exists only for a verified input.</summary>
    public enum Needs { Index, VerifiedGraph }

    /// <summary>The checks this host has, with the category of their findings and the data each reads.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<(string Check, string Category, Needs Needs)> Implemented =
    [
        (LiteralWhereIdref, Inconsistency, Needs.Index),
        (DanglingRefs, Defect, Needs.VerifiedGraph),
        (AlwaysRun, Risk, Needs.VerifiedGraph),
        (DuplicateIteration, Risk, Needs.VerifiedGraph),
        (ExternalRequest, Risk, Needs.VerifiedGraph),
        (LookupKeyMissing, Risk, Needs.VerifiedGraph),
    ];

    /// <summary>The request verbs that reach outside the process.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> ExternalVerbs =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal) { "Send.httpRq" };

    /// <summary>Every implemented check whose input was read and how many findings it produced — zero included, because a
    /// check that found nothing is a different statement than a check that was not run. A check runs when its input was
    /// read — <paramref name="indexLoaded"/> or <paramref name="graphVerified"/> — <i>not</i> when it found something.</summary>
    public static System.Collections.Generic.List<CheckRun> Ran(System.Collections.Generic.IReadOnlyCollection<Finding> findings,
                                                                bool indexLoaded, bool graphVerified) =>
        [.. Implemented.Where(c => c.Needs switch {
              Needs.Index => indexLoaded,
              Needs.VerifiedGraph => graphVerified,
              _ => false,
          }).Select(c => new CheckRun(c.Check, c.Category, findings.Count(f => f.Check == c.Check)))];

    /// <summary>A literal finding with no suggestion, marked <c>Cohort = "none"</c>.</summary>
    private static bool IsWeak(Finding f) => f.Category == Inconsistency && f.Cohort == "none";

    /// <summary>The findings of one field: its literal violations, and — when the graph is known — its dangling
    /// references and the risks its own block defines.</summary>
    /// <param name="includeWeak">Keep the weak findings. <c>false</c> matches what <see cref="All"/> reports by
    /// default.</param>
    public static System.Collections.Generic.List<Finding> For(string fieldId, ManuscriptModel model,
                                                               DependencyGraph? graph, bool includeWeak = false)
    {
        // This indexer is called for every field, so it has to return an empty sequence for a
        // field with no violations. Weak findings are filtered here exactly as in All, so For and
        // All agree by default.
        var findings = model.Violations[fieldId].Select(v => Literal(model, v)).Where(f => includeWeak || !IsWeak(f)).ToList();
        // Dangling refs are added only for a positive count, so a count of 0 or a null graph adds
        // nothing. Together with the zero rows that Ran reports, that separates "checked, nothing
        // found" from "not checked".
        if (graph?.DanglingRefs(fieldId) is { } dangling and > 0) { findings.Add(Dangling(fieldId, dangling)); }
        if (graph is not null) { findings.AddRange(Risks(fieldId, graph)); }
        return findings;
    }

    /// <summary>One field's risks: a field that cannot be cached (<c>alwaysRun</c>), one whose iteration another field
    /// repeats, one whose external requests call out each time it executes, one whose lookups key on a value no row of
    /// that table carries.</summary>
    private static System.Collections.Generic.IEnumerable<Finding> Risks(string fieldId, DependencyGraph graph)
    {
        // A field id the graph has no node for produces no risks at all, rather than failing.
        if (graph.Field(fieldId) is not { } field) { yield break; }
        if (field.AlwaysRun) { yield return new Finding(AlwaysRun, Risk, fieldId, null, null, null, null, "alwaysRun is set: it defeats the engine's result caching, so the field re-executes on every read rather than once"); }
        // One finding is produced per shared declaration. The count carries how many fields
        // iterate that object.
        foreach (var (declaration, fields) in graph.SharedIterations(fieldId)) { yield return new Finding(DuplicateIteration, Risk, fieldId, null, null, fields, new { Declaration = declaration }, $"{fields} fields iterate the same object, so the iteration runs once per field"); }
        // Requests are grouped by verb, so one field yields a single finding per external verb,
        // whose count is the number of requests with that verb. Ordinal ordering keeps the output
        // stable when there are several verbs.
        foreach (var group in field.Requests.Where(r => ExternalVerbs.Contains(r.Verb)).GroupBy(r => r.Verb).OrderBy(g => g.Key, System.StringComparer.Ordinal)) { yield return new Finding(ExternalRequest, Risk, fieldId, null, null, group.Count(), new { Verb = group.Key }, $"a {group.Key} request calls out of the process each time the field executes"); }
        foreach (var (lookup, key) in graph.MissingLookupKeys(fieldId)) { yield return new Finding(LookupKeyMissing, Risk, fieldId, null, null, null, new { lookup.Table, Key = key.Name, key.Literal }, $"looks up {lookup.Table} with {key.Name} = \"{key.Literal}\", a value that key does not have: an exact-match lookup never finds that row"); }
    }

    /// <summary>The findings of the whole model. With a graph, the dangling references of every field and the risks of
    /// every node are added, ordered by id.</summary>
    /// <param name="includeWeak">Keep the weak literal findings. Off matches what a check gates on; on restores the
    /// full picture.</param>
    public static System.Collections.Generic.List<Finding> All(ManuscriptModel model, DependencyGraph? graph, bool includeWeak = false)
    {
        // Weak literal findings are dropped before the graph findings are added, so includeWeak
        // never affects dangling or risk findings. The literal findings keep the order of
        // model.Violations, with no sort of their own.
        var findings = model.Violations.SelectMany(g => g).Select(v => Literal(model, v)).Where(f => includeWeak || !IsWeak(f)).ToList();
        if (graph is not null)
        {
            // Dangling findings are sorted by field id with ordinal comparison, so the report
            // order does not depend on the dictionary order or on the current culture.
            findings.AddRange(graph.DanglingByField().OrderBy(kv => kv.Key, System.StringComparer.Ordinal)
                                  .Select(kv => Dangling(kv.Key, kv.Value)));
            // Risks are gathered for every node in the graph, not only for fields that have
            // violations. Sorting the ids ordinally keeps each field's risks together and in a
            // stable order from run to run.
            findings.AddRange(graph.Nodes().Select(n => n.Id).Order(System.StringComparer.Ordinal)
                                  .SelectMany(id => Risks(id, graph)));
        }
        return findings;
    }

    /// <summary>The document's consistency status under the defect rules.</summary>
    public static string Status(System.Collections.Generic.IEnumerable<Finding> findings, bool defectChecksRan) =>
        !defectChecksRan ? "unchecked" : findings.Any(f => f.Category == Defect) ? "violation" : "clean";

    /// <summary>A literal-where-idref finding with its suggestion. The ratio is the suggestion's count over
    /// the cohort it is elected from, or none when that cohort is empty.</summary>
    private static Finding Literal(ManuscriptModel m, ConstantFinding v)
    {
        var s = m.Suggest(v.Field, v.Element);
        var basis = s.Basis switch
        {
            SuggestionBasis.ModelWide => "model-wide",
            SuggestionBasis.CohortMajority => "cohort",
            SuggestionBasis.SingleComparable => "single",
            _ => "none",
        };
        // When there is no basis the suggested idref is forced to null, so the details never carry
        // a leftover idref. This holds even if Suggest filled one in while it was abstaining.
        var idref = s.Basis == SuggestionBasis.None ? null : s.Idref;
        // The ratio is left null when Of is 0, which avoids dividing by zero. For example, Count 6
        // with Of 8 gives 0.75. Basis "none" is what IsWeak looks for to filter this finding out.
        return new Finding(LiteralWhereIdref, Inconsistency, v.Field, basis, s.Of > 0 ? (double)s.Count / s.Of : null, null, new { v.Element, v.Literal, Suggested = idref }, $"{v.Element} value=\"{v.Literal}\" — {SuggestText(v, s)}");
    }

    /// <summary>A field whose block follows one or more value references to definitions the loaded model does not have:
    /// a defect, because the value tree references a definition that is not in the model.</summary>
    private static Finding Dangling(string fieldId, int n) =>
        new Finding(DanglingRefs, Defect, fieldId, null, null, n, null, $"{n} value reference{(n == 1 ? "" : "s")} the value tree follows resolve{(n == 1 ? "s" : "")} to nothing in the loaded model");

    /// <summary>The suggestion sentence, by basis. A cohort majority states the cohort's arithmetic; a model-wide one
    /// states the weaker model-wide fact.</summary>
    public static string SuggestText(ConstantFinding v, DocumentViewer.Suggestion s)
    {
        // Fields in the cohort that do not set the element abstain. For example, a CohortSize of
        // 10 with 7 Voters prints "; 3 abstain". When the count is zero the suffix is left out.
        var abstained = s.CohortSize - s.Voters;
        var named = $"named \"{s.Leaf}\"";
        var detail = abstained > 0 ? $"; {abstained} abstain" : "";
        return s.Basis switch
        {
            SuggestionBasis.ModelWide => $"suggest {s.Idref}  (model-wide: {s.Count} of {s.Of} {v.Element} idrefs, {(double)s.Count / s.Of:0%})",
            SuggestionBasis.CohortMajority => $"suggest {s.Idref}  ({s.Count} of {s.Voters} fields {named} that set {v.Element}{detail})",
            SuggestionBasis.SingleComparable => $"suggest none — only one comparable field uses {s.Idref} (1 field {named} sets {v.Element}{detail})",
            _ => s.CohortSize == 0 ? $"suggest none — no cohort for leaf \"{s.Leaf}\""
                : s.Voters == 0 ? $"suggest none — none of {s.CohortSize} fields {named} set {v.Element}"
                : s.Voters == 1 ? $"suggest none — the only field {named} that sets {v.Element} uses a literal"
                : $"suggest none — no majority among {s.Voters} fields {named} that set {v.Element}{detail}",
        };
    }
}
