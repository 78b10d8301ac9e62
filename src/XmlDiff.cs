/*
 * Differences walks both trees in parallel from the root, building a readable path for each
 * message and appending every difference to one shared list. Each addition is checked against max,
 * so the walk stops early once the cap is reached. Children are paired by position only, so one
 * inserted child shifts every later pairing.
 */
using System.Xml.Linq;

/// <summary>Compares two XML elements structurally (attributes as a set by name, child elements in order),
/// not as strings; returns a short list of differences (empty if they match).</summary>
public static class XmlDiff
{
    public static List<string> Differences(XElement expected, XElement actual, int max = 10)
    {
        var diffs = new List<string>();
        Compare(expected, actual, "/" + expected.Name.LocalName, diffs, max);
        return diffs;
    }

    private static void Compare(XElement a, XElement b, string path, List<string> diffs, int max)
    {
        if (diffs.Count >= max) return;
        // Differently named elements are reported once and not descended into, since their
        // contents would not correspond.
        if (a.Name != b.Name) { diffs.Add($"{path}: element <{a.Name.LocalName}> vs <{b.Name.LocalName}>"); return; }

        // Attributes (excluding namespace declarations).
        var ax = a.Attributes().Where(x => !x.IsNamespaceDeclaration).ToList();
        var bx = b.Attributes().Where(x => !x.IsNamespaceDeclaration).ToList();
        foreach (var attr in ax)
        {
            var other = b.Attribute(attr.Name);
            if (other == null) { Add(diffs, max, $"{path} @{attr.Name.LocalName}: only in the first ({Show(attr.Value)})"); continue; }
            if (attr.Value != other.Value) Add(diffs, max, $"{path} @{attr.Name.LocalName}: {Show(attr.Value)} → {Show(other.Value)}");
        }
        foreach (var attr in bx.Where(y => a.Attribute(y.Name) == null))
            Add(diffs, max, $"{path} @{attr.Name.LocalName}: only in the second ({Show(attr.Value)})");
        // This runs only when the counts match but the name order differs, and then reports only
        // if sorting makes the names equal. For example, x,y against y,x is reported; x,y against
        // x,z is not.
        if (ax.Count == bx.Count && !ax.Select(x => x.Name).SequenceEqual(bx.Select(y => y.Name)))
        {
            // Same attributes by name in a different order.
            if (ax.Select(x => x.Name).OrderBy(n => n.ToString()).SequenceEqual(bx.Select(y => y.Name).OrderBy(n => n.ToString())))
                Add(diffs, max, path + ": same attributes, different order");
        }

        // Its own text.
        var ta = string.Concat(a.Nodes().OfType<XText>().Select(t => t.Value));
        // Only direct text nodes are joined here, so text inside children is compared by the
        // recursive call instead.
        var tb = string.Concat(b.Nodes().OfType<XText>().Select(t => t.Value));
        if (ta != tb) Add(diffs, max, $"{path} text: {Show(ta)} → {Show(tb)}");

        // Children.
        var ca = a.Elements().ToList();
        var cb = b.Elements().ToList();
        for (int i = 0; i < Math.Max(ca.Count, cb.Count) && diffs.Count < max; i++)
        {
            if (i >= ca.Count) Add(diffs, max, $"{path}: child {i + 1} <{cb[i].Name.LocalName}> only in the second");
            else if (i >= cb.Count) Add(diffs, max, $"{path}: child {i + 1} <{ca[i].Name.LocalName}> only in the first");
            else Compare(ca[i], cb[i], $"{path}/{ca[i].Name.LocalName}[{i + 1}]", diffs, max);
        }
    }

    private static void Add(List<string> diffs, int max, string d) { if (diffs.Count < max) diffs.Add(d); }
    /// <summary>
    /// A 100-character value shows its first 57 characters, an ellipsis and "(100 chars)". A value
    /// of 60 characters or fewer is shown whole.
    /// </summary>
    private static string Show(string v) => v.Length > 60 ? "\"" + v[..57] + "…\" (" + v.Length + " chars)" : "\"" + v + "\"";
}
