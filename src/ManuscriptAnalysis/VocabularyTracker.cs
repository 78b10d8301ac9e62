using System.Xml.Linq;

namespace ManuscriptAnalysis;

/// An element this reader has not met where it was found, with the attribute
/// names it was seen carrying.
public sealed class UnknownElement
{
    /// <paramref name="context"/> is where in the read it was found — "field",
    /// "definition child", "expression", …
    public UnknownElement(string context, string parent, string name)
        { Context = context; Parent = parent; Name = name; AttributeNames = new(StringComparer.Ordinal); }
    public string Context { get; }
    public string Parent { get; }
    public string Name { get; }
    public long Count { get; internal set; }
    public SortedSet<string> AttributeNames { get; }
}

public sealed class UnexpectedAttribute
{
    public UnexpectedAttribute(string context, string parent, string element, string attribute)
        { Context = context; Parent = parent; Element = element; Attribute = attribute; }
    public string Context { get; }
    public string Parent { get; }
    public string Element { get; }
    public string Attribute { get; }
    public long Count { get; internal set; }
}

/// The field markup's vocabulary: which elements and attributes each part of a
/// field is expected to hold. An element or attribute seen that matches nothing
/// <see cref="Known"/> and <see cref="ExpectedAttributes"/> expect is the finding.
public sealed class VocabularyTracker
{
    /// What each scope is supposed to contain.
    public static readonly IReadOnlyDictionary<string, string[]> Known = new Dictionary<string, string[]>
    {
        ["field"]            = ["public", "private", "table", "object"],
        ["field child"]      = ["definition", "rules", "worksheet"],
        ["definition child"] = ["caption", "maxLength", "formatMask", "readOnly", "required", "options", "applicable"],
        ["rules child"]      = ["value", "default", "misc", "dependencies", "minimum", "maximum"],
        ["expression"]       = [
            // behaviours
            "if", "calculation", "lookup", "functionCall", "iterator", "comparison",
            "request", "select",
            // iterator parts
            "case", "otherwise",
            // argument/operand/select shapes
            "argument", "operand", "condition", "then", "else",
            // result parameters
            "reference", "subtotal",
            "tableRef", "fieldRef",
            "keyRef",
            "preEffect", "postEffect",
        ],
        // The write request itself.
        ["write request"]    = ["ManuScript.setFieldDetailRq"],
    };

    /// Elements that are known only beneath a specific parent.
    public static readonly IReadOnlySet<(string Parent, string Name)> KnownUnderParent
        = new HashSet<(string, string)> { ("options", "option"), ("dependencies", "dependency") };

    /// The attributes each known element is expected to carry; any other
    /// attribute on it is reported as unexpected.
    public static readonly IReadOnlyDictionary<(string Context, string Name), string[]> ExpectedAttributes
        = new Dictionary<(string Context, string Name), string[]>
    {
        [("field", "public")]                  = ["id", "path", "type", "class", "override"],
        [("field", "private")]                 = ["id", "caption", "type"],
        [("field", "table")]                   = ["id", "tableType", "separator"],
        [("field child", "definition")]        = [],
        [("field child", "rules")]             = [],
        [("field child", "worksheet")]         = [],
        [("definition child", "caption")]      = ["value", "idref", "type"],
        [("definition child", "maxLength")]    = ["idref", "value"],
        [("definition child", "formatMask")]   = ["idref", "value"],
        [("definition child", "readOnly")]     = ["idref", "value"],
        [("definition child", "required")]     = ["idref"],
        [("definition child", "options")]      = ["validRef", "idref", "name", "captionRef", "codeRef", "referenceListRef"],
        [("rules child", "value")]             = [],
        [("rules child", "dependencies")]      = [],
        [("rules child", "minimum")]           = ["value"],
        [("rules child", "maximum")]           = ["value"],
        [("expression", "if")]                 = [],
        [("expression", "calculation")]        = [],
        [("expression", "lookup")]             = [],
        [("expression", "iterator")]           = ["action", "idref", "scope", "type"],
        [("expression", "comparison")]         = ["compare", "idref", "type"],
        [("expression", "request")]            = ["verb"],
        [("expression", "select")]             = ["idref"],
        [("expression", "case")]               = ["select", "type", "idref", "value"],
        [("expression", "otherwise")]          = ["type", "value"],
        [("expression", "argument")]           = ["idref", "op", "type"],
        [("expression", "operand")]            = ["type", "idref", "value"],
        [("expression", "condition")]          = ["idref"],
        [("expression", "then")]               = ["idref", "value"],
        [("expression", "else")]               = ["idref", "value"],
        [("expression", "reference")]          = ["idref", "type"],
        [("expression", "subtotal")]           = ["idref", "subtotalRef", "type"],
        [("expression", "tableRef")]           = ["value"],
        [("expression", "fieldRef")]           = ["value"],
        [("expression", "keyRef")]             = ["name", "type", "idref", "value"],
        [("expression", "option")]             = ["value", "caption", "validRef"],
        [("expression", "dependency")]         = ["idref"],
        [("write request", "ManuScript.setFieldDetailRq")] = ["manuscript", "logInfo", "fieldID", "newParentID", "fieldDupID"],
    };

    public IReadOnlyDictionary<(string Context, string Name), long> Seen => seen;

