namespace EvtaTix.Analysis;

/// <summary>
/// The cross-field references of one image: each field's own references (out), the fields that
/// reference it (in), and what the checks read off them. Edges are derived from the fields each
/// time they are asked for, so a field projected again after a write changes them at once.
/// </summary>
public sealed class DependencyGraph(ImageProjection image)
{
    public ImageProjection Image => image;
    public int FieldCount => image.FieldCount;
    /// <summary>Set by Intake and Verify.</summary>
    public ImageVariance? Variance { get; set; }

    public ProjectedField? Field(string id) => image.Fields.GetValueOrDefault(id);
    public IEnumerable<ProjectedField> Nodes() => image.Fields.Values;

    /// <summary>Puts a field projected again (after a write) in place of the one the image held.</summary>
    public void Update(ProjectedField field)
    {
        image.Fields[field.Id] = field;
        iterators = null;
    }

    /// <summary>Object → the fields that iterate it; built on first use and again after an update.</summary>
    private ILookup<string, string>? iterators;
    private ILookup<string, string> Iterators =>
        iterators ??= Nodes().SelectMany(f => Iterated(f).Select(o => (Object: o, f.Id))).ToLookup(i => i.Object, i => i.Id, StringComparer.Ordinal);

    /// <summary>Whether a reference names a field or an object of this image.</summary>
    bool Resolves(FieldRef r) => image.Fields.ContainsKey(r.To) || image.ObjectIds.Contains(r.To);

    /// <summary>The fields that reference this one, with the reference.</summary>
    public IEnumerable<(string From, FieldRef Ref)> In(string id) =>
        Nodes().SelectMany(f => f.Refs.Where(r => r.To == id).Select(r => (f.Id, r)));

    /// <summary>A field's references that resolve to no field and no object of the image; a reference
    /// into another manuscript is not this image's to resolve.</summary>
    public IEnumerable<FieldRef> Dangling(string id) =>
        Field(id)?.Refs.Where(r => !r.CrossManuscript && !Resolves(r)) ?? [];

    public int DanglingRefs(string id) => Dangling(id).Count();

    public Dictionary<string, int> DanglingByField() =>
        Nodes().Select(f => (f.Id, N: DanglingRefs(f.Id))).Where(d => d.N > 0).ToDictionary(d => d.Id, d => d.N, StringComparer.Ordinal);

    static IEnumerable<string> Iterated(ProjectedField f) =>
        f.Refs.Where(r => r.Attribute == "iterator@idref").Select(r => r.To).Distinct(StringComparer.Ordinal);

    /// <summary>Each object this field iterates that other fields iterate too, with how many fields do.</summary>
    public IEnumerable<(string Declaration, int Fields)> SharedIterations(string id) =>
        Field(id) is { } field
            ? Iterated(field).Select(o => (Declaration: o, Fields: Iterators[o].Count())).Where(s => s.Fields > 1)
            : [];

    /// <summary>This field's lookup keys whose literal the looked-up table's key of that name does not list.</summary>
    public IEnumerable<(TableLookup Lookup, LookupKey Key)> MissingLookupKeys(string id) =>
        from lookup in Field(id)?.Lookups ?? []
        where Field(lookup.Table)?.Table is not null
        from key in lookup.Keys
        let listed = Field(lookup.Table)!.Table!.Keys.FirstOrDefault(k => k.Name == key.Name)
        where key.Literal is not null && listed is { Values.Count: > 0 } && listed.Values.All(v => v.Key != key.Literal)
        select (lookup, key);

    /// <summary>The fields a field's value is computed from: the references of its value rule that name
    /// fields, followed from field to field, each field once, nearest first.</summary>
    public List<(string From, string To, string? Via, int Depth)> ValuePath(string id)
    {
        var path = new List<(string From, string To, string? Via, int Depth)>();
        var seen = new HashSet<string>(StringComparer.Ordinal) { id };
        var next = new Queue<(string Id, int Depth)>([(id, 1)]);
        while (next.TryDequeue(out var at))
            foreach (var r in Field(at.Id)?.Refs ?? [])
                if (r.Phase == "value" && r.Effect is null && image.Fields.ContainsKey(r.To) && seen.Add(r.To))
                {
                    path.Add((at.Id, r.To, r.Attribute, at.Depth));
                    next.Enqueue((r.To, at.Depth + 1));
                }
        return path;
    }

    /// <summary>The graph in figures: its references and the most referenced and most referencing fields.</summary>
    public List<string> Report(int top)
    {
        var refs = Nodes().SelectMany(f => f.Refs).ToList();
        var used = refs.Where(r => image.Fields.ContainsKey(r.To)).GroupBy(r => r.To)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).Take(top);
        var referencing = Nodes().Where(f => f.Refs.Count > 0).OrderByDescending(f => f.Refs.Count)
            .ThenBy(f => f.Id, StringComparer.Ordinal).Take(top);
        return
        [
            $"graph: {FieldCount} fields, {refs.Count} references ({refs.Count(r => image.Fields.ContainsKey(r.To))} to fields, " +
            $"{refs.Count(r => !image.Fields.ContainsKey(r.To) && image.ObjectIds.Contains(r.To))} to objects, " +
            $"{refs.Count(r => r.CrossManuscript)} to other manuscripts, {DanglingByField().Values.Sum()} dangling)",
            "most referenced: " + string.Join(", ", used.Select(g => $"{g.Key} {g.Count()}")),
            "most referencing: " + string.Join(", ", referencing.Select(f => $"{f.Id} {f.Refs.Count}")),
        ];
    }
}
