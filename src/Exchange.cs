using System;
using System.Collections.Concurrent;

/// <summary>
/// Completed HTTP exchange with full request/response bodies as raw bytes.
/// <para>
/// Method/RawTarget are the request method and request-target; both default to empty.
/// </para>
/// </summary>
record Exchange(
    long Seq,
    DateTime Ts,
    long DurationMs,
    int Status,
    byte[] Request,
    string RequestCharset,
    byte[] Response,
    string ResponseCharset,
    long BufferedAt,
    string Method = "",
    string RawTarget = "");
