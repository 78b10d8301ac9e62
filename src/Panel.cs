using EvtaTix.Analysis;
using System.Xml.Linq;

/// <summary>
/// Routes the service answers; MethodNotAllowed and NotFound name rejected requests.
/// </summary>
public enum PanelRoute
{
    Page,
    Events,
    ValuePath,
    Field,
    Fields,
    TableExport,
    ViewModelExport,
    DocumentExport,
    FieldLineage,
    FieldDiff,
    DocumentDiff,
    LoadModel,
    SyncAuthor,
    MethodNotAllowed,
    NotFound,
}

/// <summary>
/// The panel: every path under Prefix is one of its routes, named by the route in lower case (the
/// page is the prefix itself); LoadModel and SyncAuthor take POST, the others GET. A session's routes
/// name the session by its label (?session=A) and the field by ?id=.
/// </summary>
internal sealed class Panel(ModelRegistry registry, SpeakProbe probe, ProxySettings settings, EvtaTix.AuthorDesktop.IAuthorDesktop desktop)
{
    public const string Prefix = "/evtatix";

    private static readonly Dictionary<string, PanelRoute> Paths = Enum.GetValues<PanelRoute>()
        .Where(r => r < PanelRoute.MethodNotAllowed)
        .ToDictionary(r => r == PanelRoute.Page ? "/" : "/" + r.ToString().ToLowerInvariant(), StringComparer.Ordinal);

    /// <summary>The panel's route for a request, or null when the request is the relay's.</summary>
    public static PanelRoute? Route(HttpRequest request)
    {
        if (!request.Path.StartsWithSegments(Prefix, StringComparison.Ordinal, out var rest)) return null;
        if (!Paths.TryGetValue(rest.HasValue && rest.Value != "" ? rest.Value : "/", out var route)) return PanelRoute.NotFound;
        return request.Method == (route is PanelRoute.LoadModel or PanelRoute.SyncAuthor ? "POST" : "GET") ? route : PanelRoute.MethodNotAllowed;
    }

