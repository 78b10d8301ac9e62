namespace DocumentViewer;

/// <summary>
/// What one verb invocation did: the field written, whether it was in the
/// index, the finding counts before and after, the stale attributes, and the
/// element changes.
/// </summary>
public sealed record WriteOutcome(
    string FieldId,
    bool WasInIndex,
    int FindingsBefore,
    int FindingsAfter,
    IReadOnlyCollection<string> StaleAttributes,
    IReadOnlyList<string> ElementChanges);
