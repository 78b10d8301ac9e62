using System.Net;
using System.Text.Json;

namespace EvtaTix.Tests;

/// <summary>The proxy as it starts, relays, captures, reads the traffic and probes.</summary>
[Collection(nameof(Running))]
public sealed class ProxyTests(Running run)
{
    [Fact]
    public void Start_prints_the_banner_and_status_lines_and_refuses_a_bad_target()
    {
        Assert.Contains("PROBE IS ON", run.Proxy.Output);
        Assert.Contains("ModelImageOnOpen: on", run.Proxy.Output);
        Assert.Contains("FieldDiffOnOpen: on", run.Proxy.Output);
        Assert.Contains("FieldDiffMaxFetches: 6", run.Proxy.Output);
        Assert.Contains("Probe     : OFF", run.Off.Output);

        // The target carries a path on top of host and port, which must stop the proxy before it
        // listens and name how to split the target in the message.
        using var bad = new Started("EvtaTix", run.CaptureDir, "--TargetBaseUrl", "http://127.0.0.1:1/author/server");
        // Waits for the exit rather than calling Ready, since a refused start never prints the
        // listening line.
        Running.Until(() => bad.ExitCode is not null);
        Assert.Equal(1, bad.ExitCode);
        Assert.Contains("Set TargetBaseUrl to http://127.0.0.1:1 and put the rest, /author/server, in Author's Server field", bad.Output);
        Assert.DoesNotContain("Now listening", bad.Output);
    }

