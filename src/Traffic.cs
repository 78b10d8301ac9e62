using System.Xml.Linq;

/// <summary>
/// Reads each relayed exchange into the registry: a field list gives the manuscript's field index, a
/// field detail is cached, a successful field write is applied (and projected again where a graph is
/// held), and the field detail traffic is noted against the known field vocabulary.
/// </summary>
internal sealed class Traffic(ModelRegistry registry, SpeakProbe probe, Action<string> log)
{
    private readonly VocabularyTracker vocabulary = new();

    public void Observe(Exchange x)
    {
        var (requests, _) = VerbExtractor.Requests(x.Request);
        var (responses, _) = x.Response is null ? (null, null) : EnvelopeReader.Responses(x.Response);
        if (requests is null || responses is null) return;
        if (requests.Any(r => r.Name.LocalName is "ManuScript.getFieldDetailRq" or "ManuScript.setFieldDetailRq"))
        {
            Note(requests[0].Document!);
            Note(XDocument.Parse(CaptureText.Decode(x.Response!, x.ResponseCharset)));
        }
        foreach (var ((name, rs), rq) in EnvelopeReader.Pair([.. requests.Select(r => r.Name.LocalName)], responses).Zip(requests))
        {
            if (rs?.Status != "success" || (string?)rq.Attribute("manuscript") is not { } manuscript) continue;
            if (name == "ManuScript.listFieldsRq" && ManuscriptModel.From(rs.Element()) is { } model)
            {
                registry.SetModel(manuscript, model);
                probe.Indexed(manuscript, model);
            }
            else if (name == "ManuScript.getFieldDetailRq" && registry.TryGetModel(manuscript, out var read)
                     && rs.Element().Elements().FirstOrDefault() is { } detail)
                read.CacheDetail(detail);
            else if (name == "ManuScript.setFieldDetailRq" && registry.TryGetModel(manuscript, out var written)
                     && rq.Elements().FirstOrDefault() is { } field)
            {
                var outcome = written.ApplyWrite(field);
                log($"[write] {manuscript} {outcome.FieldId}: findings {outcome.SupportingViolations} -> {outcome.ConfoundingViolations}");
                if (written.Graph is { } graph && ImageProjector.ProjectField(field, graph.Field(outcome.FieldId)?.Parent) is { } projected)
                    graph.Update(projected);
            }
        }
    }

    private void Note(XDocument doc)
    {
        var (unknowns, unexpected) = vocabulary.Observe(doc);
        foreach (var u in unknowns) log($"[vocabulary] unknown {u.Context} <{u.Name}> under <{u.Parent}>");
        foreach (var a in unexpected) log($"[vocabulary] unexpected @{a.Attribute} on {a.Context} <{a.Element}> under <{a.Parent}>");
    }
}
