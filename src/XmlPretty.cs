using System.Text;
using System.Xml.Linq;

/// <summary>A readable indentation for an XML tree: each element on its own line, child elements one level below
/// their parent, text left as is. Re-reading the output gives back the same tree (except for plain whitespace
/// between elements).</summary>
public static class XmlPretty
{
    public static string Format(string xml) => Format(XElement.Parse(xml));

    public static string Format(XElement root)
    {
        var sb = new StringBuilder();
        Write(root, 0, sb);
        return sb.ToString().TrimEnd('\n');
    }

    /// <summary>An element with no content is written as <c>&lt;Tag attr="…"/&gt;</c>; one with text or
    /// mixed content is written on one line as it is; one with only element children gets
    /// one line per child below its own tags.</summary>
    private static void Write(XElement e, int depth, StringBuilder sb)
    {
        var pad = new string(' ', depth * 2);
        var nodes = e.Nodes().ToList();
        // Empty text nodes count as no content, so such elements collapse to a self-closing tag.
        if (nodes.Count == 0 || nodes.All(n => n is XText t && t.Value.Length == 0))
        {
            sb.Append(pad).Append(EmptyTag(e)).Append('\n');
            return;
        }
        // Any text keeps the whole element on one line, since added indentation would change the
        // text.
        if (nodes.Any(n => n is XText))
        {
            // Text, possibly with inline markup.
            sb.Append(pad).Append(e.ToString(SaveOptions.DisableFormatting)).Append('\n');
            return;
        }
        var tag = EmptyTag(e);
        // EmptyTag ends in " />"; dropping those three chars leaves the open tag, e.g. <pin
        // id="3">.
        sb.Append(pad).Append(tag[..^3]).Append(">\n");
        foreach (var node in nodes)
        {
            if (node is XElement child) Write(child, depth + 1, sb);
            else sb.Append(pad).Append("  ").Append(node.ToString(SaveOptions.DisableFormatting)).Append('\n');
        }
        sb.Append(pad).Append("</").Append(QualifiedName(e)).Append(">\n");
    }

    /// <summary>
    /// Rebuilt from the name and attributes only, so no children are serialized. A prefix declared on an
    /// ancestor is declared on the copy too, so the open tag keeps the prefix the close tag uses.
    /// </summary>
    private static string EmptyTag(XElement e)
        => new XElement(e.Name, e.Attributes(),
            e.GetPrefixOfNamespace(e.Name.Namespace) is { Length: > 0 } p && e.Attribute(XNamespace.Xmlns + p) is null ? new XAttribute(XNamespace.Xmlns + p, e.Name.NamespaceName) : null)
            .ToString(SaveOptions.DisableFormatting);

    /// <summary>The tag name as written, with its namespace prefix if it has one: <c>xs:schema</c>,
    /// <c>pin</c> — not <c>{uri}schema</c>, which is what the internal name gives.</summary>
    private static string QualifiedName(XElement e)
    {
        var prefix = e.GetPrefixOfNamespace(e.Name.Namespace);
        return string.IsNullOrEmpty(prefix) ? e.Name.LocalName : prefix + ":" + e.Name.LocalName;
    }
}
