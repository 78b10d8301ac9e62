using System.Xml.Linq;

namespace DocumentViewer;

/// <summary>
/// Enumeration of the <c>field</c> elements of a field-list response, paired
/// with their <c>definition</c> child where one is present.
/// </summary>
public static class ListFields
{
    /// <summary>
    /// The <c>field</c> elements, and the matched pairs, of a field-list
    /// response. The field list is every descendant element named <c>field</c>;
    /// the pair list is the (id, definition) pairs among them, where the
    /// definition is the field's first <c>definition</c> child and fields
    /// without one are left out. A field without an <c>id</c> attribute is
    /// paired under <c>(no id)</c>.
    /// </summary>
    public static (List<XElement> Fields, List<(string Id, XElement Definition)> Matched)
        Read(XElement listFieldsRs) =>
        (
        [.. listFieldsRs.Descendants().Where(e => e.Name.LocalName == "field")],
        [.. listFieldsRs.Descendants()
            .Where(e => e.Name.LocalName == "field")
            .Select(f => (Id: (string?)f.Attribute("id") ?? "(no id)",
                          Definition: f.Elements().FirstOrDefault(e => e.Name.LocalName == "definition")))
            .Where(f => f.Definition is not null)
            .Select(f => (f.Id, f.Definition!))]
        );
}
