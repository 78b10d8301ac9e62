using System.Xml.Linq;

namespace DocumentViewer;

/// <summary>
/// One field's facet digest. Built either from a field element
/// (<see cref="From"/>) or from a detail element (<see cref="FromDetail"/>).
/// <c>Stale</c> names the attributes that are summary-only; it is set only
/// for digests built from a detail element.
/// </summary>
public sealed record FieldSummary(
    string Id, string FieldType, string DataType, string? Default,
    string Value, string Worksheet, string? Inherited, string? Override,
    IReadOnlySet<string>? Stale = null)
{
    /// <summary>
    /// The field-element digest keeps the default and inherited attributes and leaves Stale null,
    /// so a null Stale marks a digest that has no summary-only attributes.
    /// </summary>
    public static FieldSummary From(string id, XElement field) =>
        new(id,
            FieldView.FieldType(field),
            FieldView.DataType(field),
            (string?)field.Attribute("default"),
            FieldView.ValueFlag(field),
            FieldView.WorksheetFlag(field),
            (string?)field.Attribute("inherited"),
            (string?)field.Attribute("override"),
            null);

    /// <summary>
    /// A detail element yields no default or inherited value, so both are null here, and Stale
    /// lists every summary-only attribute, compared by ordinal case-sensitive match.
    /// </summary>
    public static FieldSummary FromDetail(string id, XElement detail) =>
        new(id,
            FieldView.FieldType(detail),
            FieldView.DataType(detail),
            null,
            FieldView.ValueFlag(detail),
            FieldView.WorksheetFlag(detail),
            null,
            (string?)detail.Attribute("override"),
            FieldView.SummaryOnlyAttributes.ToHashSet(StringComparer.Ordinal));
}
