using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Tests.Audio;

/// <summary>The instrument picker, the modules' presets and panels, and the module store's catalogue.</summary>
public class ModuleCatalogTests
{
    /// <summary>One slot holding a decaying 440 Hz tone, for the sample players.</summary>
    internal sealed class OneSample : IWaveBankSampleSource
    {
        private readonly short[] _tone = Enumerable.Range(0, 12_000)
            .Select(i => (short)(20_000 * Math.Exp(-i / 4_000.0) * Math.Sin(2 * Math.PI * 440 * i / Engine.Rate))).ToArray();

        public bool TryGetSample(int slot, out short[] left, out short[] right, out int sampleRate)
        {
            (left, right, sampleRate) = (_tone, _tone, Engine.Rate);
            return true;
        }
    }

    /// <summary>A song whose channel plays the notes on the source and runs it through the effects in turn, wired as a chain is by default.</summary>
    internal static (Song Song, Channel Channel) Through(ChainDevice source, Pattern notes, params ChainDevice[] effects)
    {
        var (song, channel) = Engine.Song(source, notes);
        channel.Chain.AddRange(effects);
        channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
        return (song, channel);
    }

    /// <summary>
    /// The first frames of a device playing one note from the bar's start (left then right); an
    /// effect hears the note from a tone before it.
    /// </summary>
    internal static short[] Play(ChainDevice device, float pitch = 60, int frames = 4_800, GraphServices? services = null)
    {
        var effect = ModuleRegistry.UsesAudioInputBank(ModuleRegistry.WrapDevice(device));
        var (song, channel) = effect
            ? Through(Engine.Tone(1), Engine.Notes((0, 0.5, pitch)), device)
            : Engine.Song(device, Engine.Notes((0, 0.5, pitch)));
        var graph = new ChannelModuleGraph(channel, Engine.Rate, Engine.Bar, song.ModuleDefinitions, services, beatsPerBar: 4);
        graph.BeginBar(0, song.Patterns[0], channel.Clips[0]);
        var (l, r) = (new short[frames], new short[frames]);
        graph.RenderSpan(0, frames, l, r);
        return [.. l, .. r];
    }

    private static int Peak(short[] samples) => Engine.Peak(samples, 0, samples.Length);

    /// <summary>Every bound element names a component of the device and a value it has (a parameter or a port).</summary>
    private static void AssertBinds(string module, ModuleUiLayout layout, ChainDevice device)
    {
        Assert.True(ModuleUiMath.Matches(layout, device), module + ": panel targets the device");
        var bindings = layout.Elements.SelectMany(e => e.Targets.Select(t => (t.ComponentSlot, t.ParamId)).Prepend((e.ComponentSlot, e.ParamId)))
            .Where(b => b.ComponentSlot.Length > 0).ToList();
        Assert.NotEmpty(bindings);
        foreach (var (slot, param) in bindings)
        {
            var component = ModuleUiMath.ResolveComponent(device, slot);
            Assert.True(component is not null, $"{module}: {slot} binds no component");
            Assert.True(param.Length == 0 || component.Params.ContainsKey(param) || ModuleRegistry.Find(component)?.Ports.Any(p => p.Id == param) == true,
                $"{module}: {slot} has no {param}");
        }
    }

    [Fact]
    public void Every_picker_instrument_builds_its_parts_and_plays_a_note()
    {
        var services = new GraphServices { WaveBank = new OneSample() };
        foreach (var entry in InstrumentCatalog.All.Where(e => !e.IsEffect))
        {
            var definition = entry.BuildDefinition();
            var device = entry.BuildDevice();
            Assert.Equal(definition.Id, device.SourceDefinitionId);
            foreach (var preset in entry.BuildPresets?.Invoke() ?? [])
                Assert.Equal(PresetMath.ResolveTargetTypeId(device), preset.TargetTypeId);
            AssertBinds(entry.Name, entry.BuildUi(), device);
            // The SoundFont Player's voice waits for SoundFont decoding; its graph only is built here.
            if (entry.Name == "SoundFont Player") continue;
            // The kits play their first drum on the lowest note.
            var pitch = entry.Category == "Drums" ? 36 : 60;
            Assert.True(Peak(Play(device, pitch, services: services)) > 1_000, entry.Name + " plays");
        }

        // Freyja's DCO Vibrato at its default of zero leaves a held note's pitch alone after the LFO delay.
        var freyja = FreyjaModule.BuildDevice();
        freyja.MaxVoices = 1;
        var (song, channel) = Engine.Song(freyja, Engine.Notes((0, 4, 69)));
        var held = Engine.RenderBar(song, channel, 0).L;
        var hz = Enumerable.Range(3, 9).Select(w => Engine.Hz(held, w * 8_000, w * 8_000 + 8_000)).ToArray();
        Assert.True(hz.Max() < hz.Min() * 1.15, "Freyja without vibrato");
    }

