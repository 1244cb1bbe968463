/*
 * Plays notes through a SoundFont player device fed from a SoundFont built byte by byte in Sf2,
 * and checks the built-in piano lookup against a content loader shared by the whole process. The
 * song tests attach the font to the song, point the player's SoundFont component at it by id,
 * render one bar with NaiveSongRenderer, and measure the left channel at the sample's pitch and at
 * its octave. The built-in test swaps ContentModules' loader and calls BuiltInSoundFonts.Forget
 * around its checks. Both are process-wide state, which is why the class joins a collection that
 * runs without parallelism.
 */
using System.Text;
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

/// <summary>Tests that set the installed-content loader, which is shared by the whole process.</summary>
[CollectionDefinition(nameof(InstalledContent), DisableParallelization = true)]
public sealed class InstalledContent;

[Collection(nameof(InstalledContent))]
public class SoundFontTests
{
    /// <summary>
    /// A one-preset SoundFont made here: a looped 441 Hz sine (100 samples a cycle at 44.1 kHz) on key 69.
    /// </summary>
    internal static byte[] Sf2()
    {
        // A RIFF chunk is a four-character id, a 32-bit length, the body, and a zero pad byte when
        // the body length is odd; the length counts the body without the pad.
        static byte[] Chunk(string id, byte[] body) =>
            [.. Encoding.ASCII.GetBytes(id), .. BitConverter.GetBytes(body.Length), .. body, .. body.Length % 2 == 1 ? new byte[1] : []];
        // A LIST chunk whose body is the list type followed by its chunks.
        static byte[] List(string type, params byte[][] chunks) => Chunk("LIST", [.. Encoding.ASCII.GetBytes(type), .. chunks.SelectMany(c => c)]);
        // Names are fixed 20-byte fields padded with zero bytes.
        static byte[] Name(string name) => Encoding.ASCII.GetBytes(name.PadRight(20, '\0'));
        static byte[] U16(params int[] values) => values.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray();
        static byte[] U32(params int[] values) => values.SelectMany(v => BitConverter.GetBytes((uint)v)).ToArray();
        const int length = 4000;
        // 4,000 samples of a sine with a 100-sample period at 20,000 (40 whole cycles), followed
        // by 46 zero samples.
        var samples = Enumerable.Range(0, length + 46).SelectMany(i => BitConverter.GetBytes((short)(i < length ? 20000 * Math.Sin(2 * Math.PI * i / 100) : 0))).ToArray();
        // A sample header holds the name, start 0, the end, a loop from 1,000 to the end, the
        // rate, the root key, then zeros and a type of 1; the EOS entry (end 0) gets zero for the
        // loop and the type. The loop from 1,000 to 4,000 spans exactly 30 periods, so it joins
        // without a jump.
        byte[] Sample(string name, int end, int rate, int key) =>
            [.. Name(name), .. U32(0, end, end == 0 ? 0 : 1000, end), .. U32(rate), (byte)key, 0, .. U16(0, end == 0 ? 0 : 1)];
        // The sfbk form holds INFO, the sample data, and the preset, instrument and sample
        // records, each record list closed by an EOP, EOI or EOS entry.
        var riff = Chunk("RIFF", [.. "sfbk"u8.ToArray(),
            .. List("INFO", Chunk("ifil", U16(2, 1)), Chunk("isng", Encoding.ASCII.GetBytes("EMU8000\0")), Chunk("INAM", Encoding.ASCII.GetBytes("Test\0\0"))),
            .. List("sdta", Chunk("smpl", samples)),
            .. List("pdta",
                Chunk("phdr", [.. Name("Sine"), .. U16(0, 0, 0), .. U32(0, 0, 0), .. Name("EOP"), .. U16(0, 0, 1), .. U32(0, 0, 0)]),
                Chunk("pbag", U16(0, 0, 1, 0)), Chunk("pmod", new byte[10]), Chunk("pgen", U16(41, 0, 0, 0)),
                Chunk("inst", [.. Name("Sine"), .. U16(0), .. Name("EOI"), .. U16(1)]),
                Chunk("ibag", U16(0, 0, 2, 0)), Chunk("imod", new byte[10]), Chunk("igen", U16(54, 1, 53, 0, 0, 0)),
                Chunk("shdr", [.. Sample("Sine", length, 44100, 69), .. Sample("EOS", 0, 0, 0)]))]);
        return riff;
    }

