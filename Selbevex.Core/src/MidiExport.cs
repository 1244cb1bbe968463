namespace Selbevex.Core;

// Standard MIDI file export, plain C# with no UI dependency. The song
// speaks bars and beats; ticks and MIDI messages live here, at the edge.
//
// Pitch bend: a song's bends and slides are continuous. When a track
// holds bent or off-key notes, each note is given a MIDI channel of its
// own (using the MPE zone, channels 2 to 16, declared by RPN 6 at time
// zero) so one note's bend leaves the others alone. The master stays
// out of the file.
public static class MidiExport
{
    public const int TicksPerQuarter = 960;
    public const int MpeBendRange = 48;      // semitones, as MPE mandates
    public const int BendStepTicks = 20;     // bend vertex resolution, in ticks

    private const double KeyTolerance = 0.001;

    /// <summary>The performance, as ClipPlacementMath resolves it.</summary>
    public readonly record struct ExportNote(int Key, int Velocity, long StartTick, long EndTick,
                                             Func<long, double>? BendAt, double KeyOffset)
    {
        public int Key { get; init; } = Key;
        public int Velocity { get; init; } = Velocity;
        public long StartTick { get; init; } = StartTick;
        public long EndTick { get; init; } = EndTick;
        /// <summary>Ticks since note on to semitones off the base key.</summary>
        public Func<long, double>? BendAt { get; init; } = BendAt;
        public double KeyOffset { get; init; } = KeyOffset;
    }

    public sealed class ExportTrack
    {
        public string Name { get; init; } = "";
        public List<ExportNote> Notes { get; } = [];

        public bool NeedsMpe =>
            Notes.Exists(n => n.BendAt is not null || Math.Abs(n.KeyOffset) > KeyTolerance);
    }

