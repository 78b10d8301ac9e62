using System.Text;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// The request envelope: a root whose <c>requests</c> child holds one element per request, named
/// like <c>ManuScript.getFieldDetailRq</c>. The verb is the requests' names, joined by commas.
/// </summary>
internal static class VerbExtractor
{
    public static (string? Verb, string? Error) Extract(byte[] request)
    {
        var (requests, error) = Requests(request);
        return requests is null ? (null, error) : (string.Join(",", requests.Select(r => r.Name.LocalName)), null);
    }

    /// <summary>The request elements of an envelope, or the reason it has none.</summary>
    public static (List<XElement>? Requests, string? Error) Requests(byte[] request)
    {
        if (request.Length == 0) return (null, "empty request body");
        try
        {
            var requests = XDocument.Load(new MemoryStream(request)).Root?.Element("requests");
            if (requests is null) return (null, "no <requests> element");
            var items = requests.Elements().ToList();
            return items.Count == 0 ? (null, "empty <requests>") : (items, null);
        }
        catch (XmlException e) { return (null, "request is not XML (" + e.Message + ")"); }
    }
}

/// <summary>Bodies as text in the charset their Content-Type named; UTF-8 when it named none or one
/// this runtime does not know.</summary>
internal static class CaptureText
{
    public static string Request(byte[]? body, string charset) => body is null ? "" : Decode(body, charset);

    public static string Decode(byte[] body, string charset)
    {
        Encoding encoding;
        try { encoding = charset.Length == 0 ? Encoding.UTF8 : Encoding.GetEncoding(charset.Trim('"')); }
        catch (ArgumentException) { encoding = Encoding.UTF8; }
        return encoding.GetString(body);
    }
}
