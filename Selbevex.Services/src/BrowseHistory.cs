using System;
using System.Collections.Generic;

namespace Selbevex.Services;

/// <summary>
/// The back/forward stack behind the file browser's navigation arrows.
///
/// It is the same shape every file manager settled on, and the three rules that
/// make it *feel* right are the whole reason this is a type and not a field:
///
/// <list type="bullet">
///   <item>
///     <description>
///       Going back then somewhere <i>new</i> throws the forward tail away. Without
///       that, back-then-navigate left a forward target that pointed at a place the
///       user never went — the arrow appeared to lie about where it would take you.
///     </description>
///   </item>
///   <item>
///     <description>
///       Navigating to where you already are records nothing, so re-entering a
///       folder — the tree, a breadcrumb, a refresh loop — cannot manufacture
///       history or wipe the forward tail.
///     </description>
///   </item>
///   <item>
///     <description>
///       <see cref="Back"/> and <see cref="Forward"/> only move the pointer;
///       they do not re-record, so following history never appends a duplicate of
///       the entry it moves to.
///     </description>
///   </item>
/// </list>
///
/// Capacity is a hard ceiling, not a soft one: left unbounded, a long session of
/// drilling into folders keeps every one of them alive for as long as the window is.
///
/// Deliberately free of storage services and of the UI, so it is unit-testable.
/// </summary>
public sealed class BrowseHistory
{
    /// <summary>
    /// Deep enough for any real session of drilling around; shallow enough that the
    /// entries do not become a memory leak in disguise.
    /// </summary>
    public const int DefaultCapacity = 50;

    /// <summary>
    /// Fixed at construction and never below 1, so the stack always holds the current entry after
    /// any Navigate.
    /// </summary>
    private readonly int capacity;
    private readonly List<Location> entries = new();

    /// <summary>The point we are standing at, or -1 before the first visit.</summary>
    private int index = -1;

    public BrowseHistory(int capacity = DefaultCapacity)
    {
        // A capacity of zero or less becomes 1; that keeps only the current place, so Back and
        // Forward never move.
        this.capacity = Math.Max(1, capacity);
    }

    /// <summary>Where we are now, or <see langword="null"/> when nothing has been navigated yet.</summary>
    public Location? Current => index < 0 ? null : entries[index];

    /// <summary>Whether <see cref="Back"/> will actually move.</summary>
    public bool CanGoBack => index > 0;

    /// <summary>Whether <see cref="Forward"/> will actually move.</summary>
    public bool CanGoForward => index >= 0 && index < entries.Count - 1;

    /// <summary>How many distinct places are remembered; at most the capacity.</summary>
    public int Count => entries.Count;

    /// <summary>
    /// Records a move to <paramref name="to"/>, growing the stack.
    ///
    /// Returns <see langword="false"/> — and records nothing — when the target is the
    /// place we are already at, which is how re-selecting the current folder is kept
    /// out of the history.
    /// </summary>
    public bool Navigate(Location to)
    {
        // The duplicate check runs first, so re-entering the current folder also leaves the
        // forward tail in place.
        if (Current is { } here && Same(here, to)) return false;

        // History is a stack of *route*, not of places: branching off the middle
        // of it discards the tail rather than leaving a forward target that no
        // longer describes anywhere the user can reach.
        if (index < entries.Count - 1)
        {
            // Example: with five entries and index 1, this removes three entries (positions 2 to
            // 4) before the new one is added.
            entries.RemoveRange(index + 1, entries.Count - index - 1);
        }

        entries.Add(to);
        // Trimming from the front drops the oldest place; at capacity 50 the 51st visit evicts the
        // first, and the index below stays on the newest entry.
        if (entries.Count > capacity) entries.RemoveAt(0);

        // After any recorded navigation the pointer is on the last entry, so CanGoForward is false
        // until Back is called.
        index = entries.Count - 1;
        return true;
    }

    /// <summary>
    /// Steps one entry back and returns where that puts us, or <see langword="null"/>
    /// at the start of the stack.
    ///
    /// This only moves — it does not <see cref="Navigate"/> — so following
    /// history never records a visit of its own.
    /// </summary>
    public Location? Back()
    {
        if (!CanGoBack) return null;
        // The entries themselves are untouched; only the pointer moves, so Forward can return to
        // the same entry.
        index--;
        return entries[index];
    }

    /// <summary>The counterpart of <see cref="Back"/>.</summary>
    public Location? Forward()
    {
        if (!CanGoForward) return null;
        index++;
        return entries[index];
    }

    /// <summary>
    /// The same place.
    ///
    /// The path comparison ignores separator spelling and a trailing separator, so
    /// a backslash and a forward slash cannot make one folder read as two.
    /// </summary>
    public static bool Same(Location a, Location b) =>
        string.Equals(a.ServiceId, b.ServiceId, StringComparison.Ordinal) &&
        string.Equals(Normalise(a.Path), Normalise(b.Path), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: "Music\\Rock\\" and "music/Rock" both normalise to the same string and compare
    /// equal, because case is ignored too; a null path is treated as empty.
    /// </summary>
    private static string Normalise(string? path) =>
        (path ?? "").Replace('\\', '/').TrimEnd('/');

    /// <summary>One remembered place: the service it is in and its path there.</summary>
    public readonly record struct Location(string ServiceId, string Path);
}
