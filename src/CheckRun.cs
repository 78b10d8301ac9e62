#nullable enable

/// <summary>
/// A single check result.
/// </summary>
/// <param name="Check">Check identifier.</param>
/// <param name="Category">Category describing what was checked.</param>
/// <param name="Findings">Number of findings.</param>
public sealed record CheckRun(string Check, string Category, int Findings)
{
    /// <summary>
    /// Anonymous type reuses these member names, so renaming one changes the serialized keys.
    /// </summary>
    public object Payload() => new
    {
        Check,
        Category,
        Findings
    };
}
