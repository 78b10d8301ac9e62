using System.Xml.Linq;

/// <summary>The chain of manuscript ids a reply reports for an image, or one derived
/// from the image itself when no report is available.</summary>
public sealed record ManuscriptLineage(
    IReadOnlyList<string> Chain, bool Derived, string? Why = null)
{
    public static (ManuscriptLineage? Lineage, string Why) FromResponse(byte[] body, int position = 1)
    {
        var (rs, at) = At(body, position);
        if (rs is null) return (null, at);
        return FromElement(rs);
    }

    /// <summary>The element at a <c>responses</c> position (0-based), or the reason there is
    /// none.</summary>
    private static (XElement? Element, string Why) At(byte[] body, int position)
    {
        var (items, envelopeError) = EnvelopeReader.Responses(body);
        if (items is null) return (null, envelopeError ?? "unreadable response");
        // Positions are 0-based, and a negative position is not checked here.
        if (position >= items.Count)
            return (null, $"the reply has {items.Count} response element(s); none at position {position}");
        // Element() is called on the item without a null check, so an item with no element is not
        // guarded against here.
        return (items[position].Element(), "");
    }

    /// <summary>The lineage read off a streamed reply, loading only the response element
    /// at the given position.</summary>
    public static (ManuscriptLineage? Lineage, string Why) FromSpool(Stream spool, int position)
    {
        try
        {
            // DTDs are refused and no resolver is set, so the spool cannot pull in external
            // entities; CloseInput false leaves the caller's stream open.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreWhitespace = true,
                CloseInput = false,
            };
            using var reader = System.Xml.XmlReader.Create(spool, settings);
            // Matches the name "responses" as it is written, prefix included.
            if (!reader.ReadToFollowing("responses")) return (null, "no <responses> element");
            // Moves onto the first child; with IgnoreWhitespace that is either an element or the
            // closing tag of an empty responses. A self-closing responses has no child to move to.
            if (reader.IsEmptyElement || !reader.Read()) return (null, "empty <responses>");
            int ordinal = 0;
            // The loop stops at responses' end tag, so ordinal counts only direct child elements.
            while (reader.NodeType == System.Xml.XmlNodeType.Element)
            {
                if (ordinal == position)
                {
                    // Asking for the image response's own position gets a specific reason instead
                    // of an attempt to parse it as a lineage.
                    if (reader.LocalName == "ManuScript.getModelImageRs")
                        return (null, $"position {position} holds the image response: the reply carries no lineage response");
                    // ReadSubtree loads only this child, so the elements before it are skipped
                    // without being held in memory.
                    return FromElement(XElement.Load(reader.ReadSubtree()));
                }
                reader.Skip();
                // After Skip the reader may sit on text or comments between siblings; this
                // advances to the next element or the closing tag.
                while (reader.NodeType != System.Xml.XmlNodeType.Element
                       && reader.NodeType != System.Xml.XmlNodeType.EndElement
                       && reader.Read()) { }
                ordinal++;
            }
            return (null, $"no response element at position {position}");
        }
        catch (System.Xml.XmlException exn) { return (null, "response is not XML (" + exn.Message + ")"); }
    }

    /// <summary>Statuses observed on the report's lines.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> ObservedStatuses =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
            { "Added", "Unchanged", "Modified", "" };

    /// <summary>Statuses the report can emit beyond the observed ones.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> ReportedStatuses =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
            { "Changed" };

    /// <summary>Everything the report can emit: the observed and the reported statuses.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> KnownStatuses =
        ObservedStatuses.Union(ReportedStatuses).ToHashSet(System.StringComparer.Ordinal);

    /// <summary>Statuses that mark a revision: <c>Modified</c> and <c>Changed</c>.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> ModifiedStatuses =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        { "Modified", "Changed" };

    /// <summary>Parses the lineage element: the manuscript ids of its
    /// <c>Lineage/Lines/Line</c> rows, or the reason there are none.</summary>
    public static (ManuscriptLineage? Lineage, string Why) FromElement(XElement rs)
    {
        // Anything other than exactly "success", a missing attribute included, is rejected, and
        // the reason names the element and the status it had.
        if ((string?)rs.Attribute("status") != "success")
            return (null, rs.Name.LocalName + " status=" + ((string?)rs.Attribute("status") ?? "(none)"));
        // Lines with no manuscript attribute or an empty one are dropped, so the chain never
        // contains an empty id.
        var lines = rs.Element("Lineage")?.Element("Lines")
            ?.Elements("Line").Select(l => (string?)l.Attribute("manuscript"))
            .OfType<string>().Where(m => m.Length > 0).ToList() ?? [];
        if (lines.Count == 0) return (null, "lineageRs carries no Line");
        return (new ManuscriptLineage(lines, false, null), "");
    }

    /// <summary>The derived fallback: the image's own, inherited and contexts-inherited ids,
    /// each once.</summary>
    public static ManuscriptLineage Derive(ImageProjection image, string why)
    {
        var chain = new List<string>();
        // Order is own id, then inherited, then contexts-inherited; empty or repeated ids are
        // skipped, e.g. (A, A, B) gives [A, B].
        foreach (var m in new[] { image.Id, image.Inherited, image.ContextsInherited })
            if (m is { Length: > 0 } && !chain.Contains(m)) chain.Add(m);
        return new ManuscriptLineage(chain, true, why);
    }

    /// <summary>The chain and whether it was derived.</summary>
    public object Payload() => new
    {
        chain = Chain,
        derived = Derived,
    };

    /// <summary>Every <c>Line</c>'s (manuscript, status) pair in reported order, the
    /// element's own status attribute, and the reason when the position is missing.</summary>
    public static (List<(string? Manuscript, string? Status)>? Lines, string? Header, string? Why)
        LinesFromResponse(byte[] body, int position = 1)
    {
        var (rs, why) = At(body, position);
        if (rs is null) return (null, null, why);
        return LinesFromElement(rs);
    }

    /// <summary>
    /// Unlike FromElement this ignores the status attribute and keeps rows with missing attributes,
    /// returning an empty list when there is no Lines element.
    /// </summary>
    public static (List<(string? Manuscript, string? Status)> Lines, string? Header, string Why)
        LinesFromElement(XElement rs) =>
        (rs.Element("Lineage")?.Element("Lines")?.Elements("Line")
            .Select(l => ((string?)l.Attribute("manuscript"),
                          (string?)l.Attribute("status")))
            .ToList() ?? [],
         (string?)rs.Attribute("status"), "");
}
