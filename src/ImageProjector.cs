/*
 * Reads a getModelImage response once, forward only, through an XmlReader and feeds each start and
 * end element to a depth-tracking Parser. The Parser fills an ImageProjection with fields,
 * objects, tables, lookups, rules, requests and reference counts. Parse and ParseFile drive a
 * whole response and measure time and allocations, while ProjectField runs the same Parser in
 * standalone mode over a single element. Intake rejects a projection by its response status or
 * field count, otherwise builds a DependencyGraph and, when a model is given, computes variance
 * and stores the graph on the model; Verify does the same from a stored graph. The Parser needs
 * Node for every reader node in document order and then one Finish call, which resolves where-used
 * links that depend on every field having been read.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Projects the getModelImage response onto the fields a manuscript
/// actually uses: parent, inhibitor, pick-list and where-used
/// dependencies.
///
/// One pass over the raw XML records, so nothing goes through XElement
/// or reflection. Table data rows are skipped except for their values.
///
/// A field can occur more than once in one image; the last occurrence
/// read is the one recorded.
/// </summary>
public static class ImageProjector
{
    /// <summary>
    /// The suffix test is ordinal and case-sensitive only in the first letter of "ref", so idref,
    /// tableRef, keyRef and href all count, while a name such as "reference" does not.
    /// </summary>
    public static bool IsReferenceAttribute(string name) =>
        name == "idref" || name.EndsWith("ref", StringComparison.Ordinal) || name.EndsWith("Ref", StringComparison.Ordinal);

    /// <summary>Project a whole image from a file.</summary>
    public static (ImageProjection Image, ParseStats Stats) ParseFile(string path, bool measureMemory = false)
    {
        // The 64 KB buffer and the SequentialScan hint suit the single forward read, and the
        // stream is disposed once Parse has returned.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        return Parse(stream, measureMemory);
    }

    /// <summary>
    /// Bytes are counted from GC.GetAllocatedBytesForCurrentThread before
    /// and after — a thread-local counter the runtime maintains anyway,
    /// so the difference costs nothing.
    ///
    /// Heap size needs a forced collection on either side and is only
    /// wanted on request.
    /// </summary>
    public static (ImageProjection Image, ParseStats Stats) Parse(Stream stream, bool measureMemory = false)
    {
        long baseline = 0;
        // The two collections with finalizers run in between keep pending garbage out of the
        // baseline; the cost is paid only when measurement is requested.
        if (measureMemory) { GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); baseline = GC.GetTotalMemory(false); }

        // This counter covers only the calling thread, so allocations made on other threads are
        // not counted.
        long allocatedBefore = GC.GetAllocatedBytesForCurrentThread();
        var clock = Stopwatch.StartNew();
        long peak = 0;
        long records = 0;
        // Non-standalone mode anchors on the responses/ManuScript.getModelImageRs/ManuScript
        // envelope before recording anything.
        var parser = new Parser(standalone: false, null);
        using (var xml = XmlReader.Create(stream, Settings))
            while (xml.Read())
            {
                // records counts every node the reader yields, not only elements, and the heap is
                // sampled every 4096 nodes, for example at 4096 and 8192.
                if (++records % 4096 == 0 && measureMemory)
                    peak = Math.Max(peak, GC.GetTotalMemory(false) - baseline);

                parser.Node(xml);
            }
        // Finish has to follow the last node because it resolves references to fields that may
        // appear later in the document.
        parser.Finish();
        double milliseconds = clock.Elapsed.TotalMilliseconds;
        // The allocation figure includes Finish as well as the read loop.
        long allocated = GC.GetAllocatedBytesForCurrentThread() - allocatedBefore;

        long? heap = null, retained = null;
        if (measureMemory)
        {
            // The heap figure is the larger of the sampled peak and the size after parsing, both
            // measured against the baseline.
            heap = Math.Max(peak, GC.GetTotalMemory(false) - baseline);
            // A forced full collection leaves only what survives, and KeepAlive keeps the
            // projection reachable through that collection so that it counts as retained.
            retained = GC.GetTotalMemory(true) - baseline;
            GC.KeepAlive(parser.Result);
        }
        return (parser.Result, new ParseStats(milliseconds, heap, allocated, retained, records));
    }

    /// <summary>
    /// Project one field from its own XML. The element is its own
    /// document: it becomes the root of a reader, with nothing above it
    /// to anchor on.
    /// </summary>
    public static ProjectedField ProjectField(XElement field, string parent = null)
    {
        // Standalone mode skips the envelope, and parent becomes the Parent of the field or of
        // objects met before it.
        var parser = new Parser(standalone: true, parent);
        // The element's reader places the element itself at depth 0, which is the only depth where
        // standalone mode starts a field.
        using (var xml = field.CreateReader())
            while (xml.Read())
                parser.Node(xml);
        // If the root is not a public, private or table element with an id, no field is recorded
        // and the caller gets null.
        parser.Finish();
        // A reader on the element itself: the element is the document,
        // so the root projects onto the one field.
        return parser.Result.Fields.Values.FirstOrDefault();
    }

    // ─── projection ───

    /// <summary>
    /// Set an image against a model. Also builds the dependency graph
    /// and stores it on the model.
    /// </summary>
    public static IntakeResult Intake(ManuscriptModel? model, ImageProjection image)
    {
        // indexed is 0 when there is no model, so every failure still reports a count.
        int indexed = model?.FieldIds.Count ?? 0;
        // The checks run in order; Statuses holds one "name=status" entry for each child of
        // responses, which helps show what came back instead.
        if (!image.ImagePresent)
            return Fail("no getModelImageRs in the response (" + string.Join(", ", image.Statuses) + ")", image, indexed);
        // The comparison is exact, and a missing status is shown as "(none)".
        if (image.ImageStatus != "success")
            return Fail("getModelImageRs status=" + (image.ImageStatus ?? "(none)"), image, indexed);
        if (image.FieldCount == 0)
            return Fail("the image projects zero fields", image, indexed);

        // The timing covers only the graph's construction.
        var clock = Stopwatch.StartNew();
        var graph = new DependencyGraph(image);
        double buildMs = clock.Elapsed.TotalMilliseconds;
        // The report is built before the model check, so it is returned even when no model is
        // loaded.
        List<string> report = graph.Report(10);

        // With no model the intake still succeeds, but the second flag is false, indexed is 0, no
        // variance is computed and the graph is not stored anywhere.
        if (model is null)
            return new IntakeResult(true, false, "no definitions index is loaded for this manuscript — field count NOT checked", image.FieldCount, 0, graph, buildMs, report);

        // The kind delegate gives null for ids absent from the image; the override delegate gives
        // null for an absent id, true for a non-empty override and false otherwise.
        graph.Variance = ImageVariance.Of(model, image.FieldCount,
            id => image.Fields.GetValueOrDefault(id)?.Kind,
            id => image.Fields.TryGetValue(id, out var f) ? f.Override is { Length: > 0 } : (bool?)null);
        // The graph is attached only after its Variance is set, so the model sees it complete.
        model.Graph = graph;
        return new IntakeResult(true, true,
            graph.Variance.Any ? "variance: " + graph.Variance.Describe() : "",
            image.FieldCount, indexed, graph, buildMs, report);
    }

    /// <summary>
    /// Verify a model against a stored dependency graph.
    /// </summary>
    public static IntakeResult Verify(ManuscriptModel model, DependencyGraph graph)
    {
        // Verify skips the status checks because the graph already exists; it reports a build time
        // of 0 and no report.
        int indexed = model.FieldIds.Count;
        graph.Variance = ImageVariance.Of(model, graph.FieldCount,
            id => graph.Field(id)?.Kind,
            id => graph.Field(id) is { } f ? f.Override is { Length: > 0 } : (bool?)null);
        model.Graph = graph;
        return new IntakeResult(true, true, graph.Variance.Any ? "variance: " + graph.Variance.Describe() : "", graph.FieldCount, indexed, graph, 0, null);
    }

    /// <summary>
    /// A failure carries neither flag and no graph.
    /// </summary>
    static IntakeResult Fail(string why, ImageProjection image, int indexed) =>
        new IntakeResult(false, false, why, image.FieldCount, indexed, null, 0, null);

    /// <summary>
    /// DTDs are refused and no resolver is set; comments, insignificant whitespace and processing
    /// instructions are dropped, so the reader yields fewer nodes.
    /// </summary>
    static readonly XmlReaderSettings Settings = new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true, IgnoreWhitespace = true, IgnoreProcessingInstructions = true };

    // ─── parser ───

    sealed class Parser
    {
        bool isStandalone;          // standalone mode: the document root is the field
        string? standaloneParent;   // standalone parent
        /// <summary>
        /// names is the stack of open element names, and its count is the depth of the next
        /// element, with the root at 0.
        /// </summary>
        readonly List<string> names = [];
        /// <summary>
        /// attrs holds the current element's attributes and is refilled at each start element; Attr
        /// and every later attribute test read it.
        /// </summary>
        readonly List<(string Name, string Value)> attrs = [];
        /// <summary>
        /// A value of -1 means that level has not been found or is not open.
        /// </summary>
        int responsesDepth = -1, imageDepth = -1, msDepth = -1, sectionDepth = -1;
        string? section;
        /// <summary>
        /// The Path slot of each entry holds the object's id attribute, not its path attribute.
        /// </summary>
        readonly List<(int Depth, string Path)> objects = [];
        /// <summary>
        /// The open viewModel, page and document elements to which references found outside the
        /// model are credited.
        /// </summary>
        readonly List<(int Depth, string Section, string Name)> containers = [];
        /// <summary>
        /// References found outside the model wait here until Finish, when all fields are known.
        /// </summary>
        readonly List<(string Id, string Section, string Name)> onPending = [];
        /// <summary>
        /// Equal strings are shared through this ordinal pool, so repeated types and names keep one
        /// instance.
        /// </summary>
        readonly Dictionary<string, string> pool = new(StringComparer.Ordinal);

        ProjectedField? field;
        /// <summary>
        /// skipDepth is at least 0 while a table's data element is open.
        /// </summary>
        int fieldDepth = -1, skipDepth = -1;
        /// <summary>
        /// The open definition, worksheet and rules children of the current field, and the open
        /// entry inside the definition.
        /// </summary>
        int defDepth = -1, worksheetDepth = -1, rulesDepth = -1, defEntryDepth = -1;
        string? defN, defV, defR;
        bool defComputed;
        int optionCount;
        /// <summary>
        /// optionHash is non-null only while an options entry is open.
        /// </summary>
        IncrementalHash? optionHash;
        /// <summary>
        /// These are the depths of object elements whose id was already recorded; details inside
        /// them are not applied to the first record.
        /// </summary>
        readonly HashSet<int> repeatedObjectDepths = [];
        /// <summary>
        /// The stack of open lookup elements; because tuples are values, an entry is read, changed
        /// and written back.
        /// </summary>
        readonly List<(int Depth, string? Table, string? Field, List<LookupKey> Keys, bool IsQualifier)> lookups = [];
        /// <summary>
        /// One frame per element inside a field: RefsFrom is the Refs count at entry, and
        /// HasManuscript is set when a manuscriptName child appears.
        /// </summary>
        readonly List<(int Depth, int RefsFrom, bool HasManuscript)> frames = [];
        int unitDepth = -1;
        string? unitN, unitSection, unitV, unitR, unitKind;
        bool unitComputed;

        public ImageProjection Result { get; }

        public Parser(bool standalone, string? parent)
        {
            isStandalone = standalone;
            standaloneParent = parent;
            // A standalone projection has no envelope to find, so it counts as present from the
            // start.
            Result = new ImageProjection { ImagePresent = isStandalone };
        }

        /// <summary>
        /// The first string seen is stored and returned for every later equal string, because the
        /// assignment expression yields v.
        /// </summary>
        string Intern(string v) => pool.TryGetValue(v, out var s) ? s : pool[v] = v;

        public void Node(XmlReader r)
        {
            // Only start and end elements are handled, so every value the projection keeps comes
            // from an attribute.
            if (r.NodeType == XmlNodeType.Element)
            {
                // IsEmptyElement is read before moving to the attributes; an empty element
                // produces no EndElement, so Leave is called here to keep the stacks balanced.
                bool empty = r.IsEmptyElement;
                attrs.Clear();
                if (r.MoveToFirstAttribute())
                {
                    do
                    {
                        // Namespace declarations are dropped, both the prefixed xmlns:x form and a
                        // default xmlns.
                        if (r.Prefix is not "xmlns" && r.LocalName is not "xmlns")
                            attrs.Add((r.LocalName, r.Value));
                    } while (r.MoveToNextAttribute());
                    // The reader returns to the element so that LocalName is the element's own
                    // name.
                    r.MoveToElement();
                }
                Enter(r.LocalName);
                if (empty) Leave();
            }
            else if (r.NodeType == XmlNodeType.EndElement)
                Leave();
        }

        /// <summary>
        /// The scan returns the first attribute with that name, or null when there is none.
        /// </summary>
        string? Attr(string name)
        {
            foreach (var (n, v) in attrs)
                if (n == name) return v;
            return null;
        }

        void Enter(string name)
        {
            // depth is taken before the push, which puts the root at 0.
            int depth = names.Count;
            names.Add(name);

            // Inside table data nothing else is tracked, references included; only direct row
            // children add their value, which may be null.
            if (skipDepth >= 0)
            {
                // In a table's data: only the rows' values are kept.
                if (depth == skipDepth + 1 && name == "row" && field?.Table is { } t)
                    t.Rows.Add(Attr("value"));
                return;
            }

            // The path is root(0)/responses(1)/response(2)/ManuScript(3)/section(4); each child of
            // responses is logged, and the one named ManuScript.getModelImageRs is the image.
            if (!isStandalone)
            {
                if (depth == 1 && name == "responses") responsesDepth = depth;
                if (responsesDepth >= 0 && depth == responsesDepth + 1)
                {
                    Result.Statuses.Add(name + "=" + (Attr("status") ?? "?"));
                    if (name == "ManuScript.getModelImageRs") { imageDepth = depth; Result.ImagePresent = true; Result.ImageStatus = Attr("status"); }
                }
                if (imageDepth >= 0 && depth == imageDepth + 1 && name == "ManuScript") msDepth = depth;
                // Every child of ManuScript becomes the current section, such as model,
                // properties, documents or topics.
                if (msDepth >= 0 && depth == msDepth + 1) { section = name; sectionDepth = depth; }
                // At sectionDepth the element is the properties element itself, whose attributes
                // give the manuscript id and inheritance.
                if (section == "properties" && depth == sectionDepth) { Result.Id = Attr("manuscriptID"); Result.Inherited = Attr("inherited"); }
                if (section == "properties" && depth == sectionDepth + 1 && name == "contexts") Result.ContextsInherited = Attr("inherited");
                // Elements at or above ManuScript, or any before ManuScript is found, stop here.
                if (msDepth < 0 || depth <= msDepth) return;
            }

            bool inModel = isStandalone || section == "model";
            // Each reference-like attribute name is counted once per element in its bucket, so two
            // fieldRef elements with idref give "idref" a count of 2.
            foreach (var (n, _) in attrs)
                if (IsReferenceAttribute(n))
                {
                    var bucket = inModel ? Result.RefAttributesInModel : Result.RefAttributesElsewhere;
                    bucket[n] = bucket.GetValueOrDefault(n) + 1;
                }
            // A tableRef naming its table by value is counted under the key "tableRef@value".
            if (inModel && name == "tableRef" && Attr("idref") is null && Attr("value") is not null)
                Result.RefAttributesInModel["tableRef@value"] = Result.RefAttributesInModel.GetValueOrDefault("tableRef@value") + 1;

            // Outside the model only container attribution is done.
            if (!inModel) { OnSection(name, depth); return; }

            if (field is null)
            {
                // An object's parent is the id of the enclosing object, or standaloneParent at top
                // level; a repeated id keeps the first record and marks this depth as a repeat.
                if (name == "object" && Attr("id") is { } oid)
                {
                    string? objectParent = objects.Count > 0 ? objects[^1].Path : standaloneParent;
                    if (!Result.Objects.TryAdd(oid, new ProjectedObject(oid, Attr("path"), objectParent, Attr("override"), Attr("document"))))
                        repeatedObjectDepths.Add(depth);
                    objects.Add((depth, oid));
                    Result.ObjectIds.Add(oid);
                    // MaxObjectDepth is the nesting count, for example 2 for an object inside an
                    // object.
                    Result.MaxObjectDepth = Math.Max(Result.MaxObjectDepth, objects.Count);
                    return;
                }
                // In standalone mode only the root starts a field, so field-like elements nested
                // inside it are read as part of it.
                if (name is "public" or "private" or "table" && Attr("id") is { } fid)
                    if (!isStandalone || depth == 0)
                    { StartField(name, fid, depth); return; }
                // For the innermost object that is not a repeat, the first direct minOccurs and
                // maxOccurs are kept; a relationship appends (null, null), and the relatedObject
                // and foreignKey elements after it fill From and To.
                if (objects.Count > 0 && !repeatedObjectDepths.Contains(objects[^1].Depth) && Result.Objects.TryGetValue(objects[^1].Path, out var o))
                {
                    if (depth == objects[^1].Depth + 1 && name == "minOccurs" && o.MinOccurs is null) { o.MinOccurs = Attr("value"); return; }
                    if (depth == objects[^1].Depth + 1 && name == "maxOccurs" && o.MaxOccurs is null) { o.MaxOccurs = Attr("value"); return; }
                    if (name == "relationship") { o.Relationships.Add((null, null)); return; }
                    if (name == "relatedObject" && o.Relationships.Count > 0) { o.Relationships[^1] = (Attr("idref"), o.Relationships[^1].To); return; }
                    if (name == "foreignKey" && o.Relationships.Count > 0) o.Relationships[^1] = (o.Relationships[^1].From, Attr("idref"));
                }
                return;
            }

            // Children of the field element are at depthInField 1.
            int depthInField = depth - fieldDepth;
            // Inside a table, data is where the rows are kept, so skipping begins here.
            if (field.Kind == "table" && depthInField == 1 && name == "data")
            { skipDepth = depth; return; }   // the rows; only their values are retained

            // ─── table ───
            if (field.Table is { } tb)
            {
                // A column is a field element directly under the table's fields child; a missing
                // name becomes "".
                if (depthInField == 2 && name == "field" && names[depth - 1] == "fields")
                    tb.Columns.Add((Attr("name") ?? "", Attr("type") is { } ct ? Intern(ct) : null));

                // rowKeys and colKeys add a key, a key element at the next level adds its value
                // and caption to the most recent key, and an if anywhere under rowKeys or colKeys
                // makes that key Conditional.
                if (depthInField == 1 && (name is "rowKeys" or "colKeys"))
                    tb.Keys.Add(new TableKey { Name = Attr("name"), Type = Attr("type") is { } kt ? Intern(kt) : null, Find = Attr("find") is { } f ? Intern(f) : null, PageKey = Attr("pageKey"), IsColumnKey = name == "colKeys" });
                else if (depthInField == 2 && name == "key" && tb.Keys.Count > 0)
                    tb.Keys[^1].Values.Add((Attr("value"), Attr("caption")));
                else if (depthInField >= 2 && name == "if" && tb.Keys.Count > 0 && names[fieldDepth + 1] is "rowKeys" or "colKeys")
                    tb.Keys[^1].Conditional = true;
            }

            // ─── lookup ───
            if (name == "lookup")
                lookups.Add((depth, null, null, [], false));
            else if (lookups.Count > 0 && depth == lookups[^1].Depth + 1)
            {
                // Only direct children of the innermost lookup are read; the tableRef takes idref
                // before value, and a keyRef keeps its value only when it has no idref.
                var lk = lookups[^1];
                if (name == "tableRef") lk.Table = Attr("idref") ?? Attr("value");
                else if (name == "fieldRef") lk.Field = Attr("value");
                else if (name == "keyRef") lk.Keys.Add(new LookupKey(Attr("name"), Attr("idref") is null ? Attr("value") : null, Attr("idref")));
                else if (name == "manuscriptName") lk.IsQualifier = true;
                // Writing back is needed, because the indexer returns a copy of the tuple.
                lookups[^1] = lk;
            }

            // ─── a frame around every element read for their own
            // references: a <manuscriptName> inside gets its refs marked ───
            frames.Add((depth, field.Refs.Count, false));
            // manuscriptName marks the enclosing element's frame, so when that element closes,
            // every reference added since it opened, including its own, is flagged
            // CrossManuscript.
            if (name == "manuscriptName" && frames.Count >= 2)
            {
                var outer = frames[^2];
                outer.HasManuscript = true;
                frames[^2] = outer;
            }
            // Definition, worksheet and rules open sections; any other child, for example <value
            // value="3"/>, is itself a unit of the "field" section.
            if (depthInField == 1)
            {
                switch (name)
                {
                    case "definition": defDepth = depth; break;
                    case "worksheet": worksheetDepth = depth; break;
                    case "rules": rulesDepth = depth; break;
                    default: StartUnit("field", name, depth); break;
                }
            }
            else if (depthInField == 2 && rulesDepth >= 0)
                StartUnit("rules", name, depth);
            else if (depthInField == 2 && defDepth >= 0)
            {
                // A non-empty options idref is a pick-list dependency; every definition entry then
                // records its name, value and idref.
                if (name == "options" && Attr("idref") is { } listId && listId.Length > 0)
                    field.PickLists.Add(listId);
                (defEntryDepth, defN, defV, defR, defComputed) = (depth, name, Attr("value"), Attr("idref"), false);
                optionCount = 0;
                // The first options entry sets OptionsFrom, to a table first, then a reference
                // list, or null so that a later request child can set it.
                if (name == "options" && field.OptionsFrom is null)
                    field.OptionsFrom = Attr("idref") is { Length: > 0 } tab ? "table " + tab
                        : Attr("referenceListRef") is { Length: > 0 } rl ? "reference list " + rl
                        : null;
                if (name == "options")
                    optionHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            }
            else if (defEntryDepth >= 0 && depth > defEntryDepth)
            {
                // Anything below a definition entry makes it computed;
                // an options entry is hashed element by element.
                defComputed = true;
                // Each descendant of an options entry is hashed as its relative depth and name,
                // then "|name=value" for each attribute; a direct option with value 1 adds
                // "<1option" and "|value=1".
                if (optionHash is not null)
                {
                    if (depth == defEntryDepth + 1 && name == "option")
                    { optionCount++; field.Options.Add((Attr("value"), Attr("caption"))); }
                    if (depth == defEntryDepth + 1 && name == "request" && field.OptionsFrom is null)
                        field.OptionsFrom = "request";
                    optionHash.AppendData(System.Text.Encoding.UTF8.GetBytes($"<{depth - defEntryDepth}{name}"));
                    foreach (var (n, v) in attrs) optionHash.AppendData(System.Text.Encoding.UTF8.GetBytes("|" + n + "=" + v));
                }
            }

            // Any descendant makes a unit computed, and the name of its first direct child is kept
            // as the unit's kind.
            if (unitDepth >= 0 && depth > unitDepth) unitComputed = true;
            if (unitDepth >= 0 && depth == unitDepth + 1 && unitKind is null) unitKind = Intern(name);

            // ─── a request the field makes of the host ───
            if (name == "request" && Attr("verb") is { } verb)
                field.Requests.Add(new RequestUse(Intern(verb), Intern(defDepth >= 0 ? "definition" : worksheetDepth >= 0 ? "worksheet" : unitDepth >= 0 ? unitN! : "field")));
            // A request is tagged with the first open section in the order definition, worksheet,
            // unit, field; a value, default, misc, minimum or maximum unit also marks the field as
            // bound when it holds a request with a verb, an external or manuscriptName element, or
            // a session with sessionValue.
            if (unitDepth >= 0 && unitN is "value" or "default" or "misc" or "minimum" or "maximum")
            {
                if (name == "request" && Attr("verb") is not null) field.RequestBound = true;
                if (name is "external" or "manuscriptName") field.ExternalBound = true;
                if (name == "session" && Attr("sessionValue") is not null) field.SessionBound = true;
            }

            // References are read after the section state is updated, so a unit element's own
            // attributes take that unit's relation.
            Refs(name, depth);
        }

        /// <summary>The element the projection anchors on.</summary>
        void StartField(string kind, string id, int depth)
        {
            // Tables take their type from tableType; Parent is the innermost object's id or
            // standaloneParent, and AlwaysRun is true only for "1".
            field = new ProjectedField { Id = id, Kind = kind, Type = (kind == "table" ? Attr("tableType") : Attr("type")) is { } t ? Intern(t) : null, Parent = objects.Count > 0 ? objects[^1].Path : standaloneParent, Path = Attr("path"), Inherited = Attr("inherited") is { } inh ? Intern(inh) : null, Override = Attr("override") is { } ov ? Intern(ov) : null, AlwaysRun = Attr("alwaysRun") == "1" };
            if (kind == "table")
                field.Table = new ProjectedTable { Separator = Attr("separator") };
            fieldDepth = depth;
            // The field element's own reference attributes are recorded with the relation "field".
            Refs(kind, depth);
        }

        /// <summary>
        /// A new unit starts out not computed and with no kind.
        /// </summary>
        void StartUnit(string sectionName, string name, int depth)
        {
            (unitDepth, unitN, unitSection, unitV, unitR, unitComputed, unitKind) = (depth, name, sectionName, Attr("value"), Attr("idref"), false, null);
        }

        // ─── references ───
        void Refs(string element, int depth)
        {
            // The priority is effect, definition, worksheet, unit, then field; for example
            // effect="setValue" overwrites, and a unit named affects triggers.
            string? effect = Attr("effect");
            string relation, ui;
            // A write-back (setValue/setDefault/setMisc/setInvalid) does
            // not depend on its reference — it changes it.
            if (effect is not null) { relation = effect; ui = effect == "setValue" ? "overwrites" : "triggers"; }
            else if (defDepth >= 0) { relation = "definition"; ui = "feeds"; }
            else if (worksheetDepth >= 0) { relation = "worksheet"; ui = "feeds"; }
            else if (unitDepth >= 0) (relation, ui) = (unitN!, unitN == "affects" ? "triggers" : "feeds");
            else (relation, ui) = ("field", "feeds");

            // An entry named options inside the definition gives "definition/options", and a unit
            // in a table gives "table/" plus the unit's name.
            string context = Intern(effect is not null ? "affects/" + effect : defDepth >= 0 ? (defN is null ? "definition" : "definition/" + defN) : worksheetDepth >= 0 ? "worksheet" : unitDepth >= 0 ? (field!.Kind == "table" ? "table/" + unitN : "rules/" + unitN) : "field");
            // Empty reference values are skipped, and each reference records its source as
            // element@attribute, such as "fieldRef@idref".
            foreach (var (n, v) in attrs)
                if (IsReferenceAttribute(n) && v.Length > 0)
                    field!.Refs.Add(new FieldRef(v, Intern(relation), effect is null ? null : Intern(effect), ui, context, Intern(element + "@" + n), false));
            // A tableRef may name its table by value rather than by idref.
            if (element == "tableRef" && Attr("idref") is null && Attr("value") is { Length: > 0 } tableName)
                field!.Refs.Add(new FieldRef(tableName, Intern(relation), effect is null ? null : Intern(effect), ui, context, "tableRef@value", false));
        }

        // ─── documents, views, pages ───
        void OnSection(string name, int depth)
        {
            // Documents get each element below the section with its relative depth, while
            // modelCollections also gets the section element itself.
            if (section == "documents" && depth > sectionDepth)
                Result.Documents.Enter(name, depth - sectionDepth, Attr);
            if (section == "modelCollections" && depth >= sectionDepth)
                Result.ViewModelSection.Enter(name, depth - sectionDepth, attrs);

            // Containers are viewModels, topic pages and the direct children of documents, named
            // by their name attribute or a fallback.
            if (section == "modelCollections" && name == "viewModel")
                containers.Add((depth, "viewModels", Attr("name") ?? "(unnamed)"));
            else if (section == "topics" && name == "page")
                containers.Add((depth, "pages", Attr("name") ?? "(unnamed)"));
            else if (section == "documents" && depth == sectionDepth + 1)
                containers.Add((depth, "documents", Attr("name") ?? name));

            // References outside any container are ignored; inside one they go to the innermost
            // container, and the container's own attributes count too because it is pushed first.
            if (containers.Count == 0) return;
            var (_, csection, cname) = containers[^1];
            foreach (var (n, v) in attrs)
                if (IsReferenceAttribute(n) && v.Length > 0)
                    onPending.Add((v, csection, cname));
        }

        void Leave()
        {
            // This is the depth of the element that is closing.
            int depth = names.Count - 1;
            names.RemoveAt(depth);

            // Inside data, only the close of the data element itself resumes normal tracking.
            if (skipDepth >= 0) { if (depth == skipDepth) skipDepth = -1; return; }

            // A container closes at its own depth, whether or not a field is open.
            if (containers.Count > 0 && containers[^1].Depth == depth) containers.RemoveAt(containers.Count - 1);

            // With no field open, the object stack and the section are the only state to unwind.
            if (field is null)
            {
                if (objects.Count > 0 && objects[^1].Depth == depth)
                { objects.RemoveAt(objects.Count - 1); repeatedObjectDepths.Remove(depth); }
                if (depth == sectionDepth) section = null;
                return;
            }

            // The frame's Refs range is flagged only when a manuscriptName was found directly
            // inside it.
            if (frames.Count > 0 && frames[^1].Depth == depth)
            {
                var (_, from, hasManuscript) = frames[^1];
                frames.RemoveAt(frames.Count - 1);
                if (hasManuscript)
                    for (int i = from; i < field.Refs.Count; i++)
                        field.Refs[i] = field.Refs[i] with { CrossManuscript = true };
            }

            // A lookup that named no table is dropped.
            if (lookups.Count > 0 && lookups[^1].Depth == depth)
            {
                var lk = lookups[^1]; lookups.RemoveAt(lookups.Count - 1);
                if (lk.Table is { Length: > 0 })
                    field.Lookups.Add(new TableLookup(lk.Table, lk.Field, lk.Keys, lk.IsQualifier));
            }

            // An options entry keeps its option count and the first 16 of the 64 hex digits of its
            // hash; otherwise the entry is computed, a reference or a literal value, in that
            // order.
            if (depth == defEntryDepth)
            {
                field.Def.Add(optionHash is not null
                    ? new DefEntry("options", null, null, false, optionCount, Convert.ToHexString(optionHash.GetHashAndReset())[..16])
                    : defComputed ? new DefEntry(defN!, null, null, true)
                    : defR is not null ? new DefEntry(defN!, null, defR)
                    : new DefEntry(defN!, defV));
                // The hash is released and cleared so that the next entry starts fresh.
                optionHash?.Dispose(); defEntryDepth = -1; optionHash = null;
            }
            // Table units add no rules, though their references were already recorded with a
            // "table/" context.
            if (depth == unitDepth)
            {
                if (field.Kind != "table")
                    field.Rules.Add(unitComputed ? new RuleEntry(unitSection!, unitN!, null, null, true, unitKind)
                        : unitR is not null ? new RuleEntry(unitSection!, unitN!, null, unitR)
                        : new RuleEntry(unitSection!, unitN!, unitV));
                unitDepth = -1;
            }
            if (depth == defDepth) defDepth = -1;
            if (depth == worksheetDepth) worksheetDepth = -1;
            if (depth == rulesDepth) rulesDepth = -1;
            // The field is stored under its id, so a later field with the same id replaces it, and
            // clearing field returns the parser to the object and field search.
            if (depth == fieldDepth)
            {
                Result.Fields[field.Id] = field;
                field = null; fieldDepth = -1;
            }
        }

        public void Finish()
        {
            // Each pending container reference that names a non-table field is added to that
            // field's On list under the container's section and name.
            foreach (var (id, csection, cname) in onPending)
                if (Result.Fields.TryGetValue(id, out var f) && f.Kind != "table")
                    f.On.Add(csection, cname);
            // After that, each non-table field that a table references is listed on that table
            // under "tables".
            onPending.Clear();

            // A field a table refers to is also shown on that table.
            foreach (var tbl in Result.Fields.Values.Where(f => f.Kind == "table"))
                foreach (var r in tbl.Refs)
                    if (Result.Fields.TryGetValue(r.To, out var src) && src.Kind != "table")
                        src.On.Add("tables", tbl.Id);
        }
    }
}
