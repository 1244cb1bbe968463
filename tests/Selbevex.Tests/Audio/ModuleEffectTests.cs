/*
 * Plays a 440 Hz note, or another pitch or source, for half a beat through one or more effect
 * devices. It renders the first bar and compares peaks and sample differences against the dry
 * note. `Play` routes everything through `ModuleCatalogTests.Through` and `Engine.RenderBar`, and
 * `Stock` builds a stock device and sets named controls before playing. The hall freeze test keeps
 * one graph across several bars so the effect's state carries over between them.
 */
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

/// <summary>The effects: stock, Hall, Korben, the legacy devices, the 4-tap echo and the TriggerFX mapping.</summary>
public class ModuleEffectTests
{
    /// <summary>A full-scale note (440 Hz unless given, or <paramref name="source"/>) over its first half beat, through the effects; the bar's left and right.</summary>
    private static (short[] L, short[] R) Play(ChainDevice? source, params ChainDevice[] effects) => Play(69, source, effects);

    private static (short[] L, short[] R) Play(float pitch, ChainDevice? source, params ChainDevice[] effects)
    {
        // Note at beat 0 lasting half a beat. At 120 bpm that is 0.25 s, so windows from frame
        // 20,000 on lie past the note's end.
        var (song, channel) = ModuleCatalogTests.Through(source ?? Engine.Tone(1), Engine.Notes((0, 0.5, pitch)), effects);
        return Engine.RenderBar(song, channel, 0);
    }

    private static ChainDevice Stock(Func<ModuleDefinition> build, params (string Control, float Value)[] settings)
    {
        var device = StockEffects.DeviceFrom(build());
        // `SetControl` returns false for a control it does not know. The assert reports the
        // control's name when that happens.
        foreach (var (control, value) in settings) Assert.True(StockEffects.SetControl(device, control, value), control);
        return device;
    }

    [Fact]
    public void Stock_effects_change_the_note_as_their_controls_say()
    {
        var dry = Play(null).L;
        // At Mix 0 the output must match the dry note sample for sample, not just roughly.
        Assert.Equal(dry, Play(null, Stock(StockEffects.BuildChorus, ("Mix", 0f))).L);
        Assert.NotEqual(dry, Play(null, Stock(StockEffects.BuildChorus, ("Mix", 1f))).L);
        // A note 30 dB over the threshold at 10:1 comes out near -27 dB once the gain has settled.
        Assert.InRange(Engine.Peak(Play(null, Stock(StockEffects.BuildCompressor, ("Threshold", -30f), ("Ratio", 10f), ("Attack", 0.001f))).L, 8_000, 11_000), 1_000, 2_000);
        Assert.Equal(dry, Play(null, Stock(StockEffects.BuildSaturator, ("Mix", 0f))).L);
        Assert.NotEqual(dry, Play(null, Stock(StockEffects.BuildSaturator, ("Drive", 1f))).L);
        // The reverb's tail sounds after the note only when it is mixed in.
        Assert.Equal(0, Engine.Peak(Play(null, Stock(StockEffects.BuildReverb, ("Mix", 0f))).L, 20_000, 40_000));
        Assert.True(Engine.Peak(Play(null, Stock(StockEffects.BuildReverb, ("Mix", 1f), ("Size", 1f))).L, 20_000, 40_000) > 300);

        // Stereo at width 0 folds a left-only note to the middle: both sides at half.
        var left = Engine.Tone(1);
        // Removes the tone's right output wire, so only the left side carries the note.
        left.Wires.RemoveAll(w => w.ToModuleId is null && w.ToPortId == "outR");
        var (l, r) = Play(left, Stock(StockEffects.BuildStereo, ("Width", 0f)));
        Assert.Equal(l, r);
        // Half of full scale is about 16,384, the level both sides should reach once width 0 folds
        // the note to the middle.
        Assert.InRange(Engine.Peak(l, 2_000, 10_000), 15_500, 17_000);

        // The legacy limiter's settings are the renderer's to apply: the graph passes the note.
        Assert.Equal(dry, Play(null, Stock(StockEffects.BuildLegacyLimiter, ("Ceiling", 0.5f), ("Staging", 1f))).L);
    }

