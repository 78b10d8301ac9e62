namespace MarginaliaCommander.Avalonia;

/// <summary>One &lt;documentSet&gt;: its template documents, its merge fields and the record groups it applies to.</summary>
public sealed class DocumentSet
{
    /// <summary>
    /// Required, but the reader stores an empty string when the name attribute is absent.
    /// </summary>
    public required string Name { get; init; }
    /// <summary>
    /// In file order; each template records which document of the set it came from.
    /// </summary>
    public List<DocTemplate> Templates { get; } = [];
    /// <summary>
    /// Filled only from mergeField elements directly under a merge element of the set.
    /// </summary>
    public List<MergeField> MergeFields { get; } = [];

    /// <summary>The set's &lt;scope&gt; entries: the record groups the set applies to.</summary>
    public List<DocScope> Scopes { get; } = [];

    /// <summary>
    /// The remaining attributes are kept as raw attribute text, null when absent, and are not
    /// interpreted here.
    /// </summary>
    public string? Caption { get; init; }
    public string? Condition { get; init; }
    public string? PrintDefault { get; init; }
    public string? Category { get; init; }
    public string? PaperBinNum { get; init; }
    public string? ModelCollection { get; init; }
    public string? ViewModel { get; init; }
    public string? Inherited { get; init; }
    public string? Override { get; init; }
}

/// <summary>One &lt;subdoc&gt; inside a &lt;document&gt; of a &lt;documentSet&gt;: a template document with its name, path and scopes.</summary>
public sealed class DocTemplate
{
    /// <summary>The zero-based index of the &lt;document&gt; the template belongs to.</summary>
    public required int Document { get; init; }
    public string? Name { get; init; }
    public string? Path { get; init; }
    /// <summary>
    /// Only scope elements nested directly in this template's subdoc land here, not the set-level
    /// scopes.
    /// </summary>
    public List<DocScope> Scopes { get; } = [];
}

/// <summary>One &lt;scope&gt; row: the record group a document applies to, with an optional restriction by another group.</summary>
public sealed record DocScope(string? Object, string? Restriction);

/// <summary>
/// One &lt;mergeField&gt; of a &lt;merge&gt;: its name, the field it refers to, and its iteration, formatting, read-only, printing and WS conditions.
/// </summary>
public sealed record MergeField(string? Name, string? Field, string? Iter, string? FormatValue, string? FormatSpecifier, string? ReadOnly, string? Condition, string? WsCond);

/// <summary>
/// One &lt;printJob&gt;: the documents it prints and the other print jobs it contains.
/// </summary>
public sealed class PrintJob
{
    /// <summary>
    /// Required, but the reader stores an empty string when the name attribute is absent.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>The names of the documents the job prints.</summary>
    public List<string> Documents { get; } = [];

    /// <summary>The names of the other print jobs the job contains.</summary>
    public List<string> Jobs { get; } = [];

    /// <summary>
    /// Raw attribute text, null when absent.
    /// </summary>
    public string? Condition { get; init; }
    public string? Inherited { get; init; }
    public string? Override { get; init; }
}
