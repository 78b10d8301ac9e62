namespace ManuscriptAnalysis;

/// One element of the manuscript's view model section. The tree is the
/// manuscript's own nesting — collection › view model › group ›
/// field/action/rule — which is what answers "where does this field sit, and
/// under what conditions is it shown".
public sealed class VmNode
{
    public required string Kind { get; init; }
    /// The element's attributes in document order, exactly as the
    /// manuscript writes them; <see cref="ManuscriptViewModels.ReferenceAttributes"/>
    /// is what counts as a reference.
    public required IReadOnlyList<(string Name, string Value)> Attrs { get; init; }

    public string? this[string name]
    {
        get
        {
            // The first attribute with this name wins, and an absent one returns null rather than
            // an empty string.
            foreach (var (n, v) in Attrs) if (n == name) return v;
            return null;
        }
    }

    public List<VmNode> Children { get; } = [];
}

/// The whole view model section of one manuscript: its override tag and every
/// collection's tree, for reading *what* a worksheet offers and *when*.
/// <remarks>Built through <see cref="Enter"/>.</remarks>
public sealed class ManuscriptViewModels
{
    /// Attributes whose value names another element. This list is asserted,
    /// not enumerated from a schema.
    public static readonly IReadOnlySet<string> ReferenceAttributes = new HashSet<string>(StringComparer.Ordinal)
    {
        "idref", "showRef", "readOnlyRef", "hideRef", "disabledRef", "computeRef",
        "viewRef", "validRef", "restriction", "disableNavigationRef", "captionIdRef",
        "manuscriptIdRef", "modelCollectionIdRef", "viewModelIdRef",
        // A command's tokens.
        "preCommand", "postCommand",
        "objectRef", "worksheet", "pageRef", "enableTVR", "enforcePageOrder",
    };

    /// The <c>override</c> attribute of the section's root — <c>null</c> when absent.
    public string? Override { get; private set; }
    /// Every <c>viewModel</c>, with the collection element it was
    /// read under: (the <c>modelCollection</c> node, the <c>viewModel</c> node).
    public IEnumerable<(VmNode Collection, VmNode Model)> All =>
        Collections.SelectMany(c => c.Children.Where(v => v.Kind == "viewModel").Select(v => (c, v)));

    /// The first viewModel called <paramref name="name"/>, or null when the
    /// manuscript has none; pass the wanted collection to disambiguate.
    public (VmNode Collection, VmNode Model)? Find(string name, string? collection) =>
        All.Where(p => p.Model["name"] == name && (collection is null || p.Collection["name"] == collection))
            .Select(p => ((VmNode, VmNode)?)p).FirstOrDefault();

    /// One viewModel as a reference to it: "collection|name".
    public static string Key(string collection, string name) => collection + "|" + name;
    public (VmNode Collection, VmNode Model)? FindKey(string key)
    {
        var i = key.IndexOf('|');
        // A key with no separator searches every collection; splitting happens at the first
        // separator, so a collection name must not contain one.
        return i >= 0 ? Find(key[(i + 1)..], key[..i]) : Find(key, null);
    }

    /// Called for each start element while the walk is inside the view model
    /// section, <paramref name="rel"/> being its depth below the section's root;
    /// builds <see cref="Override"/> and <see cref="Collections"/>.
    internal void Enter(string name, int rel, IEnumerable<(string Name, string Value)> attrs)
    {
        // The section root carries only the override attribute and is never made into a node.
        if (rel == 0)
        {
            foreach (var (n, v) in attrs)
                if (n == "override") Override = v;
            return;
        }
        // Elements deeper than the fixed path array are dropped, along with their attributes;
        // anything nested under them has no parent to join either.
        if (rel >= path.Length) return;
        // Attributes are copied into a list here, so a lazily produced sequence from the reader is
        // read only once.
        var node = new VmNode { Kind = name, Attrs = attrs.ToList() };
        path[rel] = node;
        // At depth one only modelCollection elements are kept; any other element clears its slot,
        // so its descendants find a null parent and are discarded.
        if (rel == 1)                                   // direct child: a collection, or scratch
            { if (name == "modelCollection") Collections.Add(node); else path[rel] = null; }
        else path[rel - 1]?.Children.Add(node);         // a scratch root leaves nothing behind it
    }

    /// One tree per collection the manuscript has, in document order.
    public List<VmNode> Collections { get; } = [];
    // The node occupying each open depth.
    private readonly VmNode?[] path = new VmNode?[24];
}
