using System.Xml.Linq;

public sealed class ModelRegistry
{
    /// <summary>
    /// Only the getter reads it after construction; the grace period starts at each release and
    /// drops a model once it has run this long without a pointer.
    /// </summary>
    TimeSpan _grace;                                           // spelled out in messages
    readonly TimeSpan _sessionIdle;
    readonly Func<DateTime> _clock;
    readonly Action<string> _log;

    readonly object _gate = new();
    readonly Dictionary<string, Session> _live = new(StringComparer.Ordinal);
    readonly Dictionary<string, string?> _expired = new(StringComparer.Ordinal);   // session id → manuscript, for the resume note
    readonly Dictionary<string, ManuscriptModel> _models = new(StringComparer.Ordinal);
    readonly Dictionary<string, DateTime> _graceSince = new(StringComparer.Ordinal);   // model had no live pointers
    readonly Dictionary<string, string> _labels = new(StringComparer.Ordinal);
    bool _changed;

    public TimeSpan Grace { get => _grace; }
    public TimeSpan SessionIdle { get => _sessionIdle; }
    public event Action? Changed;

    public ModelRegistry(TimeSpan grace, TimeSpan sessionIdle, Func<DateTime> clock, Action<string> log)
        => (_grace, _sessionIdle, _clock, _log) = (grace, sessionIdle, clock, log);

    // Short alphabetical codes, assigned on first sight and never reused — A, B, … Z, AA, AB, … A letter
    // in a log line or the status page is readable where a 119-character session id is not; the id stays
    // the key everywhere a protocol actually needs one.
    public string LabelOf(string sessionId)
    { lock (_gate) return LabelLocked(sessionId); }
    string LabelLocked(string sessionId)
    {
        if (!_labels.TryGetValue(sessionId, out var label))
        {
            // The count only grows, so each new id gets the next code and no code is ever handed
            // out twice.
            var n = _labels.Count;
            label = "";
            // Bijective base-26: n=0 gives A, 25 gives Z, 26 gives AA, 27 gives AB, 701 gives ZZ.
            // The minus one after dividing is what makes AA follow Z instead of BA.
            do { label = (char)('A' + n % 26) + label; n = n / 26 - 1; } while (n >= 0);
            _labels[sessionId] = label;
        }
        return label;
    }

    // The live session carrying this life-cycle, if any — for locating a workspace before touching it.
    public (string Id, string? Manuscript)? LiveSession(string label)
    {
        // A linear scan comparing labels; it can also assign labels, so it has to stay inside the
        // lock.
        lock (_gate)
            foreach (var s in _live.Values)
                if (LabelLocked(s.Id) == label)
                    return (s.Id, s.Manuscript);
        return null;
    }

    // Every live session, for the status page and for anything choosing between them.
    public List<(string Label, string? Manuscript, bool Loaded)> Sessions()
    {
        lock (_gate)
            return _live.Values
                .Select(s => (Label: LabelLocked(s.Id), s.Manuscript, Loaded: s.Manuscript is { } m && _models.ContainsKey(m)))
                .OrderBy(s => s.Label.Length).ThenBy(s => s.Label, StringComparer.Ordinal)
                .ToList();
    }

    /// <summary>
    /// Changed is raised outside the lock so a handler can call back into the registry without
    /// deadlocking; the flag is cleared under the lock so each change fires at most once.
    /// </summary>
    void Notify()
    {
        bool fire;
        lock (_gate) { fire = _changed; _changed = false; }
        if (fire) Changed?.Invoke();
    }

    // For log lines: session ids are ~119 characters and would make every line unreadable — a short
    // alphabetical code identifies a session uniquely enough for a log, but never reaches a response.
    string Label(string sessionId) => $"{LabelLocked(sessionId)} {(sessionId.Length > 8 ? sessionId[..8] + "…" : sessionId)}";
    static string Minutes(TimeSpan t) => $"{t.TotalMinutes:0.#} min";

    // ------------------------------------------------------------------- sessions

    // Called once per request. A session's manuscript is wherever its traffic says it is.
    public void Touch(string sessionId, string? manuscript)
    {
        lock (_gate)
        {
            var now = _clock();
            // Sweeping first means a session idle past its limit is expired and its model released
            // before this call either revives it or starts a new session.
            SweepLocked(now);

            if (!_live.TryGetValue(sessionId, out var s))
            {
                _live[sessionId] = s = new Session(sessionId);
                LabelLocked(sessionId);            // assign it the A, B, … letter while it is certain to be here
                _changed = true;                   // first sight, or first sight since expiring
                // Only an id seen since its expiry resumes its old manuscript; the entry is
                // removed, so a second expiry is needed to resume again.
                if (_expired.Remove(sessionId, out var was) && was is not null)
                {
                    _log($"[session] {Label(sessionId)}: traffic again after expiry — resumes {was}");
                    // Point runs before manuscript is compared below, so a request naming another
                    // document moves the resumed session a second time and releases the old one
                    // properly.
                    Point(s, was, now);
                }
                else _log($"[session] {Label(sessionId)}: first seen");
            }
            s.LastSeen = now;

            // A studio identifies the document it has open with each call — a load names its manuscript, a
            // detail call names one of its objects — so that is how we know which is in this window.
            if (manuscript is not null && manuscript != s.Manuscript)
                Point(s, manuscript, now);
        }
        // Called after leaving the lock, for the same reason as in Notify.
        Notify();
    }

