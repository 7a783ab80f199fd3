namespace D4BuildGenerator.Sharing;

/// <summary>
/// When each open session should be uploaded.
/// </summary>
/// <remarks>
/// A change waits a short while so a burst of edits becomes one upload. A
/// publish the person asked for waits not at all. A failed upload waits longer
/// and longer, then is abandoned. Time is passed in, so the rules are tested
/// without a clock.
/// </remarks>
public sealed class AutoPublishScheduler
{
    /// <summary>How long a session must be left alone after a change.</summary>
    public static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(20);

    /// <summary>After a failure: 30 s, then 2 min, then 10 min — then stop.</summary>
    private static readonly TimeSpan[] RetryPauses =
        [TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10)];

    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);

    /// <summary>A session edit happened; start the quiet period again.</summary>
    public void Changed(string sessionId, DateTime now)
    {
        // An edit never delays a publish the person already asked for. It stays due at once and
        // keeps its Requested flag.
        if (_pending.TryGetValue(sessionId, out var pending) && pending.Requested) { return; }
        _pending[sessionId] = new Pending(now + QuietPeriod, Requested: false, Attempt: 0);
    }

    /// <summary>A publish the person asked for; nothing to wait for.</summary>
    public void Requested(string sessionId, DateTime now) =>
        _pending[sessionId] = new Pending(now, Requested: true, Attempt: 0);

    /// <summary>Schedules another try after a failure; false once every pause in <see cref="RetryPauses"/> is used up.</summary>
    public bool RetryLater(string sessionId, int failedAttempts, bool requested, DateTime now)
    {
        if (failedAttempts > RetryPauses.Length) { return false; }
        // failedAttempts counts from 1. The first failure waits 30 s and the third 10 min; a
        // fourth returns false without scheduling anything.
        _pending[sessionId] = new Pending(now + RetryPauses[failedAttempts - 1], requested, failedAttempts);
        return true;
    }

    public void Cancel(string sessionId) => _pending.Remove(sessionId);

    /// <summary>Forget everything.</summary>
    public void Clear() => _pending.Clear();

    public bool IsWaiting(string sessionId) => _pending.ContainsKey(sessionId);

    /// <summary>True when the person asked for an upload that has not happened yet.</summary>
    public bool IsRequested(string sessionId) =>
        _pending.TryGetValue(sessionId, out var pending) && pending.Requested;

    /// <summary>The most overdue session, if one is due and the app is free.</summary>
    public Due? Next(DateTime now, bool busy)
    {
        // While busy nothing is handed out, and the entries stay to come due on a later call.
        if (busy) { return null; }
        foreach (var (sessionId, pending) in _pending.OrderBy(pair => pair.Value.DueAt))
        {
            // Entries are sorted by due time, so the first one not yet due means none are.
            if (pending.DueAt > now) { break; }
            // Only one session is taken per call, and it is removed so it is not handed out twice.
            // OrderBy has already buffered the entries, so removing here is allowed.
            _pending.Remove(sessionId);
            return new Due(sessionId, pending.Requested, pending.Attempt);
        }
        return null;
    }

    private sealed record Pending(DateTime DueAt, bool Requested, int Attempt);

    public sealed record Due(string SessionId, bool Requested, int Attempt);
}
