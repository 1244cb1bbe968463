using System;
using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

/// <summary>
/// Sets the length of one or more notes to a target duration (in beats).
///
/// Resizing keeps each note's start, so only its end moves. Like every edit this is a simple
/// snapshot — applying it sets the recorded lengths, and reverting restores the recorded
/// previous lengths — so it holds the notes' original lengths itself and never has to invert
/// anything on undo.
/// </summary>
public sealed class ResizeNotesEdit : IEdit
{
    private readonly List<Resize> resizes;

    public ResizeNotesEdit(Guid patternId, IEnumerable<Resize> resizes, string description = "resize notes")
    {
        ArgumentNullException.ThrowIfNull(resizes);
        PatternId = patternId;
        // The caller's sequence is copied once, so changing it afterwards does not alter this
        // edit. An empty selection is rejected below.
        this.resizes = resizes.ToList();
        if (this.resizes.Count == 0)
            throw new ArgumentException("A resize needs at least one note.", nameof(resizes));
        Description = description;
    }

    public Guid PatternId { get; }

    public string Description { get; }

    /// <summary>The notes being resized.</summary>
    public IReadOnlyList<Resize> Resizes => resizes;

    public void Apply(Song song)
    {
        var pattern = EditTargets.RequirePattern(song, PatternId);
        // If a note id appears twice, the later entry wins, both here and in Revert.
        foreach (var resize in resizes)
            EditTargets.RequireNote(pattern, resize.NoteId).LengthBeats = resize.ToLengthBeats;
    }

    public void Revert(Song song)
    {
        var pattern = EditTargets.RequirePattern(song, PatternId);
        foreach (var resize in resizes)
            EditTargets.RequireNote(pattern, resize.NoteId).LengthBeats = resize.FromLengthBeats;
    }

    /// <summary>
    /// Another resize of exactly the same notes merges in, keeping the original lengths so one
    /// undo restores the whole drag. A different selection does not.
    /// </summary>
    public bool TryCoalesceWith(IEdit next)
    {
        if (next is not ResizeNotesEdit other ||
            other.PatternId != PatternId ||
            other.resizes.Count != resizes.Count)
            return false;

        // Notes are matched by position, so the same notes listed in a different order do not
        // merge.
        for (int i = 0; i < resizes.Count; i++)
            if (other.resizes[i].NoteId != resizes[i].NoteId)
                return false;

        // Each FromLengthBeats stays and only the targets come from the later edit. A drag from 1
        // to 1.5 beats, then to 2, becomes one resize from 1 to 2.
        for (int i = 0; i < resizes.Count; i++)
            resizes[i] = resizes[i].WithTarget(other.resizes[i].ToLengthBeats);
        return true;
    }

    /// <summary>One note's length before and after its share of a resize.</summary>
    public readonly struct Resize
    {
        public Resize(Guid noteId, double fromLengthBeats, double toLengthBeats)
        {
            NoteId = noteId;
            FromLengthBeats = fromLengthBeats;
            ToLengthBeats = toLengthBeats;
        }

        public Guid NoteId { get; }

        public double FromLengthBeats { get; }

        public double ToLengthBeats { get; }

        public Resize WithTarget(double lengthBeats) => new Resize(NoteId, FromLengthBeats, lengthBeats);
    }
}
