/*
 * Compares two field payloads line by line after passing each through XmlPretty.Format, and
 * reports the added and removed line counts and a list of hunks. Lines splits both texts on '\n'
 * and gets an edit script of same, del and add entries from Script. It then keeps every entry
 * within Context of a change and collapses each other run into one skip hunk. RawDiffers is an
 * ordinal comparison of the unformatted inputs, so it can be true even when both counts are zero.
 * RawField extracts the field text from a response item, or returns an error explaining why it
 * can't.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

public sealed record FieldDiffResult(int Added, int Removed, IReadOnlyList<DiffHunk> Hunks, bool RawDiffers);

public static class FieldDiff
{
    public const int Context = 3;
    /// <summary>
    /// Caps the product of the two line counts; for example 2000 by 2001 lines gives 4,002,000
    /// cells and takes the remove-all-then-add-all path.
    /// </summary>
    private const long MaxCells = 4_000_000L;

    public static FieldDiffResult Compare(string rawA, string rawB)
    {
        var (added, removed, hunks) = Lines(XmlPretty.Format(rawA), XmlPretty.Format(rawB), Context);
        return new FieldDiffResult(added, removed, hunks, !string.Equals(rawA, rawB, StringComparison.Ordinal));
    }

    public static (int Added, int Removed, List<DiffHunk> Hunks) Lines(string a, string b, int context = Context)
    {
        string[] linesA = a.Split('\n', StringSplitOptions.None);
        string[] linesB = b.Split('\n', StringSplitOptions.None);
        List<(string Op, string Line)> script = Script(linesA, linesB);

        int added = script.Count(s => s.Op == "add");
        int removed = script.Count(s => s.Op == "del");
        // Identical texts give an empty hunk list rather than one long skip.
        if (added == 0 && removed == 0)
        {
            return (0, 0, new List<DiffHunk>());
        }

        // With context 3, a change at script index 10 keeps indexes 7 through 13; overlapping
        // windows merge into one visible stretch.
        bool[] keep = new bool[script.Count];
        for (int i = 0; i < script.Count; i++)
        {
            if (script[i].Op != "same")
            {
                for (int j = Math.Max(0, i - context); j <= Math.Min(script.Count - 1, i + context); j++)
                {
                    keep[j] = true;
                }
            }
        }

        var hunks = new List<DiffHunk>();
        int k = 0;
        while (k < script.Count)
        {
            if (keep[k])
            {
                hunks.Add(new DiffHunk(script[k].Op, script[k].Line, null));
                k++;
            }
            else
            {
                int start = k;
                while (k < script.Count && !keep[k])
                {
                    k++;
                }
                // A skip hunk has a null line and the number of entries it hides.
                hunks.Add(new DiffHunk("skip", null, k - start));
            }
        }

        return (added, removed, hunks);
    }

    private static List<(string Op, string Line)> Script(string[] a, string[] b)
    {
        var script = new List<(string Op, string Line)>();

        // Too large for a full LCS table: report everything as removed then added.
        if ((long)a.Length * b.Length > MaxCells)
        {
            script.AddRange(a.Select(l => ("del", l)));
            script.AddRange(b.Select(l => ("add", l)));
            return script;
        }

        int[,] lcs = new int[a.Length + 1, b.Length + 1];
        for (int i = a.Length - 1; i >= 0; i--)
        {
            for (int j = b.Length - 1; j >= 0; j--)
            {
                // lcs[i, j] holds the common-subsequence length of a[i..] and b[j..]; the extra
                // last row and column stay zero as the base case.
                lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            }
        }

        int x = 0;
        int y = 0;
        while (x < a.Length && y < b.Length)
        {
            if (a[x] == b[y])
            {
                script.Add(("same", a[x]));
                x++;
                y++;
            }
            else if (lcs[x + 1, y] >= lcs[x, y + 1])
            {
                script.Add(("del", a[x]));
                x++;
            }
            else
            {
                script.Add(("add", b[y]));
                y++;
            }
        }

        // Once one side runs out, the rest of the other side is all deletions or all additions.
        while (x < a.Length)
        {
            script.Add(("del", a[x++]));
        }

        while (y < b.Length)
        {
            script.Add(("add", b[y++]));
        }

        return script;
    }

    public static (string Raw, string Error) RawField(EnvelopeItem rs)
    {
        // On any status other than success, Raw is null and the error lists the distinct element
        // names the response carries.
        if (rs.Status != "success")
        {
            List<string> names = rs.Element().Descendants().Select(e => e.Name.LocalName).Distinct().ToList();
            return (null, "getFieldDetailRs status=" + (rs.Status ?? "(none)") + (names.Count > 0 ? "; carries " + string.Join(", ", names) : ""));
        }

        string inner = rs.Inner();
        // An empty inner string counts as no field element.
        if (inner.Length != 0)
        {
            return (inner, null);
        }

        return (null, "getFieldDetailRs status=success but no field element");
    }
}
