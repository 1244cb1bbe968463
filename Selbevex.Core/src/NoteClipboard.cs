using System.Collections.Generic;
using System.Linq;

namespace Selbevex.Core;

/// <summary>
/// Static holding area for copied notes: one copy, many pastes, until something
/// is copied again.
///
/// Positions are kept relative to the source's earliest note, so a paste lands
/// with its head at the pasted-to beat. Pitches are absolute.
///
/// Only note data is stored; the clipboard keeps its own copies.
/// </summary>
public static class NoteClipboard
{
    /// <summary>
    /// Where the held selection began, as an absolute timeline beat - recorded by
    /// CopyFrom.
    /// </summary>
    public static double SourceStartBeats { get; private set; }

    /// <summary>
    /// The held selection's length in beats, from its earliest start to its latest
    /// note end - recorded by CopyFrom.
    /// </summary>
    public static double LengthBeats { get; private set; }

    private static readonly List<Note> notes = new();

    public static int Count => notes.Count;
    public static bool IsEmpty => notes.Count == 0;

    /// <summary>
    /// Copies the selection into the clipboard, positioned relative to its
    /// earliest note. Returns the count copied; an empty selection
    /// leaves the clipboard untouched.
    /// </summary>
    public static int CopyFrom(IEnumerable<Note> selected)
    {
        System.ArgumentNullException.ThrowIfNull(selected);
        // Null entries are dropped rather than failing the whole copy.
        var list = selected.Where(n => n != null).ToList();
        // Returning before Clear keeps the previous contents when nothing usable was selected.
        if (list.Count == 0) return 0;

        // Earliest start becomes offset 0; notes at beats 8, 9 and 10 are held at 0, 1 and 2.
        double min = list.Min(n => n.StartBeats);

        notes.Clear();
        SourceStartBeats = min;
        // Measured to the latest end, not the last start: a note at beat 4 lasting 3 with min 2
        // gives a length of 5.
        LengthBeats = list.Max(n => n.StartBeats + n.LengthBeats) - min;
        // Held in start order, so pastes come back sorted by start.
        foreach (Note n in list.OrderBy(n => n.StartBeats))
            notes.Add(Clone(n, n.StartBeats - min));
        return notes.Count;
    }

    /// <summary>
    /// Copies of the held set with the source's earliest note at
    /// <paramref name="atBeats"/> (never below 0), the rest at the same offsets.
    /// </summary>
    public static List<Note> PasteAt(double atBeats)
    {
        // A negative target is pinned to 0 so no pasted note starts before the timeline.
        if (atBeats < 0) atBeats = 0;
        // Each paste makes fresh copies, so edits to pasted notes never reach the held set and it
        // can be pasted again.
        return notes.Select(n => Clone(n, atBeats + n.StartBeats)).ToList();
    }

    /// <summary>
    /// Where the held set's source ended - the beat just past its latest note,
    /// absolute on the timeline.
    /// </summary>
    public static double DuplicateStartBeats() => SourceStartBeats + LengthBeats;

    /// <summary>
    /// Zeroes the recorded span too, so DuplicateStartBeats returns 0 after clearing.
    /// </summary>
    public static void Clear()
    {
        notes.Clear();
        SourceStartBeats = 0d;
        LengthBeats = 0d;
    }

    /// <summary>
    /// Copies every note field except the start, which the caller supplies as either an offset or
    /// an absolute beat.
    /// </summary>
    private static Note Clone(Note n, double startBeats) => new Note
    {
        Pitch = n.Pitch,
        StartBeats = startBeats,
        LengthBeats = n.LengthBeats,
        Velocity = n.Velocity,
        SliceOffset = n.SliceOffset,
        // The bend is part of the note, so it is deep-copied along with it.
        Bend = n.Bend?.Select(v => new BendVertex { Beats = v.Beats, Semitones = v.Semitones, Curvature = v.Curvature }).ToList(),
    };
}