    /// Elements this reader met that matched nothing (attribute names, counts).
    public IReadOnlyCollection<UnknownElement> Unknowns => unknowns.Values;
    /// How many element readings produced unknowns (<see cref="Unknowns"/> is distinct names).
    public long UnknownOccurrences => unknowns.Values.Sum(u => u.Count);
    /// All attribute names seen, per context and element, across every element
    /// this reader met, known or not.
    public IReadOnlyDictionary<(string Context, string Element, string Attribute), long> AttributeInventory => attributeInventory;
    public IReadOnlyCollection<UnexpectedAttribute> UnexpectedAttributes => unexpected.Values;
    public long UnexpectedAttributeOccurrences => unexpected.Values.Sum(u => u.Count);

    /// <summary>
    /// Elements that are known only under a given parent are checked against the "expression"
    /// scope, since that is where Note counts them.
    /// </summary>
    public IEnumerable<(string Context, string Name)> KnownNeverSeen() =>
        Known.SelectMany(k => k.Value.Select(n => (Context: k.Key, Name: n)))
            .Concat(KnownUnderParent.Select(k => (Context: "expression", Name: k.Name)))
            .Where(k => !seen.ContainsKey(k));

    /// Notes every field in the document — each parent of a definition or rules
    /// element, and each child of a field detail request or response — with its
    /// children, their definition and rules parts and every expression beneath
    /// those. Returns the unknown elements and unexpected attributes this
    /// document was the first to show.
    public (List<UnknownElement> NewUnknowns, List<UnexpectedAttribute> NewUnexpected) Observe(XDocument doc)
    {
        var fresh = (NewUnknowns: new List<UnknownElement>(), NewUnexpected: new List<UnexpectedAttribute>());
        // Fields are found in two ways: as parents of definition or rules elements, and as
        // children of field detail messages; Distinct keeps an element that both ways find from
        // being counted twice.
        var roots = doc.Descendants().Where(e => e.Name.LocalName is "definition" or "rules").Select(e => e.Parent).OfType<XElement>()
            .Concat(doc.Descendants().Where(e => e.Name.LocalName is "ManuScript.getFieldDetailRs" or "ManuScript.setFieldDetailRq").SelectMany(e => e.Elements()))
            .Distinct();
        // Write requests are tallied under their own scope, separately from the fields that they
        // contain.
        foreach (var e in doc.Descendants().Where(e => e.Name.LocalName == "ManuScript.setFieldDetailRq"))
            Note("write request", e, fresh);
        foreach (var e in roots)
        {
            Note("field", e, fresh);
            foreach (var d in e.Elements())
            {
                Note("field child", d, fresh);
                string? part = d.Name.LocalName switch { "definition" => "definition child", "rules" => "rules child", _ => null };
                if (part is not null)
                    foreach (var c in d.Elements())
                    {
                        Note(part, c, fresh);
                        // Descendants covers every depth below a part's child, so nested
                        // expressions are each noted once, under the "expression" scope.
                        foreach (var x in c.Descendants())
                            Note("expression", x, fresh);
                    }
            }
        }
        return fresh;
    }

    private void Note(string context, XElement e, (List<UnknownElement> NewUnknowns, List<UnexpectedAttribute> NewUnexpected) fresh)
    {
        var name = e.Name.LocalName;
        var parent = e.Parent?.Name.LocalName ?? "(root)";
        var attributes = e.Attributes().Where(a => !a.IsNamespaceDeclaration).Select(a => a.Name.LocalName).ToList();
        // Every element is counted here, whether it is known or not, so Seen and KnownNeverSeen
        // reflect everything that was read.
        seen[(context, name)] = seen.GetValueOrDefault((context, name)) + 1;
        foreach (var a in attributes)
            attributeInventory[(context, name, a)] = attributeInventory.GetValueOrDefault((context, name, a)) + 1;
        // Known is indexed with no fallback, so the context must be one of its keys, otherwise
        // this throws.
        if (Known[context].Contains(name, StringComparer.Ordinal)
            || context == "expression" && KnownUnderParent.Contains((parent, name)))
        {
            // A known element with no entry in ExpectedAttributes gets an empty list, so every
            // attribute it carries is reported as unexpected.
            var expected = ExpectedAttributes.GetValueOrDefault((context, name)) ?? Array.Empty<string>();
            foreach (var a in attributes.Where(a => !expected.Contains(a, StringComparer.Ordinal)))
            {
                // Unexpected attributes are kept apart by parent as well as by element, so the
                // same attribute under two parents makes two findings.
                if (!unexpected.TryGetValue((context, parent, name, a), out var u))
                    { unexpected[(context, parent, name, a)] = u = new UnexpectedAttribute(context, parent, name, a); fresh.NewUnexpected.Add(u); }
                u.Count++;
            }
            return;
        }
        // Unknowns are keyed by context, parent and name, so each distinct placement is one
        // finding, while the attribute names seen on it are merged across occurrences.
        if (!unknowns.TryGetValue((context, parent, name), out var unknown))
            { unknowns[(context, parent, name)] = unknown = new UnknownElement(context, parent, name); fresh.NewUnknowns.Add(unknown); }
        unknown.Count++;
        foreach (var a in attributes) unknown.AttributeNames.Add(a);
    }

    private readonly Dictionary<(string Context, string Name), long> seen = [];
    private readonly Dictionary<(string Context, string Element, string Attribute), long> attributeInventory = [];
    private readonly Dictionary<(string Context, string Parent, string Element, string Attribute), UnexpectedAttribute> unexpected = [];
    private readonly Dictionary<(string Context, string Parent, string Name), UnknownElement> unknowns = [];
}