    public void SetModel(string manuscript, ManuscriptModel model)
    {
        lock (_gate)
        {
            // Only a first load that some live session already points at is a visible change;
            // replacing an existing model is not.
            _changed |= !_models.ContainsKey(manuscript) && RefCount(manuscript) > 0;
            _models[manuscript] = model;
            // With no pointer, a grace period starts now, so a model nobody asks for again is
            // dropped after the grace period; an existing start time is kept rather than reset.
            if (RefCount(manuscript) > 0)
                _graceSince.Remove(manuscript);
            else if (!_graceSince.ContainsKey(manuscript))
            {
                _graceSince[manuscript] = _clock();
                _log($"[model] {manuscript}: loaded with no live session pointing at it — kept for {Minutes(_grace)} unless one does");
            }
        }
        Notify();
    }

    public bool TryGetModel(string manuscript, out ManuscriptModel model)
    {
        lock (_gate) return _models.TryGetValue(manuscript, out model!);
    }

    // For the status endpoint: how much detail each held model has accumulated.
    public List<(string Manuscript, ManuscriptModel Model, int Sessions, bool InGrace)> Snapshot()
    {
        lock (_gate)
            return _models.Select(kv => (kv.Key, kv.Value, RefCount(kv.Key), _graceSince.ContainsKey(kv.Key))).ToList();
    }

    public string? ManuscriptOf(string sessionId)
    {
        lock (_gate) return _live.TryGetValue(sessionId, out var s) ? s.Manuscript : null;
    }

    public void Sweep()
    {
        lock (_gate) SweepLocked(_clock());
        Notify();
    }

    // ------------------------------------------------------------------- internals

    void SweepLocked(DateTime now)
    {
        // ToList takes a copy because the loop removes from _live while it runs.
        foreach (var s in _live.Values.Where(s => now - s.LastSeen >= _sessionIdle).ToList())
        {
            _live.Remove(s.Id);
            // The manuscript is kept so Touch can resume it when the same id comes back.
            _expired[s.Id] = s.Manuscript;
            _changed = true;
            _log($"[session] {Label(s.Id)}: expired after {Minutes(now - s.LastSeen)} without traffic (was on {s.Manuscript ?? "no manuscript"})");
            if (s.Manuscript is not null)
                Release(s.Manuscript, now, $"its last session {Label(s.Id)} expired");
        }

        // Grace periods that were cancelled have already been removed from _graceSince, so only
        // entries still unclaimed reach this point.
        foreach (var (m, since) in _graceSince.Where(g => now - g.Value >= _grace).ToList())
        {
            _graceSince.Remove(m);
            // A grace entry can outlive its model, for example when the model was never set, so
            // removal has to be checked.
            if (_models.Remove(m, out var model))
            {
                _changed = true;
                _log($"[model] {m}: dropped — no live session for {Minutes(now - since)} (detail cache of {model.DetailCache.Count} fields discarded)");
            }
        }
    }

    // A session is pointed at a new document. The one it left is released if that was its last pointer.
    void Point(Session s, string manuscript, DateTime now)
    {
        string? from = s.Manuscript;
        if (from == manuscript) return;
        // The instance may have two manuscripts open and a studio switching between their windows — a
        // single pointer cannot say which the traffic refers to. Noted, not corrected: there is no knowing.
        if (s.Left == manuscript && s.LeftAt is { } at && now - at < TimeSpan.FromMinutes(1))
            _log($"[session] {Label(s.Id)}: back on {manuscript} {Minutes(now - at)} after leaving it — if this keeps happening, the instance may have two manuscripts open and a single pointer is the wrong model");

        s.Manuscript = manuscript; _changed = true;
        if (from is not null) { s.Left = from; s.LeftAt = now; }
        _log($"[session] {Label(s.Id)}: manuscript {from ?? "(none)"} -> {manuscript}");

        // The grace entry is cleared before the old manuscript is released, so switching back and
        // forth keeps both models.
        if (_graceSince.Remove(manuscript) && _models.ContainsKey(manuscript))
            _log($"[model] {manuscript}: back in use by session {Label(s.Id)} — grace period cancelled, model and detail cache kept");

        if (from is not null)
            Release(from, now, $"session {Label(s.Id)} switched to {manuscript}");
    }

    // No session points at this model any more — start its grace period. The manuscript itself is untouched.
    void Release(string manuscript, DateTime now, string why)
    {
        // Skipped while other sessions still point at it, when no model is held, or when a grace
        // period is already running, because restarting it would push the drop later.
        if (RefCount(manuscript) > 0 || !_models.ContainsKey(manuscript) || _graceSince.ContainsKey(manuscript))
            return;
        _graceSince[manuscript] = now;
        _log($"[model] {manuscript}: no live session points at it ({why}) — kept for {Minutes(_grace)} before dropping");
    }

    /// <summary>
    /// O(sessions) per call; callers hold the lock.
    /// </summary>
    int RefCount(string manuscript) => _live.Values.Count(s => s.Manuscript == manuscript);

    sealed class Session
    {
        public string Id; public string? Manuscript; public DateTime LastSeen;
        public DateTime? LeftAt; public string? Left;
        public Session(string id) => Id = id;
    }
}
