using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

/// <summary>
/// Moves and resizes notes in one undoable step.
///
/// The edit records every note's start, length and velocity before and after, so applying
/// and reverting are both simple assignments rather than inverses: nothing about a note's position
/// is recomputed on undo.
/// </summary>
public sealed class RetimeNotesEdit : IEdit
{
    private readonly List<Change> changes;

    public RetimeNotesEdit(Guid patternId, IEnumerable<Change> changes, string description)
    {
        ArgumentNullException.ThrowIfNull(changes);
        PatternId = patternId;
        // The caller's sequence is copied once, so changing it afterwards does not alter this
        // edit.
        this.changes = changes.ToList();
        if (this.changes.Count == 0)
            throw new ArgumentException("A retime needs at least one note.", nameof(changes));
        Description = description;
    }

    public Guid PatternId { get; }

    public string Description { get; }

    /// <summary>The notes being moved.</summary>
    public IReadOnlyList<Change> Changes => changes;

    public void Apply(Song song)
    {
        var pattern = EditTargets.RequirePattern(song, PatternId);
        foreach (var change in changes)
        {
            var note = EditTargets.RequireNote(pattern, change.NoteId);
            // All three fields are written on every apply. A change that only moves a note must
            // still carry its current length and velocity as targets.
            note.StartBeats = change.ToStartBeats;
            note.LengthBeats = change.ToLengthBeats;
            note.Velocity = change.ToVelocity;
        }
    }

    public void Revert(Song song)
    {
        var pattern = EditTargets.RequirePattern(song, PatternId);
        foreach (var change in changes)
        {
            var note = EditTargets.RequireNote(pattern, change.NoteId);
            note.StartBeats = change.FromStartBeats;
            note.LengthBeats = change.FromLengthBeats;
            note.Velocity = change.FromVelocity;
        }
    }

    /// <summary>A retime never merges with another edit.</summary>
    public bool TryCoalesceWith(IEdit next)
    {
        // Each retime stays its own undo step, even when the same notes are moved again and again.
        return false;
    }

    /// <summary>One note's start, length and velocity, before and after its share of the retime.</summary>
    public readonly record struct Change(
        Guid NoteId,
        double FromStartBeats,
        double FromLengthBeats,
        float FromVelocity,
        double ToStartBeats,
        double ToLengthBeats,
        float ToVelocity);
}
