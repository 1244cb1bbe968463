namespace Selbevex.Core;

/// <summary>
/// Coalesces a burst of edits into one deferred re-render, so a stream of changes while
/// the author is still making them rebuilds once, after they pause. The defining case is
/// a continuous parameter drag: sliders report only their settled value, so the burst is
/// the gap between discrete changes, not the gesture itself. When the quiet period is
/// shorter than that gap, every change renders and the value chases the cursor; when it
/// is longer than the whole gesture, none render during it and the sound is suspended
/// for the full render time after every step.
/// </summary>
/// <typeparam name="TKey">A render target; only the affected target is re-rendered.</typeparam>
/// <typeparam name="TItem">Whatever the App needs to carry out the deferred renders.</typeparam>
public sealed class EditRenderDebounce<TKey, TItem> where TKey : notnull
{
    public const long DefaultQuietMs = 400;
    public const long DefaultStaleGestureMs = 10_000;

    public EditRenderDebounce(long quietMs = DefaultQuietMs, long staleGestureMs = DefaultStaleGestureMs)
    {
        // Negative values clamp to zero, which means no hold once any time has passed.
        QuietMs = Math.Max(0, quietMs);
        StaleGestureMs = Math.Max(0, staleGestureMs);
    }

    /// <summary>
    /// How long after the last change before a deferred render runs.
    /// </summary>
    public long QuietMs { get; }

    /// <summary>
    /// The safety ceiling on a gesture that never releases. Without it, one missed
    /// release would silence the thread for the remainder of the session.
    /// </summary>
    public long StaleGestureMs { get; }

    private readonly Dictionary<TKey, TItem> pending = [];
    /// <summary>
    /// Reference equality keeps owners that compare equal apart; beginning twice with one owner
    /// counts once, so a single EndGesture ends it.
    /// </summary>
    private readonly HashSet<object> gestures = new(ReferenceEqualityComparer.Instance);
    private long lastEditMs;
    /// <summary>
    /// Separates "never edited" from a last edit at time zero, which would otherwise hold early
    /// calls.
    /// </summary>
    private bool anyEdit;
    private bool releaseRequested;

    public int PendingCount => pending.Count;
    public bool GestureActive => gestures.Count > 0;

    /// <summary>
    /// Records a change; the quiet period runs from the latest one.
    /// </summary>
    public void MarkEdit(long nowMs) { lastEditMs = nowMs; anyEdit = true; }

    public void BeginGesture(object owner, long nowMs)
    {
        ArgumentNullException.ThrowIfNull(owner);
        gestures.Add(owner);
        MarkEdit(nowMs);
    }

    /// <summary>
    /// Requests that deferred renders go ahead once the last gesture ends, without
    /// waiting out the quiet period.
    /// </summary>
    public void EndGesture(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // Ending an unknown owner, or one of several gestures, requests nothing.
        if (gestures.Remove(owner) && gestures.Count == 0)
            releaseRequested = true;
    }

    /// <summary>
    /// True while deferrals are being held back: within the quiet period after the last
    /// change or, while a gesture is active, within the stale ceiling. A requested
    /// release ends the hold at once.
    /// </summary>
    public bool IsHolding(long nowMs)
    {
        // A requested release stays in force until TryTakeDue consumes it, even if new edits
        // arrive first.
        if (releaseRequested || !anyEdit)
            return false;
        long elapsed = nowMs - lastEditMs;
        // With the defaults and a last edit at 1000, a held gesture holds until 11000; with no
        // gesture, until 1400.
        return gestures.Count > 0 ? elapsed < StaleGestureMs : elapsed < QuietMs;
    }

    /// <summary>
    /// The latest value for the key replaces any waiting for it, so dragging across
    /// several steps leaves one render of the final state rather than one per step.
    /// </summary>
    public void Defer(TKey key, TItem item) => pending[key] = item;

    /// <summary>
    /// Moves the deferrals out if the quiet period has passed. Returns how many key
    /// renders they stand for.
    /// </summary>
    public int TryTakeDue(long nowMs, List<TItem> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        if (IsHolding(nowMs))
            return 0;
        // Only this path clears the release; TakeAll leaves it set.
        releaseRequested = false;
        return TakeAll(into);
    }

    /// <summary>
    /// Moves the deferrals out regardless of the quiet period. Returns how many there
    /// were.
    /// </summary>
    public int TakeAll(List<TItem> into)
    {
        ArgumentNullException.ThrowIfNull(into);
        int count = pending.Count;
        into.AddRange(pending.Values);
        pending.Clear();
        return count;
    }

    /// <summary>
    /// Drops waiting renders and held gestures, for a song no longer active.
    /// </summary>
    public void Clear()
    {
        pending.Clear();
        gestures.Clear();
        // lastEditMs is left as is; anyEdit being false makes it unused until the next MarkEdit.
        anyEdit = false;
        releaseRequested = false;
    }
}
