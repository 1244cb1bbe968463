/*
 * Tests where the audio engine meets what hosts it: the imported-wavetable container, the audio
 * taps shared between a render thread and readers, gen.wavetable playing an imported table, the
 * worker query table that matches answers to the query set they were sent for, and external module
 * hosts with their bypass rules. AudioTaps and ExternalModules.Host are static and shared, so the
 * tests that touch them use fresh Guids, release their taps, or put the host back in a finally
 * block.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

public class HostSeamTests
{
    [Fact]
    public void An_imported_wavetable_encodes_and_decodes_to_its_tables()
    {
        // Three frames of 1024 little-endian floats, 4 bytes each: 12,288 bytes in all.
        var raw = new byte[3 * 1024 * 4];
        // Frame f holds f + 1 sine cycles per 1024 samples; the third frame is also inverted and
        // halved, so frames differ in both shape and level.
        for (var f = 0; f < 3; f++)
            for (var i = 0; i < 1024; i++)
                BinaryPrimitives.WriteSingleLittleEndian(raw.AsSpan((f * 1024 + i) * 4), (float)Math.Sin(2 * Math.PI * i * (f + 1) / 1024) * (f == 2 ? -0.5f : 1f));
        var packed = ImportedWavetableCodec.Compress(raw);
        // Smooth sines pack smaller than the raw bytes, and the packed form is recognised as
        // compressed.
        Assert.True(ImportedWavetableCodec.IsCompressed(packed) && packed.Length < raw.Length);
        Assert.Equal(raw, ImportedWavetableCodec.Decompress(packed));
        var table = ImportedWavetable.Read(packed)!;
        Assert.Equal(3, table.Frames.Length);
        // An exact float comparison, so reading the table loses nothing; index 100 of the third
        // frame is -0.5·sin(2π·3·100/1024).
        Assert.Equal(-0.5f * (float)Math.Sin(2 * Math.PI * 3 * 100 / 1024), table.Frames[2][100]);
        // A container from a later format is refused.
        packed[4] = 2;
        Assert.Null(ImportedWavetableCodec.Decompress(packed));
    }

    [Fact]
    public void A_tap_written_by_the_render_thread_is_read_back()
    {
        // Fresh ids keep this tap apart from any other test's taps in the shared AudioTaps state.
        var (channel, module) = (Guid.NewGuid(), Guid.NewGuid());
        var tap = AudioTaps.Request(channel, module, "outL+outR");
        var render = new Thread(() =>
        {
            // The render thread writes each block at its place in the stream; a second block jumps a gap.
            AudioTaps.EnterStream(1000);
            float[] left = [0.2f, 0.4f, 0.6f, 0.8f], right = [0f, 0f, 0.2f, 0.2f];
            // The module filter writes only this test's tap, and only while the thread feeds taps.
            foreach (var active in AudioTaps.Active.Where(t => t.Module == module && AudioTaps.ThreadFeeds))
            {
                // PositionOf(0) and PositionOf(6) place the blocks at stream positions 1000 and
                // 1006, leaving frames 1004 and 1005 unwritten.
                active.Write(AudioTaps.PositionOf(0), left, right);
                active.Write(AudioTaps.PositionOf(6), left, right);
            }
            AudioTaps.Exit();
        });
        // Join makes every write finish before the reads below.
        render.Start();
        render.Join();
        var read = new float[8];
        Assert.Equal(8, AudioTaps.Read(channel, module, "outL+outR", read));
        // The tap stores (L + R) / 2, so the blocks read 0.1, 0.2, 0.4, 0.5; the latest 8 frames,
        // 1002 to 1009, give 0.4, 0.5, then zeros for the gap, then the second block.
        Assert.Equal(new[] { 0.4f, 0.5f, 0f, 0f, 0.1f, 0.2f, 0.4f, 0.5f }, read);
        // Reading at stream position 1006 rather than at the newest frame still fills all six
        // frames.
        Assert.Equal(6, tap.CopyAt(read.AsSpan(0, 6), 1006));
        AudioTaps.Release([tap]);
        Assert.DoesNotContain(tap, AudioTaps.Active);
    }

    /// <summary>A one-voice <c>gen.wavetable</c> played by the notes, straight to the device's outputs.</summary>
    private static (ChainDevice Device, ModuleInstance Osc) Wavetable()
    {
        // One voice of the oscillator, its pitch wired from the notes and its one output wired to
        // both device outputs.
        var osc = Engine.Component("gen.wavetable", ("voices", 1f));
        var device = new ChainDevice
        {
            Name = "Wt", Kind = ChainDeviceKind.Instrument, MaxVoices = 1, Components = { osc },
            Wires = { Engine.Wire(null, "pitch", osc, "pitch"), Engine.Wire(osc, "out", null, "outL"), Engine.Wire(osc, "out", null, "outR") },
        };
        return (device, osc);
    }

    [Fact]
    public void A_gen_wavetable_sounds_its_imported_table_unless_bypassed()
    {
        var square = new byte[1024 * 4];
        for (var i = 0; i < 1024; i++) BinaryPrimitives.WriteSingleLittleEndian(square.AsSpan(i * 4), i < 512 ? 0.5f : -0.5f);
        var (device, osc) = Wavetable();
        var (song, channel) = Engine.Song(device, Engine.Notes((0, 4, 69)));
        // RenderBar gives 16-bit samples; dividing by 32768 brings them back to floats.
        float[] Play() => Engine.RenderBar(song, channel, 0).L.Select(s => s / 32768f).ToArray();
        osc.ImportedWavetable = square;
        // The second beat of the bar, clear of the note's onset; note 69 sounds at 440 Hz, so 1320
        // Hz is its third harmonic.
        var imported = Play().AsSpan(Engine.Beat, Engine.Beat);
        // A square's third harmonic is a third of its fundamental.
        Assert.InRange(Signals.Amplitude(imported, 1320, Engine.Rate) / Signals.Amplitude(imported, 440, Engine.Rate), 0.3, 0.37);
        // Clearing a designed recipe that was never there leaves the imported table sounding.
        WavetableDesign.Write(osc, null);
        Assert.Equal(imported.ToArray(), Play().AsSpan(Engine.Beat, Engine.Beat).ToArray());
        // With importedBypass set, the render must match one with no imported table at all, which
        // the last assertion checks.
        osc.Params["importedBypass"] = 1f;
        var bypassed = Play();
        osc.ImportedWavetable = null;
        Assert.Equal(Play(), bypassed);
    }

    [Fact]
    public void A_tap_on_a_component_reads_what_the_song_played_summed_over_its_voices()
    {
        var (device, osc) = Wavetable();
        // Four voices, so notes 69 (440 Hz) and 76 (659.26 Hz) both sound.
        device.MaxVoices = 4;
        var (song, channel) = Engine.Song(device, Engine.Notes((0, 4, 69), (0, 4, 76)));
        var address = TapAddresses.ComponentOutput(osc)!.Value;
        var tap = AudioTaps.Request(channel.Id, address.Module, address.Ports);
        // Taps are written only by a renderer with FeedsTaps set.
        var renderer = new NaiveSongRenderer(song, Engine.Rate, false) { FeedsTaps = true };
        renderer.Play(0);
        renderer.Render(new float[2 * Engine.Bar], Engine.Bar);
        var read = new float[Engine.Beat];
        // Reads the last beat of the tap, up to stream position Engine.Bar, to compare with the
        // last beat of the heard bar.
        Assert.Equal(read.Length, AudioTaps.Read(channel.Id, address.Module, address.Ports, read, Engine.Bar));
        // Both voices of the chord are in the tap, at the levels they have in the channel's output.
        var heard = Engine.RenderBar(song, channel, 0).L.Select(s => s / 32768f).ToArray();
        double Level(double hz) => Signals.Amplitude(read, hz, Engine.Rate) / Signals.Amplitude(heard.AsSpan(Engine.Bar - Engine.Beat), hz, Engine.Rate);
        // Each voice's tap-to-output ratio is the same within 5%, so both voices are in the tap at
        // their heard levels.
        Assert.InRange(Level(440) / Level(659.26), 0.95, 1.05);
        AudioTaps.Release([tap]);
    }

    [Fact]
    public void A_worker_query_round_trips_and_a_stale_answer_is_ignored()
    {
        var table = new WorkerQueryTable();
        var json = table.Next(["param:cutoff", "tap:scope", "meter:peak"]);
        Assert.Equal(["param:cutoff", "tap:scope", "meter:peak"], JsonSerializer.Deserialize<string[]>(json));
        // An unchanged query set yields an empty string: nothing new to send.
        Assert.Equal("", table.Next(["param:cutoff", "tap:scope", "meter:peak"]));
        var window = Enumerable.Range(0, 2048).Select(i => i / 2048f).ToArray();
        // Values carry three numbers per query in order: a present flag, then two values. Here
        // cutoff is present with 0.5 and 0.25, scope is present, and peak has a zero flag.
        table.Apply(new WorkerStatusPacket { QueryVersion = table.SentVersion, Values = [1, 0.5f, 0.25f, 1, 0, 0, 0, 0, 0], Taps = window });
        Assert.True(table.TryGet("param:cutoff", out var a, out var b));
        Assert.Equal((0.5f, 0.25f), (a, b));
        // The zero flag for meter:peak makes it absent.
        Assert.False(table.TryGet("meter:peak", out _, out _));
        var tail = new float[4];
        Assert.True(table.TryGetTap("tap:scope", tail));
        // The tap is read from the end of the window, so a 4-float buffer gets its last four
        // samples.
        Assert.Equal(window[^4..], tail);
        Assert.False(table.TryGetTap("param:cutoff", tail));

        // A new set is sent and answered; a late answer to the old set no longer lands.
        table.Next(["param:cutoff"]);
        table.Apply(new WorkerStatusPacket { QueryVersion = table.SentVersion, Values = [1, 7, 7] });
        // This answer has the previous version, so its values and taps are dropped; cutoff stays 7
        // and the peak meter stays absent.
        table.Apply(new WorkerStatusPacket { QueryVersion = table.SentVersion - 1, Values = [1, 9, 9, 1, 0, 0, 0, 0, 0], Taps = window });
        Assert.True(table.TryGet("param:cutoff", out a, out _) && a == 7);
        Assert.False(table.TryGet("meter:peak", out _, out _));
    }

    /// <summary>A host of the test's own: <c>vst3.half</c> scales its input by its gain; <c>vst3.broken</c> cannot be made here.</summary>
    private sealed class HalfHost : IExternalModuleHost
    {
        public static readonly ModuleDescriptor Half = new()
        {
            TypeId = "vst3.half",
            Ports =
            [
                new PortDescriptor { Id = "inL", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
                new PortDescriptor { Id = "inR", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
                new PortDescriptor { Id = "gain", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f },
                new PortDescriptor { Id = "outL", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
                new PortDescriptor { Id = "outR", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            ],
        };

        public string TypeIdPrefix => "vst3.";
        public string? FailureReason(string moduleTypeId, Guid instanceId) => moduleTypeId == "vst3.broken" ? "not installed" : null;
        /// <summary>
        /// "vst3.broken" is described like "vst3.half", so it is known to the registry and still
        /// fails at FailureReason.
        /// </summary>
        public ModuleDescriptor? Describe(string moduleTypeId) => moduleTypeId is "vst3.half" or "vst3.broken" ? Half : null;
        public IReadOnlyList<string> Available() => ["vst3.half"];
        public IExternalModuleNode Create(string moduleTypeId, Guid instanceId, object owner, double sampleRate, int maxBlockFrames, byte[] state) => new Node();

        private sealed class Node : IExternalModuleNode
        {
            private float _gain;
            public bool IsEffect => true;
            public int LatencySamples => 0;
            /// <summary>
            /// _gain starts at 0, so the halving below only happens if the engine sends the gain
            /// port's 0.5 default through SetParameter.
            /// </summary>
            public void SetParameter(string portId, float normalized) => _gain = portId == "gain" ? normalized : _gain;
            public void NoteOn(float pitch, float velocity, int frameOffset, Guid noteId) { }
            public void NoteOff(Guid noteId, int frameOffset) { }
            public void Process(float[] inL, float[] inR, int inOffset, float[] outL, float[] outR, int outOffset, int frames, double tempo, bool playing, long projectTimeSamples)
            {
                for (var i = 0; i < frames; i++) (outL[outOffset + i], outR[outOffset + i]) = (inL[inOffset + i] * _gain, inR[inOffset + i] * _gain);
            }
            public void Reset() { }
            public void Dispose() { }
        }
    }

    /// <summary>A note through a device of one component of the type; the bar's left.</summary>
    private static (short[] Left, ChainDevice Device) Through(string type)
    {
        var component = Engine.Component(type);
        var device = new ChainDevice
        {
            Kind = ChainDeviceKind.Effect, Components = { component },
            Wires = { Engine.Wire(null, "inL", component, "inL"), Engine.Wire(null, "inR", component, "inR"), Engine.Wire(component, "outL", null, "outL"), Engine.Wire(component, "outR", null, "outR") },
        };
        // The device sits after a level-1 tone playing a half-beat A.
        var (song, channel) = ModuleCatalogTests.Through(Engine.Tone(1), Engine.Notes((0, 0.5, 69)), device);
        return (Engine.RenderBar(song, channel, 0).L, device);
    }

    [Fact]
    public void An_external_hosts_modules_are_described_made_and_run_by_it_and_one_it_cannot_make_is_bypassed()
    {
        // The dry render comes before the host is set, as the reference for both the halved and
        // the bypassed cases.
        var (song, channel) = Engine.Song(Engine.Tone(1), Engine.Notes((0, 0.5, 69)));
        var dry = Engine.RenderBar(song, channel, 0).L;
        ExternalModules.Host = new HalfHost();
        try
        {
            Assert.Same(HalfHost.Half, ModuleRegistry.Find("vst3.half"));
            var (half, device) = Through("vst3.half");
            // Within 2 sixteen-bit steps of half the dry peak.
            Assert.InRange(Engine.Peak(half, 0, Engine.Bar), Engine.Peak(dry, 0, Engine.Bar) / 2 - 2, Engine.Peak(dry, 0, Engine.Bar) / 2 + 2);
            Assert.Null(device.BypassReason);

            var (broken, bypassed) = Through("vst3.broken");
            // A device whose module cannot be made passes its input through unchanged.
            Assert.Equal(dry, broken);
            Assert.Equal("not installed", bypassed.BypassReason);
        }
        finally
        {
            ExternalModules.Host = null;
        }
    }

    [Fact]
    public void A_device_holding_a_component_no_one_knows_is_bypassed_with_its_reason()
    {
        var (left, device) = Through("fx.nothing");
        // Near full 16-bit scale: the level-1 tone reaches the output unprocessed.
        Assert.True(Engine.Peak(left, 0, Engine.Bar) > 30_000);
        Assert.NotNull(device.BypassReason);
    }
}
