// STAND-IN for the studio's upstream server, which can't be had here. It answers the request
// envelope (<envelope><requests>…</requests></envelope>, one element per request) with a reply
// envelope (<envelope><responses>…</responses></envelope>, one response per request, in order),
// computing every answer from the manuscript image files in its folder (--Manuscripts, default the
// manuscripts/ beside it): the model image, the lineage of a manuscript or of one field, the field
// list, a field's detail, and a field write (kept in memory only). Sessions and sign-in are not
// modelled: the Cookie header is ignored.
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
var folder = builder.Configuration["Manuscripts"] ?? Path.Combine(AppContext.BaseDirectory, "manuscripts");
var manuscripts = Directory.GetFiles(folder, "*.xml").Select(f => XElement.Load(f))
    .ToDictionary(m => (string)m.Element("properties")!.Attribute("manuscriptID")!, StringComparer.Ordinal);
var gate = new object();
var app = builder.Build();

app.Run(async context =>
{
    XElement? requests;
    try { requests = (await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted)).Root?.Element("requests"); }
    catch (System.Xml.XmlException) { requests = null; }
    if (requests is null)
    {
        context.Response.StatusCode = 400;
        await context.Response.WriteAsync("expected <envelope><requests>…</requests></envelope>");
        return;
    }
    XElement reply;
    lock (gate) reply = new XElement("envelope", new XElement("responses", requests.Elements().Select(Answer)));
    context.Response.ContentType = "text/xml; charset=utf-8";
    await context.Response.WriteAsync(reply.ToString(SaveOptions.DisableFormatting));
});
app.Run();

XElement Answer(XElement rq)
{
    var name = rq.Name.LocalName;
    var rs = (name.EndsWith("Rq", StringComparison.Ordinal) ? name[..^2] : name) + "Rs";
    XElement Reply(string status, params object?[] content) => new(rs, new XAttribute("status", status), content);
    if (!manuscripts.TryGetValue((string?)rq.Attribute("manuscript") ?? "", out var ms))
        return Reply("failure", new XElement("message", $"no manuscript \"{rq.Attribute("manuscript")?.Value}\""));
    var fieldId = (string?)rq.Attribute("fieldID");
    var chain = Chain(ms);
    switch (name)
    {
        case "ManuScript.getModelImageRq":
            return Reply("success", new XElement(ms));
        case "ManuScript.getLineageRq":
            return Reply("success", new XElement("Lineage", new XElement("Lines", chain.Select((layer, i) =>
                new XElement("Line", new XAttribute("manuscript", Id(layer)), new XAttribute("status", Status(layer, chain.ElementAtOrDefault(i + 1), fieldId)))))));
        case "ManuScript.listFieldsRq":
            return Reply("success",
                Fields(ms).Select(f => new XElement("field", f.Attributes(), new XAttribute("kind", f.Name.LocalName),
                    Source(chain, (string)f.Attribute("id")!) is { } source && source != Id(ms) ? new XAttribute("inherited", source) : null,
                    new XAttribute("value", f.Element("rules")?.Element("value") is null ? "0" : "1"),
                    new XAttribute("worksheet", f.Element("worksheet") is null ? "0" : "1"),
                    f.Element("definition"))),
                ms.Element("model")!.Descendants("object").Select(o => new XElement("object", o.Attributes())));
        case "ManuScript.getFieldDetailRq":
            return Field(ms, fieldId) is { } field ? Reply("success", field) : Reply("failure", new XElement("message", $"no field \"{fieldId}\""));
        case "ManuScript.setFieldDetailRq":
            if (rq.Elements().FirstOrDefault() is not { } written) return Reply("failure", new XElement("message", "no field element"));
            var parentId = (string?)rq.Attribute("newParentID");
            if (Field(ms, fieldId ?? (string?)written.Attribute("id")) is { } old) old.ReplaceWith(written);
            else (ms.Element("model")!.Descendants("object").FirstOrDefault(o => (string?)o.Attribute("id") == parentId) ?? ms.Element("model")!).Add(written);
            return Reply("success");
        default:
            return Reply("failure", new XElement("message", $"{name} is not answered here"));
    }
}

static string Id(XElement ms) => (string)ms.Element("properties")!.Attribute("manuscriptID")!;

// The manuscript, then the one it inherits, and so on up to the root.
List<XElement> Chain(XElement ms)
{
    var chain = new List<XElement> { ms };
    while ((string?)chain[^1].Element("properties")!.Attribute("inherited") is { } parent
           && manuscripts.TryGetValue(parent, out var up) && !chain.Contains(up))
        chain.Add(up);
    return chain;
}

static IEnumerable<XElement> Fields(XElement ms) =>
    ms.Element("model")!.Descendants().Where(e => e.Name.LocalName is "public" or "private" or "table" && e.Attribute("id") is not null);

static XElement? Field(XElement ms, string? id) => Fields(ms).FirstOrDefault(f => (string?)f.Attribute("id") == id);

// A layer against the one it inherits: the whole model, or one field when fieldID names it.
static string Status(XElement layer, XElement? older, string? fieldId)
{
    XElement? Part(XElement? m) => m is null ? null : fieldId is null ? m.Element("model") : Field(m, fieldId);
    var mine = Part(layer);
    var theirs = Part(older);
    return mine is null ? "" : theirs is null ? "Added" : XNode.DeepEquals(mine, theirs) ? "Unchanged" : "Modified";
}

// The nearest layer that added or modified the field.
static string? Source(List<XElement> chain, string fieldId) =>
    chain.Select((layer, i) => (layer, i)).FirstOrDefault(l => Status(l.layer, chain.ElementAtOrDefault(l.i + 1), fieldId) is "Added" or "Modified").layer is { } s ? Id(s) : null;
