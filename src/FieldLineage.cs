/// <summary>One field's lineage: the manuscript that sourced its value, whether that
/// source is an override, whether the field was written, and whether the source lies
/// in the chain.</summary>
public sealed record FieldLineage(string? Source, bool Override, bool Written, bool? SourceInChain);
