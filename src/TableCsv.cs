using System.Text;

// One zone table as a csv with its source's key structure:
//
//   - one column per key of the table's own row-for-each, labelled with the key's name
//   - per combination of the table's column-key values, the table's own value columns
public sealed record CsvFile(string FileName, string Text);

public static class TableCsv
{
    // The source's own table identifier is the natural base name on a listing.
    public static string FileName(string tableId)
        => string.Concat(tableId.Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_' ? c : '_')) + ".csv";

    public static string Build(ProjectedTable t)
    {
        // An empty separator would break Split, so a comma is used instead.
        var sep = string.IsNullOrEmpty(t.Separator) ? "," : t.Separator;
        var rowKeys = t.RowKeys.ToList();
        var colKeys = t.ColumnKeys.ToList();

        var sb = new StringBuilder("\uFEFF");                          // BOM: these are Greek & co letters, we want Excel to detect utf-8
        // Row labels are only reliable when every row key has a fixed, non-empty value list.
        var labelled = rowKeys.All(k => !k.Conditional && k.Values.Count > 0);
        if (!labelled)
            sb.Append(Line(["Note: a row key's values are conditional so rows are not labelled by key."]));
        else if (rowKeys.Count > 1)
            sb.Append(Line(["Note: row labels assume the first row key is outermost (inferred and not yet confirmed)."]));

        // One column per row key, then per column-key combination the table's own value columns.
        var colCombos = Combos(colKeys);
        List<string> header = [.. rowKeys.Select(k => k.Name ?? "")];
        foreach (var combo in colCombos)
            foreach (var (f, _) in t.Columns)
                header.Add(combo.Count == 0 ? f : $"{f} [{string.Join(", ", combo)}]");
        sb.Append(Line(header));

        // For two row keys with 2 and 3 values, this gives 6 labels, indexed 0–5 in order of the
        // rows.
        var rowCombos = labelled ? Combos(rowKeys) : [];
        for (var ri = 0; ri < t.Rows.Count; ri++)
        {
            List<string> cells = [];
            // Rows beyond the number of combinations get blank key cells instead of throwing.
            cells.AddRange(labelled && ri < rowCombos.Count ? rowCombos[ri] : rowKeys.Select(_ => ""));
            // Row cells are split on the table's own separator but written with commas, so Line
            // quotes any cell that contains a comma.
            cells.AddRange((t.Rows[ri] ?? "").Split(sep));
            sb.Append(Line(cells));
        }
        return sb.ToString();
    }

    // Every cartesian combination of the keys' values, outermost key first
    static List<List<string>> Combos(List<TableKey> keys)
    {
        // Starts from one empty combination, so no keys gives a single unlabelled column group,
        // while a key with no values gives no combinations at all.
        List<List<string>> combos = [[]];
        foreach (var k in keys)
            combos = [.. combos.SelectMany(prefix => k.Values.Select(v => new List<string>(prefix) { v.Key ?? "" }))];
        return combos;
    }

    // A cell holding a comma, quote or line break is quoted, its quotes doubled
    static string Line(IEnumerable<string> cells) =>
        string.Join(",", cells.Select(c => c.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c)) + "\r\n";
}
