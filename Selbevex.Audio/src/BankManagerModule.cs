/*
 * Builds a fixed four-layer instrument as a module graph. Each layer has a wavetable oscillator
 * and a sound-font sampler, crossfaded by an equal-power blend, then shaped by level, pan, a
 * key/velocity zone and an amplitude envelope. All layers feed one shared multi-mode filter,
 * followed by chorus, delay, reverb and a stereo output gain. Build creates every layer's dials
 * first, then the shared controls and effect modules, then each layer's chain, then the shared
 * wiring, and finally appends glide and velocity stages and marks faces. A null module id on a
 * wire end names a port of the definition itself rather than a component.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

public static class BankManagerModule
{
	/// <summary>
	/// Fixed id, so every device built here carries the same SourceDefinitionId.
	/// </summary>
	public static readonly Guid DefinitionId = Guid.Parse("a1a10000-1000-4000-8000-000000000001");

	public const string Name = "Bank Manager";

	/// <summary>
	/// AddLayerDials and BuildLayer index LayerNames by layer index, so raising this above the four
	/// names throws IndexOutOfRangeException.
	/// </summary>
	public const int LayerCount = 4;

	public const int DefaultVoices = 8;

	/// <summary>
	/// The Tune wire maps a 0..1 dial onto -24..+24, so the default 0.5 gives 0 semitones. The same
	/// value is also the upper bound of the shared Key Fade range.
	/// </summary>
	public const float TuneSemisMax = 24f;

	/// <summary>
	/// Divided by 100 before use on the pitch port, so a Detune dial at 1 adds 0.5 to pitch, which
	/// is 50 cents of a semitone.
	/// </summary>
	public const float DetuneCentsMax = 50f;

	/// <summary>
	/// The cutoff dial spans 60..18000 Hz, and its default of 1 lands on 18000 Hz, leaving the
	/// filter open.
	/// </summary>
	public const float FilterCutoffMinHz = 60f;

	public const float FilterCutoffMaxHz = 18000f;

	/// <summary>
	/// The resonance dial's default of 0.05 maps to 0.5 + 0.05 × 7.5 = 0.875.
	/// </summary>
	public const float FilterResMin = 0.5f;

	public const float FilterResMax = 8f;

	/// <summary>
	/// Every envelope time wire scales onto 0..12 s. Dial defaults are chosen to match the Adsr
	/// params: 1/6000 × 12 = 0.002 s, 2/60 × 12 = 0.4 s and 0.025 × 12 = 0.3 s.
	/// </summary>
	public const float MaxEnvSeconds = 12f;

	/// <summary>
	/// The filter envelope amount is wired onto cutoff across -12000..+12000 Hz. That cutoff port
	/// also receives the cutoff dial and the key track wire.
	/// </summary>
	public const float FilterEnvSweepHz = 12000f;

	/// <summary>
	/// Supplies the name prefix for each layer, so its length must stay at least LayerCount.
	/// </summary>
	public static readonly string[] LayerNames = ["A", "B", "C", "D"];

	/// <summary>
	/// Reads the factory table list on every access. Each Wave dial scales onto 0..TableCount-1, so
	/// the dial's full travel spans every table index.
	/// </summary>
	public static int TableCount => WavetableModules.FactoryTableNames.Count;

	/// <summary>
	/// Produces a runnable device from a freshly built definition rather than a cached one.
	/// </summary>
	public static ChainDevice BuildDevice()
	{
		var definition = Build();
		var device = ModuleRegistry.DeviceFromDefinition(definition);
		// Links the device back to this definition's fixed id and sets its polyphony to the
		// default of 8.
		device.SourceDefinitionId = definition.Id;
		device.MaxVoices = DefaultVoices;
		return device;
	}

	/// <summary>
	/// Assembles components and wires into a new definition each call. Ids are taken from
	/// components before wiring, so every component exists before a wire references it.
	/// </summary>
	public static ModuleDefinition Build()
	{
		var definition = new ModuleDefinition
		{
			Id = DefinitionId,
			Name = Name,
			MaxVoices = DefaultVoices,
		};

		// Layer dials are created up front and handed to BuildLayer later, which lets the dial
		// columns sit at the left of the editor ahead of the shared controls.
		var layers = new LayerDials[LayerCount];
		for (var index = 0; index < LayerCount; ++index)
		{
			layers[index] = AddLayerDials(definition, index);
		}

		// Shared controls stack in one column at this x. Each row sits 40 units below the
		// previous, starting at y 20.
		const float coreX = 820f;
		var keyFade = Dial("Key Fade", 0f, coreX, 20f);
		var velFade = Dial("Vel Fade", 0f, coreX, 60f);
		definition.Components.Add(keyFade);
		definition.Components.Add(velFade);

		// Four steps with labels LP, HP, BP and Notch. The default of 0 selects the first label.
		var kind = Selector("Filter Kind", 0f, 4, coreX, 100f, "LP", "HP", "BP", "Notch");
		var cutoff = Dial("Cutoff", 1f, coreX, 140f);
		var resonance = Dial("Resonance", 0.05f, coreX, 180f);
		var keyTrack = Dial("Key Track", 0f, coreX, 220f);
		var filterEnv = Dial("Filter Env", 0f, coreX, 260f);
		foreach (var component in new[] { kind, cutoff, resonance, keyTrack, filterEnv })
		{
			definition.Components.Add(component);
		}

		// These dials drive the mod envelope's times and sustain through the wires below, not the
		// Adsr's own params.
		var modAttack = Dial("Mod Attack", 1f / 6000f, coreX, 300f);
		var modDecay = Dial("Mod Decay", 2f / 60f, coreX, 340f);
		var modSustain = Dial("Mod Sustain", 0f, coreX, 380f);
		var modRelease = Dial("Mod Release", 0.025f, coreX, 420f);
		foreach (var component in new[] { modAttack, modDecay, modSustain, modRelease })
		{
			definition.Components.Add(component);
		}

		var chorusMix = Dial("Chorus Mix", 0f, coreX, 460f);
		// With the 0.001..2 s wire range, the default 0.19 gives about 0.001 + 0.19 × 1.999 ≈
		// 0.381 s.
		var delayTime = Dial("Delay Time", 0.19f, coreX, 500f);
		var delayFeedback = Dial("Delay Feedback", 0.3f, coreX, 540f);
		var delayMix = Dial("Delay Mix", 0f, coreX, 580f);
		var reverbSize = Dial("Reverb Size", 0.5f, coreX, 620f);
		var reverbMix = Dial("Reverb Mix", 0.15f, coreX, 660f);
		foreach (var component in new[] { chorusMix, delayTime, delayFeedback, delayMix, reverbSize, reverbMix })
		{
			definition.Components.Add(component);
		}

		var outputLevel = Dial("Output Level", 0.3f, coreX, 700f);
		definition.Components.Add(outputLevel);

		// Shared stereo input for all layers: each layer's Out L/R wires into its inL/inR, and the
		// effect chain starts here.
		var outputFilter = new ModuleInstance
		{
			ModuleTypeId = "fx.multifilter",
			Name = "Filter",
			EditorX = coreX + 400f,
			EditorY = 100f,
		};
		definition.Components.Add(outputFilter);

		// Its fixed params equal what the mod dial defaults map to, so both describe the same
		// envelope shape.
		var modEnv = Adsr("Mod Env", coreX + 400f, 300f, 0.002f, 0.4f, 0f, 0.3f);
		definition.Components.Add(modEnv);
		// Multiplies the mod envelope by the Filter Env amount before it reaches cutoff.
		var filterEnvGain = Mul("Filter Env Gain", coreX + 560f, 300f);
		// Multiplies note pitch by the Key Track amount.
		var keyTrackGain = Mul("Key Track Gain", coreX + 560f, 360f);
		definition.Components.Add(filterEnvGain);
		definition.Components.Add(keyTrackGain);

		var chorus = new ModuleInstance
		{
			ModuleTypeId = "fx.chorus",
			Name = "Chorus",
			EditorX = coreX + 720f,
			EditorY = 100f,
		};
		var delay = new ModuleInstance
		{
			ModuleTypeId = "fx.delay",
			Name = "Delay",
			EditorX = coreX + 880f,
			EditorY = 100f,
		};
		var reverb = new ModuleInstance
		{
			ModuleTypeId = "fx.reverb2",
			Name = "Reverb",
			EditorX = coreX + 1040f,
			EditorY = 100f,
		};
		definition.Components.Add(chorus);
		definition.Components.Add(delay);
		definition.Components.Add(reverb);

		var outputGainLeft = Mul("Output Gain L", coreX + 1200f, 100f);
		var outputGainRight = Mul("Output Gain R", coreX + 1200f, 140f);
		definition.Components.Add(outputGainLeft);
		definition.Components.Add(outputGainRight);

		// Runs after keyFade, velFade and outputFilter exist, because every layer wires into those
		// shared components.
		for (var index = 0; index < LayerCount; ++index)
		{
			BuildLayer(definition, index, layers[index], keyFade, velFade, outputFilter);
		}

		// control → filter
		definition.Wires.Add(Wire(kind.Id, "out", outputFilter.Id, "kind"));
		// Cutoff and resonance dials are rescaled onto physical ranges here. The filter kind
		// selector is passed through unscaled.
		definition.Wires.Add(Wire(cutoff.Id, "out", outputFilter.Id, "cutoff", FilterCutoffMinHz, FilterCutoffMaxHz));
		definition.Wires.Add(Wire(resonance.Id, "out", outputFilter.Id, "resonance", FilterResMin, FilterResMax));

		// mod envelope
		definition.Wires.Add(Wire(null, "gate", modEnv.Id, "gate"));
		definition.Wires.Add(Wire(null, "trigger", modEnv.Id, "trigger"));
		definition.Wires.Add(Wire(modAttack.Id, "out", modEnv.Id, "attack", 0f, MaxEnvSeconds));
		definition.Wires.Add(Wire(modDecay.Id, "out", modEnv.Id, "decay", 0f, MaxEnvSeconds));
		definition.Wires.Add(Wire(modSustain.Id, "out", modEnv.Id, "sustain", 0f, 1f));
		definition.Wires.Add(Wire(modRelease.Id, "out", modEnv.Id, "release", 0f, MaxEnvSeconds));
		definition.Wires.Add(Wire(modEnv.Id, "out", filterEnvGain.Id, "a"));
		definition.Wires.Add(Wire(filterEnv.Id, "out", filterEnvGain.Id, "b", 0f, 1f));
		// A Filter Env dial at 0 zeroes this product, so the envelope then sweeps nothing.
		definition.Wires.Add(Wire(filterEnvGain.Id, "out", outputFilter.Id, "cutoff", -FilterEnvSweepHz, FilterEnvSweepHz));

		// Pitch is scaled 0..1 and multiplied by the Key Track dial, then mapped to ±8000 Hz on
		// cutoff. Both default dials leave this at zero.
		definition.Wires.Add(Wire(null, "pitch", keyTrackGain.Id, "a", 0f, 1f));
		definition.Wires.Add(Wire(keyTrack.Id, "out", keyTrackGain.Id, "b", 0f, 1f));
		definition.Wires.Add(Wire(keyTrackGain.Id, "out", outputFilter.Id, "cutoff", -8000f, 8000f));

		// effect chain
		definition.Wires.Add(Wire(outputFilter.Id, "outL", chorus.Id, "inL"));
		definition.Wires.Add(Wire(outputFilter.Id, "outR", chorus.Id, "inR"));
		definition.Wires.Add(Wire(chorusMix.Id, "out", chorus.Id, "mix", 0f, 1f));
		definition.Wires.Add(Wire(chorus.Id, "outL", delay.Id, "inL"));
		definition.Wires.Add(Wire(chorus.Id, "outR", delay.Id, "inR"));
		definition.Wires.Add(Wire(delayTime.Id, "out", delay.Id, "time", 0.001f, 2f));
		// Feedback is capped at 0.95 by the wire range.
		definition.Wires.Add(Wire(delayFeedback.Id, "out", delay.Id, "feedback", 0f, 0.95f));
		definition.Wires.Add(Wire(delayMix.Id, "out", delay.Id, "mix", 0f, 1f));
		definition.Wires.Add(Wire(delay.Id, "outL", reverb.Id, "inL"));
		definition.Wires.Add(Wire(delay.Id, "outR", reverb.Id, "inR"));
		definition.Wires.Add(Wire(reverbSize.Id, "out", reverb.Id, "size", 0f, 1f));
		definition.Wires.Add(Wire(reverbMix.Id, "out", reverb.Id, "mix", 0f, 1f));
		// Both channels use the same Output Level dial. Its default of 0.3 multiplies each reverb
		// output by 0.3.
		definition.Wires.Add(Wire(reverb.Id, "outL", outputGainLeft.Id, "a"));
		definition.Wires.Add(Wire(outputLevel.Id, "out", outputGainLeft.Id, "b", 0f, 1f));
		definition.Wires.Add(Wire(reverb.Id, "outR", outputGainRight.Id, "a"));
		definition.Wires.Add(Wire(outputLevel.Id, "out", outputGainRight.Id, "b", 0f, 1f));
		definition.Wires.Add(Wire(outputGainLeft.Id, "out", null, "outL"));
		definition.Wires.Add(Wire(outputGainRight.Id, "out", null, "outR"));

		// Glide and velocity stages are appended after the main graph, with their dials continuing
		// the shared column at y 740 and 780.
		SynthVoiceParts.AppendGlideStage(definition, coreX, 740f, coreX + 1360f, 20f);
		SynthVoiceParts.AppendVelocityStage(definition, 0.8f, coreX, 780f, coreX + 1360f, 120f);

		// Runs last, after all components and wires are in place.
		StoreModuleFaces.Mark(definition);

		return definition;
	}

	/// <summary>
	/// Each layer's dials form a column 200 units wide, at x = 20 + index × 200, so layer D sits at
	/// 620. Only layer A gets a nonzero default level, so a fresh bank sounds a single layer.
	/// </summary>
	private static LayerDials AddLayerDials(ModuleDefinition definition, int index)
	{
		var prefix = LayerNames[index] + " ";
		var x = 20f + index * 200f;
		const float defaultLevel = 0.75f;
		var level = Dial(prefix + "Level", index == 0 ? defaultLevel : 0f, x, 20f);
		var pan = Dial(prefix + "Pan", 0.5f, x, 60f);
		var source = Dial(prefix + "Source", 0f, x, 100f);
		var wave = Dial(prefix + "Wave", 0f, x, 140f);
		var tone = Dial(prefix + "Tone", 0.5f, x, 180f);
		var tune = Dial(prefix + "Tune", 0.5f, x, 220f);
		var detune = Dial(prefix + "Detune", 0f, x, 260f);
		var lowKey = Dial(prefix + "Low Key", 0f, x, 300f);
		// The key range defaults span 0..1, which the zone wires map to keys 0..127, covering
		// every key. Velocity likewise defaults to the full 0..1 range.
		var highKey = Dial(prefix + "High Key", 1f, x, 340f);
		var lowVel = Dial(prefix + "Low Vel", 0f, x, 380f);
		var highVel = Dial(prefix + "High Vel", 1f, x, 420f);
		var attack = Dial(prefix + "Attack", 1f / 6000f, x, 460f);
		var decay = Dial(prefix + "Decay", 2f / 24f, x, 500f);
		var sustain = Dial(prefix + "Sustain", 0.8f, x, 540f);
		var release = Dial(prefix + "Release", 0.025f, x, 580f);
		foreach (var component in new[] { level, pan, source, wave, tone, tune, detune, lowKey, highKey, lowVel, highVel, attack, decay, sustain, release })
		{
			definition.Components.Add(component);
		}

		return new(level, pan, source, wave, tone, tune, detune, lowKey, highKey, lowVel, highVel, attack, decay, sustain, release);
	}

	/// <summary>
	/// Creates one layer's audio chain, wires its dials in, and ends by feeding the shared filter.
	/// Layers are offset diagonally by index so their editor blocks do not overlap.
	/// </summary>
	private static void BuildLayer(ModuleDefinition definition, int index, LayerDials dials, ModuleInstance keyFade, ModuleInstance velFade, ModuleInstance filter)
	{
		var prefix = LayerNames[index] + " ";
		var baseX = 1200f + index * 40f;
		var baseY = 900f + index * 260f;

		var osc = new ModuleInstance
		{
			ModuleTypeId = "gen.wavetable",
			Name = prefix + "Osc",
			EditorX = baseX,
			EditorY = baseY,
		};
		// Loads the built-in grand piano sound font at preset 0. The font item below also feeds
		// its font port.
		var sampler = new ModuleInstance
		{
			ModuleTypeId = "gen.soundfont",
			Name = prefix + "Sampler",
			EditorX = baseX,
			EditorY = baseY + 60f,
			SoundFontId = BuiltInSoundFonts.YdpGrandPianoId,
		};
		sampler.Params["preset"] = 0f;
		var font = new ModuleInstance
		{
			ModuleTypeId = "content.item",
			Name = prefix + "Font",
			EditorX = baseX - 160f,
			EditorY = baseY + 60f,
		};
		// The Source dial crossfades between the two sources: outA scales the oscillator and outB
		// scales the sampler.
		var sourceBlend = new ModuleInstance
		{
			ModuleTypeId = "math.equalpower",
			Name = prefix + "Source Blend",
			EditorX = baseX + 160f,
			EditorY = baseY + 30f,
		};
		var panBlend = new ModuleInstance
		{
			ModuleTypeId = "math.equalpower",
			Name = prefix + "Pan Blend",
			EditorX = baseX + 160f,
			EditorY = baseY + 120f,
		};
		var oscLeft = Mul(prefix + "Osc L", baseX + 320f, baseY);
		var oscRight = Mul(prefix + "Osc R", baseX + 320f, baseY + 30f);
		var samplerLeft = Mul(prefix + "Sampler L", baseX + 320f, baseY + 60f);
		var samplerRight = Mul(prefix + "Sampler R", baseX + 320f, baseY + 90f);
		var zone = new ModuleInstance
		{
			ModuleTypeId = "util.zone",
			Name = prefix + "Zone",
			EditorX = baseX + 160f,
			EditorY = baseY + 180f,
		};
		var envelope = Adsr(prefix + "Env", baseX + 160f, baseY + 220f, 0.002f, 1f, 0.8f, 0.3f);
		var zoneEnv = Mul(prefix + "Zone Env", baseX + 480f, baseY + 180f);
		var levelLeft = Mul(prefix + "Level L", baseX + 480f, baseY);
		var levelRight = Mul(prefix + "Level R", baseX + 480f, baseY + 30f);
		var panLeft = Mul(prefix + "Pan L", baseX + 640f, baseY);
		var panRight = Mul(prefix + "Pan R", baseX + 640f, baseY + 30f);
		var outLeft = Mul(prefix + "Out L", baseX + 800f, baseY);
		var outRight = Mul(prefix + "Out R", baseX + 800f, baseY + 30f);
		foreach (var component in new[] { osc, sampler, font, sourceBlend, panBlend, oscLeft, oscRight, samplerLeft, samplerRight, zone, envelope, zoneEnv, levelLeft, levelRight, panLeft, panRight, outLeft, outRight })
		{
			definition.Components.Add(component);
		}

		// Three wires target the oscillator's pitch port: note pitch, Tune (±24) and Detune
		// (0..0.5).
		definition.Wires.Add(Wire(null, "pitch", osc.Id, "pitch"));
		definition.Wires.Add(Wire(dials.Wave.Id, "out", osc.Id, "table", 0f, TableCount - 1));
		definition.Wires.Add(Wire(dials.Tone.Id, "out", osc.Id, "position", 0f, 1f));
		definition.Wires.Add(Wire(dials.Tune.Id, "out", osc.Id, "pitch", -TuneSemisMax, TuneSemisMax));
		definition.Wires.Add(Wire(dials.Detune.Id, "out", osc.Id, "pitch", 0f, DetuneCentsMax / 100f));
		definition.Wires.Add(Wire(null, "pitch", sampler.Id, "pitch"));
		definition.Wires.Add(Wire(null, "gate", sampler.Id, "gate"));
		definition.Wires.Add(Wire(null, "trigger", sampler.Id, "trigger"));
		definition.Wires.Add(Wire(null, "velocity", sampler.Id, "velocity"));
		definition.Wires.Add(Wire(dials.Tone.Id, "out", sampler.Id, "tone", 0f, 1f));
		// The sampler takes Tune on its own tune port, and it receives no Detune wire.
		definition.Wires.Add(Wire(dials.Tune.Id, "out", sampler.Id, "tune", -TuneSemisMax, TuneSemisMax));
		definition.Wires.Add(Wire(font.Id, "out", sampler.Id, "font"));
		definition.Wires.Add(Wire(dials.Source.Id, "out", sourceBlend.Id, "in", 0f, 1f));
		definition.Wires.Add(Wire(osc.Id, "outL", oscLeft.Id, "a"));
		definition.Wires.Add(Wire(sourceBlend.Id, "outA", oscLeft.Id, "b"));
		definition.Wires.Add(Wire(osc.Id, "outR", oscRight.Id, "a"));
		definition.Wires.Add(Wire(sourceBlend.Id, "outA", oscRight.Id, "b"));
		definition.Wires.Add(Wire(sampler.Id, "outL", samplerLeft.Id, "a"));
		definition.Wires.Add(Wire(sourceBlend.Id, "outB", samplerLeft.Id, "b"));
		definition.Wires.Add(Wire(sampler.Id, "outR", samplerRight.Id, "a"));
		definition.Wires.Add(Wire(sourceBlend.Id, "outB", samplerRight.Id, "b"));

		// The zone compares note pitch and velocity with this layer's ranges, using the shared Key
		// Fade and Vel Fade amounts for the edges.
		definition.Wires.Add(Wire(null, "pitch", zone.Id, "pitch"));
		definition.Wires.Add(Wire(null, "velocity", zone.Id, "velocity"));
		definition.Wires.Add(Wire(dials.LowKey.Id, "out", zone.Id, "loKey", 0f, 127f));
		definition.Wires.Add(Wire(dials.HighKey.Id, "out", zone.Id, "hiKey", 0f, 127f));
		definition.Wires.Add(Wire(dials.LowVel.Id, "out", zone.Id, "loVel", 0f, 1f));
		definition.Wires.Add(Wire(dials.HighVel.Id, "out", zone.Id, "hiVel", 0f, 1f));
		definition.Wires.Add(Wire(keyFade.Id, "out", zone.Id, "keyFade", 0f, TuneSemisMax));
		definition.Wires.Add(Wire(velFade.Id, "out", zone.Id, "velFade", 0f, 1f));

		definition.Wires.Add(Wire(null, "gate", envelope.Id, "gate"));
		definition.Wires.Add(Wire(null, "trigger", envelope.Id, "trigger"));
		definition.Wires.Add(Wire(dials.Attack.Id, "out", envelope.Id, "attack", 0f, MaxEnvSeconds));
		definition.Wires.Add(Wire(dials.Decay.Id, "out", envelope.Id, "decay", 0f, MaxEnvSeconds));
		definition.Wires.Add(Wire(dials.Sustain.Id, "out", envelope.Id, "sustain", 0f, 1f));
		definition.Wires.Add(Wire(dials.Release.Id, "out", envelope.Id, "release", 0f, MaxEnvSeconds));
		// Zone output times the amplitude envelope gives one gain, applied to both channels at the
		// final Out stage.
		definition.Wires.Add(Wire(zone.Id, "out", zoneEnv.Id, "a"));
		definition.Wires.Add(Wire(envelope.Id, "out", zoneEnv.Id, "b"));

		// Both source paths wire into the same port, and the Level dial then scales that port's
		// signal.
		definition.Wires.Add(Wire(oscLeft.Id, "out", levelLeft.Id, "a"));
		definition.Wires.Add(Wire(samplerLeft.Id, "out", levelLeft.Id, "a"));
		definition.Wires.Add(Wire(dials.Level.Id, "out", levelLeft.Id, "b", 0f, 1f));
		definition.Wires.Add(Wire(oscRight.Id, "out", levelRight.Id, "a"));
		definition.Wires.Add(Wire(samplerRight.Id, "out", levelRight.Id, "a"));
		definition.Wires.Add(Wire(dials.Level.Id, "out", levelRight.Id, "b", 0f, 1f));
		// Pan drives an equal-power split: outA goes to the left channel and outB to the right.
		// The default is 0.5.
		definition.Wires.Add(Wire(dials.Pan.Id, "out", panBlend.Id, "in", 0f, 1f));
		definition.Wires.Add(Wire(levelLeft.Id, "out", panLeft.Id, "a"));
		definition.Wires.Add(Wire(panBlend.Id, "outA", panLeft.Id, "b"));
		definition.Wires.Add(Wire(levelRight.Id, "out", panRight.Id, "a"));
		definition.Wires.Add(Wire(panBlend.Id, "outB", panRight.Id, "b"));
		definition.Wires.Add(Wire(panLeft.Id, "out", outLeft.Id, "a"));
		definition.Wires.Add(Wire(zoneEnv.Id, "out", outLeft.Id, "b"));
		definition.Wires.Add(Wire(panRight.Id, "out", outRight.Id, "a"));
		definition.Wires.Add(Wire(zoneEnv.Id, "out", outRight.Id, "b"));

		// Each layer's output goes into the shared filter, not directly to the definition's
		// outputs.
		definition.Wires.Add(Wire(outLeft.Id, "out", filter.Id, "inL"));
		definition.Wires.Add(Wire(outRight.Id, "out", filter.Id, "inR"));
	}

	/// <summary>
	/// Stores the initial position under the "value" param.
	/// </summary>
	private static ModuleInstance Dial(string name, float value, float x, float y) => new()
	{
		ModuleTypeId = "ctl.dial",
		Name = name,
		EditorX = x,
		EditorY = y,
		Params = { ["value"] = value },
	};

	/// <summary>
	/// Stores the step count under "count". Display labels replace the existing choices only when
	/// at least one name is given.
	/// </summary>
	private static ModuleInstance Selector(string name, float value, int steps, float x, float y, params string[] names)
	{
		var component = new ModuleInstance
		{
			ModuleTypeId = "ctl.selector",
			Name = name,
			EditorX = x,
			EditorY = y,
		};
		component.Params["value"] = value;
		component.Params["count"] = steps;
		if (names is { Length: > 0 })
		{
			component.DisplayChoices.Clear();
			component.DisplayChoices.AddRange(names);
		}

		return component;
	}

	/// <summary>
	/// Two-input multiplier with ports a and b and output out. It is used for every gain stage
	/// here.
	/// </summary>
	private static ModuleInstance Mul(string name, float x, float y) => new()
	{
		ModuleTypeId = "math.mul",
		Name = name,
		EditorX = x,
		EditorY = y,
	};

	/// <summary>
	/// The four envelope stages are set as params. In this file they are also driven by wires from
	/// dials.
	/// </summary>
	private static ModuleInstance Adsr(string name, float x, float y, float attack, float decay, float sustain, float release) => new()
	{
		ModuleTypeId = "env.adsr",
		Name = name,
		EditorX = x,
		EditorY = y,
		Params =
		{
			["attack"] = attack,
			["decay"] = decay,
			["sustain"] = sustain,
			["release"] = release,
		},
	};

	/// <summary>
	/// When scaleMin and scaleMax are left null, the wire carries no range. Otherwise it maps a
	/// source onto that span, for example the 0..1 dials above.
	/// </summary>
	private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null) => new()
	{
		FromModuleId = from,
		FromPortId = fromPort,
		ToModuleId = to,
		ToPortId = toPort,
		ScaleMin = scaleMin,
		ScaleMax = scaleMax,
	};

	/// <summary>
	/// Holds the fifteen dial components that AddLayerDials creates for one layer, so BuildLayer
	/// can wire them by name.
	/// </summary>
	private sealed record LayerDials(ModuleInstance Level, ModuleInstance Pan, ModuleInstance Source, ModuleInstance Wave, ModuleInstance Tone, ModuleInstance Tune, ModuleInstance Detune, ModuleInstance LowKey, ModuleInstance HighKey, ModuleInstance LowVel, ModuleInstance HighVel, ModuleInstance Attack, ModuleInstance Decay, ModuleInstance Sustain, ModuleInstance Release);
}
