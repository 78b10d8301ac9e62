using System.Xml.Linq;

// One row of the project-wide object index (listFields.openmsd).
public sealed record ListedObject(string Id, string? Caption, string? Inherited, string? Path,
                           string? Override, string? Document, string? MinOccurs, string? MaxOccurs);

// Every object the project contains, from listFields.openmsd — a global response, so one fetch serves
// any manuscript open in the project. The path is what makes specialisation tractable: overridden
// children present as document-"include" with no caption and no type, and without a path there is
// no way to tell them apart from a constant.
public sealed class ObjectListing
{
    public required string Hash { get; init; }
    public IReadOnlyDictionary<string, ListedObject> Objects { get; init; } = new Dictionary<string, ListedObject>();

    public static ObjectListing From(XElement listFieldsRs, string hash)
    {
        var objects = new Dictionary<string, ListedObject>(StringComparer.Ordinal);
        // Matching on LocalName only, so any namespace or nesting depth is accepted.
        foreach (var e in listFieldsRs.Descendants().Where(e => e.Name.LocalName == "object"))
        {
            var id = (string?)e.Attribute("id");
            if (id is not null)
                objects.TryAdd(id, new ListedObject(
                    id,
                    (string?)e.Attribute("caption"),
                    (string?)e.Attribute("inherited"),
                    (string?)e.Attribute("path"),
                    (string?)e.Attribute("override"),
                    (string?)e.Attribute("document"),
                    (string?)e.Attribute("minOccurs"),
                    (string?)e.Attribute("maxOccurs")));
        }
        return new() { Hash = hash, Objects = objects };
    }
}