    public static byte[] Song(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);
        return Write(song, SongTracks(song), song.Name);
    }

    public static byte[] Pattern(Song song, Pattern pattern)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(pattern);
        return Write(song, [PatternTrack(song, pattern)], pattern.Name);
    }

    /// <summary>
    /// The song as channels, their notes in time order. Empty channels
    /// and the master are left out. Patterns and placements alike are
    /// flattened into absolute time.
    /// </summary>
    public static List<ExportTrack> SongTracks(Song song)
    {
        ArgumentNullException.ThrowIfNull(song);

        int beatsPerBar = SongTiming.BeatsPerBar(song);
        double qpb = SongTiming.BeatUnitScale(song);
        var patterns = new Dictionary<Guid, Pattern>();
        // A later pattern with the same Id replaces an earlier one.
        foreach (var pattern in song.Patterns)
            patterns[pattern.Id] = pattern;

        var tracks = new List<ExportTrack>();
        foreach (var channel in ChannelTreeMath.FlattenPreOrder(song.Channels))
        {
            if (channel.IsMaster) continue;

            var track = new ExportTrack { Name = Label(channel) };
            foreach (var clip in channel.Clips)
                if (clip.PatternId is { } id && patterns.TryGetValue(id, out var pattern))
                    AddClip(track, clip, pattern, beatsPerBar, qpb);

            if (track.Notes.Count > 0)
            {
                // Sorting by start, then key, keeps channel assignment repeatable.
                track.Notes.Sort((a, b) => a.StartTick == b.StartTick
                    ? a.Key.CompareTo(b.Key) : a.StartTick.CompareTo(b.StartTick));
                tracks.Add(track);
            }
        }
        return tracks;
    }

    public static ExportTrack PatternTrack(Song song, Pattern pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        double qpb = SongTiming.BeatUnitScale(song);
        var track = new ExportTrack
        {
            Name = string.IsNullOrWhiteSpace(pattern.Name) ? "Pattern" : pattern.Name
        };
        foreach (var note in pattern.Notes)
        {
            if (note.LengthBeats <= 0) continue;
            Add(track, note, note.StartBeats * qpb,
                (note.StartBeats + note.LengthBeats) * qpb, 0, qpb);
        }
        track.Notes.Sort((a, b) => a.StartTick == b.StartTick
            ? a.Key.CompareTo(b.Key) : a.StartTick.CompareTo(b.StartTick));
        return track;
    }

    // One placement of one pattern, flattened: tempo folded in, the
    // pattern repeating out to the clip's end, cut at the repeat boundary
    // so a note hanging over it is cut rather than doubled.
    private static void AddClip(ExportTrack track, LoopClip clip, Pattern pattern,
                                int beatsPerBar, double quartersPerBeat)
    {
        double ratio = ClipPlacementMath.TempoRatio(clip);
        // Clip positions use 192 per bar. Tick 384 with 4 beats per bar is beat 8.
        double clipStartBeats = ClipPlacementMath.EffectiveStartTick(clip) * beatsPerBar / 192.0;
        double clipLengthBeats = ClipPlacementMath.EffectiveLengthTicks(clip) * beatsPerBar / 192.0;
        double patternStartBeats = ClipPlacementMath.ContentOffsetBeats(clip, beatsPerBar);
        // The end is in pattern time: a ratio of 2 covers twice the pattern in the same clip
        // length.
        double clipEndBeats = patternStartBeats + clipLengthBeats * ratio;
        double period = pattern.LengthBars * beatsPerBar;
        if (period <= 0 || clipEndBeats <= patternStartBeats) return;

        // The epsilon keeps an offset sitting exactly on a repeat boundary from rounding into the
        // previous repeat.
        long first = (long)Math.Floor((patternStartBeats + 1e-9) / period);
        for (long repeat = first; repeat * period < clipEndBeats - 1e-9; repeat++)
        {
            double repeatStart = repeat * period;              // clip time
            double repeatEnd = repeatStart + period;
            foreach (var note in pattern.Notes)
            {
                // Notes starting at or past the pattern's length would fall into the next repeat.
                if (note.LengthBeats <= 0 || note.StartBeats >= period - 1e-9) continue;
                double noteStart = repeatStart + note.StartBeats;
                double noteEnd = Math.Min(noteStart + note.LengthBeats,
                                          Math.Min(repeatEnd, clipEndBeats));
                // A note begun before the content offset is entered partway. intoNoteBeats lets
                // its bend curve resume mid-note.
                double from = Math.Max(noteStart, patternStartBeats);
                if (noteEnd <= from + 1e-9 || from >= clipEndBeats - 1e-9) continue;

                // Pattern time maps back to song beats by dividing by the tempo ratio.
                double audioFrom = clipStartBeats + (from - patternStartBeats) / ratio;
                double audioTo = clipStartBeats + (noteEnd - patternStartBeats) / ratio;
                Add(track, note, audioFrom * quartersPerBeat, audioTo * quartersPerBeat,
                    from - noteStart, quartersPerBeat / ratio);
            }
        }
    }

    private static void Add(ExportTrack track, Note note, double fromQuarters,
                            double toQuarters, double intoNoteBeats, double quartersPerNoteBeat)
    {
        long start = (long)Math.Round(fromQuarters * TicksPerQuarter);
        // End is at least one tick past start. An off on the same tick would sort ahead of its on
        // and leave the note hanging.
        long end = Math.Max(start + 1, (long)Math.Round(toQuarters * TicksPerQuarter));
        int key = Math.Clamp((int)Math.Round(note.Pitch), 0, 127);
        // The fraction goes to the bend. Pitch 60.6 gives key 61 and offset -0.4; pitch 130 gives
        // key 127 and offset 3.
        double keyOffset = note.Pitch - key;
        // The floor is 1 because a note-on with velocity 0 counts as a note-off.
        int velocity = Math.Clamp((int)Math.Round(note.Velocity * 127), 1, 127);

        // Semitones off the base key, as a function of ticks since note on.
        // The clip's tempo ratio is part of the position: stretching runs
        // the same curve over less song time.
        Func<long, double>? bendAt = null;
        var vertices = note.Bend;
        // All-zero bends count as no bend, so the track can stay on a single channel.
        if (vertices is { Count: > 0 } && vertices.Exists(v => Math.Abs(v.Semitones) > KeyTolerance))
        {
            // Ticks become note beats, so 960 ticks at one quarter per note beat adds 1 beat.
            bendAt = ticks => BendCurve.Offset(vertices,
                intoNoteBeats + ticks / (quartersPerNoteBeat * TicksPerQuarter));
        }
        track.Notes.Add(new ExportNote(key, velocity, start, end, bendAt, keyOffset));
    }

    public static byte[] Write(Song song, IReadOnlyList<ExportTrack> tracks, string title)
    {
        ArgumentNullException.ThrowIfNull(tracks);

        var chunks = new List<byte[]> { ConductorTrack(song, title) };
        foreach (var track in tracks) chunks.Add(NoteTrack(track));

        var bytes = new List<byte>(64);
        bytes.AddRange("MThd"u8.ToArray());
        AddUInt32(bytes, 6);
        AddUInt16(bytes, 1);                  // format 1
        // The track count includes the conductor track.
        AddUInt16(bytes, chunks.Count);
        AddUInt16(bytes, TicksPerQuarter);
        foreach (var chunk in chunks)
        {
            bytes.AddRange("MTrk"u8.ToArray());
            AddUInt32(bytes, (uint)chunk.Length);
            bytes.AddRange(chunk);
        }
        return bytes.ToArray();
    }

    // Format 1, track zero: the song's shape.
    private static byte[] ConductorTrack(Song? song, string title)
    {
        var events = new List<Event>();
        if (!string.IsNullOrWhiteSpace(title)) events.Add(Meta(0, 0x03, Text(title)));

        int bpm = song is { Bpm: > 0 } ? song.Bpm : 120;
        // At 120 bpm this is 500000 microseconds, written as 3 big-endian bytes.
        int micros = (int)Math.Round(60_000_000.0 / bpm);
        events.Add(Meta(0, 0x51, [(byte)(micros >> 16), (byte)(micros >> 8), (byte)micros]));

        int beatsPerBar = SongTiming.BeatsPerBar(song);
        int beatUnit = SongTiming.BeatUnit(song);
        int denominator = 0;
        while ((1 << denominator) < beatUnit) denominator++;
        // 96 / beatUnit is MIDI clocks per click, 24 for a quarter. 8 is thirty-seconds per
        // quarter.
        events.Add(Meta(0, 0x58, [(byte)beatsPerBar, (byte)denominator,
            (byte)Math.Max(1, 96 / beatUnit), 8]));

        return Encode(events);
    }

    private static byte[] NoteTrack(ExportTrack track)
    {
        var events = new List<Event> { Meta(0, 0x03, Text(track.Name)) };
        if (!track.NeedsMpe)
        {
            foreach (var n in track.Notes)
            {
                // Without bends everything goes on channel 1.
                events.Add(new Event(n.StartTick, 2, [(byte)(0x90 | 0), (byte)n.Key, (byte)n.Velocity]));
                events.Add(new Event(n.EndTick, 0, [(byte)(0x80 | 0), (byte)n.Key, 0x40]));
            }
            return Encode(events);
        }

        // The MPE zone in: channels 2 to 16, lower-zone manager on
        // channel 1, bend range at 48 semitones on every member.
        events.Add(new Event(0, 1, [0xB0, 101, 0]));
        events.Add(new Event(0, 1, [0xB0, 100, 6]));
        events.Add(new Event(0, 1, [0xB0, 6, 15]));
        for (int ch = 1; ch < 16; ch++)
        {
            byte status = (byte)(0xB0 | ch);
            // RPN 0 is bend sensitivity: 48 semitones, 0 cents. The parameter is selected before
            // the data entry.
            events.Add(new Event(0, 1, [status, 101, 0]));
            events.Add(new Event(0, 1, [status, 100, 0]));
            events.Add(new Event(0, 1, [status, 6, MpeBendRange]));
            events.Add(new Event(0, 1, [status, 38, 0]));
        }

        // Channel per note: a member not sounding at the time, preferring
        // the one idle longest; failing that, the one that frees first.
        var freeAt = new long[16];
        var lastUsed = new long[16];
        long serial = 0;
        foreach (var n in track.Notes)
        {
            int ch = -1;
            for (int c = 1; c < 16; c++)
                if (freeAt[c] <= n.StartTick && (ch < 0 || lastUsed[c] < lastUsed[ch])) ch = c;
            // When all members are busy, the channel that frees first is shared. Its notes then
            // share one bend.
            if (ch < 0)
            {
                ch = 1;
                for (int c = 2; c < 16; c++)
                    if (freeAt[c] < freeAt[ch]) ch = c;
            }
            freeAt[ch] = n.EndTick;
            lastUsed[ch] = ++serial;

            // The bend is sent at every note-on, even when it is zero, to reset whatever the
            // channel's last note left.
            int bend = BendValue(n.KeyOffset + (n.BendAt?.Invoke(0) ?? 0));
            events.Add(new Event(n.StartTick, 1, Bend(ch, bend)));
            events.Add(new Event(n.StartTick, 2, [(byte)(0x90 | ch), (byte)n.Key, (byte)n.Velocity]));
            if (n.BendAt is not null)
            {
                // Steps stop before the note-off, and only changed values are written.
                for (long d = BendStepTicks; n.StartTick + d < n.EndTick; d += BendStepTicks)
                {
                    int value = BendValue(n.KeyOffset + n.BendAt(d));
                    if (value != bend)
                    {
                        events.Add(new Event(n.StartTick + d, 3, Bend(ch, value)));
                        bend = value;
                    }
                }
            }
            events.Add(new Event(n.EndTick, 0, [(byte)(0x80 | ch), (byte)n.Key, 0x40]));
        }
        return Encode(events);
    }

    /// <summary>
    /// This is a 14-bit value centred on 8192 over ±48 semitones. One semitone gives 8192 + 171 =
    /// 8363, and +48 clamps to 16383.
    /// </summary>
    public static int BendValue(double semitones) =>
        Math.Clamp(8192 + (int)Math.Round(semitones / MpeBendRange * 8192.0), 0, 16383);

    /// <summary>
    /// Low 7 bits come first, then high 7 bits.
    /// </summary>
    private static byte[] Bend(int channel, int value) =>
        [(byte)(0xE0 | channel), (byte)(value & 0x7F), (byte)(value >> 7)];

    /// <summary>
    /// Rank orders events sharing a tick: -1 meta, 0 note-off, 1 controller or starting bend, 2
    /// note-on, 3 bend step.
    /// </summary>
    private readonly record struct Event(long Tick, int Rank, byte[] Data);

    private static Event Meta(long tick, int type, byte[] data)
    {
        var bytes = new List<byte> { 0xFF, (byte)type };
        bytes.AddRange(VarLen(data.Length));
        bytes.AddRange(data);
        return new Event(tick, -1, bytes.ToArray());
    }

    private static byte[] Encode(List<Event> events)
    {
        // Ties at a tick go by Rank, then by insertion order. Meta events come first, then
        // note-offs, then setup and starting bends, then note-ons, then later bend steps. A key
        // that ends and restarts on the same tick is released before it sounds again, and each
        // note starts at its own pitch.
        var ordered = events.Select((e, i) => (e, i))
                            .OrderBy(x => x.e.Tick).ThenBy(x => x.e.Rank).ThenBy(x => x.i)
                            .Select(x => x.e);
        var bytes = new List<byte>();
        long previous = 0;
        foreach (var e in ordered)
        {
            // Delta time caps at 28 bits; hours of silence, not a concern,
            // but the encoder should not lie.
            bytes.AddRange(VarLen((int)Math.Min((1 << 28) - 1, e.Tick - previous)));
            bytes.AddRange(e.Data);
            previous = e.Tick;
        }
        bytes.AddRange([0x00, 0xFF, 0x2F, 0x00]);
        return bytes.ToArray();
    }

    private static byte[] Text(string text)
    {
        // Capping at 127 keeps the length a single byte. Characters above 255 become '?'.
        var bytes = new byte[Math.Min(text.Length, 127)];
        for (int i = 0; i < bytes.Length; i++)
        {
            char c = text[i];
            bytes[i] = c < 256 ? (byte)c : (byte)'?';
        }
        return bytes;
    }

    /// <summary>
    /// These are big-endian 7-bit groups with the high bit set on all but the last. 960 gives 0x87
    /// 0x40.
    /// </summary>
    private static byte[] VarLen(int value)
    {
        var bytes = new List<byte> { (byte)(value & 0x7F) };
        while ((value >>= 7) > 0)
            bytes.Insert(0, (byte)((value & 0x7F) | 0x80));
        return bytes.ToArray();
    }

    private static void AddUInt32(List<byte> bytes, uint value)
    {
        bytes.Add((byte)(value >> 24));
        bytes.Add((byte)(value >> 16));
        bytes.Add((byte)(value >> 8));
        bytes.Add((byte)value);
    }

    private static void AddUInt16(List<byte> bytes, int value)
    {
        bytes.Add((byte)(value >> 8));
        bytes.Add((byte)value);
    }

    private static string Label(Channel channel) =>
        channel.CustomName.Length > 0 ? channel.CustomName : channel.Name;

    /// <summary>A file name for the export, from a song's name.</summary>
    public static string SuggestedFileName(string name)
    {
        string stem = string.IsNullOrWhiteSpace(name) ? "song" : name.Trim();
        foreach (char invalid in Path.GetInvalidFileNameChars())
            stem = stem.Replace(invalid, '-');
        return stem + ".mid";
    }
}