    [Fact]
    public void Every_picker_effect_builds_its_parts_and_passes_a_note()
    {
        foreach (var entry in InstrumentCatalog.All.Where(e => e.IsEffect))
        {
            var device = entry.BuildDevice();
            Assert.Equal(entry.BuildDefinition().Id, device.SourceDefinitionId);
            AssertBinds(entry.Name, entry.BuildUi(), device);
            var (song, channel) = Through(Engine.Tone(1), Engine.Notes((0, 0.5, 69)), device);
            var (left, _) = Engine.RenderBar(song, channel, 0);
            Assert.True(Engine.Peak(left, 0, 24_000) > 1_000, entry.Name + " passes the note");
        }
    }

    /// <summary>Every instrument and effect that ships presets, with its device and panel.</summary>
    private static IEnumerable<(string Name, Func<ChainDevice> Device, List<Preset> Presets, Func<ModuleUiLayout> Ui)> PresetModules()
    {
        foreach (var source in StoreModuleSources.All)
            yield return (source.Name, () => Device(source.BuildGraph()), source.BuildPresets?.Invoke() ?? [], source.BuildUi);
        yield return ("Grrowl", BifrostModule.BuildDevice, BifrostPresets.BuildGrrowl(), BifrostUi.Build);
        yield return ("Cerebrum", CerebrumModule.BuildDevice, CerebrumPresets.BuildAll(), CerebrumUi.Build);
        yield return ("Nova", NovaModule.BuildDevice, NovaPresets.BuildAll(), NovaUi.Build);
        yield return ("OpStack", OpStackModule.BuildDevice, OpStackPresets.BuildAll(), OpStackUi.Build);
        yield return ("ChorusPoly", ChorusPolyModule.BuildDevice, ChorusPolyPresets.BuildAll(), ChorusPolyUi.Build);
        yield return ("GenesisFm", GenesisFmModule.BuildDevice, GenesisFmPresets.BuildAll(), GenesisFmUi.Build);
        yield return ("Chip", ChipModule.BuildDevice, ChipPresets.BuildAll(), ChipUi.Build);
        yield return ("Synth kit", SynthDrumKitModule.BuildDevice, SynthDrumKitPresets.BuildAll(), SynthDrumKitModule.BuildUi);
        yield return ("Korben", () => KorbenModule.CreateDevice(), [.. KorbenPresets.All], KorbenUi.Build);
        yield return ("YDP Grand", GrandPianoModule.BuildDevice, GrandPianoPresets.BuildAll(), GrandPianoUi.Build);
    }

    private static ChainDevice Device(ModuleDefinition definition)
    {
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        device.MaxVoices = definition.MaxVoices;
        return device;
    }

    [Fact]
    public void Each_module_takes_its_presets_which_change_its_sound_and_its_panel_binds()
    {
        foreach (var (name, build, presets, ui) in PresetModules())
        {
            var plain = build();
            AssertBinds(name, ui(), plain);
            Assert.NotEmpty(presets);
            var pitch = name == "Synth kit" ? 36 : 60;
            // The grand's voice waits for SoundFont decoding: its presets are applied, not heard.
            var heardAtAll = name != "YDP Grand";
            var before = Play(plain, pitch, 2_400);
            var heard = 0;
            for (var i = 0; i < presets.Count; i++)
            {
                var preset = presets[i];
                var device = build();
                PresetRestructure.Apply(device, preset, null);
                PresetMath.ApplyValues(device, preset);
                Assert.True(PresetMath.MatchesPreset(device, preset), $"{name}: {preset.Name} applies");
                // A sample of each bank is played: a preset that moves any value sounds different.
                if (!heardAtAll || i == 0 || (i - 1) % Math.Max(1, presets.Count / 4) != 0 || PresetMath.MatchesPreset(build(), preset)) continue;
                Assert.True(!before.SequenceEqual(Play(device, pitch, 2_400)), $"{name}: {preset.Name} sounds");
                heard++;
            }
            Assert.True(heard > 0 || !heardAtAll || presets.Count < 2, name + ": presets heard");
        }
    }

