using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

/// <summary>
/// The loaded manuscript: field summaries, per-element usage stats, constant-candidate
/// findings, and the suggestion index — all kept current as fields are written.
/// </summary>
public sealed class ManuscriptModel
{
    /// <summary>
    /// An element's distinct-idref cohort must reach this before a shared top
    /// value is called a constant; below it the same cohort reads as dispersed.
    /// </summary>
    public const int ErrorBudget = 10;
    /// <summary>
    /// The top idref's fraction of an element's idref uses that counts as concentrated, for example
    /// 9 of 10 uses.
    /// </summary>
    public const double ConcentratedShare = 0.9;

    /// <summary>Minimum uses before a shared top value is believable at all.</summary>
    public const int MinConcentratedUses = 10;

    public IReadOnlySet<string> FieldIds => fieldIds;
    public IReadOnlySet<string> ObjectIds { get; private init; } = new HashSet<string>();
    public IReadOnlyDictionary<string, FieldSummary> Fields => summaries;

    /// <summary>Used detail documents by id: sweep, read, saves and writes.
    /// Read-only to callers — the model owns every insertion so the index it
    /// derived from the same document can never disagree with the view.</summary>
    public IReadOnlyDictionary<string, XElement> DetailCache => detailCache;
    public IReadOnlyDictionary<string, string> DetailSource => detailSource;

    /// <summary>Which transport produced each cached detail, and when — so callers
    /// never infer provenance from content shape (a read detail has no totalUses).</summary>
    public IReadOnlyDictionary<string, (string From, long At)> DetailOrigin
        => detailOrigin;

    public ILookup<string, ConstantFinding> Violations { get; private set; } = null!;
    public int DefinedCount { get; private set; }
    public IReadOnlyDictionary<string, ElementStat> Elements { get; private set; } = null!;
    /// <summary>The source observation this model speaks for — the flow's
    /// content hash. The model is transport-agnostic, so the stamp lives here.</summary>
    public string? SourceHash { get; set; }
    /// <summary>Cross-field references: immediate out/in neighbourhoods, computed
    /// once here so every report presents the same edges (re-derived after writes).</summary>
    public DependencyGraph? Graph { get; set; }

    /// <summary>
    /// Unix milliseconds in UTC, used to stamp DetailOrigin.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    private readonly List<string> order = [];            // listFields order, for stable views
    private readonly HashSet<string> fieldIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, FieldSummary> summaries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, XElement> definitions = new(StringComparer.Ordinal); // the model's account (not visibility): a written field starts here
    // Every cached detail carries its transport and time; nothing is
    // inferred from shape (a read detail has no totalUses).
    private readonly ConcurrentDictionary<string, XElement> detailCache = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, string> detailSource = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (string From, long At)> detailOrigin =
        new(StringComparer.Ordinal);

    public static ManuscriptModel From(XElement listFieldsRs)
    {
        var (summaries, definitions) = ListFields.Read(listFieldsRs);
        // A listing with no definitions yields no model at all.
        if (definitions.Count == 0) return null;

        var m = new ManuscriptModel
        {
            ObjectIds = new HashSet<string>(
                listFieldsRs.Descendants()
                    .Where(e => e.Name.LocalName == "object")
                    .Select(o => (string)o.Attribute("id")).OfType<string>(),
                StringComparer.Ordinal),
        };
        foreach (var s in summaries)
        {
            var id = (string)s.Attribute("id");
            // Summaries without an id are skipped, and for duplicate ids the first summary wins
            // and keeps its place in the order.
            if (id is null || !m.fieldIds.Add(id)) continue;
            m.order.Add(id);
            m.summaries[id] = FieldSummary.From(id, s);
        }
        // For duplicate definitions the first one is kept.
        foreach (var (id, def) in definitions)
            m.definitions.TryAdd(id, def);

        m.Rebuild();
        return m;
    }

