/*
 * Assembles the channels of a demo song: Cerebrum channels built from a preset, with an optional
 * sidechain device keyed to another channel, and drum channels that each hold one generator device
 * wired module by module. In the drum devices, ADSR envelopes opened by the device's gate and
 * trigger inputs multiply oscillator or noise signals. Filters and effects then shape the result,
 * and a saturator feeds the device outputs. Clips and macro automation lanes are attached to
 * finished channels. The automation helper expects the named dial on the chain's first device,
 * which CerebrumChannel ensures by adding the Cerebrum device before any sidechain.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Builds a demo project composed of Cerebrum channels and synthesized drum
/// channels (kick, snare, hat), with presets, notes and macro automation lanes
/// generated in code so they stay mutually consistent and easy to audition.
/// </summary>
public static partial class CerebrumDemoSong
{
    private static void AddMacroAutomation(Channel channel, string dialName, params (double Beats, float Value)[] points)
    {
        // Only the first device of the chain is searched, so the chain must be non-empty and the
        // dial must sit there. If no component has that name, First throws
        // InvalidOperationException rather than skipping the lane.
        var dial = channel.Chain[0].Components.First(c => c.Name == dialName);
        // The lane targets the dial by its instance Id and drives its "value" parameter.
        var lane = new AutomationLane { ModuleInstanceId = dial.Id, ParamId = "value" };
        // Points are stored in the order the caller passes them; nothing here sorts or removes
        // duplicate beats.
        foreach (var (beats, value) in points) lane.Points.Add(new AutomationPoint { Beats = beats, Value = value });
        channel.AutomationLanes.Add(lane);
    }

    /// <summary>
    /// Without an explicit length, the clip spans the pattern rounded up to whole bars, so a
    /// 1.5-bar pattern gives LengthBars 2 and keeps the pattern's tick length. With an explicit
    /// length, LengthTicks is set to -1 instead of being copied from the pattern.
    /// </summary>
    private static void PlaceClip(Channel channel, Pattern pattern, int bar, int? lengthBars = null)
    {
        channel.Clips.Add(new LoopClip
        {
            Bar = bar,
            LengthBars = lengthBars ?? (int)Math.Ceiling(pattern.LengthBars),
            LengthTicks = lengthBars is not null ? -1 : pattern.LengthTicks,
            PatternId = pattern.Id,
        });
    }

    private static Channel CerebrumChannel(string name, Preset preset, float volume, Guid? sidechainKeyChannelId = null, float sidechainFader = 0.85f)
    {
        // The preset is applied to the fresh device before it joins the chain, so the chain only
        // ever holds the configured device.
        var device = CerebrumModule.BuildDevice();
        PresetMath.ApplyValues(device, preset);
        var channel = new Channel { Name = name, MixerVolume = volume };
        channel.Chain.Add(device);
        // The pattern unwraps the nullable Guid; with no key channel, no sidechain device is added
        // and KeySourceChannelId is left unset.
        if (sidechainKeyChannelId is Guid keyId)
        {
            // The sidechain is appended after the Cerebrum device, keeping the Cerebrum device at
            // index 0, where AddMacroAutomation looks for dials. Its first component's "fader"
            // gets the given level, 0.85 by default.
            var sidechain = LegacyEffectModules.CreateSidechainDevice();
            sidechain.Components[0].Params["fader"] = sidechainFader;
            channel.Chain.Add(sidechain);
            channel.KeySourceChannelId = keyId;
        }
        // Wires are computed from the finished chain, so they must be rebuilt if a device is added
        // after this point.
        channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
        return channel;
    }

    private static Channel DrumChannel(string name, ChainDevice device, float volume)
    {
        // Each drum channel carries exactly one device, and its flow wires are derived from it
        // just as for Cerebrum channels.
        var channel = new Channel { Name = name, MixerVolume = volume, Chain = { device } };
        channel.Wires = ChainMath.DefaultFlowWires(channel.Chain);
        return channel;
    }

    private static ChainDevice BuildKickDevice()
    {
        // The kick has two envelope-shaped layers, a swept sine tone and a short filtered noise
        // click, summed into one saturator.
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Kick Env" };
        env.Params["attack"] = 0.001f; env.Params["decay"] = 0.095f; env.Params["sustain"] = 0f; env.Params["release"] = 0.05f;
        var osc = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Kick Osc" };
        osc.Params["wave"] = 0f; // sine
        var toneGain = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Kick Tone Gain" };

        var clickEnv = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Kick Click Env" };
        clickEnv.Params["attack"] = 0.0005f; clickEnv.Params["decay"] = 0.02f; clickEnv.Params["sustain"] = 0f; clickEnv.Params["release"] = 0.01f;
        var clickNoise = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "Kick Click Noise" };
        clickNoise.Params["type"] = 0f; clickNoise.Params["level"] = 1f;
        var clickFilter = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Kick Click Filter" };
        clickFilter.Params["kind"] = 1f; clickFilter.Params["cutoff"] = 4200f; clickFilter.Params["resonance"] = 1.4f;
        var clickGain = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Kick Click Gain" };

        var sat = new ModuleInstance { ModuleTypeId = "fx.saturator", Name = "Kick Saturator" };
        sat.Params["drive"] = 0.3f; sat.Params["character"] = 1f; sat.Params["mix"] = 0.6f;

        var device = new ChainDevice { Name = "Kick", Kind = ChainDeviceKind.Generator, Components = { env, osc, toneGain, clickEnv, clickNoise, clickFilter, clickGain, sat } };
        device.Wires.Add(W(null, "gate", env.Id, "gate"));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger"));
        // The envelope also drives the oscillator's pitch within the given scale bounds, so the
        // pitch moves as the envelope decays.
        device.Wires.Add(W(env.Id, "out", osc.Id, "pitch", 28, G3));
        device.Wires.Add(W(osc.Id, "out", toneGain.Id, "a"));
        // Multiplying the oscillator by the same envelope makes the tone's loudness follow that
        // envelope.
        device.Wires.Add(W(env.Id, "out", toneGain.Id, "b"));

        device.Wires.Add(W(null, "gate", clickEnv.Id, "gate"));
        device.Wires.Add(W(null, "trigger", clickEnv.Id, "trigger"));
        device.Wires.Add(W(clickNoise.Id, "out", clickFilter.Id, "inL"));
        device.Wires.Add(W(clickNoise.Id, "out", clickFilter.Id, "inR"));
        // Only the filter's left output is used; the click is mono from here on.
        device.Wires.Add(W(clickFilter.Id, "outL", clickGain.Id, "a"));
        device.Wires.Add(W(clickEnv.Id, "out", clickGain.Id, "b"));

        device.Wires.Add(W(toneGain.Id, "out", sat.Id, "inL"));
        device.Wires.Add(W(toneGain.Id, "out", sat.Id, "inR"));
        // Tone and click each get a wire into both saturator inputs, so each saturator input has
        // two wires into it.
        device.Wires.Add(W(clickGain.Id, "out", sat.Id, "inL"));
        device.Wires.Add(W(clickGain.Id, "out", sat.Id, "inR"));
        // A null module Id marks the device's own ports, here its stereo outputs and above its
        // gate and trigger inputs.
        device.Wires.Add(W(sat.Id, "outL", null, "outL"));
        device.Wires.Add(W(sat.Id, "outR", null, "outR"));
        return device;
    }

    private static ChainDevice BuildSnareDevice()
    {
        // One envelope shapes the noise body and the pitched shell alike, so both layers decay
        // together.
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Snare Env" };
        env.Params["attack"] = 0.001f; env.Params["decay"] = 0.12f; env.Params["sustain"] = 0f; env.Params["release"] = 0.05f;
        var noise = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "Snare Noise" };
        noise.Params["type"] = 0f; noise.Params["level"] = 1f;
        var filter = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Snare Filter" };
        filter.Params["kind"] = 2f; filter.Params["cutoff"] = 1800f; filter.Params["resonance"] = 2.2f;
        var noiseGainL = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Snare Noise Gain L" };
        var noiseGainR = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Snare Noise Gain R" };

        var osc = new ModuleInstance { ModuleTypeId = "gen.wave", Name = "Snare Shell Osc" };
        // The shell pitch is a fixed parameter, with no pitch wire, so every snare hit has the
        // same shell tone.
        osc.Params["wave"] = 0f; osc.Params["pitch"] = 54f;
        var shellGain = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Snare Shell Gain" };

        var comb = new ModuleInstance { ModuleTypeId = "fx.comb", Name = "Snare Comb" };
        comb.Params["delayMs"] = 3f; comb.Params["feedback"] = 0.4f; comb.Params["feedforward"] = 0.2f; comb.Params["mix"] = 0.3f;
        var sat = new ModuleInstance { ModuleTypeId = "fx.saturator", Name = "Snare Saturator" };
        sat.Params["drive"] = 0.2f; sat.Params["character"] = 1f; sat.Params["mix"] = 0.4f;

        var device = new ChainDevice { Name = "Snare", Kind = ChainDeviceKind.Generator, Components = { env, noise, filter, noiseGainL, noiseGainR, osc, shellGain, comb, sat } };
        device.Wires.Add(W(null, "gate", env.Id, "gate"));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger"));

        device.Wires.Add(W(noise.Id, "out", filter.Id, "inL"));
        device.Wires.Add(W(noise.Id, "out", filter.Id, "inR"));
        // The left and right filter outputs get separate envelope gains so the noise stays stereo
        // until the comb.
        device.Wires.Add(W(filter.Id, "outL", noiseGainL.Id, "a"));
        device.Wires.Add(W(env.Id, "out", noiseGainL.Id, "b"));
        device.Wires.Add(W(filter.Id, "outR", noiseGainR.Id, "a"));
        device.Wires.Add(W(env.Id, "out", noiseGainR.Id, "b"));

        device.Wires.Add(W(osc.Id, "out", shellGain.Id, "a"));
        device.Wires.Add(W(env.Id, "out", shellGain.Id, "b"));

        device.Wires.Add(W(noiseGainL.Id, "out", comb.Id, "inL"));
        // The mono shell signal is added to both comb inputs, beside each noise channel.
        device.Wires.Add(W(shellGain.Id, "out", comb.Id, "inL"));
        device.Wires.Add(W(noiseGainR.Id, "out", comb.Id, "inR"));
        device.Wires.Add(W(shellGain.Id, "out", comb.Id, "inR"));

        device.Wires.Add(W(comb.Id, "outL", sat.Id, "inL"));
        device.Wires.Add(W(comb.Id, "outR", sat.Id, "inR"));
        device.Wires.Add(W(sat.Id, "outL", null, "outL"));
        device.Wires.Add(W(sat.Id, "outR", null, "outR"));
        return device;
    }

    private static ChainDevice BuildHatDevice()
    {
        var env = new ModuleInstance { ModuleTypeId = "env.adsr", Name = "Hat Env" };
        env.Params["attack"] = 0.001f; env.Params["decay"] = 0.035f; env.Params["sustain"] = 0f; env.Params["release"] = 0.02f;

        // Inharmonic metallic partials (TR-808 cymbal stack).
        float[] hatFreqs = { 205f, 304f, 369f, 522f, 540f, 800f };
        var oscs = new List<ModuleInstance>();
        // One square oscillator is built per partial; they are named from 1 and added to the
        // device in array order.
        for (int i = 0; i < hatFreqs.Length; i++)
        {
            var osc = new ModuleInstance { ModuleTypeId = "gen.wave", Name = $"Hat Osc {i + 1}" };
            osc.Params["wave"] = 2f; // square — louder fundamental, odd harmonics
            // Converts Hz to an equal-tempered note number where 69 is 440 Hz: 205 Hz gives 69 +
            // 12·log2(0.466) ≈ 69 − 13.2 ≈ 55.8.
            osc.Params["pitch"] = 69f + 12f * MathF.Log2(hatFreqs[i] / 440f);
            oscs.Add(osc);
        }
        var noise = new ModuleInstance { ModuleTypeId = "gen.noise", Name = "Hat Noise" };
        noise.Params["type"] = 0f; noise.Params["level"] = 0.2f;
        var hp = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Hat Filter HP" };
        hp.Params["kind"] = 1f; hp.Params["cutoff"] = 3200f; hp.Params["resonance"] = 1.0f;
        var bp = new ModuleInstance { ModuleTypeId = "fx.multifilter", Name = "Hat Filter BP" };
        bp.Params["kind"] = 2f; bp.Params["cutoff"] = 7000f; bp.Params["resonance"] = 0.7f;
        var gainL = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Hat Gain L" };
        var gainR = new ModuleInstance { ModuleTypeId = "math.mul", Name = "Hat Gain R" };

        // Light saturation adds harmonics for a metallic sizzle.
        var sat = new ModuleInstance { ModuleTypeId = "fx.saturator", Name = "Hat Saturator" };
        sat.Params["drive"] = 0.12f; sat.Params["character"] = 0f; sat.Params["mix"] = 0.2f;

        // The envelope is added first, then the oscillators, then the rest; the list only sets
        // component order and does not wire anything.
        var device = new ChainDevice { Name = "Hat", Kind = ChainDeviceKind.Generator, Components = { env } };
        device.Components.AddRange(oscs);
        device.Components.Add(noise);
        device.Components.Add(hp);
        device.Components.Add(bp);
        device.Components.Add(gainL);
        device.Components.Add(gainR);
        device.Components.Add(sat);
        device.Wires.Add(W(null, "gate", env.Id, "gate"));
        device.Wires.Add(W(null, "trigger", env.Id, "trigger"));
        foreach (var osc in oscs)
        {
            // Each oscillator is scaled to ±0.15 on both filter inputs, which keeps the six
            // partials from swamping the mix; the noise below is unscaled but set to level 0.2.
            device.Wires.Add(W(osc.Id, "out", hp.Id, "inL", -0.15f, 0.15f));
            device.Wires.Add(W(osc.Id, "out", hp.Id, "inR", -0.15f, 0.15f));
        }
        device.Wires.Add(W(noise.Id, "out", hp.Id, "inL"));
        device.Wires.Add(W(noise.Id, "out", hp.Id, "inR"));

        // High-pass and band-pass filters run in series, so only energy passing both reaches the
        // envelope gains.
        device.Wires.Add(W(hp.Id, "outL", bp.Id, "inL"));
        device.Wires.Add(W(hp.Id, "outR", bp.Id, "inR"));
        device.Wires.Add(W(bp.Id, "outL", gainL.Id, "a"));
        device.Wires.Add(W(env.Id, "out", gainL.Id, "b"));
        device.Wires.Add(W(bp.Id, "outR", gainR.Id, "a"));
        device.Wires.Add(W(env.Id, "out", gainR.Id, "b"));

        device.Wires.Add(W(gainL.Id, "out", sat.Id, "inL"));
        device.Wires.Add(W(gainR.Id, "out", sat.Id, "inR"));
        device.Wires.Add(W(sat.Id, "outL", null, "outL"));
        device.Wires.Add(W(sat.Id, "outR", null, "outR"));
        return device;
    }

    /// <summary>
    /// Shorthand for a wire; a null module Id means a device port, and the scale bounds stay null
    /// unless given.
    /// </summary>
    private static Wire W(Guid? from, string fromPort, Guid? to, string toPort, float? scaleMin = null, float? scaleMax = null)
        => new() { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort, ScaleMin = scaleMin, ScaleMax = scaleMax };
}