    [Fact]
    public void The_hall_leaves_a_tail_as_its_mix_says()
    {
        ChainDevice Hall(float mix)
        {
            var device = HallModule.BuildDevice();
            // Each control is a component found by name whose "value" param holds its normalised
            // setting.
            device.Components.First(c => c.Name == "Mix").Params["value"] = mix;
            return device;
        }
        var dry = Play(null, Hall(0f)).L;
        Assert.InRange(Engine.Peak(dry, 2_000, 10_000), 30_000, 32_767);
        // At mix 0 nothing sounds after the note's end. The tail check below needs this silence as
        // its baseline.
        Assert.Equal(0, Engine.Peak(dry, 20_000, 60_000));
        Assert.True(Engine.Peak(Play(null, Hall(1f)).L, 20_000, 60_000) > 500, "the plate's tail");

        // Frozen with shimmer up, the held tail does not grow.
        var frozen = Hall(1f);
        frozen.Components.First(c => c.Name == "Shimmer").Params["value"] = 1f;
        var (song, channel) = ModuleCatalogTests.Through(Engine.Tone(1), Engine.Notes((0, 0.5, 69)), frozen);
        // One graph is reused for every bar below, so the reverb's buffers and the freeze state
        // carry from bar to bar.
        var graph = Engine.Graph(song, channel);
        Engine.RenderBar(song, channel, 0, graph);
        // Freeze turns on only after bar 0 has filled the tail. `held` is the first frozen bar's
        // peak, and bar 7, after five more bars, must not exceed it.
        frozen.Components.First(c => c.Name == "Freeze").Params["value"] = 1f;
        var held = Engine.Peak(Engine.RenderBar(song, channel, 1, graph).L, 0, Engine.Bar);
        for (var bar = 2; bar < 7; bar++) Engine.RenderBar(song, channel, bar, graph);
        Assert.True(Engine.Peak(Engine.RenderBar(song, channel, 7, graph).L, 0, Engine.Bar) <= held, "the frozen tail");
    }

    [Fact]
    public void Korben_splits_the_note_into_bands_that_solo_mute_and_take_inserts()
    {
        // An 880 Hz note, in the middle of the third band (400..1600 Hz).
        var korben = KorbenModule.CreateDevice();
        // MIDI 81 is 880 Hz. The window at frames 6,000..10,000 is inside the half-beat note.
        int Level() => Engine.Peak(Play(81, null, korben).L, 6_000, 10_000);
        var whole = Level();
        Assert.InRange(whole, 25_000, 36_000);
        Assert.True(KorbenModule.SetBandSolo(korben, 0, true));
        // With only the sub band soloed, the 880 Hz note loses more than nine-tenths of its level.
        Assert.True(Level() < whole / 10, "the sub band alone");
        // Each solo or mute is undone before the next check, so every level is measured against
        // the untouched device.
        Assert.True(KorbenModule.SetBandSolo(korben, 0, false));
        Assert.True(KorbenModule.SetBandMute(korben, 2, true));
        Assert.True(Level() < whole / 3, "the band holding the note muted");
        Assert.True(KorbenModule.SetBandMute(korben, 2, false));

        // Inserts a gain into the band holding the note. Muting that gain should silence the band
        // just as muting the band did.
        var inserted = KorbenModule.InsertIntoBand(korben, 2, StockEffects.BuildGain())!;
        Assert.True(StockEffects.SetControl(inserted, "Mute", 1f));
        Assert.True(Level() < whole / 3, "a muting gain inserted into the band");
        // The captured structure lists only the inserted device, by name.
        Assert.Equal([inserted.Name], KorbenModule.CaptureStructure(korben).Select(d => d.Name));
        Assert.True(KorbenModule.RemoveFromBand(korben, inserted.Id));
        // After removal the level returns to within 5% of the whole-band level.
        Assert.InRange(Level(), whole * 0.95, whole * 1.05);
    }

    [Fact]
    public void Legacy_effect_devices_change_the_note_by_their_amount()
    {
        var dry = Play(null).L;
        foreach (var (create, port, value) in new (Func<ChainDevice>, string, float)[]
                 {
                     (LegacyEffectModules.CreateBitCrushDevice, "amount", 1f), (LegacyEffectModules.CreateClipperDevice, "amount", 1f),
                     (LegacyEffectModules.CreateRateCrushDevice, "amount", 0.9f), (LegacyEffectModules.CreateFilterDevice, "amount", 0.999f),
                     (LegacyEffectModules.CreateFlangerDevice, "mix", 1f), (LegacyEffectModules.CreateChorusDevice, "mix", 1f),
                 })
        {
            var device = create();
            // Each legacy device's first component holds the amount or mix port. Setting it to 0
            // should pass the note with a peak difference under 300.
            device.Components[0].Params[port] = 0f;
            Assert.True(Difference(dry, Play(null, device).L) < 300, device.Name + " at 0 passes the note");
            device.Components[0].Params[port] = value;
            Assert.True(Difference(dry, Play(null, device).L) > 2_000, device.Name + " changes the note");
        }
    }