    /// <summary>A constructed validation model, for tests. Summaries are optional;
    /// a field without one is invisible to idref resolution and suggestion.</summary>
    internal static ManuscriptModel ForTests(
        IEnumerable<(string Id, string Type, XElement Def)> fields,
        IEnumerable<string> objectIds,
        IEnumerable<string>? overridden = null)
    {
        var flagged = (overridden ?? []).ToHashSet(StringComparer.Ordinal);
        var m = new ManuscriptModel { ObjectIds = objectIds.ToHashSet(StringComparer.Ordinal) };
        foreach (var (id, type, def) in fields)
        {
            if (!m.fieldIds.Add(id)) continue;
            m.order.Add(id);
            // Listed ids get the override flag "1"; every other detail is left null.
            m.summaries[id] = new FieldSummary(id, type, null, null, null, null, null,
                flagged.Contains(id) ? "1" : null, null);
            m.definitions[id] = def;
        }
        m.Rebuild();
        return m;
    }

    /// <summary>The model's own account of a written (or found) field: it enters
    /// the view, the catalogue/ledger if new, its definition, and the constant and
    /// edge indexes — the same shape an explicit write applies, for any source.</summary>
    public WriteOutcome ApplyWrite(XElement detailField, string source = "write")
    {
        var id = (string)detailField.Attribute("id") ?? throw new ArgumentException(
            "written field has no @id");
        // Counted before the write from the previous lookup; a field with no findings, or a new
        // one, gives 0 because an ILookup returns an empty group for a missing key.
        var wasNonCompliant = Violations[id].Count();
        // This keeps the pre-write statistics, because Rebuild assigns a new dictionary rather
        // than mutating this one.
        var before = Elements;

        var isNew = !fieldIds.Contains(id);
        if (isNew)
        {
            fieldIds.Add(id);
            order.Add(id);
        }
        var change = FieldSummary.FromDetail(id, detailField);
        summaries[id] = change;
        var def = detailField.Elements().FirstOrDefault(e => e.Name.LocalName == "definition");
        // A write without a definition removes the field's old one, so it drops out of the
        // constant and edge indexes instead of keeping stale findings.
        if (def is not null) definitions[id] = def; else definitions.Remove(id);
        detailCache[id] = detailField;           // the current account
        detailSource[id] = source;
        detailOrigin[id] = (From: "write", At: Now());
        Rebuild();

        var changes = new List<string>();
        // Elements present on only one side are compared against nulls and reported with 0 on that
        // side; ordinal ordering keeps the change list stable between runs.
        foreach (var c in before.Keys.Union(Elements.Keys)
                     .Order(StringComparer.Ordinal))
        {
            before.TryGetValue(c, out var b);
            Elements.TryGetValue(c, out var a);
            if (b?.IdrefUses == a?.IdrefUses && b?.ValueUses == a?.ValueUses
                && b?.TopIdrefUses == a?.TopIdrefUses && b?.TopIdref == a?.TopIdref)
                continue;
            changes.Add($"{c}: idref {b?.IdrefUses ?? 0}→{a?.IdrefUses ?? 0}, value {b?.ValueUses ?? 0}→{a?.ValueUses ?? 0}, " +
                $"top share {b?.TopIdrefShare ?? 0:0.0%}→{a?.TopIdrefShare ?? 0:0.0%}" +
                (b is not null && a is not null && IsConcentrated(b) != IsConcentrated(a)
                    ? " (" + ConcentrationVerdict(a) + ")" : ""));
        }
        return new WriteOutcome(
            id,
            isNew,
            wasNonCompliant,
            Violations[id].Count(),
            change.Stale ?? new HashSet<string>(),
            changes);
    }

    /// <summary>Cache a read detail document as a write result does: keyed by
    /// its @id (it speaks for itself) and tagged with provenance. Rejects
    /// anything that is not a detail document.</summary>
    public bool CacheDetail(XElement detail, string source = "read", string from = "read")
    {
        // Only elements that FieldView recognises as a typed field and that carry an @id are
        // cached; anything else returns false and leaves the cache untouched.
        if (FieldView.FieldType(detail) is null
            || (string?)detail.Attribute("id") is not { } id)
            return false;
        detailCache[id] = detail;
        detailSource[id] = source;
        detailOrigin[id] = (From: from, At: Now());
        return true;
    }

