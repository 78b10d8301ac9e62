using System.Xml;
using System.Xml.Linq;

namespace MarginaliaCommander.Avalonia;

/// <summary>One child of a response envelope's &lt;responses&gt; element: its tag name, its status attribute, its raw XML
/// and the prefixes the envelope declares above it.</summary>
public sealed record EnvelopeItem(string Name, string? Status, string Raw, XmlNamespaceManager? Scope = null)
{
    public XElement Element() => XElement.Load(XmlReader.Create(new StringReader(Raw), new XmlReaderSettings { IgnoreWhitespace = true }, new XmlParserContext(null, Scope, null, XmlSpace.None)));

    /// <summary>The raw text between the start and end tags; empty for a self-closing element.</summary>
    public string Inner()
    {
        var start = EnvelopeReader.TagEnd(Raw, 0) + 1;
        // For a self-closing start tag the character before the closing bracket is a slash, so
        // there is no inner text.
        if (Raw[start - 2] == '/')
            return "";
        return Raw[start..Raw.LastIndexOf("</", StringComparison.Ordinal)];
    }
}

/// <summary>Splits a response envelope into the children of its &lt;responses&gt; element, keeping each child's raw text.</summary>
public static class EnvelopeReader
{
    public static (List<EnvelopeItem>? Items, string? Error) Responses(byte[] body) => Responses(System.Text.Encoding.UTF8.GetString(body));

    public static (List<EnvelopeItem>? Items, string? Error) Responses(string text)
    {
        // A full validating pass first, so the hand-written scan below only ever sees well-formed
        // XML and its index searches cannot run past the text.
        try
        {
            // DTDs are refused and no external resolver is used, so no entity is expanded or
            // fetched.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(new StringReader(text), settings);
            while (reader.Read())
            {
            }
        }
        catch (XmlException e)
        {
            return (null, $"response is not XML ({e.Message})");
        }

        var items = new List<EnvelopeItem>();
        // Depth counts open elements, so the root's children sit at depth 1 and the items inside
        // responses at depth 2.
        var depth = 0;
        var itemStart = -1;
        var inResponses = false;
        var scope = new XmlNamespaceManager(new NameTable());
        string? itemName = null;
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '<')
                continue;
            // Comments, CDATA, processing instructions and declarations are skipped whole, so a
            // bracket inside them is never taken for a tag.
            if (Starts(text, i, "<!--"))
                i = text.IndexOf("-->", i, StringComparison.Ordinal) + 2;
            else if (Starts(text, i, "<![CDATA["))
                i = text.IndexOf("]]>", i, StringComparison.Ordinal) + 2;
            else if (Starts(text, i, "<?") || Starts(text, i, "<!"))
                i = text.IndexOf('>', i);
            else
            {
                // Tag ends are found quote-aware, so a bracket inside an attribute value does not
                // end the tag.
                var end = TagEnd(text, i);
                var closing = text[i + 1] == '/';
                var selfClosing = !closing && text[end - 1] == '/';
                var name = TagName(text, i + (closing ? 2 : 1));
                if (closing)
                {
                    depth--;
                    // After the decrement, depth 2 means an item element just closed; its raw text
                    // runs from its start tag to this end tag.
                    if (inResponses && depth == 2 && itemStart >= 0)
                    {
                        items.Add(Item(itemName!, text[itemStart..(end + 1)], scope));
                        itemStart = -1;
                    }
                    // Only a responses element that is a child of the root counts; deeper ones are
                    // not treated as the item container.
                    if (depth == 1 && name == "responses")
                        inResponses = false;
                }
                else
                {
                    if (depth == 1 && name == "responses")
                        inResponses = true;
                    // Items are parsed apart from the envelope, so the prefixes the root and responses
                    // declare are kept for them.
                    if (depth == 0 || inResponses && depth == 1)
                    {
                        var tag = StartTag(text[i..(end + 1)]);
                        while (tag.MoveToNextAttribute())
                            if (tag.Name.StartsWith("xmlns:", StringComparison.Ordinal))
                                scope.AddNamespace(tag.Name[6..], tag.Value);
                    }
                    if (inResponses && depth == 2)
                    {
                        if (selfClosing)
                            items.Add(Item(name, text[i..(end + 1)], scope));
                        else
                        {
                            itemStart = i;
                            itemName = name;
                        }
                    }
                    // Self-closing elements never open a level, so depth stays balanced.
                    if (!selfClosing)
                        depth++;
                }
                i = end;
            }
        }
        // An empty responses element is still a valid result with no items, not an error.
        if (items.Count != 0 || text.Contains("<responses", StringComparison.Ordinal))
            return (items, null);
        return (null, "no <responses> element");
    }

    private static EnvelopeItem Item(string name, string raw, XmlNamespaceManager scope)
    {
        var status = StartTag(raw[..(TagEnd(raw, 0) + 1)]).GetAttribute("status");
        return new(name, status, raw, scope);
    }

    private static XmlTextReader StartTag(string startTag)
    {
        // The start tag alone is made self-closing so it parses as a complete element and its
        // attributes can be read without the content; prefixes are left unresolved, since they
        // may be declared on an ancestor.
        var reader = new XmlTextReader(new StringReader(startTag.EndsWith("/>") ? startTag : startTag[..^1] + "/>")) { Namespaces = false };
        reader.MoveToContent();
        return reader;
    }

    private static bool Starts(string t, int i, string s) => string.CompareOrdinal(t, i, s, 0, s.Length) == 0;

    internal static int TagEnd(string t, int i)
    {
        char? quote = null;
        for (var j = i + 1; j < t.Length; j++)
        {
            var c = t[j];
            if (quote is { } q)
            {
                if (c == q)
                    quote = null;
            }
            else if (c is '"' or '\'')
                quote = c;
            else if (c == '>')
                return j;
        }
        // Unreachable after the validating pass, but keeps the scan from returning a bad index.
        throw new XmlException("unterminated tag");
    }

    private static string TagName(string t, int i)
    {
        var j = i;
        while (j < t.Length && !char.IsWhiteSpace(t[j]) && t[j] is not ('/' or '>'))
            j++;
        return t[i..j];
    }

    /// <summary>Pairs each request name with the response at the same position (null when there is none).</summary>
    public static List<(string Request, EnvelopeItem? Response)> Pair(IReadOnlyList<string> requestNames, IReadOnlyList<EnvelopeItem> responses) =>
        requestNames.Select((n, i) => (n, i < responses.Count ? responses[i] : null)).ToList();
}
