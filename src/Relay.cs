using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Net.Http.Headers;

// Relays requests to TargetBaseUrl. Redirects are NOT followed, cookies are NOT carried and
// responses are not decompressed.
internal sealed class Relay
{
    // Bounds only the connection attempt; the client itself sets no overall request timeout.
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    private readonly HttpClient http;
    private readonly string target;
    private readonly SpeakProbe probe;
    private readonly Action<Exchange> relayed;
    private long seq;

    // Hop-by-hop headers (RFC 7230 6.1), Host, Content-Length and Expect.
    private static readonly HashSet<string> SkipHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection", "Keep-Alive", "Transfer-Encoding", "Upgrade", "TE", "Trailer",
        "Content-Length", "Host", "Expect",
    };

    public Relay(HttpClient http, string targetBase, SpeakProbe probe, Action<Exchange> relayed) =>
        (this.http, target, this.probe, this.relayed) = (http, targetBase, probe, relayed);

    /// <summary>
    /// Sends the request to TargetBaseUrl as it came and answers with what the server sent. The whole
    /// response is read before anything is answered, so a server that fails mid-way still gets 502.
    /// </summary>
    public async Task Forward(HttpContext context)
    {
        var started = DateTime.UtcNow;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var request = context.Request;
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer, context.RequestAborted);
        var body = buffer.ToArray();
        probe.Touch(request.Headers.Cookie, request.Path, body);

        using var upstream = new HttpRequestMessage(new HttpMethod(request.Method), target.TrimEnd('/') + request.GetEncodedPathAndQuery());
        if (body.Length > 0 || request.ContentLength is not null) upstream.Content = new ByteArrayContent(body);
        foreach (var (name, values) in request.Headers)
            if (!Skip(name) && !upstream.Headers.TryAddWithoutValidation(name, (IEnumerable<string?>)values))
                upstream.Content?.Headers.TryAddWithoutValidation(name, (IEnumerable<string?>)values);

        int status;
        byte[] response;
        long bufferedAt;
        string responseCharset = "";
        try
        {
            using var answer = await http.SendAsync(upstream, HttpCompletionOption.ResponseHeadersRead, context.RequestAborted);
            response = await answer.Content.ReadAsByteArrayAsync(context.RequestAborted);
            bufferedAt = clock.ElapsedMilliseconds;
            status = (int)answer.StatusCode;
            context.Response.StatusCode = status;
            foreach (var (name, values) in answer.Headers.Concat(answer.Content.Headers))
                if (!Skip(name)) context.Response.Headers[name] = values.ToArray();
            context.Response.ContentLength = response.Length;
            responseCharset = answer.Content.Headers.ContentType?.CharSet ?? "";
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            bufferedAt = clock.ElapsedMilliseconds;
            status = StatusCodes.Status502BadGateway;
            response = Encoding.UTF8.GetBytes(UpstreamFailure(ex).message);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/plain; charset=utf-8";
            responseCharset = "utf-8";
        }
        await context.Response.Body.WriteAsync(response);

        var requestCharset = MediaTypeHeaderValue.TryParse(request.ContentType, out var type) ? type.Charset.Value ?? "" : "";
        relayed(new Exchange(Interlocked.Increment(ref seq), started, clock.ElapsedMilliseconds, status, body, requestCharset,
            response, responseCharset, bufferedAt, request.Method,
            context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>()?.RawTarget ?? request.GetEncodedPathAndQuery()));
    }

    /// <summary>
    /// Proxy-* headers such as Proxy-Authorization belong to the hop into this proxy, so they are
    /// not sent upstream.
    /// </summary>
    private static bool Skip(string name) =>
        SkipHeaders.Contains(name) || name.StartsWith("Proxy-", StringComparison.OrdinalIgnoreCase);

    // No redirects, no cookies, no decompression, and no per-request deadline: only the
    // connection attempt is bounded.
    public static HttpClient CreateClient(
        TimeSpan? connectTimeout = null,
        Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? connectCallback = null)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = connectTimeout ?? ConnectTimeout,
            ConnectCallback = connectCallback,
        };
        // HttpClient's default 100-second timeout would cancel slow or long responses. Only the
        // handler's ConnectTimeout bounds a request.
        return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    // `dead` is true when the server could not be reached at all (name resolution, connection or
    // TLS failure, or a cancelled request); otherwise the request failed after reaching it.
    public static (bool dead, string message) UpstreamFailure(Exception ex)
    {
        // Any other HttpRequestError, such as a response that ended early, counts as the server
        // having been reached.
        var dead = ex switch
        {
            HttpRequestException e => e.HttpRequestError is HttpRequestError.NameResolutionError
                or HttpRequestError.ConnectionError
                or HttpRequestError.SecureConnectionError,
            OperationCanceledException => true,
            _ => false,
        };

        var summary = dead
            ? "EvtaTix could not connect to the Duck Creek server at the configured TargetBaseUrl. Check that the server is running and that TargetBaseUrl points at it."
            : "EvtaTix reached the Duck Creek server, but the request failed before a complete response came back. The server may or may not have processed it.";

        var inner = ex.InnerException;
        // Only the first inner exception is added. Deeper causes are not shown.
        var detail = inner is null
            ? ex.GetType().Name + ": " + ex.Message
            : $"{ex.GetType().Name}: {ex.Message} -> {inner.GetType().Name}: {inner.Message}";

        return (dead, summary + "\nDetail: " + detail + "\n");
    }

    // Returns null when TargetBaseUrl is a bare http(s) origin, otherwise the reason it is not.
    // A value that carries a path gets a suggestion: the origin alone for TargetBaseUrl, and the
    // path appended to the proxy's own address in Author's Server field.
    public static string? CheckTarget(string target, string listenUrl = "http://localhost:8099")
    {
        // Uri.TryCreate also accepts schemes like file: or ftp:, so the scheme is checked here as
        // well.
        if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
            return $"TargetBaseUrl is not an absolute http:// or https:// URL: \"{target}\"";

        if (uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return $"TargetBaseUrl must not carry a query or fragment: \"{target}\"";

        if (uri.AbsolutePath is "/" or "")
            return null;

        var slash = target.IndexOf('/', target.IndexOf("://", StringComparison.Ordinal) + 3);
        var origin = target[..slash];
        var rest = target[slash..];
        return $"TargetBaseUrl must be the server's origin only, but it carries a path: \"{target}\". " +
               $"Set TargetBaseUrl to {origin} and put the rest, {rest}, in Author's Server field after EvtaTix's address: " +
               $"{listenUrl.TrimEnd('/')}{rest}";
    }
}
