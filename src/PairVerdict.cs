/// <summary>The verdict on a pair of functions that share a phase code.</summary>
public enum PairVerdict { Referential, Uncertain, Coincidental }

/// <summary>
/// Members take values from 0 in declaration order, so reordering renumbers them.
/// </summary>
public enum UsageClass { Placement, Control, Unclassified, Compute, Comment, NameMatch }
