using EvtaTix.Analysis;
using MarginaliaCommander.Avalonia;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace EvtaTix.Tests;

/// <summary>The rules and error paths the jobs rest on, called directly.</summary>
public sealed class AnalysisTests
{
    private static string Reply(string responses) => $"<envelope><responses>{responses}</responses></envelope>";

    private static (ImageProjection Image, ParseStats Stats) Parse(string reply) =>
        ImageProjector.Parse(new MemoryStream(Encoding.UTF8.GetBytes(reply)));

    private static string Image(string model) =>
        Reply($"<ManuScript.getModelImageRs status=\"success\"><ManuScript><properties manuscriptID=\"M\" inherited=\"P\"><contexts inherited=\"Q\"/></properties><model>{model}</model></ManuScript></ManuScript.getModelImageRs>");

    [Fact]
    public void Intake_refuses_a_reply_without_a_successful_image_that_has_fields()
    {
        Assert.Equal("no getModelImageRs in the response (ManuScript.getLineageRs=success)",
            ImageProjector.Intake(null, Parse(Reply("<ManuScript.getLineageRs status=\"success\"/>")).Image).Why);
        Assert.Equal("getModelImageRs status=failure",
            ImageProjector.Intake(null, Parse(Reply("<ManuScript.getModelImageRs status=\"failure\"/>")).Image).Why);
        var empty = ImageProjector.Intake(null, Parse(Image("")).Image);
        Assert.False(empty.Accepted);
        Assert.Equal("the image projects zero fields", empty.Why);
    }

    [Fact]
    public void The_graph_finds_dangling_refs_shared_iterations_and_missing_lookup_keys()
    {
        var (image, _) = Parse(Image("""
            <object id="O">
              <public id="A"><rules><value><operand idref="Gone"/><iterator idref="O"/>
                <lookup><tableRef idref="T"/><keyRef name="K" value="x9"/><keyRef name="K" idref="B"/></lookup>
                <lookup><tableRef idref="Other"/><manuscriptName value="N"/></lookup></value></rules></public>
              <public id="B"><rules><value><iterator idref="O"/><lookup><tableRef idref="T"/><keyRef name="K" value="x1"/></lookup></value></rules></public>
            </object>
            <table id="T"><rowKeys name="K"><key value="x1"/></rowKeys></table>
            """));
        var graph = new DependencyGraph(image);
        // Gone resolves to nothing; Other is named in another manuscript, so it is not this image's.
        Assert.Equal(new Dictionary<string, int> { ["A"] = 1 }, graph.DanglingByField());
        Assert.Equal([("O", 2)], graph.SharedIterations("A"));
        Assert.Equal(["x9"], graph.MissingLookupKeys("A").Select(m => m.Key.Literal));
        Assert.Empty(graph.MissingLookupKeys("B"));
        Assert.Equal(["A", "B"], graph.In("T").Select(e => e.From));
    }

    [Fact]
    public void The_lineage_falls_back_to_the_chain_the_image_names()
    {
        var reply = Image("<public id=\"A\"/>");
        var (lineage, why) = ManuscriptLineage.FromSpool(new MemoryStream(Encoding.UTF8.GetBytes(reply)), 1);
        Assert.Null(lineage);
        Assert.Equal("no response element at position 1", why);
        var derived = ManuscriptLineage.Derive(Parse(reply).Image, why);
        Assert.Equal(["M", "P", "Q"], derived.Chain);
        Assert.True(derived.Derived);
    }

