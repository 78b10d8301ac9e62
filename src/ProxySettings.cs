/*
 * Builds the immutable settings record from configuration and produces the startup text that
 * describes it. From reads every key through Flag or Count, each with its own fallback.
 * ModelImageOnOpen and FieldDiffOnOpen combine the stored setting with ProbeEnabled. The banner
 * and line methods read both the stored and the combined values, so the text can say a setting is
 * on, off, or set but ignored.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;

// The proxy's settings, read from its configuration (appsettings.json, or an environment
// variable that shadows it). A key that is missing or does not parse keeps its default.
//
// ModelImageOnOpen and FieldDiffOnOpen are the probe's two requests, so both default on and
// are switched off together by ProbeEnabled=false.
internal sealed record ProxySettings(
    bool CaptureEnabled,
    bool ProbeEnabled,
    bool ModelImageOnOpenSetting,
    bool FieldDiffOnOpenSetting,
    bool SyncToAuthorEnabled,
    int FieldDiffMaxFetches = ProxySettings.DefaultFieldDiffMaxFetches)
{
    /// <summary>
    /// Used both as the optional constructor argument and as Count's fallback when the key is
    /// missing or out of range.
    /// </summary>
    public const int DefaultFieldDiffMaxFetches = 6;
    /// <summary>
    /// Upper limit that From accepts; with a lower limit of 1, a value of 0 or 31 falls back to 6.
    /// </summary>
    public const int MaxFieldDiffFetches = 30;
    /// <summary>
    /// Affects only the warning in FieldDiffMaxFetchesLine and does not limit the value itself.
    /// </summary>
    public const int TestedFieldDiffFetches = 6;

    /// <summary>
    /// The two probe keys are read without the "Setting" suffix that the record's parameters carry,
    /// and the arguments follow the record's positional order.
    /// </summary>
    public static ProxySettings From(IConfiguration c) => new(
        Flag(c, "CaptureEnabled", fallback: false),
        Flag(c, "ProbeEnabled", fallback: true),
        Flag(c, "ModelImageOnOpen", fallback: true),
        Flag(c, "FieldDiffOnOpen", fallback: true),
        Flag(c, "SyncToAuthorEnabled", fallback: false),
        Count(c, "FieldDiffMaxFetches", DefaultFieldDiffMaxFetches, 1, MaxFieldDiffFetches));

    /// <summary>
    /// A missing key gives null, which bool.TryParse rejects, so the fallback applies. Parsing
    /// ignores case.
    /// </summary>
    private static bool Flag(IConfiguration c, string key, bool fallback) =>
        bool.TryParse(c[key], out var v) ? v : fallback;

    // A value that does not parse or lies outside [min, max] falls back to the shipped value.
    private static int Count(IConfiguration c, string key, int fallback, int min, int max) =>
        int.TryParse(c[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) &&
        v >= min && v <= max ? v : fallback;

    /// <summary>
    /// The stored setting is kept separately so the text can report it as "true but IGNORED" when
    /// the probe is off.
    /// </summary>
    public bool ModelImageOnOpen => ModelImageOnOpenSetting && ProbeEnabled;
    public bool FieldDiffOnOpen => FieldDiffOnOpenSetting && ProbeEnabled;

    /// <summary>
    /// Returns three lines when the probe is off and four when it is on. The two middle lines
    /// choose their wording from the combined flags.
    /// </summary>
    public IReadOnlyList<string> ProbeBanner()
    {
        if (!ProbeEnabled)
        {
            return
            [
                "Probe     : OFF (ProbeEnabled=false) — the proxy sends nothing of its own. The dependency graph, the lineage, the",
                "            value path and four of the five checks are unavailable; the panel shows the field index only.",
                "            Set ProbeEnabled=true to enable them.",
            ];
        }

        return
        [
            "!!!!!!!! PROBE IS ON — the proxy sends reads of its own to your server, on Author's session:",
            "!!!!!!!!   " + (ModelImageOnOpen
                ? "the model image and lineage, once per manuscript when Author opens it (ModelImageOnOpen=true);"
                : "the model image and lineage, once per manuscript when you load it from the panel (ModelImageOnOpen=false);"),
            "!!!!!!!!   " + (FieldDiffOnOpen
                ? "the field's lineage and which layers define it, then the detail of each layer from where it was added that the lineage does not mark unchanged, for every field the panel shows (FieldDiffOnOpen=true)."
                : "a field's cross-layer read only when the panel asks for it explicitly (FieldDiffOnOpen=false)."),
            "!!!!!!!! Reads only: it never writes or saves. Set ProbeEnabled=false to turn it off.",
        ];
    }

    public string ModelImageOnOpenLine()
    {
        // Three outcomes: the setting is true with the probe on, true with the probe off
        // (ignored), or false whatever ProbeEnabled is.
        if (ModelImageOnOpenSetting) return ProbeEnabled
            ? "ModelImageOnOpen: on — the model image loads when a manuscript gains a field index and has no graph (one attempt per manuscript per session, no quiet wait)"
            : "ModelImageOnOpen: true but IGNORED — requires ProbeEnabled=true";
        return "ModelImageOnOpen: off (the panel's load button, or M, loads on demand)";
    }

    /// <summary>
    /// With a configured value of 10, the text reads "up to 10 layers" and adds the warning,
    /// because 10 is above 6.
    /// </summary>
    public string FieldDiffMaxFetchesLine() => $"FieldDiffMaxFetches: {FieldDiffMaxFetches} — a field's cross-layer read covers up to {FieldDiffMaxFetches} layers, root first, in one request" + (FieldDiffMaxFetches > TestedFieldDiffFetches
        ? $" (above the {TestedFieldDiffFetches} tested so far: if the server refuses the larger request, lower it)"
        : "");

    public string FieldDiffOnOpenLine()
    {
        // Follows the same three-way choice as ModelImageOnOpenLine.
        if (FieldDiffOnOpenSetting) return ProbeEnabled
            ? "FieldDiffOnOpen: on — the panel fetches each field's cross-layer read when it shows the field"
            : "FieldDiffOnOpen: true but IGNORED — requires ProbeEnabled=true";
        return "FieldDiffOnOpen: off — the panel fetches a field's cross-layer read only when asked";
    }
}