    [Fact]
    public void The_formant_filter_moves_a_saws_energy_to_its_vowels_formants()
    {
        // A 150 Hz saw: its 4th harmonic sits on the vowel A's first formant (600 Hz), its 11th between the second and third.
        var saw = Engine.Tone(1);
        saw.Components[0].Params["wave"] = 1f;
        var formant = Engine.Component(SynthEffectModules.FormantTypeId, ("vowel", 0f), ("mix", 1f));
        var device = new ChainDevice
        {
            Name = "Formant", Kind = ChainDeviceKind.Effect, Components = { formant },
            Wires = { Engine.Wire(null, "inL", formant, "inL"), Engine.Wire(formant, "outL", null, "outL") },
        };
        // 69 + 12·log2(150/440) is the MIDI pitch of 150 Hz.
        var pitch = 69 + 12 * MathF.Log2(150f / 440f);
        // 9600 frames: a whole number of the saw's periods.
        double At(short[] x, double hz) => Signals.Amplitude(x[2_000..11_600].Select(v => v / 32768f).ToArray(), hz, Engine.Rate);
        // 600 Hz is the 4th harmonic and 1,650 Hz the 11th. The filter has to raise this ratio
        // more than tenfold over the dry saw.
        double Ratio(short[] x) => At(x, 600) / At(x, 1_650);
        Assert.True(Ratio(Play(pitch, saw, device).L) > 10 * Ratio(Play(pitch, saw).L));
    }

    /// <summary>
    /// Largest absolute difference between matching samples. `Zip` stops at the shorter array.
    /// </summary>
    private static int Difference(short[] a, short[] b) => a.Zip(b, (x, y) => Math.Abs(x - y)).Max();

    [Fact]
    public void The_four_tap_echo_repeats_a_note_at_each_tap_and_level()
    {
        var echo = FourTapEchoModule.BuildDevice();
        void Set(string name, float value) => echo.Components.First(c => c.Name == name).Params["value"] = value;
        // Taps every quarter second (0.25 s of 0.01..1 s), at full, half, a quarter and off, no feedback.
        Set("Time", (0.25f - FourTapEchoModule.MinTimeSeconds) / (FourTapEchoModule.MaxTimeSeconds - FourTapEchoModule.MinTimeSeconds));
        Set("Feedback", 0f);
        (float Level, int At)[] taps = [(1f, 12_000), (0.5f, 24_000), (0.25f, 36_000), (0f, 48_000)];
        for (var k = 0; k < 4; k++) Set($"Tap {k + 1}", taps[k].Level);
        var (left, _) = Play(Engine.Tone(1), echo);
        Assert.InRange(Engine.Peak(left, 2_000, 10_000), 30_000, 32_767);
        foreach (var (level, at) in taps)
            Assert.InRange(Engine.Peak(left, at + 2_000, at + 10_000), 32_767 * level - 1_500, 32_767 * level + 1_500);
    }

    [Fact]
    public void Legacy_triggerfx_effects_map_to_their_native_slots()
    {
        Assert.Equal(("nrt.pitch", "TD3", -3f), Slot(0, 3));
        Assert.Equal(("nrt.ramp", "WIKI", (float)TfxSampleEffects.RampCurve.Wiki), Slot(43, 0));
        Assert.Equal(("nrt.gate", "TRN9", 12f), Slot(61, 12));
        Assert.Equal(0.5f, LegacyTriggerFxSlots.CreateSlot(3, 120, 60f)!.Params["ratio"]);
        Assert.Equal(2f, LegacyTriggerFxSlots.CreateSlot(3, 120, 60f, timeStretch: true)!.Params["ratio"]);
        Assert.Null(LegacyTriggerFxSlots.CreateSlot(99, 0));

        // Reduces a created slot to its module type, its code and its "param" value, so one tuple
        // comparison checks all three.
        static (string, string, float) Slot(int effect, int param)
        {
            var slot = LegacyTriggerFxSlots.CreateSlot(effect, param)!;
            return (slot.ModuleTypeId, slot.Code, slot.Params["param"]);
        }
    }
}
