using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

/// <summary>
/// Sets the velocity of one or more notes to recorded target values.
///
/// Like every edit this is a snapshot, never a command: applying it sets the recorded
/// velocities, reverting restores the recorded old ones, and both are idempotent.
/// </summary>
public sealed class SetNotesVelocityEdit : IEdit
{
    private readonly List<Change> changes;

    public SetNotesVelocityEdit(Guid patternId, IEnumerable<Change> changes, string? description = null)
    {
        ArgumentNullException.ThrowIfNull(changes);
        PatternId = patternId;
        // The snapshot is taken before the count check, so the caller's sequence is enumerated
        // only once and later changes to it are not seen.
        this.changes = changes.ToList();
        if (this.changes.Count == 0)
            throw new ArgumentException("A velocity change needs at least one note.", nameof(changes));
        // A null description gets a default that names the count; three changes give "set velocity
        // of 3 notes".
        Description = description ?? (this.changes.Count == 1
            ? "set velocity"
            : "set velocity of " + this.changes.Count + " notes");
    }

    public Guid PatternId { get; }

    public string Description { get; }

    public IReadOnlyList<Change> Changes => changes;

    public void Apply(Song song)
    {
        var pattern = EditTargets.RequirePattern(song, PatternId);
        foreach (var change in changes)
            EditTargets.RequireNote(pattern, change.NoteId).Velocity = change.ToVelocity;
    }

    public void Revert(Song song)
    {
        var pattern = EditTargets.RequirePattern(song, PatternId);
        foreach (var change in changes)
            EditTargets.RequireNote(pattern, change.NoteId).Velocity = change.FromVelocity;
    }

    /// <summary>
    /// Another velocity change of exactly the same notes merges in, keeping the original values
    /// so one undo restores the whole drag. A different selection does not.
    /// </summary>
    public bool TryCoalesceWith(IEdit next)
    {
        if (next is not SetNotesVelocityEdit other ||
            other.PatternId != PatternId ||
            other.changes.Count != changes.Count)
            return false;

        // The match is by position, so the same notes in a different order count as a different
        // selection.
        for (int i = 0; i < changes.Count; i++)
            if (other.changes[i].NoteId != changes[i].NoteId)
                return false;

        // The earlier edit keeps its FromVelocity values and takes the later targets, so 0.5→0.6
        // followed by 0.6→0.8 merges into 0.5→0.8.
        for (int i = 0; i < changes.Count; i++)
            changes[i] = changes[i].WithTarget(other.changes[i].ToVelocity);
        return true;
    }

    /// <summary>One note's velocity, before and after its share of the change.</summary>
    public readonly struct Change
    {
        public Change(Guid noteId, float fromVelocity, float toVelocity)
        {
            NoteId = noteId;
            FromVelocity = fromVelocity;
            ToVelocity = toVelocity;
        }

        public Guid NoteId { get; }

        public float FromVelocity { get; }

        public float ToVelocity { get; }

        public Change WithTarget(float velocity) => new Change(NoteId, FromVelocity, velocity);
    }
}
