/*
 * Exports a song and a single pattern to standard MIDI files and reads them back with a small
 * local parser. The checks cover the header, tempo, track names and note timing. The song test
 * adds a drum pattern looped by a clip on a child channel. The lead's bent notes are expected on
 * separate MPE member channels with rising bends, and the drums on channel 0 cut at each repeat.
 * File-name cleanup and the bend scale are checked at the end.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class MidiExportTests
{
    private sealed record ParsedTrack(string Name, List<(long Start, long End, int Channel, int Key, int Velocity)> Notes, List<(long Tick, int Channel, int Value)> Bends);

    /// <summary>A small standard MIDI file reader: header, tracks, running status, notes, bends and names.</summary>
    private static (int Format, int Division, List<ParsedTrack> Tracks, int Tempo) Parse(byte[] file)
    {
        int pos = 0;
        // U reads n bytes big-endian, and Var reads a variable-length quantity: 7 bits per byte,
        // with the high bit set when another byte follows. Both advance pos.
        int U(int n) { int v = 0; for (int i = 0; i < n; i++) v = (v << 8) | file[pos++]; return v; }
        int Var() { int v = 0; byte b; do { b = file[pos++]; v = (v << 7) | (b & 0x7F); } while ((b & 0x80) != 0); return v; }
        Assert.Equal("MThd", System.Text.Encoding.ASCII.GetString(file, 0, 4));
        pos = 4;
        Assert.Equal(6, U(4));
        var (format, count, division) = (U(2), U(2), U(2));
        var tracks = new List<ParsedTrack>();
        int tempo = 0;
        for (int t = 0; t < count; t++)
        {
            Assert.Equal("MTrk", System.Text.Encoding.ASCII.GetString(file, pos, 4));
            pos += 4;
            // The track length counts from after its own 4-byte length field, so end is an
            // absolute offset.
            int end = U(4) + pos;
            long tick = 0;
            int status = 0;
            var track = new ParsedTrack("", [], []);
            var open = new Dictionary<(int, int), (long, int)>();
            while (pos < end)
            {
                tick += Var();
                // A byte with the high bit set is a new status, and a data byte reuses the last
                // status (running status).
                if ((file[pos] & 0x80) != 0) status = file[pos++];
                if (status == 0xFF)
                {
                    // Meta events give a type and a length. Type 0x03 is the track name and 0x51
                    // is the 3-byte tempo in microseconds per quarter note.
                    int type = file[pos++], length = Var();
                    if (type == 0x03) track = track with { Name = System.Text.Encoding.Latin1.GetString(file, pos, length) };
                    if (type == 0x51) tempo = (file[pos] << 16) | (file[pos + 1] << 8) | file[pos + 2];
                    pos += length;
                    continue;
                }
                int kind = status & 0xF0, channel = status & 0x0F;
                // Program change (0xC0) and channel pressure (0xD0) have one data byte, and the
                // other channel messages have two.
                int a = file[pos++], b = kind is 0xC0 or 0xD0 ? 0 : file[pos++];
                // A note-on with velocity 0 falls through and closes the note, the same as a
                // note-off.
                if (kind == 0x90 && b > 0) open[(channel, a)] = (tick, b);
                else if (kind == 0x80 || kind == 0x90)
                {
                    var (start, velocity) = open[(channel, a)];
                    open.Remove((channel, a));
                    track.Notes.Add((start, tick, channel, a, velocity));
                }
                else if (kind == 0xE0) track.Bends.Add((tick, channel, a | (b << 7)));
            }
            // Every note opened in a track must be closed by the track's end.
            Assert.Empty(open);
            tracks.Add(track);
        }
        return (format, division, tracks, tempo);
    }

    [Fact]
    public void Midi_export_writes_a_file_a_reader_parses_back_to_the_songs_notes()
    {
        var song = SongFiles.Rich();
        var drums = new Pattern { Name = "Beat", LengthBars = 1, Notes = [new Note { Pitch = 36, StartBeats = 0, LengthBeats = 0.5, Velocity = 1 }, new Note { Pitch = 38, StartBeats = 3.5, LengthBeats = 1, Velocity = 0.5f }] };
        song.Patterns.Add(drums);
        song.Channels.Add(new Channel { Name = "Drums", ParentId = song.Channels[0].Id, Clips = [new LoopClip { PatternId = drums.Id, Bar = 1, LengthBars = 2 }] });

        var (format, division, tracks, tempo) = Parse(MidiExport.Song(song));
        // 960 ticks per quarter note. 468750 microseconds per quarter note is 60,000,000 / 468750
        // = 128 BPM. The three tracks are the song-named one, the lead and the drums.
        Assert.Equal((1, 960, 3, 468750), (format, division, tracks.Count, tempo));
        Assert.Equal(["Rich", "Lead", "Drums"], tracks.Select(t => t.Name));

        // The lead has a bent note, so every note gets its own MPE member channel and bends follow the curve.
        var lead = tracks[1];
        // At 960 ticks per beat, the first note lasts one beat and the second spans beats 2 to 3.
        Assert.Equal([(0L, 960L, 60, 102), (1920L, 2880L, 64, 127)], lead.Notes.Select(n => (n.Start, n.End, n.Key, n.Velocity)));
        Assert.All(lead.Notes, n => Assert.InRange(n.Channel, 1, 15));
        Assert.NotEqual(lead.Notes[0].Channel, lead.Notes[1].Channel);
        var bent = lead.Bends.Where(b => b.Channel == lead.Notes[1].Channel).ToList();
        Assert.Equal(8192, bent[0].Value);
        Assert.InRange(bent[^1].Value, MidiExport.BendValue(1.9), MidiExport.BendValue(2));
        // Bends start at the centre, 8192, finish near two semitones up and never fall along the
        // way.
        Assert.True(bent.Select(b => b.Value).SequenceEqual(bent.Select(b => b.Value).Order()));

        // The drums repeat over the two-bar clip from bar 1, cut at each repeat's end, on channel 1.
        Assert.Equal([(3840L, 4320L, 36), (7200L, 7680L, 38), (7680L, 8160L, 36), (11040L, 11520L, 38)],
            tracks[2].Notes.Select(n => (n.Start, n.End, n.Key)));
        Assert.All(tracks[2].Notes, n => Assert.Equal(0, n.Channel));
        Assert.Empty(tracks[2].Bends);

        var single = Parse(MidiExport.Pattern(song, drums));
        Assert.Equal(("Beat", 2), (single.Tracks[1].Name, single.Tracks[1].Notes.Count));
        Assert.Equal(("Rich.mid", "a-b.mid"), (MidiExport.SuggestedFileName(" Rich "), MidiExport.SuggestedFileName("a/b")));
        // One semitone sits 171 above the centre 8192, and 60 semitones saturate at the 14-bit
        // maximum 16383.
        Assert.Equal((8363, 16383), (MidiExport.BendValue(1), MidiExport.BendValue(60)));
    }
}