    [Fact]
    public void Settings_keep_their_defaults_for_values_that_do_not_parse()
    {
        var settings = ProxySettings.From(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["CaptureEnabled"] = "1", ["ProbeEnabled"] = "FALSE", ["FieldDiffMaxFetches"] = "31", ["ModelImageOnOpen"] = "true",
        }).Build());
        Assert.False(settings.CaptureEnabled);
        Assert.False(settings.ModelImageOnOpen);
        Assert.Equal(6, settings.FieldDiffMaxFetches);
        Assert.Equal("ModelImageOnOpen: true but IGNORED — requires ProbeEnabled=true", settings.ModelImageOnOpenLine());
    }

    [Fact]
    public void CheckTarget_accepts_an_origin_only()
    {
        Assert.Null(Relay.CheckTarget("https://server:8443/"));
        Assert.StartsWith("TargetBaseUrl is not an absolute http", Relay.CheckTarget("ftp://server"));
        Assert.StartsWith("TargetBaseUrl must not carry a query", Relay.CheckTarget("http://server?a=1"));
    }

    [Fact]
    public void Capture_reads_the_verb_and_decodes_bodies_in_their_charset()
    {
        Assert.Equal(("ManuScript.getFieldDetailRq,ManuScript.getLineageRq", null),
            VerbExtractor.Extract(Encoding.UTF8.GetBytes(Reply("").Replace("responses", "requests").Replace("><", "><ManuScript.getFieldDetailRq/><ManuScript.getLineageRq/><"))));
        Assert.Equal((null, "empty request body"), VerbExtractor.Extract([]));
        Assert.Equal((null, "no <requests> element"), VerbExtractor.Extract(Encoding.UTF8.GetBytes("<envelope/>")));
        Assert.StartsWith("request is not XML", VerbExtractor.Extract(Encoding.UTF8.GetBytes("GET /")).Error);
        Assert.Equal("café", CaptureText.Decode(Encoding.Latin1.GetBytes("café"), "iso-8859-1"));
        Assert.Equal("café", CaptureText.Decode(Encoding.UTF8.GetBytes("café"), "no-such-charset"));
    }

    [Fact]
    public void The_panel_routes_by_path_and_method_and_leaves_the_rest_to_the_relay()
    {
        PanelRoute? Route(string method, string path) =>
            Panel.Route(new DefaultHttpContext { Request = { Method = method, Path = path } }.Request);
        Assert.Equal(PanelRoute.Page, Route("GET", "/evtatix"));
        Assert.Equal(PanelRoute.DocumentDiff, Route("GET", "/evtatix/documentdiff"));
        Assert.Equal(PanelRoute.SyncAuthor, Route("POST", "/evtatix/syncauthor"));
        Assert.Equal(PanelRoute.MethodNotAllowed, Route("POST", "/evtatix/fields"));
        Assert.Equal(PanelRoute.NotFound, Route("GET", "/evtatix/notfound"));
        Assert.Null(Route("GET", "/evtatixes/fields"));
    }

    [Fact]
    public void Only_a_typed_field_is_cached_and_a_detail_marks_the_list_only_attributes_stale()
    {
        var model = ManuscriptModel.From(XElement.Parse("<rs><field id=\"F\" kind=\"public\" type=\"string\" default=\"d\"><definition/></field></rs>"));
        Assert.Equal("public", model.Fields["F"].FieldType);
        Assert.False(model.CacheDetail(XElement.Parse("<field id=\"F\"/>")));
        Assert.True(model.CacheDetail(XElement.Parse("<table id=\"F\" tableType=\"lookup\"/>")));
        var write = model.ApplyWrite(XElement.Parse("<private id=\"G\" type=\"integer\"><rules><value/></rules></private>"));
        Assert.True(write.Created);
        Assert.Equal(["default", "inherited"], write.Stale.Order());
        Assert.Equal(("integer", "1"), (model.Fields["G"].DataType, model.Fields["G"].Value));
    }

    [Fact]
    public void A_literal_finding_is_weak_without_a_suggestion_and_left_out_by_default()
    {
        var model = ManuscriptModel.ForTests(
            [("a.x", "public", XElement.Parse("<d><maxLength idref=\"L\"/></d>")), ("b.y", "public", XElement.Parse("<d><maxLength value=\"9\"/></d>"))], []);
        Assert.Empty(Findings.All(model, null));
        var weak = Assert.Single(Findings.All(model, null, includeWeak: true));
        Assert.Equal("maxLength value=\"9\" — suggest none — no cohort for leaf \"y\"", weak.Message);
        Assert.Equal("unchecked", Findings.Status([weak], defectChecksRan: false));
    }

    [Fact]
    public void Field_diff_reports_a_failed_layer_and_compares_formatted_xml()
    {
        var (items, _) = EnvelopeReader.Responses(Reply("<ManuScript.getFieldDetailRs status=\"failure\"><message/></ManuScript.getFieldDetailRs>"));
        Assert.Equal((null, "getFieldDetailRs status=failure; carries message"), FieldDiff.RawField(items![0]));
        Assert.Null(EnvelopeReader.Pair(["Base", "Motor"], items)[1].Response);
        // A prefix the envelope declares and a '>' inside an attribute value are read as XML reads them.
        var (prefixed, _) = EnvelopeReader.Responses("<e xmlns:m=\"urn:m\"><responses><m:getFieldDetailRs status=\"success\" note=\"a>b\"><f/></m:getFieldDetailRs><m:getFieldDetailRs status=\"failure\"><m:message/></m:getFieldDetailRs></responses></e>");
        Assert.Equal(("<f/>", null), FieldDiff.RawField(prefixed![0]));
        Assert.Equal((null, "getFieldDetailRs status=failure; carries message"), FieldDiff.RawField(prefixed[1]));
        Assert.Equal("<f xmlns:m=\"urn:m\">\n  <m:g xmlns:m=\"urn:m\">\n    <a />\n  </m:g>\n</f>", XmlPretty.Format("<f xmlns:m=\"urn:m\"><m:g><a/></m:g></f>"));
        var diff = FieldDiff.Compare("<f><a/></f>", "<f>\n  <a/>\n</f>");
        Assert.Equal((0, 0, true), (diff.Added, diff.Removed, diff.RawDiffers));
        Assert.Equal(["/f @v: \"1\" → \"2\"", "/f: child 2 <c> only in the second"],
            XmlDiff.Differences(XElement.Parse("<f v=\"1\"><b/></f>"), XElement.Parse("<f v=\"2\"><b/><c/></f>")));
    }

    [Fact]
    public void A_table_with_conditional_row_keys_is_not_labelled_by_key()
    {
        var table = new ProjectedTable { Separator = ";" };
        table.Columns.Add(("Rate", "decimal"));
        table.Keys.Add(new TableKey { Name = "Zone", Conditional = true });
        table.Rows.Add("1;2");
        Assert.Equal("\uFEFFNote: a row key's values are conditional so rows are not labelled by key.\r\nZone,Rate\r\n,1,2\r\n", TableCsv.Build(table));
    }

    [Fact]
    public void The_registry_labels_sessions_and_moves_them_between_manuscripts()
    {
        var now = DateTime.UnixEpoch;
        var log = new List<string>();
        var registry = new ModelRegistry(TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(30), () => now, log.Add);
        foreach (var n in Enumerable.Range(0, 27)) registry.Touch("s" + n, null);
        Assert.Equal(("AA", "Z"), (registry.LabelOf("s26"), registry.LabelOf("s25")));
        registry.Touch("s0", "M");
        registry.SetModel("M", ManuscriptModel.ForTests([("a", "public", new XElement("d"))], []));
        registry.Touch("s0", "N");
        now += TimeSpan.FromMinutes(5);
        registry.Sweep();
        Assert.False(registry.TryGetModel("M", out _));
        Assert.Contains("[model] M: dropped — no live session for 5 min (detail cache of 0 fields discarded)", log);
    }
}
