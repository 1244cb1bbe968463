/*
 * Builds song patterns bar by bar: a per-bar generator yields notes timed within their bar, and
 * AddPattern moves them to pattern time before adding the pattern to the song.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

public static partial class CerebrumDemoSong
{
    private static Pattern AddPattern(Song song, string name, int lengthBars, Func<int, IEnumerable<Note>> barNotes)
    {
        var pattern = new Pattern { Name = name, LengthBars = lengthBars };
        // barNotes gets the zero-based bar index, so each bar can differ.
        for (var bar = 0; bar < lengthBars; bar++)
            pattern.Notes.AddRange(barNotes(bar).Select(n => Offset(n, bar)));
        song.Patterns.Add(pattern);
        return pattern;
    }

    /// <summary>
    /// Four beats per bar, so a note at beat 1.5 in bar 2 lands at 9.5.
    /// </summary>
    private static Note Offset(Note note, int bar) { note.StartBeats += bar * 4d; return note; }

    private static IEnumerable<Note> PhraseV(params (float pitch, double beat, double len, float vel)[] notes)
    {
        foreach (var (pitch, beat, len, vel) in notes)
            yield return new Note { Pitch = pitch, StartBeats = beat, LengthBeats = len, Velocity = vel };
    }
}
