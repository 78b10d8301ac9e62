using System.Collections.Concurrent;
using System.Text;
using System.Xml.Linq;

/// <summary>
/// The proxy's own reads, on the studio's session: the session id is the Cookie header the studio
/// sends, and the probe sends it back with each read, to the path the studio's requests go to. It
/// only reads (the model image with the lineage, a field's lineage, a field's detail in each layer)
/// and sends nothing at all when ProbeEnabled=false.
/// </summary>
internal sealed class SpeakProbe(HttpClient http, string target, ProxySettings settings, ModelRegistry registry, Action<string> log)
{
    /// <summary>What one model image load left: its graph, its usage index and the manuscript's lineage.</summary>
    public sealed record Loaded(DependencyGraph Graph, UsageIndex Usage, ManuscriptLineage Lineage);

    public const string Off = "ProbeEnabled=false: the proxy sends nothing of its own";

    private readonly ConcurrentDictionary<string, string> paths = new(StringComparer.Ordinal);         // session → path its requests go to
    private readonly ConcurrentDictionary<string, string> sessionOf = new(StringComparer.Ordinal);     // manuscript → last session on it
    private readonly ConcurrentDictionary<(string, string), bool> attempted = new();                   // (session, manuscript) loads tried on open
    private readonly ConcurrentDictionary<string, Loaded> loaded = new(StringComparer.Ordinal);

    public Loaded? Of(string manuscript) => loaded.GetValueOrDefault(manuscript);

    /// <summary>Called by the relay for each studio request: the registry learns the session and the
    /// manuscript the request names.</summary>
    public void Touch(string? session, string path, byte[] request)
    {
        if (string.IsNullOrEmpty(session)) return;
        var (requests, _) = VerbExtractor.Requests(request);
        var manuscript = requests?.Select(r => (string?)r.Attribute("manuscript")).FirstOrDefault(m => m is not null);
        registry.Touch(session, manuscript);
        if (requests is not null) paths[session] = path;
        if (manuscript is not null) sessionOf[manuscript] = session;
    }

    /// <summary>A manuscript gained a field index: a graph already held is verified against it;
    /// otherwise, with ModelImageOnOpen, its image is loaded once per session.</summary>
    public void Indexed(string manuscript, ManuscriptModel model)
    {
        if (Of(manuscript) is { } held)
        {
            var verified = ImageProjector.Verify(model, held.Graph);
            log($"[probe] {manuscript}: field index verified against the graph held ({verified.ProjectedFields} projected, {verified.IndexedFields} indexed) {verified.Why}");
        }
        else if (settings.ModelImageOnOpen && sessionOf.TryGetValue(manuscript, out var session) && attempted.TryAdd((session, manuscript), true))
            _ = LoadModel(session, manuscript);
    }

    /// <summary>Loads the model image and the lineage in one read, spooled to a file.</summary>
    public async Task<(bool Ok, string Why, List<string> Lines)> LoadModel(string session, string manuscript)
    {
        if (!settings.ProbeEnabled) return (false, Off, []);
        var spool = Path.GetTempFileName();
        var lines = new List<string>();
        try
        {
            using (var rs = await Send(session, [Rq("ManuScript.getModelImageRq", manuscript), Rq("ManuScript.getLineageRq", manuscript)], HttpCompletionOption.ResponseHeadersRead))
            await using (var file = File.Create(spool))
                await rs.Content.CopyToAsync(file);
            var (image, stats) = ImageProjector.ParseFile(spool);
            registry.TryGetModel(manuscript, out var model);
            var intake = ImageProjector.Intake(model, image);
            lines.Add($"[probe] {manuscript}: image read in {stats.ParseMs:0} ms, {image.FieldCount} fields projected, {intake.IndexedFields} indexed — {(intake.Accepted ? "accepted" : "REFUSED")} {intake.Why}");
            if (!intake.Accepted)
            {
                lines.AddRange(ImageShape.Describe(XElement.Load(spool)));
                return (false, intake.Why, lines);
            }
            var usage = UsageIndex.Build(spool, image);
            ManuscriptLineage lineage;
            await using (var file = File.OpenRead(spool))
            {
                var (read, why) = ManuscriptLineage.FromSpool(file, 1);
                lineage = read ?? ManuscriptLineage.Derive(image, why);
            }
            loaded[manuscript] = new Loaded(intake.Graph, usage, lineage);
            lines.AddRange(intake.ReportLines ?? []);
            lines.AddRange(usage.Report());
            lines.Add($"lineage: {string.Join(" <- ", lineage.Chain)}{(lineage.Derived ? " (derived from the image: " + lineage.Why + ")" : "")}");
            return (true, intake.Why, lines);
        }
        catch (Exception e)
        {
            var why = e is HttpRequestException or OperationCanceledException ? Relay.UpstreamFailure(e).message : e.Message;
            lines.Add($"[probe] {manuscript}: image not loaded — {why}");
            return (false, why, lines);
        }
        finally
        {
            File.Delete(spool);
            lines.ForEach(log);
        }
    }

