namespace EvtaTix.Analysis;

/// <summary>What ImageProjector reads off one model image: its fields and objects, the manuscript's
/// own and inherited ids, the responses that came back, and the documents and view models.</summary>
public sealed class ImageProjection
{
    public bool ImagePresent { get; set; }
    public string? ImageStatus { get; set; }
    /// <summary>Each child of responses as name=status.</summary>
    public List<string> Statuses { get; } = [];
    public string? Id { get; set; }
    public string? Inherited { get; set; }
    public string? ContextsInherited { get; set; }
    public Dictionary<string, ProjectedField> Fields { get; } = new(StringComparer.Ordinal);
    public int FieldCount => Fields.Count;
    public Dictionary<string, ProjectedObject> Objects { get; } = new(StringComparer.Ordinal);
    public HashSet<string> ObjectIds { get; } = new(StringComparer.Ordinal);
    public int MaxObjectDepth { get; set; }
    /// <summary>Reference attributes by name, counted inside the model section and outside it.</summary>
    public Dictionary<string, int> RefAttributesInModel { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, int> RefAttributesElsewhere { get; } = new(StringComparer.Ordinal);
    public ManuscriptDocuments Documents { get; } = new();
    public ManuscriptViewModels ViewModelSection { get; } = new();
}

/// <summary>One public, private or table field of the model.</summary>
public sealed class ProjectedField
{
    public required string Id { get; init; }
    public required string Kind { get; init; }
    public string? Type { get; init; }
    public string? Parent { get; init; }
    public string? Path { get; init; }
    public string? Inherited { get; init; }
    public string? Override { get; init; }
    public bool AlwaysRun { get; init; }
    public ProjectedTable? Table { get; set; }
    public List<(string? Value, string? Label)> Options { get; } = [];
    /// <summary>Where the options come from when they are not written inline.</summary>
    public string? OptionsFrom { get; set; }
    public List<string> PickLists { get; } = [];
    public List<FieldRef> Refs { get; } = [];
    public List<TableLookup> Lookups { get; } = [];
    public List<DefEntry> Def { get; } = [];
    public List<RuleEntry> Rules { get; } = [];
    public List<RequestUse> Requests { get; } = [];
    public bool RequestBound { get; set; }
    public bool ExternalBound { get; set; }
    public bool SessionBound { get; set; }
    /// <summary>The pages, view models, documents and tables the field is used on.</summary>
    public OnLists On { get; } = new();
}

/// <summary>One object of the model; occurrence limits and relationships are read from its children.</summary>
public sealed record ProjectedObject(string Id, string? Path, string? Parent, string? Override, string? Document)
{
    public string? MinOccurs { get; set; }
    public string? MaxOccurs { get; set; }
    public List<(string? From, string? To)> Relationships { get; } = [];
}

/// <summary>A lookup key: a literal value, or an idref whose value is read at run time.</summary>
public sealed record LookupKey(string? Name, string? Literal, string? Idref);

/// <summary>A lookup of a table; IsQualifier when it names another manuscript.</summary>
public sealed record TableLookup(string Table, string? Field, List<LookupKey> Keys, bool IsQualifier);

/// <summary>A request a field makes of the host, with the part of the field that makes it.</summary>
public sealed record RequestUse(string Verb, string Where);

/// <summary>The figures of one parse or discovery pass.</summary>
public sealed record ParseStats(double ParseMs, long? PeakAdditionalBytes, long AllocatedBytes, long? RetainedBytes, long Nodes);

/// <summary>An index field named in a variance, with its types from the definitions index.</summary>
public sealed record VarianceField(string Id, string? FieldType, string? DataType);

/// <summary>A field the index and the image disagree on being overridden.</summary>
public sealed record OverrideDifference(string Id, bool Index, bool Image);

/// <summary>One finding of a check (see Findings).</summary>
public sealed record Finding(string Check, string Category, string Field, string? Cohort, double? Ratio, int? Count,
    object? Details, string Message);