    [Fact]
    public async Task Relay_answers_what_the_server_answers()
    {
        var body = Running.Envelope("<ManuScript.getFieldDetailRq manuscript=\"Base\" fieldID=\"Policy.Number\"/>");
        using var direct = await run.Post(run.Upstream, "/server", body, "sid=relay");
        // The relayed call adds a query string, yet its status, content type and body must match
        // what the direct call to Upstream answers.
        using var relayed = await run.Post(run.Proxy, "/server?x=1", body, "sid=relay");
        Assert.Equal(HttpStatusCode.OK, relayed.StatusCode);
        Assert.Equal(direct.Content.Headers.ContentType, relayed.Content.Headers.ContentType);
        Assert.Equal(await direct.Content.ReadAsStringAsync(), await relayed.Content.ReadAsStringAsync());

        // The stand-in refuses a body that is no envelope: the refusal comes back as it was sent.
        using var refused = await run.Post(run.Proxy, "/server", "not xml", "sid=relay");
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.StartsWith("expected <envelope>", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Relay_answers_502_when_the_server_cannot_be_reached()
    {
        // Off points at a free port that nothing listens on, so every relay from it fails to
        // connect.
        using var failed = await run.Post(run.Off, "/server", Running.Envelope("<ManuScript.listFieldsRq manuscript=\"Motor\"/>"));
        Assert.Equal(HttpStatusCode.BadGateway, failed.StatusCode);
        Assert.StartsWith("EvtaTix could not connect to the Duck Creek server", await failed.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Capture_writes_each_exchange_with_its_verb()
    {
        (await run.Post(run.Proxy, "/server", Running.Envelope("<ManuScript.getLineageRq manuscript=\"Base\"/>"), "sid=capture")).Dispose();
        // Capture lines are written after the answer and gathered from every session file in the
        // shared directory, so the test polls and then takes the newest matching line.
        string[] Lines() => Directory.GetFiles(run.CaptureDir, "session-*.jsonl").SelectMany(File.ReadAllLines).ToArray();
        Running.Until(() => Lines().Any(l => l.Contains("\"verb\":\"ManuScript.getLineageRq\"")));
        var line = JsonDocument.Parse(Lines().Last(l => l.Contains("getLineageRq"))).RootElement;
        Assert.Equal("POST", line.GetProperty("method").GetString());
        Assert.Equal("/server", line.GetProperty("path").GetString());
        Assert.Equal(200, line.GetProperty("status").GetInt32());
        Assert.Contains("<Line manuscript=\"Base\" status=\"Added\"", line.GetProperty("responseBody").GetString());
        Assert.False(line.TryGetProperty("verbParseError", out _));
    }

    [Fact]
    public async Task A_field_list_gives_the_session_its_field_index_and_the_probe_its_graph()
    {
        // Session A and its Motor field list were opened by the fixture before any test ran.
        var fields = await run.Get("fields?session=A");
        Assert.Equal("Motor", fields.GetProperty("manuscript").GetString());
        var ids = fields.GetProperty("fields").EnumerateArray().Select(f => f.GetProperty("summary").GetProperty("id").GetString()).ToList();
        Assert.Contains("Vehicle.Make", ids);
        Assert.Equal(6, fields.GetProperty("checks").GetArrayLength());
        Assert.Contains("[probe] Motor: image read", run.Proxy.Output);
        Assert.Contains("lineage: Motor <- Base", run.Proxy.Output);
    }

    [Fact]
    public async Task A_field_write_is_applied_and_projected_again()
    {
        var write = "<ManuScript.setFieldDetailRq manuscript=\"Motor\" logInfo=\"test\" fieldID=\"Vehicle.Make\" newParentID=\"Vehicle\" fieldDupID=\"\">" +
                    "<public id=\"Vehicle.Make\" type=\"string\"><definition><caption value=\"Make\"/><shade/></definition>" +
                    "<rules><value><operand idref=\"Policy.Holder\"/></value></rules></public></ManuScript.setFieldDetailRq>";
        (await run.Post(run.Proxy, "/server", Running.Envelope(write))).Dispose();
        // A summary whose stale entry has become an array is taken as the sign that the write has
        // been projected again.
        Running.Until(() => run.Get("field?session=A&id=Vehicle.Make").Result.GetProperty("summary").GetProperty("stale").ValueKind == JsonValueKind.Array);
        var field = await run.Get("field?session=A&id=Vehicle.Make");
        Assert.Contains(field.GetProperty("neighbours").GetProperty("uses").EnumerateArray(), u => u.GetProperty("to").GetString() == "Policy.Holder");
        // The unknown <shade> child is logged and the write still applies.
        Assert.Contains("[vocabulary] unknown definition child <shade> under <definition>", run.Proxy.Output);
    }

    [Fact]
    public async Task With_the_probe_off_nothing_is_loaded_and_the_panel_says_why()
    {
        (await run.Post(run.Off, "/server", Running.Envelope("<ManuScript.listFieldsRq manuscript=\"Base\"/>"), "sid=off")).Dispose();
        // Off was started with the probe off, so loading the model gets an explanation instead of
        // a load.
        var load = await (await run.Http.PostAsync(run.Off.Url + "/evtatix/loadmodel?session=A", null)).Content.ReadAsStringAsync();
        Assert.Contains("ProbeEnabled=true to enable them", load);
        Assert.DoesNotContain("[probe]", run.Off.Output);
    }

    [Fact]
    public async Task SyncAuthor_puts_the_field_into_the_search_dialog_and_says_when_it_is_off()
    {
        var sync = JsonDocument.Parse(await (await run.Http.PostAsync(run.Proxy.Url + "/evtatix/syncauthor?id=Policy.Note", null)).Content.ReadAsStringAsync()).RootElement;
        Assert.True(sync.GetProperty("ok").GetBoolean());
        // The steps must come back in exactly this order.
        Assert.Equal(["main window", "idle", "find shortcut", "search dialog", "search text", "collapse groups", "ok"],
            sync.GetProperty("steps").EnumerateArray().Select(s => s.GetProperty("step").GetString()));
        Assert.Contains("stand-in: OK, searched for \"Policy.Note\"", sync.GetProperty("trace").EnumerateArray().Select(t => t.GetString()));

        var off = JsonDocument.Parse(await (await run.Http.PostAsync(run.Off.Url + "/evtatix/syncauthor?id=Policy.Note", null)).Content.ReadAsStringAsync()).RootElement;
        // Off was started without SyncToAuthorEnabled.
        Assert.False(off.GetProperty("enabled").GetBoolean());
    }
}