    /// <summary>A field's lineage, read from the server: the layers that define it and how.</summary>
    public async Task<(List<(string? Manuscript, string? Status)>? Lines, string? Why)> FieldLines(string session, string manuscript, string field)
    {
        var body = await Read(session, [Rq("ManuScript.getLineageRq", manuscript, field)]);
        var (lines, _, why) = ManuscriptLineage.LinesFromResponse(body, 0);
        return (lines, why);
    }

    /// <summary>The field's lineage as FieldLineage: the nearest layer that added or revised it.</summary>
    public static FieldLineage Lineage(List<(string? Manuscript, string? Status)> lines, string field, ManuscriptModel? model, Loaded? held)
    {
        var source = lines.FirstOrDefault(l => l.Status is "Added" || ManuscriptLineage.ModifiedStatuses.Contains(l.Status ?? ""));
        return new FieldLineage(source.Manuscript, ManuscriptLineage.ModifiedStatuses.Contains(source.Status ?? ""),
            model?.DetailOrigin.TryGetValue(field, out var origin) == true && origin.From == "write",
            held is null || source.Manuscript is null ? null : held.Lineage.Chain.Contains(source.Manuscript));
    }

    /// <summary>The field's detail in each layer from where it was added that the lineage does not
    /// mark unchanged, root first, up to FieldDiffMaxFetches layers, in one read.</summary>
    public async Task<List<(string Layer, string? Raw, string? Error)>> Layers(string session, List<(string? Manuscript, string? Status)> lines, string field)
    {
        var layers = Enumerable.Reverse(lines).SkipWhile(l => l.Status != "Added").Where(l => l.Status != "Unchanged")
            .Select(l => l.Manuscript).OfType<string>().Take(settings.FieldDiffMaxFetches).ToList();
        var (items, error) = EnvelopeReader.Responses(await Read(session, [.. layers.Select(l => Rq("ManuScript.getFieldDetailRq", l, field))]));
        return [.. EnvelopeReader.Pair(layers, items ?? []).Select(p =>
        {
            var (raw, why) = p.Response is null ? (null, error ?? "no response for this layer") : FieldDiff.RawField(p.Response);
            return (p.Request, raw, why);
        })];
    }

    /// <summary>The server's current detail of a field in the manuscript.</summary>
    public async Task<(string? Raw, string? Error)> Detail(string session, string manuscript, string field)
    {
        var (items, error) = EnvelopeReader.Responses(await Read(session, [Rq("ManuScript.getFieldDetailRq", manuscript, field)]));
        return items is { Count: > 0 } ? FieldDiff.RawField(items[0]) : (null, error ?? "no response");
    }

    private static XElement Rq(string name, string manuscript, string? field = null) =>
        new(name, new XAttribute("manuscript", manuscript), field is null ? null : new XAttribute("fieldID", field));

    private async Task<byte[]> Read(string session, XElement[] requests)
    {
        using var rs = await Send(session, requests, HttpCompletionOption.ResponseContentRead);
        return await rs.Content.ReadAsByteArrayAsync();
    }

    private Task<HttpResponseMessage> Send(string session, XElement[] requests, HttpCompletionOption completion)
    {
        if (!settings.ProbeEnabled) throw new InvalidOperationException(Off);
        var envelope = new XElement("envelope", new XElement("requests", requests));
        var rq = new HttpRequestMessage(HttpMethod.Post, target.TrimEnd('/') + paths.GetValueOrDefault(session, "/"))
        {
            Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml"),
        };
        rq.Headers.TryAddWithoutValidation("Cookie", session);
        return http.SendAsync(rq, completion);
    }
}