    private void Rebuild()
    {
        // The finding's Field, like its Element, is the definition's attribution:
        // the Lookup keys below use it.
        var defs = order.Where(definitions.ContainsKey)
                        .Select(id => (Id: id, Def: definitions[id])).ToList();
        var (elements, found) = HardcodedConstantDetector.Run(defs);

        var edge = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        var expressed = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var (field, def) in defs)
            foreach (var e in def.Elements())
            {
                if ((string?)e.Attribute("idref") is { } r)
                {
                    if (!edge.TryGetValue(field, out var m))
                        edge[field] = m = new(StringComparer.Ordinal);
                    // TryAdd keeps the first idref per element name within one definition; later
                    // repeats of the same element are ignored.
                    m.TryAdd(e.Name.LocalName, r);
                }
                // Elements carrying only a literal value still mark the field as expressing the
                // element, so such a field counts as a voter in Suggest without voting for any
                // idref.
                if (e.Attribute("idref") is not null || e.Attribute("value") is not null)
                {
                    if (!expressed.TryGetValue(field, out var x))
                        expressed[field] = x = new(StringComparer.Ordinal);
                    x.Add(e.Name.LocalName);
                }
            }

        // Findings are grouped by their attributed field, which is the key both ApplyWrite and
        // SuggestedConstantIds look up by.
        Violations = found.ToLookup(f => f.Field, StringComparer.Ordinal);
        DefinedCount = defs.Count;
        Elements = elements.ToDictionary(e => e.Name, StringComparer.Ordinal);
        // Keyed by the dotted path's leaf.
        fieldsByLeaf = fieldIds.ToLookup(Leaf, StringComparer.Ordinal);
        idrefByFieldAndElement = edge;
        expressedByField = expressed;
    }

    /// <summary>Every object id any field mentions in the named element.</summary>
    public IEnumerable<string> IdrefsOf(string element)
        => idrefByFieldAndElement.Values.Select(m => m.GetValueOrDefault(element))
                                .OfType<string>().Distinct(StringComparer.Ordinal);

    /// <summary>The model defines nothing about which elements are "targets" —
    /// the caller names the construct's elements it references by (isOfType,
    /// isRealizedBy, …).</summary>
    public List<string> ConstantFieldIds(params string[] elements)
    {
        // The object id is the part before the first dot, and it must be a known object id; ids
        // with no dot or a leading dot are skipped.
        var objects = elements.SelectMany(IdrefsOf)
                              .Where(i => i.IndexOf('.') > 0)
                              .Select(i => i[..i.IndexOf('.')])
                              .Where(ObjectIds.Contains)
                              .ToHashSet(StringComparer.Ordinal);
        return [
            .. FieldIds.Where(f => f.IndexOf('.') is > 0 and var d && objects.Contains(f[..d]))
                       .OrderBy(f => f, StringComparer.Ordinal)
        ];
    }

    private ILookup<string, string> fieldsByLeaf = null!;   // query helper keyed by leaf, not an account
    private Dictionary<string, Dictionary<string, string>> idrefByFieldAndElement = null!; // account: who points at what, as defined
    private Dictionary<string, HashSet<string>> expressedByField = null!;

    /// <summary>
    /// With no dot, LastIndexOf returns -1, so the whole id is the leaf.
    /// </summary>
    public static string Leaf(string fieldId) => fieldId[(fieldId.LastIndexOf('.') + 1)..];

    public DocumentViewer.Suggestion Suggest(string fieldId, string element)
    {
        var leaf = Leaf(fieldId);
        // Peers share the last dotted segment, e.g. "a.b.name" and "c.name"; the field itself is
        // excluded, and an unknown leaf yields no peers.
        var peers = fieldsByLeaf[leaf].Where(f => f != fieldId).ToList();

        // A model-wide concentration always wins over the field's own cohort.
        if (Elements.TryGetValue(element, out var s) && IsConcentrated(s))
            return new DocumentViewer.Suggestion(SuggestionBasis.ModelWide, s.TopIdref, s.TopIdrefUses,
                                  s.IdrefUses, leaf, peers.Count, 0);

        // No sound model-wide signal: fall back to the field's own leaf cohort,
        // graded by how much evidence backs the value. Offered as a candidate
        // either way — the caller decides what to do with it.
        var cohort = peers.Where(f => expressedByField.TryGetValue(f, out var e) && e.Contains(element));
        var votes = cohort
                     .Select(f => idrefByFieldAndElement.TryGetValue(f, out var m)
                                  && m.TryGetValue(element, out var r) ? r : null)
                     .OfType<string>()
                     .GroupBy(i => i, StringComparer.Ordinal)
                     .Select(g => (Id: g.Key, Uses: g.Count()))
                     .OrderByDescending(g => g.Uses)
                     .FirstOrDefault();

        var voters = cohort.ToList().Count;
        // With exactly one voter, a lone idref is reported as SingleComparable and a lone literal
        // value as None.
        if (voters == 1)
            return votes.Id is null
                ? new(SuggestionBasis.None, null, 0, 1, leaf, peers.Count, 1)
                : new(SuggestionBasis.SingleComparable, votes.Id, 1, 1, leaf, peers.Count, 1);

        // Needs a strict majority of voters: 3 of 5 qualifies, 2 of 4 does not. Voters who
        // expressed the element only as a value count against the majority.
        return votes.Id is not null && votes.Uses * 2 > voters
            ? new(SuggestionBasis.CohortMajority, votes.Id, votes.Uses, voters, leaf, peers.Count, voters)
            : new(SuggestionBasis.None, null, 0, voters, leaf, peers.Count, voters);
    }

    /// <summary>
    /// Both limits must hold: 10 uses with 9 on the top idref gives 0.9 and qualifies, while 9 uses
    /// never qualifies whatever the share.
    /// </summary>
    public static bool IsConcentrated(ElementStat e)
        => e.IdrefUses >= MinConcentratedUses && e.TopIdrefShare >= ConcentratedShare;

    /// <summary>The same cohort read both ways: a shared top value becomes a
    /// constant only past the error budget — below it, a dispersed cohort.</summary>
    public static string ConcentrationVerdict(ElementStat e) => IsConcentrated(e)
        ? $"concentrated: {e.TopIdref} ({e.IdrefUses} uses)"
        : e.IdrefUses < ErrorBudget
            ? $"dispersed: cohort ({e.IdrefUses} uses < {ErrorBudget})"
            : $"dispersed: cohort ({e.IdrefUses} uses, share < {ConcentratedShare:0%})";

    /// <summary>The idrefs suggested, on any basis, for the model's constant findings.</summary>
    public List<string> SuggestedConstantIds()
        => [.. (from f in (from g in Violations from v in g select v)
                let s = Suggest(f.Field, f.Element)
                where s.Basis != SuggestionBasis.None && s.Idref is not null
                select s.Idref)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(i => i, StringComparer.Ordinal)];
}

/// <summary>How a writeback changed the cohort statistics, and the staleness it
/// introduced.</summary>
public sealed record WriteOutcome(
    string FieldId,
    bool Created,
    int SupportingViolations,
    int ConfoundingViolations,
    IReadOnlyCollection<string> Stale,
    IReadOnlyList<string> CohortChanges);

public enum SuggestionBasis
{
    /// <summary>The element is constant across the whole model: first writes are
    /// almost certainly correct even where the cohort is single-exemplar. Sound.</summary>
    ModelWide,
    /// <summary>No model-wide concentration, but the field's own leaf cohort shows
    /// a majority value. An inference, well-supported — say which basis you used.</summary>
    CohortMajority,
    /// <summary>A single comparable field carries a value. Weak: it is one
    /// observation of how the element compares. Name the basis and the evidence;
    /// suggest only if no model-wide answer exists.</summary>
    SingleComparable,
    /// <summary>No signal for this field.</summary>
    None,
}

public sealed record Suggestion(
    SuggestionBasis Basis,
    string? Idref,
    int Uses,
    int OutOf,
    string Leaf,
    int Peers,
    int Voters);
