/// <summary>
/// Positional record: equality, printing and deconstruction all follow X then Depth.
/// </summary>
internal record Queued(Exchange X, int Depth);
