/*
 * Reads an XML image in one pass and counts, per section directly under the image root, how often
 * each element's attributes hold values from the model-id set. Element events drive Enter and
 * Leave, which share the depth counters, the current section and an ancestor stack, and the model
 * section is skipped whole. Each matching value becomes a hit with a snapshot of its ancestors,
 * and the pair counts go on to arbitration. On request it also measures time, allocation and heap
 * growth.
 */
using System.Diagnostics;
using System.Xml;

namespace ManuScript.Manuscript.Analysis;

/// <summary>One attribute of an element whose value is a model id, with the element's name and the ancestors above it.</summary>
public sealed record UsageHit(string Section, string Element, string Attribute, string Value, string SelfName, Ancestor[] Ancestors);

/// <summary>All values of one attribute on one element in one section, model ids or not.</summary>
public sealed class PairStat
{
    public string Section { get; }
    public string Element { get; }
    public string Attribute { get; }
    public int Total { get; set; }
    public int Resolved { get; set; }

    public double Ratio => Total == 0 ? 0 : (double)Resolved / Total;
    public PairVerdict Verdict { get; set; }
    public string Rule { get; set; }

    public PairStat(string section, string element, string attribute)
    {
        (Section, Element, Attribute) = (section, element, attribute);
        Verdict = PairVerdict.Uncertain;
        Rule = "";
    }
}

public sealed class DiscoveryResult
{
    public List<string> Sections { get; } = [];
    public Dictionary<string, int> ElementsPerSection { get; } = new(StringComparer.Ordinal);
    public Dictionary<(string Section,string Element,string Attribute), PairStat> Pairs { get; } = [];
    public List<UsageHit> Hits { get; } = [];
    public ParseStats Stats { get; set; }
}

public static class UsageDiscovery
{
    /// <summary>
    /// DTDs are refused and nothing external is resolved; comments, whitespace and processing
    /// instructions never reach the loop.
    /// </summary>
    private static readonly XmlReaderSettings Settings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
        IgnoreComments = true, IgnoreWhitespace = true, IgnoreProcessingInstructions = true,
    };

    public static DiscoveryResult Discover(
        Stream stream, IReadOnlySet<string> modelIds,
        Func<string, IReadOnlyList<(string Name,string Value)>, (string Name, bool NameIsRef)> nameOf,
        string imageRoot = "ManuScript", string modelSection = "model",
        bool measureMemory = false)
    {
        long gcBefore = 0;
        // A forced full collection first gives a settled baseline, so later heap readings show the
        // growth caused by this scan.
        if (measureMemory)
        {
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
            gcBefore = GC.GetTotalMemory(false);
        }
        long allocBefore = GC.GetAllocatedBytesForCurrentThread();
        var sw = Stopwatch.StartNew();
        long peakDeltaGc = 0, tick = 0;

        DiscoveryResult result = new();
        // Repeated names share one string instance across pair keys, hits and ancestors.
        Dictionary<string, string> pool = new(StringComparer.Ordinal);
        List<Ancestor> stack = [];
        List<(string name, string value)> attrs = [];
        // The document element sits at depth 0, rootDepth stays -1 until the image root appears,
        // and skipDepth is set only inside the model section.
        int depth = -1, rootDepth = -1, skipDepth = -1;
        string? section = null;

        string Intern(string s) => pool.TryGetValue(s, out var p) ? p : pool[s] = s;

        void Enter(string name)
        {
            if (skipDepth >= 0) return;
            // Elements outside the root are ignored, and the root itself only records its depth.
            if (rootDepth < 0) { if (name == imageRoot) rootDepth = depth; return; }

            // What directly hangs under the image root.
            if (depth == rootDepth + 1)
            {
                section = Intern(name);
                result.Sections.Add(section);
                // The model section is still listed, but its whole subtree is skipped until Leave
                // gets back to this depth.
                if (name == modelSection) { skipDepth = depth; return; }
            }
            if (section is null || depth <= rootDepth) return;   // the root itself carries no values

            result.ElementsPerSection[section] = result.ElementsPerSection.GetValueOrDefault(section) + 1;
            var element = Intern(name);

            string? selfName = null;
            bool named = false;

            foreach (var (attrName, value) in attrs)
            {
                var key = (section, element, Intern(attrName));
                if (!result.Pairs.TryGetValue(key, out var stat)) result.Pairs[key] = stat = new(section, element, key.Item3);
                stat.Total++;

                if (modelIds.Contains(value))
                {
                    stat.Resolved++;
                    // nameOf runs at most once per element for hits, and its name is reused for
                    // every attribute of that element.
                    if (!named) { selfName = nameOf(element, attrs).Name; named = true; }
                    // The snapshot holds only the ancestors, because this element is pushed after
                    // the loop.
                    result.Hits.Add(new(section, element, key.Item3, value, selfName, [.. stack]));
                }
            }

            var (n, nameIsRef) = nameOf(element, attrs);
            // Every counted element is pushed, so Leave can pop one entry per element.
            stack.Add(new(element, n is null ? null! : Intern(n), nameIsRef));
        }

        void Leave()
        {
            // While skipping, only depth is unwound; leaving the model section clears the section.
            if (skipDepth >= 0) { if (depth == skipDepth) { skipDepth = -1; section = null; } --depth;  return; }
            if (section is not null && depth > rootDepth && stack.Count > 0) stack.RemoveAt(stack.Count - 1);
            if (depth == rootDepth + 1) section = null;
            // Once the root closes, rootDepth is no longer negative, so a later element with the
            // root's name is not entered again.
            if (depth == rootDepth) rootDepth = int.MaxValue;
            --depth;
        }

        using (var reader = XmlReader.Create(stream, Settings))
            while (reader.Read())
            {
                // The heap is sampled every 4096 nodes to estimate peak growth, and tick ends up
                // as the total node count.
                if (++tick % 4096 == 0 && measureMemory) peakDeltaGc = Math.Max(peakDeltaGc, GC.GetTotalMemory(false) - gcBefore);

                if (reader.NodeType == XmlNodeType.EndElement) { Leave(); continue; }
                if (reader.NodeType != XmlNodeType.Element) continue;

                var empty = reader.IsEmptyElement; // read before moving to the attributes: they reset the flag
                var name = reader.LocalName;

                attrs.Clear();
                if (reader.MoveToFirstAttribute())
                {
                    // Namespace declarations are never counted as attributes.
                    do { if (reader.Prefix != "xmlns" && reader.LocalName != "xmlns") attrs.Add((reader.LocalName, reader.Value)); }
                    while (reader.MoveToNextAttribute());
                    reader.MoveToElement();
                }
                ++depth;
                Enter(name);
                // Self-closing elements produce no EndElement, so Leave runs here to keep depth
                // and the stack balanced.
                if (empty) Leave();
            }

        var ms = sw.Elapsed.TotalMilliseconds;
        var allocated = GC.GetAllocatedBytesForCurrentThread() - allocBefore;
        long? peakDelta = null, retainedDelta = null;
        if (measureMemory)
        {
            peakDelta = Math.Max(peakDeltaGc, GC.GetTotalMemory(false) - gcBefore);
            // GC.GetTotalMemory(true) collects first, so this figure is what the scan still holds.
            retainedDelta = GC.GetTotalMemory(true) - gcBefore;
            GC.KeepAlive(result); // the result stays alive through the retained measurement
        }
        result.Stats = new(ms, peakDelta, allocated, retainedDelta, tick);
        return result;
    }
}
