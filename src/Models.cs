/// <summary>
/// Plain data shapes: three immutable records carry definition entries, rule entries and field
/// references, OnLists gathers unique names per kind, and TableKey with ProjectedTable describes a
/// table whose keys split into row and column keys by a flag.
/// </summary>
public sealed record DefEntry(string N, string? V = null, string? R = null, bool Computed = false,
    int? Count = null, string? Hash = null);

public sealed record RuleEntry(string Section, string N, string? V = null, string? R = null, bool Computed = false,
    string? Kind = null);

public sealed record FieldRef(string To, string Phase, string Effect, string Kind, string? Via, string? Attribute,
    bool CrossManuscript = false);

public sealed class OnLists
{
    public List<string> Pages { get; } = new();
    public List<string> ViewModels { get; } = new();
    public List<string> Documents { get; } = new();
    public List<string> Tables { get; } = new();

    public void Add(string kind, string name)
    {
        // Any kind other than the three named ones, including a misspelled one, lands in Tables,
        // so nothing is ever rejected.
        var list = kind switch
        {
            "pages" => Pages,
            "viewModels" => ViewModels,
            "documents" => Documents,
            _ => Tables,
        };
        // A linear Contains keeps each list free of duplicates while keeping first-insertion
        // order.
        if (!list.Contains(name))
        {
            list.Add(name);
        }
    }
}

public sealed class TableKey
{
    public required string Name { get; init; }
    public string? Type { get; init; }
    public string? Find { get; init; }
    public string? PageKey { get; init; }
    public List<(string Key, string Value)> Values { get; } = new();
    public bool IsColumnKey { get; init; }
    public bool Conditional { get; set; }
}

public sealed class ProjectedTable
{
    public string? Separator { get; init; }
    public List<(string Key, string Join)> Columns { get; } = new();
    public List<TableKey> Keys { get; } = new();
    public List<string> Rows { get; } = new();

    /// <summary>
    /// Both views filter lazily on every enumeration, so keys added later still appear.
    /// </summary>
    public IEnumerable<TableKey> RowKeys => Keys.Where(k => !k.IsColumnKey);
    public IEnumerable<TableKey> ColumnKeys => Keys.Where(k => k.IsColumnKey);
}
