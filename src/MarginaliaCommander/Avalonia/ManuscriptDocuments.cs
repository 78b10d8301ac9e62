/*
 * Builds the manuscript's document sets and print jobs from a stream of start elements: the caller
 * calls Enter once per element, in file order, with its depth below the root. The path array
 * remembers the element name at each depth, so a child is attached to the most recently added set
 * or job according to its ancestors. Elements outside a documentSet or printJob are ignored.
 */
namespace MarginaliaCommander.Avalonia;

/// <summary>The document sets and print jobs of a manuscript, collected element by element in file order.
/// </summary>
public sealed class ManuscriptDocuments
{
    /// <summary>
    /// Names are not checked for uniqueness, so with duplicates Set and Job return the first one
    /// added.
    /// </summary>
    public List<DocumentSet> Sets { get; } = [];
    public List<PrintJob> Jobs { get; } = [];

    /// <summary>The set named <paramref name="name" />.</summary>
    public DocumentSet? Set(string name) => Sets.FirstOrDefault(s => s.Name == name);

    /// <summary>The job named <paramref name="name" />.</summary>
    public PrintJob? Job(string name) => Jobs.FirstOrDefault(j => j.Name == name);

    /// <param name="rel">The element's depth below the root: 1 documentSet/printJob, 2 their children, and so on.</param>
    internal void Enter(string name, int rel, Func<string, string?> attr)
    {
        // The root (rel 0) and anything deeper than the path array holds (rel 16 and up) are
        // skipped.
        if (rel < 1 || rel >= path.Length)
            return;
        path[rel] = name;
        // path[1] names the current top-level element, which decides whether a child belongs to a
        // set, a job or neither.
        var parent = path[1];
        if (rel == 1 && name == "documentSet")
        {
            // Each new set restarts the count, so its first document gets index 0.
            documentIndex = -1;
            Sets.Add(new() { Name = attr("name") ?? "", Caption = attr("caption"), Condition = attr("condition"), PrintDefault = attr("printDefault"), Category = attr("category"), PaperBinNum = attr("paperBinNum"), ModelCollection = attr("modelCollectionRef"), ViewModel = attr("viewModelRef"), Inherited = attr("inherited"), Override = attr("override") });
            return;
        }
        if (rel == 1 && name == "printJob")
        {
            Jobs.Add(new() { Name = attr("name") ?? "", Condition = attr("condition"), Inherited = attr("inherited"), Override = attr("override") });
            return;
        }
        if (parent == "documentSet" && Sets.Count > 0)
        {
            // Children always go to the last set added, which is the enclosing one because
            // elements arrive in file order.
            var set = Sets[^1];
            if (rel == 2 && name == "document")
                documentIndex++;
            else if (rel == 2 && name == "scope")
                set.Scopes.Add(new(attr("name"), attr("restriction")));
            else if (rel == 3 && name == "subdoc" && path[2] == "document")
                set.Templates.Add(new() { Document = Math.Max(documentIndex, 0), Name = attr("name"), Path = attr("path") });
            else if (rel == 4 && name == "scope" && path[3] == "subdoc" && set.Templates.Count > 0)
                set.Templates[^1].Scopes.Add(new(attr("name"), attr("restriction")));
            else if (rel == 3 && name == "mergeField" && path[2] == "merge")
                set.MergeFields.Add(new(attr("name"), attr("idref"), attr("iter"), attr("formatValue"), attr("formatSpecifier"), attr("readOnly"), attr("condition"), attr("wsCond")));
        }
        else if (parent == "printJob" && Jobs.Count > 0 && rel == 2)
        {
            // A nested printJob is kept only as a name in Jobs, not as a separate entry; entries
            // without a name are dropped.
            if (name == "printDoc" && attr("name") is { } member)
                Jobs[^1].Documents.Add(member);
            else if (name == "printJob" && attr("name") is { } sub)
                Jobs[^1].Jobs.Add(sub);
        }
    }

    private readonly string[] path = new string[16];
    /// <summary>
    /// Stays at -1 until the first document of the current set.
    /// </summary>
    private int documentIndex = -1;
}
