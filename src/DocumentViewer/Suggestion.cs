namespace DocumentViewer;

/// <summary>
/// One suggestion: the suggested <c>idref</c> and its leaf, on what basis it
/// was made, how many votes it got out of how many, the cohort size and the
/// number of voters.
/// </summary>
public sealed record Suggestion(
    SuggestionBasis Basis,
    string Idref,
    int Count,
    int Of,
    string Leaf,
    int CohortSize,
    int Voters);
