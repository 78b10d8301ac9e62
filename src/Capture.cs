/*
 * Appends each relayed exchange as one JSON line to a daily file in the given directory. Write
 * opens the file for the exchange's local date when it differs from the open one, builds a
 * CaptureLine from the exchange, the verb VerbExtractor pulls from the request, and the bodies
 * passed through CaptureText, then serializes and flushes it. The open writer and its path persist
 * between calls, and Dispose closes the writer.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed class CaptureWriter : IDisposable
{
    // JSONL with camelCase keys and unescaped non-ASCII.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly string dir;
    private StreamWriter? file;
    private string? currentPath;

    public CaptureWriter(string dir) => this.dir = dir;

    public async ValueTask Write(Exchange x)
    {
        // The name uses the local calendar date, so two exchanges on either side of local midnight
        // go to different files.
        var path = Path.Combine(dir, FormattableString.Invariant($"session-{x.Ts.ToLocalTime():yyyy-MM-dd}.jsonl"));
        if (path != currentPath)
        {
            file?.Dispose();
            // Cleared before reopening so a failed open leaves no disposed writer behind;
            // currentPath changes only after the open succeeds, so the next call tries again.
            file = null;
            // Append: restarting the proxy mid-day must not truncate the day.
            file = new StreamWriter(
                new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            currentPath = path;
        }

        var (verb, err) = VerbExtractor.Extract(x.Request);
        var line = new CaptureLine(
            Seq: x.Seq,
            Ts: x.Ts.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            DurationMs: x.DurationMs,
            Method: x.Method,
            Path: x.RawTarget,
            Verb: verb,
            VerbParseError: err,
            Status: x.Status,
            RequestBody: CaptureText.Request(x.Request, x.RequestCharset),
            ResponseBody: x.Response is null ? null : CaptureText.Decode(x.Response, x.ResponseCharset));

        // Flushing after every line, together with FileShare.Read, lets another process read whole
        // lines while the file stays open.
        await file!.WriteLineAsync(JsonSerializer.Serialize(line, Json));
        await file.FlushAsync();
    }

    public void Dispose() => file?.Dispose();
}

/// <summary>
/// Only VerbParseError is left out when null; a null Verb or ResponseBody is written as JSON null.
/// </summary>
internal sealed record CaptureLine(
    long Seq,
    string Ts,
    long DurationMs,
    string Method,
    string Path,
    string? Verb,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? VerbParseError,
    int Status,
    string RequestBody,
    string? ResponseBody);
