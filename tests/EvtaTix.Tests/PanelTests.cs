using System.Net;
using System.Text.Json;

namespace EvtaTix.Tests;

/// <summary>The panel's routes, for session A on manuscript Motor.</summary>
[Collection(nameof(Running))]
public sealed class PanelTests(Running run)
{
    private static IEnumerable<string?> Strings(JsonElement e, string property) =>
        e.EnumerateArray().Select(x => x.GetProperty(property).GetString());

    [Fact]
    public async Task Page_lists_the_sessions_and_Events_reports_a_change()
    {
        var page = await run.Http.GetStringAsync(run.Proxy.Url + "/evtatix/");
        Assert.Contains("{\"label\":\"A\",\"manuscript\":\"Motor\",\"loaded\":true}", page);
        Assert.Contains("<h1>EvtaTix</h1>", page);

        using var events = new StreamReader(await run.Http.GetStreamAsync(run.Proxy.Url + "/evtatix/events"));
        Assert.Equal(": connected", await events.ReadLineAsync());
        await events.ReadLineAsync();
        (await run.Post(run.Proxy, "/server", Running.Envelope("<ManuScript.getLineageRq manuscript=\"Base\"/>"), "sid=new-window")).Dispose();
        Assert.Equal("data: changed", await events.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Fields_gives_the_index_with_findings_checks_status_and_usage()
    {
        var fields = await run.Get("fields?session=A");
        Assert.Equal("violation", fields.GetProperty("status").GetString());
        var checks = fields.GetProperty("checks").EnumerateArray().ToDictionary(c => c.GetProperty("check").GetString()!, c => c.GetProperty("findings").GetInt32());
        Assert.Equal(1, checks["dangling-refs"]);
        Assert.Equal(2, checks["duplicate-iteration"]);
        Assert.Equal(1, checks["lookup-key-missing"]);
        Assert.Equal(1, checks["external-request"]);
        Assert.Equal(1, checks["always-run"]);
        var number = fields.GetProperty("fields").EnumerateArray().Single(f => f.GetProperty("summary").GetProperty("id").GetString() == "Policy.Number");
        Assert.Equal(1, number.GetProperty("badge").GetProperty("topics").GetInt32());
        Assert.Equal("Base", number.GetProperty("summary").GetProperty("inherited").GetString());
    }

    [Fact]
    public async Task Field_gives_its_findings_usage_and_neighbours()
    {
        var note = await run.Get("field?session=A&id=Policy.Note");
        var literal = note.GetProperty("findings").EnumerateArray().Single();
        Assert.Equal("single", literal.GetProperty("cohort").GetString());
        Assert.Contains("suggest none — only one comparable field uses Len.Code", literal.GetProperty("message").GetString());

        var number = await run.Get("field?session=A&id=Policy.Number");
        Assert.True(number.GetProperty("onScreen").GetBoolean());
        Assert.Equal("Details", number.GetProperty("usage").GetProperty("placements").GetProperty("topics")[0].GetProperty("page").GetString());
        Assert.Equal(["Len.Code"], Strings(number.GetProperty("neighbours").GetProperty("uses"), "to"));
    }

    [Fact]
    public async Task ValuePath_follows_the_value_from_field_to_field()
    {
        var path = (await run.Get("valuepath?session=A&id=Policy.Premium")).GetProperty("path");
        Assert.Equal(["Policy.Base", "Policy.Factor", "Rates"], Strings(path, "to"));
        Assert.Equal(2, path[2].GetProperty("depth").GetInt32());
    }

    [Fact]
    public async Task FieldLineage_and_FieldDiff_read_the_layers_from_the_server()
    {
        var lineage = (await run.Get("fieldlineage?session=A&id=Policy.Note")).GetProperty("lineage");
        Assert.Equal("Motor", lineage.GetProperty("source").GetString());
        Assert.True(lineage.GetProperty("override").GetBoolean());
        Assert.True(lineage.GetProperty("sourceInChain").GetBoolean());

        var diff = await run.Get("fielddiff?session=A&id=Policy.Note");
        Assert.Equal(["Base", "Motor"], Strings(diff.GetProperty("layers"), "layer"));
        var hunks = diff.GetProperty("diffs")[0].GetProperty("hunks").EnumerateArray().Where(h => h.GetProperty("op").GetString() != "same");
        Assert.Equal(["    <caption value=\"Note\" />", "    <caption value=\"Motor note\" />"], hunks.Select(h => h.GetProperty("line").GetString()));

        // Unchanged since Base: one layer to read, nothing to compare.
        Assert.Equal(0, (await run.Get("fielddiff?session=A&id=Policy.Number")).GetProperty("diffs").GetArrayLength());
    }

    [Fact]
    public async Task DocumentDiff_compares_the_detail_held_with_the_server_current_one()
    {
        Assert.True((await run.Get("documentdiff?session=A&id=Policy.Holder")).TryGetProperty("unavailable", out _));
        (await run.Post(run.Proxy, "/server", Running.Envelope("<ManuScript.getFieldDetailRq manuscript=\"Motor\" fieldID=\"Policy.Holder\"/>"))).Dispose();
        Running.Until(() => run.Get("documentdiff?session=A&id=Policy.Holder").Result.TryGetProperty("differences", out _));
        var diff = await run.Get("documentdiff?session=A&id=Policy.Holder");
        Assert.Equal("read", diff.GetProperty("origin").GetProperty("from").GetString());
        Assert.Equal(0, diff.GetProperty("differences").GetArrayLength());
    }

    [Fact]
    public async Task Exports_answer_csv_files_named_by_their_source()
    {
        async Task<(string? Name, string Text)> Csv(string route)
        {
            using var rs = await run.Http.GetAsync(run.Proxy.Url + "/evtatix/" + route);
            return (rs.Content.Headers.ContentDisposition?.FileName, await rs.Content.ReadAsStringAsync());
        }
        Assert.Equal(("Rates.csv", "Zone,Rate,Excess\r\nZ1,100,50\r\nZ2,120,75\r\n"), await Csv("tableexport?session=A&id=Rates"));
        var (vmName, vm) = await Csv("viewmodelexport?session=A&key=Main%7CEntry");
        Assert.Equal("Main-Entry.csv", vmName);
        Assert.Contains("Policy,Policy.Holder,Holder,string,,,,Policy.Check,,\r\n", vm);
        Assert.Contains("Policy,rate,Rate,calc,,,,,Policy.Premium,Rate.getRq\r\n", vm);
        var (docName, doc) = await Csv("documentexport?session=A&set=Schedule");
        Assert.Equal("Schedule.csv", docName);
        Assert.Contains("Cars,Vehicle,(group),", doc);
        Assert.Contains("Front,templates/front.docx,1,Vehicle\r\n", doc);
    }

    [Fact]
    public async Task LoadModel_loads_the_image_on_demand()
    {
        using var rs = await run.Http.PostAsync(run.Proxy.Url + "/evtatix/loadmodel?session=A", null);
        var load = JsonDocument.Parse(await rs.Content.ReadAsStringAsync()).RootElement;
        Assert.True(load.GetProperty("loaded").GetBoolean());
        Assert.Contains(load.GetProperty("lines").EnumerateArray(), l => l.GetString() == "lineage: Motor <- Base");
    }

    [Fact]
    public async Task A_refused_image_answers_its_reason_and_the_shape_of_the_reply()
    {
        (await run.Post(run.Proxy, "/server", Running.Envelope("<ManuScript.getLineageRq manuscript=\"Nowhere\"/>"), "sid=nowhere")).Dispose();
        var page = await run.Http.GetStringAsync(run.Proxy.Url + "/evtatix/");
        var label = System.Text.RegularExpressions.Regex.Match(page, "\"label\":\"(\\w+)\",\"manuscript\":\"Nowhere\"").Groups[1].Value;
        using var rs = await run.Http.PostAsync(run.Proxy.Url + "/evtatix/loadmodel?session=" + label, null);
        var load = JsonDocument.Parse(await rs.Content.ReadAsStringAsync()).RootElement;
        Assert.False(load.GetProperty("loaded").GetBoolean());
        Assert.Equal("getModelImageRs status=failure", load.GetProperty("why").GetString());
        Assert.Contains(load.GetProperty("lines").EnumerateArray(), l => l.GetString()!.StartsWith("(b) NO element with local-name 'model'"));
    }

    [Fact]
    public async Task Rejected_requests_answer_405_or_404()
    {
        async Task<HttpStatusCode> Status(string route) => (await run.Http.GetAsync(run.Proxy.Url + "/evtatix/" + route)).StatusCode;
        Assert.Equal(HttpStatusCode.MethodNotAllowed, await Status("loadmodel?session=A"));
        Assert.Equal(HttpStatusCode.NotFound, await Status("nothing"));
        Assert.Equal(HttpStatusCode.NotFound, await Status("fields?session=Q"));
        Assert.Equal(HttpStatusCode.NotFound, await Status("field?session=A&id=Policy.Nothing"));
        Assert.Equal(HttpStatusCode.NotFound, await Status("tableexport?session=A&id=Policy.Number"));
    }
}
