using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Low-level CSV helpers: quote on demand, CRLF row ends.</summary>
public static class CsvText
{
    /// <summary>One CSV row. Cells containing a comma, quote, or line break
    /// are wrapped in quotes with inner quotes doubled (RFC 4180).</summary>
    public static string Line(params IEnumerable<string> cells)
        => string.Join(",",
            cells.Select(c => c.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
                ? "\"" + c.Replace("\"", "\"\"") + "\""
                : c)) + "\r\n";

    /// <summary>Option list for the codebook: bare-code options or named
    /// value = label pairs, joined with semicolons.</summary>
    public static string Options(ProjectedField f)
    {
        if (f == null)
            return "";
        // A label that is empty or equal to its value is dropped, leaving the bare code.
        if (f.Options.Count > 0)
            return string.Join("; ", f.Options.Select(o =>
                !string.IsNullOrEmpty(o.Label) && o.Label != o.Value
                    ? o.Value + " = " + o.Label
                    : o.Value ?? ""));
        // Fields without inline options point to their source list, or show nothing.
        return f.OptionsFrom == null ? "" : "(from " + f.OptionsFrom + ")";
    }

    /// <summary>Safe file name: parts joined, disallowed characters
    /// replaced.</summary>
    public static string FileName(params string[] parts)
    {
        var s = string.Join("-", parts);
        // Anything other than a letter, digit, hyphen, dot or underscore becomes an underscore, so
        // slashes and spaces cannot reach the path; "Wave 2/Q1" gives "Wave_2_Q1". Non-ASCII
        // letters are kept.
        s = new string(s.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_'
            ? c : '_').ToArray());
        return s + ".csv";
    }
}
