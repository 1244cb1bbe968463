namespace Selbevex.Core;

// The insert clipboard behind F4/F5.
// Ephemeral by design: in-memory only — meaning
// "replay what I was just working with", not a deliberate library act.
// Locked slots are what gets persisted; unlocked slots vanish on restart.
// This class only tracks state.
public sealed class AutomationClipboard
{
    // Ceiling for unlocked (throwaway) slots, enforced only when a new clip
    // lands or a lock toggles — pressing F4/F5 on a history you pinned by
    // locking must not silently wipe it to make room for more pins.
    public const int UnlockedCap = 12;

    private readonly List<AutomationSnippet> slots = [];

    // Most-recent first; [0] is the ghost until something else is selected.
    public IReadOnlyList<AutomationSnippet> Slots => slots;

    // Selected slot for F4/F5 cycling and ghost display; independent of the
    // list order so moving the ring doesn't reshuffle the order.
    public int ActiveIndex { get; private set; }

    /// <summary>
    /// Null only when the list is empty, because every mutation resets an out-of-range index to 0.
    /// </summary>
    public AutomationSnippet? Active => ActiveIndex >= 0 && ActiveIndex < slots.Count ? slots[ActiveIndex] : null;

    public bool IsEmpty => slots.Count == 0;

    public int LockedCount => slots.Count(s => s.Locked);

    // A new clipboard operation: head of the ring, ghost immediately.
    public void Push(AutomationSnippet snippet)
    {
        ArgumentNullException.ThrowIfNull(snippet);
        slots.Insert(0, snippet);
        ActiveIndex = 0;
        // A freshly pushed unlocked snippet sits at index 0, so trimming from the tail removes the
        // oldest throwaways first.
        TrimUnlocked();
    }

    public bool SetActive(int index)
    {
        if (index < 0 || index >= slots.Count) return false;
        ActiveIndex = index;
        return true;
    }

    public bool ToggleLock(int index)
    {
        if (index < 0 || index >= slots.Count) return false;
        slots[index].Locked = !slots[index].Locked;
        TrimUnlocked(); // unlocking can push the throwaways over the cap
        return true;
    }

    // The "clear" sweeps; locked slots survive by being the whole point of locking.
    public int ClearUnlocked()
    {
        var active = Active;
        var before = slots.Count;
        // Survivors keep their relative order, so the most-recent-first ordering still holds.
        slots.RemoveAll(s => !s.Locked);
        RestoreActive(active);
        return before - slots.Count;
    }

    // A single spent slot (the panel's per-slot ×).
    public bool Remove(int index)
    {
        if (index < 0 || index >= slots.Count) return false;
        var active = Active;
        slots.RemoveAt(index);
        RestoreActive(active);
        return true;
    }

    // Bootstrap path: adopt persisted locked slots; everything else starts empty.
    public void Load(IEnumerable<AutomationSnippet>? loaded)
    {
        slots.Clear();
        if (loaded != null) slots.AddRange(loaded.Where(s => s != null));
        // Entries are kept in the given order, so the caller must supply them newest first.
        ActiveIndex = 0; // ghost defaults to newest if there is one
    }

    // Only what survives a restart; unlocked slots are deliberately absent.
    public IReadOnlyList<AutomationSnippet> ToPersist() => slots.Where(s => s.Locked).ToList();

    private void TrimUnlocked()
    {
        var active = Active;
        // The walk goes from the tail so that RemoveAt never shifts an index not yet visited, and
        // it stops once the unlocked count reaches the cap. Locked slots are skipped and never
        // count toward the cap.
        for (var i = slots.Count - 1; i >= 0 && slots.Count(s => !s.Locked) > UnlockedCap; i--)
            if (!slots[i].Locked) slots.RemoveAt(i);
        RestoreActive(active);
    }

    /// <summary>
    /// Follows the selected snippet by reference to its new position; if it was removed, selection
    /// falls back to 0.
    /// </summary>
    private void RestoreActive(AutomationSnippet? active)
    {
        var idx = active == null ? -1 : slots.IndexOf(active);
        ActiveIndex = idx >= 0 ? idx : 0;
    }
}
