/// <summary>The verdict on an element/attribute pair: whether its values are references.</summary>
public enum PairVerdict { Referential, Uncertain, Coincidental }

/// <summary>
/// Members take values from 0 in declaration order, so reordering renumbers them.
/// </summary>
public enum UsageClass { Placement, Control, Unclassified, Compute, Comment, NameMatch }