    public async Task Answer(HttpContext context, PanelRoute route)
    {
        var query = context.Request.Query;
        switch (route)
        {
            case PanelRoute.MethodNotAllowed:
                await Json(context, new { error = $"{context.Request.Method} is not allowed on {context.Request.Path}" }, 405); return;
            case PanelRoute.NotFound:
                await Json(context, new { error = $"the panel has no {context.Request.Path}" }, 404); return;
            case PanelRoute.Page:
                await Page(context); return;
            case PanelRoute.Events:
                await Events(context); return;
            case PanelRoute.SyncAuthor:
                await Json(context, Sync(query["id"].ToString())); return;
        }

        if (registry.LiveSession(query["session"].ToString()) is not { } session)
        { await Json(context, new { error = $"no live session labelled \"{query["session"]}\"" }, 404); return; }
        if (session.Manuscript is not { } manuscript)
        { await Json(context, new { error = $"session {query["session"]} is on no manuscript yet" }, 404); return; }
        registry.TryGetModel(manuscript, out var model);
        var held = probe.Of(manuscript);
        var graph = model?.Graph;
        var image = held?.Graph.Image;
        var id = query["id"].ToString();
        if (route is not (PanelRoute.Fields or PanelRoute.LoadModel or PanelRoute.ViewModelExport or PanelRoute.DocumentExport)
            && model?.FieldIds.Contains(id) != true && image?.Fields.ContainsKey(id) != true)
        { await Json(context, new { error = $"no field \"{id}\" in {manuscript}" }, 404); return; }
        if (!settings.ProbeEnabled && route is PanelRoute.FieldLineage or PanelRoute.FieldDiff or PanelRoute.DocumentDiff or PanelRoute.LoadModel)
        { await Json(context, new { unavailable = settings.ProbeBanner() }); return; }

        // Reads of the probe that the server fails answer with the relay's message.
        try
        {
            switch (route)
            {
                case PanelRoute.Fields when model is not null:
                    var all = Findings.All(model, graph);
                    await Json(context, new
                    {
                        manuscript,
                        status = Findings.Status(all, graph is not null),
                        checks = Findings.Ran(all, true, graph is not null).Select(c => c.Payload()),
                        fields = model.Fields.Values.Select(f => new { summary = f, findings = all.Where(x => x.Field == f.Id), badge = held?.Usage.Badge(f.Id) }),
                        unavailable = graph is null ? Unavailable(manuscript, model) : null,
                    });
                    return;
                case PanelRoute.Field when model is not null && model.Fields.TryGetValue(id, out var summary):
                    await Json(context, new
                    {
                        summary,
                        findings = Findings.For(id, model, graph),
                        usage = held?.Usage.CursorUsage(id),
                        onScreen = held?.Usage.OnScreen(id),
                        nameMatches = held?.Usage.NameMatches(id),
                        neighbours = graph is null ? null : new { uses = graph.Field(id)?.Refs, usedBy = graph.In(id).Select(e => new { from = e.From, e.Ref }) },
                        unavailable = graph is null ? Unavailable(manuscript, model) : null,
                    });
                    return;
                case PanelRoute.ValuePath when graph is not null:
                    await Json(context, new { field = id, path = graph.ValuePath(id).Select(s => new { from = s.From, to = s.To, via = s.Via, depth = s.Depth }) });
                    return;
                case PanelRoute.FieldLineage or PanelRoute.FieldDiff:
                    var (lines, why) = await probe.FieldLines(session.Id, manuscript, id);
                    if (lines is null) { await Json(context, new { error = why }, 502); return; }
                    if (route == PanelRoute.FieldLineage)
                    {
                        await Json(context, new { field = id, lineage = SpeakProbe.Lineage(lines, id, model, held), lines = lines.Select(l => new { manuscript = l.Manuscript, status = l.Status }) });
                        return;
                    }
                    var layers = await probe.Layers(session.Id, lines, id);
                    await Json(context, new
                    {
                        field = id,
                        layers = layers.Select(l => new { layer = l.Layer, error = l.Error }),
                        diffs = layers.Zip(layers.Skip(1)).Where(p => p.First.Raw is not null && p.Second.Raw is not null).Select(p =>
                        {
                            var d = FieldDiff.Compare(p.First.Raw!, p.Second.Raw!);
                            return new { from = p.First.Layer, to = p.Second.Layer, d.Added, d.Removed, d.RawDiffers, hunks = d.Hunks.Select(h => h.Payload()) };
                        }),
                    });
                    return;
                case PanelRoute.DocumentDiff when model is not null && model.DetailCache.TryGetValue(id, out var cached):
                    var (raw, error) = await probe.Detail(session.Id, manuscript, id);
                    if (raw is null) { await Json(context, new { error }, 502); return; }
                    var origin = model.DetailOrigin.GetValueOrDefault(id);
                    await Json(context, new { field = id, origin = new { from = origin.From, at = origin.At }, differences = XmlDiff.Differences(cached, XElement.Parse(raw)) });
                    return;
                case PanelRoute.DocumentDiff:
                    await Json(context, new { unavailable = new[] { $"the model holds no detail document of {id}: it is kept when Author reads or writes the field" } });
                    return;
                case PanelRoute.TableExport when image is not null:
                    if (image.Fields.GetValueOrDefault(id)?.Table is not { } table) { await Json(context, new { error = $"{id} is not a table" }, 404); return; }
                    await Csv(context, TableCsv.FileName(id), TableCsv.Build(table));
                    return;
                case PanelRoute.ViewModelExport when image is not null:
                    if (image.ViewModelSection.FindKey(query["key"].ToString()) is not var (collection, viewModel))
                    { await Json(context, new { error = $"no view model \"{query["key"]}\"" }, 404); return; }
                    await Csv(context, ViewModelCsv.FileName(collection["name"] ?? "", viewModel["name"] ?? ""),
                        ViewModelCsv.Build(viewModel, f => image.Fields.GetValueOrDefault(f), f => image.Fields.GetValueOrDefault(f)?.Path));
                    return;
                case PanelRoute.DocumentExport when image is not null:
                    if (image.Documents.Set(query["set"].ToString()) is not { } set)
                    { await Json(context, new { error = $"no document set \"{query["set"]}\"" }, 404); return; }
                    await Csv(context, DocumentCsv.FileName(set.Name), DocumentCsv.Build(set, f => image.Fields.GetValueOrDefault(f),
                        image.ObjectIds.Contains, f => image.Fields.GetValueOrDefault(f)?.Path));
                    return;
                case PanelRoute.LoadModel:
                    var (ok, reason, report) = await probe.LoadModel(session.Id, manuscript);
                    await Json(context, new { loaded = ok, why = reason, lines = report });
                    return;
                default:
                    await Json(context, new { unavailable = Unavailable(manuscript, model) });
                    return;
            }
        }
        catch (HttpRequestException e) { await Json(context, new { error = Relay.UpstreamFailure(e).message }, 502); }
    }

