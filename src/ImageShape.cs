/*
 * Summarises the structure of an XML element tree as a list of text lines. Describe collects every
 * element once, then runs separate LINQ groupings over that list: name-paths, 'model' elements,
 * public/private elements, elements carrying an id attribute, namespace declarations, namespaced
 * names, and text that begins with '<'. PathOf supplies the grouping key and writes namespaced
 * names in {uri}local form.
 */
using System.Xml.Linq;

public static class ImageShape
{
    private static string Local(XElement e) => e.Name.LocalName;

    /// <summary>
    /// AncestorsAndSelf runs from the element up to the root, and Reverse makes the path
    /// root-first, for example "doc/items/model".
    /// </summary>
    private static string PathOf(XElement e) => string.Join(
        "/", e.AncestorsAndSelf().Reverse().Select(a =>
            a.Name.NamespaceName.Length == 0 ? Local(a) : $"{{{a.Name.NamespaceName}}}{Local(a)}"));

    /// <summary>The shape of an image payload: element paths, 'model' elements,
    /// public/private fields, namespaces and escaped XML text.</summary>
    public static List<string> Describe(XElement root, int maxDepth = 8, int maxPaths = 80)
    {
        var lines = new List<string>();
        var all = root.DescendantsAndSelf().ToList();
        // Depth is the deepest element's ancestor count plus one, so a lone root reports depth 1.
        // The list always contains the root, so Max never sees an empty sequence.
        lines.Add($"elements {all.Count}, distinct names {all.Select(Local).Distinct().Count()}, "
                  + $"depth {all.Max(e => e.Ancestors().Count()) + 1}");

        // Only elements with fewer than maxDepth ancestors are kept, so the default of 8 allows
        // paths of up to eight segments. The groups keep the document order of their first
        // occurrence.
        var byPath = all.Where(e => e.Ancestors().Count() < maxDepth)
                        .GroupBy(PathOf).ToList();
        lines.Add($"(a) name-paths to depth {maxDepth}: {byPath.Count} distinct"
                  + (byPath.Count > maxPaths ? $", first {maxPaths} shown" : ""));
        foreach (var g in byPath.Take(maxPaths))
            lines.Add($"    {g.Key}  x{g.Count()}");

        var models = all.Where(e => Local(e) == "model").GroupBy(PathOf).ToList();
        lines.Add(models.Count == 0
            ? "(b) NO element with local-name 'model'"
            : $"(b) local-name 'model': " + string.Join("; ", models.Select(
                  g => $"{g.Key} x{g.Count()}")));

        var visibility = all.Where(e => Local(e) is "public" or "private")
                            .GroupBy(PathOf).ToList();
        lines.Add(visibility.Count == 0
            ? "(c) NO public/private elements"
            : "(c) public/private: " + string.Join("; ", visibility.Select(
                  g => $"{g.Key} x{g.Count()}")));
        // Paths are ranked by count and the top 15 are kept. Equal counts stay in first-seen order
        // because OrderByDescending is stable.
        lines.Add("    elements carrying @id, by path: " + string.Join("; ",
            all.Where(e => e.Attribute("id") is not null).GroupBy(PathOf)
               .OrderByDescending(g => g.Count()).Take(15).Select(
                   g => $"{g.Key} x{g.Count()}")));
        // Samples only the first public/private element in document order as an example of a
        // field's attributes and children.
        var first = all.FirstOrDefault(e => Local(e) is "public" or "private");
        if (first is not null)
        {
            lines.Add("    first field's attribute names: " + string.Join(", ",
                first.Attributes().Select(a => a.Name.ToString())));
            lines.Add("    first field's child elements: " + string.Join(", ",
                first.Elements().Select(Local)));
        }

        // Distinct compares the whole line, including the element name. The same declaration on
        // two differently named elements is therefore listed twice.
        var nsDeclared = all.SelectMany(e => e.Attributes().Where(a => a.IsNamespaceDeclaration)
                              .Select(a => $"{a.Name} = {a.Value} (on {Local(e)})")).Distinct().ToList();
        lines.Add(nsDeclared.Count == 0 ? "(d) NO namespace declarations"
                                        : "(d) namespace declarations: "
                                          + string.Join("; ", nsDeclared));

        var nsUsed = all.Where(e => e.Name.NamespaceName.Length > 0)
                        .GroupBy(e => e.Name.NamespaceName)
                        .Select(g => $"{g.Key}: {g.Count()} elements").ToList();
        var nsAttrs = all.SelectMany(e => e.Attributes())
                         .Where(a => !a.IsNamespaceDeclaration
                                     && a.Name.NamespaceName.Length > 0)
                         .GroupBy(a => a.Name.NamespaceName)
                         .Select(g => $"{g.Key}: {g.Count()} attributes").ToList();
        lines.Add("    namespaced elements/attributes: " + (nsUsed.Count + nsAttrs.Count == 0
            ? "none" : string.Join("; ", nsUsed.Concat(nsAttrs))));

        // XCData derives from XText, so CDATA sections are counted too. Leading whitespace is
        // ignored before checking for '<'.
        int escapedText = root.DescendantNodes().OfType<XText>()
            .Count(t => t.Value.TrimStart().StartsWith('<'));
        if (escapedText > 0)
            lines.Add($"    text nodes that look like escaped XML: {escapedText}");
        return lines;
    }
}
