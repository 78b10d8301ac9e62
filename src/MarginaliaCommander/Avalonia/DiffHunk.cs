namespace MarginaliaCommander.Avalonia;

/// <summary>One hunk of a comparison: its operation, the line it concerns and, where given, a count.</summary>
public sealed record DiffHunk(string Op, string Line, int? Count)
{
    /// <summary>The hunk as an object for serialization (op, line, count).</summary>
    public object Payload() => new { op = Op, line = Line, count = Count };
}
