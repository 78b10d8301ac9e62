using System;
using System.Collections.Generic;
using System.Linq;

// ---- control-file variance and the standing intake gate ---------------------------

public sealed record IntakeResult(
    bool Accepted, bool Verified, string Why,
    int ProjectedFields, int IndexedFields,
    DependencyGraph Graph, double BuildMs,
    IReadOnlyList<string> ReportLines = null);

/// <summary>
/// The set difference between a control file and the image it drove — both directions,
/// because each names a different thing the model author is wrong about. An index field
/// the image does not carry is a defined identity nobody inserted (projects a dead
/// widget); a table the image holds that the index does not define is structure nobody
/// said anything about. Named by identifier; held as references.
/// </summary>
public sealed record ImageVariance(int Indexed, int Projected,
    IReadOnlyList<VarianceField> MissingFromImage, IReadOnlyList<VarianceField> HeldAsTable,
    IReadOnlyList<OverrideDifference> OverrideDiffers) {
    /// <summary>
    /// Only missing and table-held fields make this true. Override differences are reported but
    /// never set it.
    /// </summary>
    public bool Any => MissingFromImage.Count + HeldAsTable.Count > 0;

    public static ImageVariance Of(ManuscriptModel model, int projected,
                                   Func<string, string> kindOf,
                                   Func<string, bool?> imageOverride = null) {
        // Ordinal sort gives a culture-independent, repeatable order, which both result lists and
        // the override list inherit.
        var indexed = model.FieldIds.OrderBy(i => i, StringComparer.Ordinal).ToList();
        // With no override lookup, no override comparison runs. A field is compared only when both
        // sides give a value. The model side counts as overridden when Override has at least one
        // element, and a null Override counts as not overridden.
        var overrides = imageOverride == null ? new List<OverrideDifference>()
            : indexed.Select(i => new { Id = i, Index = imageOverride(i),
                            Image = model.Fields.TryGetValue(i, out var f) ? (bool?)(f.Override?.Length > 0) : null })
                     .Where(x => x.Index != null && x.Image != null && x.Index != x.Image)
                     .Select(x => new OverrideDifference(x.Id, x.Image.Value, x.Index.Value)).ToList();
        // A null kind means the image lacks the field. "table" is matched exactly and
        // case-sensitively. An id with no entry in Fields still appears, with null types.
        return new ImageVariance(model.FieldIds.Count, projected,
            indexed.Where(i => kindOf(i) == null)
                .Select(id => { return model.Fields.TryGetValue(id, out var f) ? new VarianceField(id, f.FieldType, f.DataType) : new VarianceField(id, null, null); }).ToList(),
            indexed.Where(i => kindOf(i) == "table")
                .Select(id => { return model.Fields.TryGetValue(id, out var f) ? new VarianceField(id, f.FieldType, f.DataType) : new VarianceField(id, null, null); }).ToList(),
            overrides);
    }

    public string Describe() =>
        $"{MissingFromImage.Count} index field(s) not in the image, {HeldAsTable.Count} held by the image as a table " +
        $"(image projects {Projected} fields, the definitions index holds {Indexed})";
}