    /// <summary>What a missing field index or model image leaves unavailable.</summary>
    private string[] Unavailable(string manuscript, ManuscriptModel? model) =>
        model is null ? [$"no field index for {manuscript} yet: it comes with Author's field list"]
        : settings.ProbeEnabled ? [$"the model image of {manuscript} is not loaded: load it with the panel's button (or M)"]
        : [.. settings.ProbeBanner()];

    /// <summary>Puts the field id into Author's search dialog, step by step; the first step that fails ends it.</summary>
    private object Sync(string id)
    {
        if (!settings.SyncToAuthorEnabled)
            return new { enabled = false, message = "SyncToAuthorEnabled is false: the panel does not put fields into Author's search dialog" };
        var steps = new List<object>();
        var trace = new List<string>();
        desktop.Trace = trace.Add;
        object Done(string? failed)
        {
            desktop.Trace = null;
            return new { enabled = true, field = id, ok = failed is null, failed, steps, trace };
        }
        bool Step(string step, bool ok, string detail)
        {
            steps.Add(new { step, ok, detail });
            return ok;
        }

        var windows = desktop.FindAuthorMainWindows();
        if (!Step("main window", windows.Count > 0, windows.Count > 0 ? desktop.WindowTitle(windows[0]) : "no Author main window")) return Done("main window");
        if (!Step("idle", desktop.IsIdle(windows[0]), desktop.IsForeground(windows[0]) ? "in the foreground" : "behind another window")) return Done("idle");
        desktop.SendFindShortcut();
        Step("find shortcut", true, "sent");
        var dialog = desktop.WaitForSearchDialog(TimeSpan.FromSeconds(5));
        if (!Step("search dialog", dialog is not null, dialog is null ? "none appeared within 5 s" : "open")) return Done("search dialog");
        if (!Step("search text", desktop.SetSearchText(dialog!.Value, id), id)) return Done("search text");
        var (collapsed, message) = desktop.SetSearchCollapsedGroups(dialog.Value);
        if (!Step("collapse groups", collapsed, message)) return Done("collapse groups");
        return Done(Step("ok", desktop.ClickOk(dialog.Value), "confirmed") ? null : "ok");
    }

    private async Task Page(HttpContext context)
    {
        var state = System.Text.Json.JsonSerializer.Serialize(new
        {
            sessions = registry.Sessions().Select(s => new { label = s.Label, manuscript = s.Manuscript, loaded = s.Loaded }),
            fieldDiffOnOpen = settings.FieldDiffOnOpen,
            probe = settings.ProbeBanner(),
        });
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "panel.html")).Replace("/*STATE*/null", state));
    }

    /// <summary>A server-sent message each time the registry changes.</summary>
    private async Task Events(HttpContext context)
    {
        using var changed = new SemaphoreSlim(0);
        void OnChanged() => changed.Release();
        registry.Changed += OnChanged;
        try
        {
            context.Response.ContentType = "text/event-stream";
            await context.Response.WriteAsync(": connected\n\n");
            await context.Response.Body.FlushAsync();
            while (true)
            {
                await changed.WaitAsync(context.RequestAborted);
                await context.Response.WriteAsync("data: changed\n\n");
                await context.Response.Body.FlushAsync();
            }
        }
        catch (OperationCanceledException) { }
        finally { registry.Changed -= OnChanged; }
    }

    private static Task Json(HttpContext context, object answer, int status = 200)
    {
        context.Response.StatusCode = status;
        return context.Response.WriteAsJsonAsync(answer);
    }

    private static Task Csv(HttpContext context, string fileName, string text)
    {
        context.Response.ContentType = "text/csv; charset=utf-8";
        context.Response.Headers.ContentDisposition = $"attachment; filename=\"{fileName}\"";
        return context.Response.WriteAsync(text);
    }
}