    [Fact]
    public void The_shared_voice_stages_scale_by_velocity_and_glide_between_notes()
    {
        // OpStack with its modulators and effects off plays a plain sine on one voice.
        ChainDevice Sine(float velocityDepth, float glide)
        {
            var device = OpStackModule.BuildDevice();
            device.MaxVoices = 1;
            foreach (var (name, value) in new[] { ("Op2 Depth", 0f), ("Chorus Mix", 0f), ("Reverb Mix", 0f), ("Velocity", velocityDepth), ("Glide", glide) })
                device.Components.First(c => c.Name == name).Params["value"] = value;
            return device;
        }
        short[] Render(ChainDevice device, params (double Start, float Pitch, float Velocity)[] notes)
        {
            var pattern = Engine.Notes(notes.Select(n => (n.Start, 1.0, n.Pitch)).ToArray());
            for (var i = 0; i < notes.Length; i++) pattern.Notes[i].Velocity = notes[i].Velocity;
            var (song, channel) = Engine.Song(device, pattern);
            return Engine.RenderBar(song, channel, 0).L;
        }

        // Full depth: a note at half velocity comes out at half the level of one at full.
        var loud = Engine.Peak(Render(Sine(1f, 0f), (0, 69, 1f)), 6_000, 12_000);
        Assert.InRange(Engine.Peak(Render(Sine(1f, 0f), (0, 69, 0.5f)), 6_000, 12_000), loud * 0.45, loud * 0.55);
        Assert.InRange(Engine.Peak(Render(Sine(0f, 0f), (0, 69, 0.5f)), 6_000, 12_000), loud * 0.95, loud * 1.05);

        // A 0.2 s glide from A4 up an octave passes between the two pitches and arrives.
        var slide = Render(Sine(0f, 0.1f), (0, 69, 1f), (1, 81, 1f));
        Assert.InRange(Engine.Hz(slide, 24_000 + 2_000, 24_000 + 4_000), 480, 840);
        Assert.InRange(Engine.Hz(slide, 24_000 + 14_000, 24_000 + 20_000), 870, 890);
    }

    [Fact]
    public void The_store_catalogue_builds_each_module_and_its_face_marks_its_controls()
    {
        foreach (var source in StoreModuleSources.All)
        {
            var graph = source.BuildGraph();
            Assert.Equal(source.DefinitionId, graph.Id);
            var face = StoreModuleFaces.For(source.DefinitionId);
            Assert.NotNull(face);
            var (marked, unresolved) = StoreModuleFaces.MarkedCopy(graph);
            Assert.True(unresolved.Count == 0, $"{source.Name}: {string.Join(", ", unresolved)}");
            Assert.Equal(face.Controls.Count, marked.Components.Sum(c => c.InPanelPorts.Count));
            Assert.Equal(source.TargetTypeId, StoreModuleSources.PanelFallback(source.TargetTypeId)!.TargetTypeId);
        }
        Assert.NotEmpty(StoreModuleSources.Image(BifrostUi.BannerAssetId)!.Value.Png);
        Assert.NotEmpty(StoreModuleSources.Image(FreyjaUi.BannerAssetId)!.Value.Png);
        Assert.All(EffectPreviewSources.All, clip => Assert.True(clip.Left.Length > 0 && clip.Left.Length == clip.Right.Length, clip.Name));
        var bank = PublishablePresetBanks.Named("grrowl")!;
        Assert.Equal(PresetMath.ResolveTargetTypeId(bank.BuildTarget()), bank.BuildPresets()[0].TargetTypeId);
    }
}
