using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

[Collection(nameof(InstalledContent))]
public class DemoSongTests
{
    private const int Rate = 22_050;

    public static TheoryData<string> Songs => new() { "AdagioDnb", "Butterfly", "Cerebrum", "CerebrumLiquid", "Synth", "TooManyChords" };

    private static Song Build(string name) => name switch
    {
        "AdagioDnb" => AdagioDnbDemoSong.Build(),
        "Butterfly" => ButterflyDemoSong.Build(),
        "Cerebrum" => CerebrumDemoSong.Build(),
        "CerebrumLiquid" => CerebrumLiquidDemoSong.Build(),
        "Synth" => SynthDemoSong.Build(),
        _ => TooManyChordsDemoSong.Build(),
    };

    /// <summary>
    /// Each channel that holds clips, soloed, is heard through the renderer in the first bar it plays (the
    /// grand piano from a SoundFont the test installs as its content pack).
    /// </summary>
    [Theory]
    [MemberData(nameof(Songs))]
    public void A_demo_song_renders_every_channel_it_plays(string name)
    {
        ContentModules.InstalledLoader = (pack, _) => pack == BuiltInSoundFonts.YdpGrandPackId ? SoundFontTests.Sf2() : null;
        try
        {
            var song = Build(name);
            var silent = new List<string>();
            foreach (var channel in song.Channels.Where(c => c.Clips.Count > 0))
            {
                song.Channels.ForEach(c => c.IsSolo = c == channel);
                var renderer = new NaiveSongRenderer(song, Rate, false);
                var bar = channel.Clips.Min(c => song.Patterns.Find(p => p.Id == c.PatternId) is { Notes.Count: > 0 } p
                    ? c.Bar + (int)(p.Notes.Min(note => note.StartBeats) / 4) : c.Bar);
                renderer.Play(bar);
                var frames = 2 * renderer.BarFrames;
                var buffer = new float[2 * frames];
                renderer.Render(buffer, frames);
                if (Signals.Rms(buffer) < 1e-3) silent.Add($"{channel.Name} (bar {bar}: {Signals.Rms(buffer):g3})");
            }
            Assert.True(silent.Count == 0, string.Join("; ", silent));
        }
        finally
        {
            ContentModules.InstalledLoader = null;
            BuiltInSoundFonts.Forget();
        }
    }

    [Fact]
    public void The_dark_sample_bank_reads_its_embedded_samples()
    {
        var entries = TheDarkSampleBank.BuildEntries();
        Assert.Equal(["Dark Kick", "Dark Snare", "Dark Drone"], entries.Select(e => e.Name));
        foreach (var entry in entries)
        {
            var decoder = new Selbevex.Audio.WavPack.WavPackDecoder(entry.PcmWv);
            Assert.True(entry.SampleRate == 22_050 && decoder.SampleCount > 1000);
        }
        Assert.NotSame(entries[0], TheDarkSampleBank.BuildEntries()[0]);
    }

    /// <summary>The side chain the Cerebrum basses use: a pad keyed from a note on beat 1 ducks under it and comes back.</summary>
    [Fact]
    public void A_sidechain_device_ducks_under_its_key_and_releases()
    {
        var key = Engine.Notes((0, 0.5, 69));
        var (song, pad) = Engine.Song(Engine.Tone(1), Engine.Notes((0, 4, 57)), LegacyEffectModules.CreateSidechainDevice());
        var kick = new Channel { Name = "Key", Chain = { Engine.Tone(1) }, Clips = { new LoopClip { LengthBars = 4, PatternId = key.Id } } };
        kick.Wires = ChainMath.DefaultFlowWires(kick.Chain);
        song.Patterns.Add(key);
        song.Channels.Add(kick);
        pad.KeySourceChannelId = kick.Id;
        var renderer = new NaiveSongRenderer(song, Engine.Rate, false);
        renderer.Play(0);
        var buffer = new float[2 * Engine.Bar];
        renderer.Render(buffer, Engine.Bar);
        var left = Enumerable.Range(0, Engine.Bar).Select(i => buffer[2 * i]).ToArray();
        double Pad(int beat) => Signals.Amplitude(left.AsSpan(beat * Engine.Beat + 2000, Engine.Beat / 4), 220, Engine.Rate);
        // The key is a note at about a third of full scale, so it takes about a third off; by beat 2 it has released.
        Assert.InRange(Pad(0) / Pad(3), 0.5, 0.75);
        Assert.InRange(Pad(2) / Pad(3), 0.98, 1.02);
    }
}
