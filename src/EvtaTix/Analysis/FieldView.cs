using System.Xml.Linq;

namespace EvtaTix.Analysis;

/// <summary>
/// Reads the facets FieldSummary keeps off a field element: a field-list <c>field</c> (its kind in
/// @kind, and flags for its value rule and worksheet) or a detail element (<c>public</c>,
/// <c>private</c> or <c>table</c>, whose rules and worksheet are its children).
/// </summary>
public static class FieldView
{
    /// <summary>The attributes only the field list carries.</summary>
    public static readonly IReadOnlyList<string> SummaryOnlyAttributes = ["default", "inherited"];

    static readonly string[] Kinds = ["public", "private", "table"];

    /// <summary>public, private or table; null for anything that is not a typed field.</summary>
    public static string? FieldType(XElement e) =>
        e.Name.LocalName == "field" ? (string?)e.Attribute("kind") is { } k && Kinds.Contains(k) ? k : null
        : Kinds.Contains(e.Name.LocalName) ? e.Name.LocalName : null;

    public static string? DataType(XElement e) => (string?)e.Attribute("type") ?? (string?)e.Attribute("tableType");

    /// <summary>"1" when the field computes its value (a rules/value), otherwise "0".</summary>
    public static string ValueFlag(XElement e) =>
        (string?)e.Attribute("value") ?? (e.Element("rules")?.Element("value") is null ? "0" : "1");

    /// <summary>"1" when the field has a worksheet, otherwise "0".</summary>
    public static string WorksheetFlag(XElement e) =>
        (string?)e.Attribute("worksheet") ?? (e.Element("worksheet") is null ? "0" : "1");
}
