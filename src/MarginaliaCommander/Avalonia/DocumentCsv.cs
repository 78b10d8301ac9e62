namespace MarginaliaCommander.Avalonia;

/// <see cref="ManuscriptDocuments"/>'s lists as CSV: two sections in one file — the merge fields (with their resolved project field) and the templates (one row each). No summary.
public static class DocumentCsv
{
    /// <summary>The file name for <paramref name="set"/>.</summary>
    public static string FileName(string set) => CsvText.FileName(set);

    /// <summary>
    /// <paramref name="fieldOf"/> resolves a merge field's idref through the project index (null = unknown field, flagged);
    /// <paramref name="isObject"/> tells a record group from an unknown id.
    /// </summary>
    public static string Build(DocumentSet set, Func<string, ProjectedField?> fieldOf, Func<string, bool> isObject, Func<string, string?> fullPathOf)
    {
        // The byte order mark comes first so spreadsheet programs read the text as UTF-8.
        var csv = new System.Text.StringBuilder("\uFEFF");
        csv.Append(CsvText.Line(["Merge field", "Field", "Type", "Full path", "Iteration", "Format", "Printed when", "Read-only when", "WS condition", "Options"]));
        foreach (var merge in set.MergeFields)
        {
            var field = string.IsNullOrEmpty(merge.Field) ? null : fieldOf(merge.Field);
            // A field found in the index shows its own type; an unresolved idref is labelled a
            // group when it names a record group and as missing otherwise, and an empty idref as
            // having no field.
            var type = merge.Field is { Length: > 0 } ? field?.Type ?? (isObject(merge.Field) ? "(group)" : "(not in this manuscript)") : "(no field)";
            // A non-empty format value wins over the format specifier.
            var format = string.IsNullOrEmpty(merge.FormatValue) ? merge.FormatSpecifier : merge.FormatValue;
            csv.Append(CsvText.Line([merge.Name ?? "", merge.Field ?? "", type, merge.Field is { Length: > 0 } ? fullPathOf(merge.Field) ?? "" : "", merge.Iter ?? "", format ?? "", merge.Condition ?? "", merge.ReadOnly ?? "", merge.WsCond ?? "", CsvText.Options(field)]));
        }
        // The blank line separates the merge-field section from the template section.
        csv.Append("\r\n");
        csv.Append(CsvText.Line(["Template", "Path", "Document", "Repeats per"]));
        foreach (var template in set.Templates)
            csv.Append(CsvText.Line([template.Name ?? "", template.Path ?? "", $"{template.Document + 1}", string.Join("; ", template.Scopes.Select(s => s.Object + (s.Restriction is { Length: > 0 } ? $" (restricted by {s.Restriction})" : "")))]));
        return csv.ToString();
    }
}
