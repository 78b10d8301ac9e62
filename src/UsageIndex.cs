/// <summary>
/// Identifiers referenced from the attributes of a manuscript image, each recorded with the role it
/// plays there: placement, control, compute, comment, name match or unclassified. Every element that
/// carries an identifier is found by reading the image as a stream. Which element/attribute pairs are
/// references is decided by arbitration over how their values resolve. Coincidental pairs are left
/// out of the index.
/// </summary>
public sealed class UsageIndex
{
    /// <summary>
    /// Named subordinate targets and the section wholly owned by each. A reference to one of these
    /// names it exactly, so its resolution is a match, and a match is not a coincidence.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NamedTargets =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["modelCollectionRef"] = "modelCollection",
            ["pageRef"]            = "page",
        };

    /// <summary>The section whose references are comments rather than usage.</summary>
    public const string CommentSection = "annotations";

    /// <summary>
    /// An element's name as this reader speaks it. On a page or section it is the caption, flagged
    /// when the caption is itself a model identifier. Otherwise it is the declared name, the id or
    /// the caption, and failing those the index prefixed with a hash.
    /// </summary>
    public static (string Name, bool NameIsRef) NameOf(string element, IReadOnlyList<(string Name, string Value)> attrs,
                                                       IReadOnlySet<string> modelIds)
    {
        // When an attribute name repeats, the first occurrence wins.
        string? Attr(string n)
        {
            foreach (var (an, av) in attrs)
                if (an == n)
                    return av;
            return null;
        }

        var cap = Attr("caption");
        // An index of "3" gives "#3". This is used only when no name, id or caption is present.
        var index = Attr("index") is { } i ? "#" + i : null;
        // A page or section with an absent or empty caption falls through to the general rule, and
        // its name is then never flagged as a reference.
        if (element == "page" || element == "section")
        {
            var name = Attr("caption");
            if (name is { Length: > 0 })
                return (name, modelIds.Contains(name));
        }
        return (Attr("name") ?? Attr("id") ?? cap ?? index!, false);
    }

    public DiscoveryResult Discovery { get; }

    /// <summary>For tests: no named elements are known, so no reference resolves as a name match.</summary>
    internal static UsageIndex ForTests(DiscoveryResult discovery, ImageProjection image) =>
        new(discovery, image, new Dictionary<string, HashSet<string>>());

    public List<UsageRecord> Records { get; } = new();

    readonly Dictionary<string, List<UsageRecord>> byValue = new(StringComparer.Ordinal);

    UsageIndex(DiscoveryResult discovery, ImageProjection image, IReadOnlyDictionary<string, HashSet<string>> namedElements)
    {
        Discovery = discovery;
        // Arbitration has to run before the loop, because the verdicts read below are the ones it
        // sets on discovery.Pairs. Running the loop first would read pairs that have no verdict
        // yet.
        UsageArbitration.Arbitrate(discovery.Pairs);
        foreach (var hit in discovery.Hits)
        {
            // The key is the (section, element, attribute) triple. Every hit is expected to have
            // its pair in discovery.Pairs, and the indexer throws if one is absent.
            var stat = discovery.Pairs[(hit.Section, hit.Element, hit.Attribute)];
            // Values of a pair judged coincidental are not indexed.
            if (stat.Verdict == PairVerdict.Coincidental)
                continue;
            // This is the named-target rule. It applies only to attributes listed in NamedTargets,
            // and only when the value equals a name declared on the owned element. For example,
            // pageRef="p1" together with a page declared with name "p1" gives a NameMatch of kind
            // "page". Under ForTests the map is empty, so this is always false there.
            var named = NamedTargets.TryGetValue(hit.Attribute, out var secName)
                        && namedElements.TryGetValue(secName, out var names)
                        && names.Contains(hit.Value);
            var (cls, kind) = named
                ? (UsageClass.NameMatch, NamedTargets[hit.Attribute])
                : Classify(hit);
            // A record is certain only when its pair is referential. Records of uncertain pairs
            // are still indexed, carrying the pair's ratio so they can be marked.
            var rec = new UsageRecord(hit, cls, kind, ResolvedTo(hit.Value, image),
                                      stat.Verdict == PairVerdict.Referential, stat.Ratio);
            Records.Add(rec);
            // Records are grouped under the exact identifier (ordinal) in the order the hits
            // arrived.
            if (!byValue.TryGetValue(hit.Value, out var l)) byValue[hit.Value] = l = new();
            l.Add(rec);
        }
    }

    public static (UsageClass Class, string? ControlKind) Classify(UsageHit h)
    {
        // The annotations section is excluded first: everything in it is a comment.
        if (h.Section == CommentSection)
            return (UsageClass.Comment, null);
        // The compute table is checked before the Ref/Cond fallback. Without that check,
        // "computeRef" would end in Ref and be filed as unclassified.
        if (ValueKinds.TryGetValue(h.Attribute, out var ck))
            return (UsageClass.Compute, ck);
        if (ControlKinds.TryGetValue(h.Attribute, out var kind))
            return (UsageClass.Control, kind);
        if (PlacementRefs.Contains(h.Attribute))
            return (UsageClass.Placement, null);
        // This is the fallback. A name ending in Ref or Cond that no table lists is unclassified
        // and left for adjudication, and every other attribute is read as a placement. For
        // example, "fooRef" is unclassified and "field" is a placement. The comparison is ordinal,
        // so "fooref" is a placement.
        return h.Attribute.EndsWith("Ref", StringComparison.Ordinal) || h.Attribute.EndsWith("Cond", StringComparison.Ordinal)
            ? (UsageClass.Unclassified, "unclassified")
            : (UsageClass.Placement, null);
    }

    /// <summary>Attributes that condition their element on the referenced identifier, and what each does.</summary>
    public static readonly IReadOnlyDictionary<string, string> ControlKinds =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["show"] = "shows", ["showRef"] = "shows",
            ["hide"] = "hides", ["hideRef"] = "hides",
            ["readOnly"] = "makes read-only", ["readOnlyRef"] = "makes read-only",
            ["disabled"] = "disables", ["disabledRef"] = "disables",
            ["valid"] = "validates", ["validRef"] = "validates",
            ["condition"] = "conditions", ["wsCond"] = "conditions",
            ["disableNavigationRef"] = "blocks navigation",
            ["restriction"] = "restricts",
        };

    /// <summary>Attributes whose values are computed from the referenced identifiers. These are computes, not controls.</summary>
    public static readonly IReadOnlyDictionary<string, string> ValueKinds =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["computeRef"]  = "computes",
        };

    /// <summary>Attributes read as placement although their names end in Ref.</summary>
    public static readonly IReadOnlySet<string> PlacementRefs = new HashSet<string>(StringComparer.Ordinal)
        { "objectRef" };

    static string ResolvedTo(string id, ImageProjection image)
    {
        // The field lookup is tried first, so an identifier present both as a field and as an
        // object resolves as field or table. An identifier found in neither resolves as "unknown".
        if (!image.Fields.TryGetValue(id, out var f)) return image.ObjectIds.Contains(id) ? "object" : "unknown";
        return f.Kind == "table" ? "table" : "field";
    }

    /// <summary>
    /// Builds the index from an image stream. With <paramref name="measureMemory"/> the discovery pass
    /// also measures the memory it uses.
    /// </summary>
    public static UsageIndex Build(Stream imageStream, ImageProjection image, bool measureMemory = false)
    {
        // The candidate identifiers are the field keys joined with the object ids, compared
        // ordinally.
        var ids = new HashSet<string>(image.Fields.Keys, StringComparer.Ordinal);
        ids.UnionWith(image.ObjectIds);

        // Names declared on the elements the named-target rule applies to.
        var named = NamedTargets.Values.Distinct().ToDictionary(e => e, _ => new HashSet<string>(StringComparer.Ordinal), StringComparer.Ordinal);

        return new(UsageDiscovery.Discover(imageStream, ids, (e, a) =>
        {
            // Called once per element as it is read. Before naming the element, it records the
            // element's declared name if the element is one of the named targets.
            if (named.TryGetValue(e, out var names))
                foreach (var (n, v) in a)
                    if (n == "name")
                        names.Add(v);
            return NameOf(e, a, ids);
        }, "ManuScript", "model", measureMemory), image, named);
    }

    /// <summary>Opens the image file and builds the index from it; see the stream overload.</summary>
    public static UsageIndex Build(string imagePath, ImageProjection image, bool measureMemory = false)
    {
        // The stream is disposed when Build returns, and the finished index keeps no hold on the
        // file.
        using var fs = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan);
        return Build(fs, image, measureMemory);
    }

    public int Count(UsageClass c) => Records.Count(r => r.Class == c);
    /// <summary>
    /// These are records whose pair's verdict was uncertain. Coincidental pairs never reach the
    /// index, so they are not counted here.
    /// </summary>
    public int UncertainCount => Records.Count(r => !r.Certain);

    /// <summary>Pairs with at least one resolution, which is the only case a verdict is given to.</summary>
    IEnumerable<PairStat> Resolving => Discovery.Pairs.Values.Where(p => p.Resolved > 0);

    /// <summary>Resolving pairs whose verdict is uncertain; their records are indexed, and marked.</summary>
    public IEnumerable<PairStat> UncertainPairs => Resolving.Where(p => p.Verdict == PairVerdict.Uncertain);

    /// <summary>Occurrences left out of the index because their pair was judged coincidental.</summary>
    public int CoincidentalDiscarded => Resolving.Where(p => p.Verdict == PairVerdict.Coincidental).Sum(p => p.Resolved);

    /// <summary>The records of an identifier, or none.</summary>
    public IReadOnlyList<UsageRecord> For(string id) => byValue.TryGetValue(id, out var l) ? l : new List<UsageRecord>();

    /// <summary>Records that are usage: all but name matches.</summary>
    IEnumerable<UsageRecord> Uses => Records.Where(r => r.Class != UsageClass.NameMatch);

    /// <summary>Where an identifier is used: its distinct placements by section, the controls acting through it, and counts by class.</summary>
    public object CursorUsage(string id)
    {
        var recs = For(id);
        // Placements are deduplicated per instance, but controls and the other counts take every
        // record.
        var places = Places(recs);
        return new
        {
            placements = new
            {
                topics = places.Where(r => r.Hit.Section == "topics").Select(r => With(new Dictionary<string, object?>
                {
                    ["topic"] = Named(r.Hit, "topic"), ["page"] = Named(r.Hit, "page"), ["section"] = Named(r.Hit, "section"),
                    ["captionIsRef"] = Nearest(r.Hit, "page") is { NameIsRef: true } || Nearest(r.Hit, "section") is { NameIsRef: true },
                    ["via"] = Via(r.Hit),
                }, r)).ToList(),
                modelCollections = places.Where(r => r.Hit.Section == "modelCollections")
                    .Select(r => With(new Dictionary<string, object?> { ["modelCollection"] = Named(r.Hit, "modelCollection"), ["viewModel"] = Named(r.Hit, "viewModel"), ["view"] = Named(r.Hit, "view"), ["via"] = Via(r.Hit) }, r))
                    .ToList(),
                documents = places.Where(r => r.Hit.Section == "documents")
                    .Select(r => With(new Dictionary<string, object?> { ["documentSet"] = Named(r.Hit, "documentSet"), ["printDoc"] = Named(r.Hit, "printDoc"), ["via"] = Via(r.Hit) }, r))
                    .ToList(),
                schemaMaps = places.Where(r => r.Hit.Section == "schemaMaps")
                    .Select(r => With(new Dictionary<string, object?> { ["schemaMap"] = Named(r.Hit, "schemaMap"), ["element"] = r.Hit.Element, ["via"] = Via(r.Hit) }, r))
                    .ToList(),
                elsewhere = places.Where(r => r.Hit.Section is not ("topics" or "modelCollections" or "documents" or "schemaMaps"))
                    .Select(r => With(new Dictionary<string, object?> { ["section"] = r.Hit.Section, ["path"] = string.Join("/", r.Hit.Ancestors.Select(a => a.Element).Append(r.Hit.Element)), ["via"] = Via(r.Hit) }, r)).ToList(),
            },
            controls = recs.Where(r => r.Class is UsageClass.Control or UsageClass.NameMatch or UsageClass.Unclassified)
                .Select(r => With(new Dictionary<string, object?> { ["kind"] = r.ControlKind, ["target"] = r.Hit.SelfName, ["targetKind"] = r.Hit.Element,
                        ["via"] = Via(r.Hit) }, r)).ToList(),
            comments = recs.Count(r => r.Class == UsageClass.Comment),
            counts = new
            {
                placements = places.Count,
                controls = recs.Count(r => r.Class == UsageClass.Control),
                unclassified = recs.Count(r => r.Class == UsageClass.Unclassified),
                computes = recs.Count(r => r.Class == UsageClass.Compute),
                uncertain = recs.Count(r => !r.Certain),
            },
        };
    }

    /// <summary>
    /// The "topics" or "modelCollections" part is a single pattern applied to Section, and it is
    /// combined with the class test.
    /// </summary>
    public bool OnScreen(string id) => For(id).Any(r => r.Class == UsageClass.Placement && r.Hit.Section is "topics" or "modelCollections");

    public object Badge(string id)
    {
        var recs = For(id);
        // Section counts are distinct placements, whereas the controls count takes every Control
        // record.
        var places = Places(recs);
        int Placed(string section) => places.Count(r => r.Hit.Section == section);
        return new { topics = Placed("topics"), modelCollections = Placed("modelCollections"),
                     documents = Placed("documents"), schemaMaps = Placed("schemaMaps"),
                     controls = recs.Count(r => r.Class == UsageClass.Control) };
    }

    /// <summary>The index in figures, so that one manuscript's pass can be compared with another's.</summary>
    public object Summary(string manuscript) => new
    {
        manuscript,
        usesBySection = Uses.GroupBy(r => r.Hit.Section)
            .OrderByDescending(g => g.Count()).ToDictionary(g => g.Key, g => g.Count()),
        placement = Count(UsageClass.Placement),
        control = Count(UsageClass.Control),
        uncertainPairs = UncertainPairs.Count(),
        uncertain = UncertainCount,
        coincidentalDiscarded = CoincidentalDiscarded,
        unclassified = Count(UsageClass.Unclassified),
        computes = Count(UsageClass.Compute),
        comments = Count(UsageClass.Comment),
        nameMatches = Count(UsageClass.NameMatch),
        resolvedTo = new
        {
            field = Uses.Count(r => r.ResolvedTo == "field"),
            obj = Uses.Count(r => r.ResolvedTo == "object"),
            group = Uses.Count(r => r.ResolvedTo == "group"),
            table = Uses.Count(r => r.ResolvedTo == "table"),
            unknown = Uses.Count(r => r.ResolvedTo == "unknown"),
        },
    };

    /// <summary>A readable report of the discovery pass and of the index.</summary>
    public List<string> Report()
    {
        var sections = new List<string>();
        var d = Discovery;
        sections.Add($"image root children {d.Sections.Count}: {string.Join(", ", d.Sections)}");
        sections.Add("elements per section: " + string.Join(", ", d.ElementsPerSection.Select(kv => $"{kv.Key} {kv.Value}")));
        sections.Add($"pairs with a resolving value: {Resolving.Count()} (referential {Resolving.Count(p => p.Verdict == PairVerdict.Referential)}, " +
                     $"uncertain {UncertainPairs.Count()}, coincidental {Resolving.Count(p => p.Verdict == PairVerdict.Coincidental)}); " +
                     "by rule: " + string.Join(", ", Resolving.GroupBy(p => p.Rule + " -> " + p.Verdict.ToString().ToLowerInvariant()).OrderBy(g => g.Key)
                                                        .Select(g => $"{g.Key} {g.Count()}")));
        sections.Add($"{"section",-17} {"element/@attribute",-40} {"resolved",8} {"total",6} {"ratio",6}  verdict (rule)");
        // The ordinal tie-breakers make the row order stable between runs of the same image.
        foreach (var p in Resolving.OrderByDescending(p => p.Resolved).ThenBy(p => p.Section, StringComparer.Ordinal)
                                    .ThenBy(p => p.Element, StringComparer.Ordinal).ThenBy(p => p.Attribute, StringComparer.Ordinal))
            sections.Add($"{p.Section,-17} {p.Element + "/@" + p.Attribute,-40} {p.Resolved,8} {p.Total,6} {p.Ratio,6:0.00}  {p.Verdict.ToString().ToLowerInvariant()} ({p.Rule})");
        sections.Add($"index: placements {Count(UsageClass.Placement)}, controls {Count(UsageClass.Control)}, computes {Count(UsageClass.Compute)}, unclassified {Count(UsageClass.Unclassified)}, comments {Count(UsageClass.Comment)}, name matches (not usage) {Count(UsageClass.NameMatch)}; " +
                     $"of all records uncertain {UncertainCount}; coincidental values discarded {CoincidentalDiscarded}");
        sections.Add("records per section: " + string.Join(", ", Uses.GroupBy(r => r.Hit.Section)
                                                                   .OrderByDescending(g => g.Count()).Select(g => $"{g.Key} {g.Count()}")));
        sections.Add("controls by kind: " + string.Join(", ", Records.Where(r => r.Class == UsageClass.Control)
                                                                     .GroupBy(r => r.ControlKind!)
                                                                     .OrderByDescending(g => g.Count()).Select(g => $"{g.Key} {g.Count()}")) +
                        $" (uncertain among them {Records.Count(r => r.Class == UsageClass.Control && !r.Certain)})");
        sections.Add("controls by via: " + string.Join(", ", Records.Where(r => r.Class == UsageClass.Control)
                                                                       .GroupBy(r => r.Hit.Section + " " + Via(r.Hit))
                                                                       .OrderByDescending(g => g.Count()).Select(g => $"{g.Key} {g.Count()}")));
        sections.Add("UNCLASSIFIED (…Ref/…Cond not in the control table — adjudicate): " +
                     string.Join(", ", Records.Where(r => r.Class == UsageClass.Unclassified)
                                              .GroupBy(r => r.Hit.Section + " " + Via(r.Hit)).OrderByDescending(g => g.Count()).Select(g => $"{g.Key} {g.Count()}")));
        sections.Add("UNCERTAIN (indexed, marked — adjudicate): " +
                     string.Join(", ", UncertainPairs.OrderByDescending(p => p.Resolved).Select(p => $"{p.Section} {p.Element}/@{p.Attribute} {p.Resolved}/{p.Total} [{p.Rule}]")));
        sections.Add("resolved to: " + string.Join(", ", Uses.GroupBy(r => r.ResolvedTo).OrderByDescending(g => g.Count()).Select(g => $"{g.Key} {g.Count()}")));
        // The memory figures appear only when the discovery pass measured them, which means
        // PeakAdditionalBytes is set. Byte counts are shown in whole kilobytes, so 1500 bytes
        // shows as 1 KB.
        var ram = d.Stats.PeakAdditionalBytes is { } peak ? $"; peak additional memory {peak / 1024} KB; index retained {d.Stats.RetainedBytes / 1024} KB" : ""; sections.Add($"discovery pass: {d.Stats.ParseMs:0.0} ms over {d.Stats.Nodes} nodes; allocated {d.Stats.AllocatedBytes / 1024} KB{ram}");
        return sections;
    }

    /// <summary>References of an identifier that resolved as a name match on a named target: recorded, but not usage.</summary>
    public List<object> NameMatches(string id) => For(id).Where(r => r.Class == UsageClass.NameMatch)
        .Select(r => (object)new { kind = r.ControlKind, via = Via(r.Hit), section = r.Hit.Section, target = r.Hit.SelfName,
                                   path = string.Join("/", r.Hit.Ancestors.Select(a => a.Element).Append(r.Hit.Element)) })
        .ToList();

    /// <summary>The name of the nearest ancestor with the given element name, if any.</summary>
    static string? Named(UsageHit h, string element) => Nearest(h, element) is { } a ? a.Name : null;
    static Ancestor? Nearest(UsageHit h, string element)
    {
        // The search walks from the end, so the last matching entry in Ancestors is the one taken
        // as nearest.
        for (int i = h.Ancestors.Length - 1; i >= 0; i--)
            if (h.Ancestors[i].Element == element)
                return h.Ancestors[i];
        return null;
    }

    /// <summary>The relation's name in the image, as element/@attribute.</summary>
    static string Via(UsageHit h) => h.Element + "/@" + h.Attribute;

    /// <summary>The confidence a record carries: certain, or uncertain with its pair's ratio.</summary>
    static Dictionary<string, object?> Conf(UsageRecord r) => r.Certain
        ? new Dictionary<string, object?> { ["confidence"] = "certain" }
        : new Dictionary<string, object?> { ["confidence"] = "uncertain", ["ratio"] = Math.Round(r.Ratio, 3) };

    /// <summary>
    /// Confidence keys overwrite any keys of the same name already in head. The head dictionary
    /// itself is changed and returned.
    /// </summary>
    static Dictionary<string, object?> With(Dictionary<string, object?> head, UsageRecord r) { foreach (var (k, v) in Conf(r)) head[k] = v; return head; }

    /// <summary>Distinct placements, keyed on section, element, its own name and the names of every ancestor, so that two instances of an anonymous element stay two.</summary>
    static List<UsageRecord> Places(IEnumerable<UsageRecord> recs) => recs
        .Where(r => r.Class == UsageClass.Placement)
        .GroupBy(r => (r.Hit.Section, r.Hit.Element, r.Hit.SelfName, Path: string.Join("/", r.Hit.Ancestors.Select(a => a.Element + ":" + a.Name))))
        .Select(g => g.First()).ToList();
}
