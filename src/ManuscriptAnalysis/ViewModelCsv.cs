namespace ManuscriptAnalysis;

/// Writes the manuscript's **view model side** out as a spreadsheet with two
/// tables — one row per ***field*** (caption, type, **where it is** — group path
/// and full path — and under **what conditions** it is shown, hidden,
/// read-only or disabled, plus its options), and one row per ***action***
/// (caption, command, when it is shown and disabled, what runs before and
/// after it, the fields it sends and the requests it makes) — so a person
/// checking what a worksheet **should** offer, in what order and under which
/// conditions, has something to read rather than the manuscript's raw rules.
public static class ViewModelCsv
{
    /// <summary>The file name for a collection's view model.</summary>
    public static string FileName(string collection, string name) =>
        CsvText.FileName([collection, name]);

    /// The file's text. <paramref name="fieldOf"/> and
    /// <paramref name="fullPathOf"/> give a field's definition and full path.
    public static string Build(
        VmNode viewModel, Func<string, ProjectedField?> fieldOf,
        Func<string, string?> fullPathOf)
    {
        var fields = new List<List<string>>();
        var actions = new List<List<string>>();

        // Walks the view elements in document order, carrying each group's
        // name down to the fields and actions it holds.
        void Walk(IEnumerable<VmNode> nodes, string group)
        {
            foreach (var node in nodes)
                switch (node.Kind)
                {
                    case "group":
                        // An unnamed group still shows as "(group)" so its fields keep a visible
                        // level in the path.
                        var name = node["objectRef"] ?? node["id"] ?? "(group)";
                        // Nested groups join outer to inner, so a field two groups deep gets
                        // "outer › inner"; the top level has an empty group and no separator.
                        Walk(node.Children, group.Length == 0 ? name : group + " › " + name);
                        break;
                    case "field":
                        // A field with neither idref nor id gets an empty key, and fieldOf and
                        // fullPathOf are still asked about it.
                        var f = node["idref"] ?? node["id"] ?? "";
                        var def = fieldOf(f);
                        fields.Add(
                        [
                            group, f, node["caption"] ?? "",
                            // A reference with no field record is the point, not a caveat.
                            def?.Type ?? (def is null ? "(not in this manuscript)" : ""),
                            fullPathOf(f) ?? "", node["showRef"] ?? "", node["hideRef"] ?? "",
                            node["readOnlyRef"] ?? "", node["disabledRef"] ?? "",
                            CsvText.Options(def),
                        ]);
                        break;
                    case "action":
                        // The fields the action sends and the requests it makes,
                        // collected from everything beneath it.
                        var sends = new List<string>();
                        var verbs = new List<string>();
                        void Inside(VmNode x)
                        {
                            // An argument carries the field it sends, inside its own expression.
                            if (x.Kind == "nameValue" && x["idref"] is { Length: > 0 } sent)
                                sends.Add(sent);
                            // Requests are gathered at any depth below the action, not only among
                            // its direct children, and the tree is visited depth first, so the
                            // order of both lists is document order.
                            if (x.Kind == "request" && x["verb"] is { Length: > 0 } v)
                                verbs.Add(v);
                            foreach (var c in x.Children) Inside(c);
                        }
                        foreach (var c in node.Children) Inside(c);
                        actions.Add(
                        [
                            group, node["name"] ?? "", node["caption"] ?? "",
                            node["command"] ?? "", node["showRef"] ?? "",
                            node["disabledRef"] ?? "",
                            node["preCommand"] ?? "", node["postCommand"] ?? "",
                            string.Join("; ", sends), string.Join("; ", verbs),
                        ]);
                        break;
                }
        }

        // The walk only visits the children of the node passed in; that node's own kind is never
        // matched.
        Walk(viewModel.Children, "");
        // One file, two tables, one row per element.
        var sb = new System.Text.StringBuilder("\uFEFF");  // UTF-8 BOM
        // Both header lines must keep the same columns, in the same order, as the rows built in
        // Walk.
        sb.Append(CsvText.Line("Group", "Field", "Caption", "Type", "Full path", "Shown when", "Hidden when", "Read-only when", "Disabled when", "Options"));
        foreach (var r in fields) sb.Append(CsvText.Line(r));
        // A blank line between the two tables is the only thing that separates them within the one
        // file.
        sb.Append("\r\n");
        sb.Append(CsvText.Line("Group", "Action", "Caption", "Command", "Shown when", "Disabled when", "Before", "After", "Sends", "Requests"));
        foreach (var r in actions) sb.Append(CsvText.Line(r));
        return sb.ToString();
    }
}
