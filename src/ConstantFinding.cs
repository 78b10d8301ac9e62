using System.Collections.Generic;

/// <summary>Per-element-name usage across the whole model — the population the transferable claims about an
/// element are drawn from.</summary>
/// <param name="IdrefUses">Uses whose values resolved to a definition.</param>
/// <param name="ValueUses">Uses whose values were literals.</param>
/// <param name="IdrefShare"><paramref name="IdrefUses"/> / total uses.</param>
/// <param name="DistinctLiterals">Distinct literal normal forms.</param>
/// <param name="Admitted">Whether a model-wide idref finding may be reported.</param>
/// <param name="DistinctIdrefs">Distinct values across all idref uses.</param>
/// <param name="TopIdref">The value the element takes most often, across all of its idref uses.</param>
/// <param name="TopIdrefUses">How many idref uses take that value.</param>
/// <remarks><see cref="TopIdrefShare"/> is the top value's share of the element's idref uses, across all
/// fields.</remarks>
public sealed record ElementStat(string Name, int IdrefUses, int ValueUses, double IdrefShare, int DistinctLiterals,
                                 bool Admitted, int DistinctIdrefs, string? TopIdref, int TopIdrefUses)
{
    /// <summary>
    /// Zero idref uses give a share of 0 rather than dividing by zero. For example, a top value
    /// used 3 times out of 12 idref uses gives 0.25.
    /// </summary>
    public double TopIdrefShare => IdrefUses == 0 ? 0 : (double)TopIdrefUses / IdrefUses;
}

/// <summary>An element used with a literal value in one or more fields, with counterevidence from fields using
/// IDREF.</summary>
/// <param name="Field">The field to suggest an edit to.</param>
/// <param name="LiteralFields">How many fields write this element with a literal — the same string each time.</param>
/// <param name="IdrefFields">How many fields write this element with an IDREF. These are the counterevidence.</param>
/// <param name="Idrefs">The IDREFs used, with how often each is used.</param>
public sealed record ConstantFinding(string Field, string Element, string Literal, int LiteralFields, int IdrefFields,
                                     IReadOnlyList<(string Idref, int Count)> Idrefs);