    [Fact]
    public void A_soundfont_player_plays_a_note_from_the_song_font_at_its_pitch()
    {
        var font = new SoundFontEntry { Id = Guid.NewGuid(), Name = "Sine", Data = Sf2() };
        var device = SoundFontPlayerModule.BuildDevice();
        // Binds the player's SoundFont component to the song's font by its Guid.
        device.Components.Find(c => c.ModuleTypeId == SoundFontModule.TypeId)!.SoundFontId = font.Id;
        // Key 69, the sample's root key, on beats 0–1, then key 81 on beats 2–3.
        var (song, _) = Engine.Song(device, Engine.Notes((0, 2, 69), (2, 2, 81)));
        song.SoundFonts.Add(font);
        var renderer = new NaiveSongRenderer(song, Engine.Rate, false);
        renderer.Play(0);
        var buffer = new float[2 * Engine.Bar];
        renderer.Render(buffer, Engine.Bar);
        var l = Enumerable.Range(0, Engine.Bar).Select(i => buffer[2 * i]).ToArray();
        // The middle of the first note, from half a beat in.
        var first = l.AsSpan(Engine.Beat / 2, Engine.Beat);
        Assert.True(Signals.Amplitude(first, 441, Engine.Rate) > 0.01);
        // The sample plays at its own 441 Hz, and its octave is at least ten times weaker.
        Assert.True(Signals.Amplitude(first, 441, Engine.Rate) > 10 * Signals.Amplitude(first, 882, Engine.Rate));
        // An octave up is the same sample bent twelve semitones.
        Assert.True(Signals.Amplitude(l.AsSpan(2 * Engine.Beat + Engine.Beat / 2, Engine.Beat), 882, Engine.Rate) > 0.01);
    }

    [Fact]
    public void A_damaged_song_font_leaves_its_voice_silent_and_the_song_playing()
    {
        // Only the first 200 bytes are kept, so the font cannot be read in full.
        var font = new SoundFontEntry { Id = Guid.NewGuid(), Name = "Damaged", Data = Sf2()[..200] };
        var player = SoundFontPlayerModule.BuildDevice();
        player.Components.Find(c => c.ModuleTypeId == SoundFontModule.TypeId)!.SoundFontId = font.Id;
        // A plain tone at key 57 (220 Hz) shares the song with the damaged font's channel, whose
        // pattern is moved over from a second song.
        var (song, _) = Engine.Song(Engine.Tone(1), Engine.Notes((0, 4, 57)));
        var (other, piano) = Engine.Song(player, Engine.Notes((0, 4, 69)));
        song.Channels.Add(piano);
        song.Patterns.Add(other.Patterns[0]);
        song.SoundFonts.Add(font);
        var renderer = new NaiveSongRenderer(song, Engine.Rate, false);
        renderer.Play(0);
        var buffer = new float[2 * Engine.Bar];
        renderer.Render(buffer, Engine.Bar);
        var l = Enumerable.Range(0, Engine.Bar).Select(i => buffer[2 * i]).ToArray();
        Assert.True(Signals.Amplitude(l, 220, Engine.Rate) > 0.01);
        // The tone still plays, while the font voice gives nothing at 441 Hz.
        Assert.True(Signals.Amplitude(l, 441, Engine.Rate) < 0.001);
        // The font was read once: whole bytes put in later are not parsed on the next note.
        font.Data = Sf2();
        renderer.Render(buffer, Engine.Bar);
        Assert.True(Signals.Amplitude(Enumerable.Range(0, Engine.Bar).Select(i => buffer[2 * i]).ToArray(), 441, Engine.Rate) < 0.001);
    }

    [Fact]
    public void The_built_in_piano_is_installed_only_while_its_pack_serves_it()
    {
        try
        {
            // Starts with no probe, no loader and no cached fonts.
            ContentModules.InstalledProbe = null;
            ContentModules.InstalledLoader = null;
            BuiltInSoundFonts.Forget();
            Assert.False(BuiltInSoundFonts.IsYdpGrandInstalled);
            Assert.Null(BuiltInSoundFonts.Resolve(BuiltInSoundFonts.YdpGrandPianoId));

            // Serves three bytes for the piano, so the pack is found but its data is not a
            // SoundFont.
            ContentModules.InstalledLoader = (pack, item) => pack == BuiltInSoundFonts.YdpGrandPackId && item == BuiltInSoundFonts.YdpGrandPianoId ? [1, 2, 3] : null;
            Assert.Null(BuiltInSoundFonts.Resolve(BuiltInSoundFonts.YdpGrandPianoId)); // damaged: not a SoundFont
            // Serves the valid test font for any item of the pack. Resolve now succeeds without a
            // Forget in between, so the damaged read just before did not stick.
            ContentModules.InstalledLoader = (pack, item) => pack == BuiltInSoundFonts.YdpGrandPackId ? Sf2() : null;
            Assert.True(BuiltInSoundFonts.IsYdpGrandInstalled);
            Assert.NotNull(BuiltInSoundFonts.Resolve(BuiltInSoundFonts.YdpGrandPianoId));
        }
        finally
        {
            // Restores the shared loader and cache for later tests.
            ContentModules.InstalledLoader = null;
            BuiltInSoundFonts.Forget();
        }
    }
}
