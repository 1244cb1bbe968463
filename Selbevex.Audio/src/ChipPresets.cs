/*
 * Builds the Chip factory bank as a list of presets, each made by taking a fresh default Chip
 * device, running one tune action over it and capturing its values. Tune actions speak in the
 * dials' natural units (hertz, seconds, semitones, wave indices), and the helpers convert these to
 * the 0..1 positions stored in each component's "value" parameter before the preset is captured.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The Chip factory bank: each preset starts from the default device, has its tune applied and
/// carries a fixed id. Values are written in the dials' own units and normalised here.
/// </summary>
public static class ChipPresets
{
    /// <summary>
    /// Folder names, stored as each preset's Category.
    /// </summary>
    private const string Leads = "Leads", Bass = "Bass", Arps = "Arps", Drones = "Drones";
    /// <summary>
    /// Wave choice indices, kept as floats because they are written straight into the float "value"
    /// parameter.
    /// </summary>
    private const float Pulse = 0, Saw = 1, Triangle = 2;

    public static List<Preset> BuildAll()
    {
        var bank = new List<Preset>();
        var id = 0;
        // The counter is incremented before formatting, so ids run 1, 2, 3… in the order of the
        // Add calls: "NES pulse lead", the second call, ends in 000000000002. Reordering or
        // inserting calls shifts every later id.
        void Add(string folder, string name, Action<ChainDevice> tune) =>
            bank.Add(Build(Guid.Parse($"c41b0000-3000-4000-8000-{++id:x12}"), folder, name, tune));

        // An empty tune leaves the default device untouched, so Init captures the defaults.
        Add(Leads, "Init", _ => { });
        Add(Leads, "NES pulse lead", d =>
        {
            Osc(d, Pulse, Pulse, pulseWidth: 0.25f, detune: 0f, osc2: 0f);
            Filter(d, 9000f, 0.7f, 0.1f);
            Amp(d, 0.002f, 0.12f, 0.7f, 0.08f);
        });
        Add(Leads, "C64 lead", d =>
        {
            Osc(d, Saw, Pulse, pulseWidth: 0.4f, detune: 0.07f, osc2: 0.5f);
            Filter(d, 2600f, 3.5f, 0.45f);
            Amp(d, 0.004f, 0.3f, 0.6f, 0.15f);
            Set(d, "Crush", 0.15f);
        });
        Add(Bass, "Triangle bass", d =>
        {
            Osc(d, Triangle, Triangle, pulseWidth: 0.5f, detune: -12f, osc2: 0.6f);
            Set(d, "Noise Level", 0f);
            Filter(d, 1500f, 0.7f, 0.2f);
            Amp(d, 0.002f, 0.2f, 0.8f, 0.05f);
        });
        Add(Arps, "Ring arp", d =>
        {
            Osc(d, Pulse, Saw, pulseWidth: 0.125f, detune: 7f, osc2: 0.3f);
            Set(d, "Ring Mod Amount", 0.6f);
            Filter(d, 5000f, 2f, 0.5f);
            Amp(d, 0.001f, 0.15f, 0.2f, 0.1f);
        });
        Add(Drones, "POKEY grind", d =>
        {
            Osc(d, Saw, Saw, pulseWidth: 0.5f, detune: 0.12f, osc2: 0.8f);
            Set(d, "Ring Mod Amount", 0.35f);
            Set(d, "Noise Level", 0.3f);
            Set(d, "Crush", 0.6f);
            Filter(d, 3200f, 5f, 0.1f);
            Amp(d, 0.05f, 1f, 0.9f, 0.6f);
        });
        return bank;
    }

    private static Preset Build(Guid id, string folder, string name, Action<ChainDevice> tune)
    {
        var device = ChipModule.BuildDevice();
        // The tune must run before capture; values are read from the device only after it.
        tune(device);
        return new Preset
        {
            Id = id, Name = name, Category = folder, Author = "Selbevex",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device),
        };
    }

    /// <summary>
    /// First throws when no component has the name, so a renamed dial fails the whole bank build.
    /// </summary>
    private static void Set(ChainDevice device, string name, float value) =>
        device.Components.First(c => c.Name == name).Params["value"] = value;

    /// <summary>
    /// Linear map onto 0..1, clamped: Norm(2, 0, 4) = 0.5 and Norm(5, 0, 4) = 1.
    /// </summary>
    private static float Norm(float value, float min, float max) => Math.Clamp((value - min) / (max - min), 0f, 1f);

    /// <summary>Waves as choice indices; Osc2's detune in semitones (±12) and its level 0..1.</summary>
    private static void Osc(ChainDevice d, float wave1, float wave2, float pulseWidth, float detune, float osc2)
    {
        Set(d, "Osc1 Wave", wave1);
        Set(d, "Osc2 Wave", wave2);
        Set(d, "Pulse Width", Math.Clamp(pulseWidth, 0f, 1f));
        Set(d, "Osc2 Detune", Norm(detune, ChipModule.DetuneMinSemitones, ChipModule.DetuneMaxSemitones));
        Set(d, "Osc2 Level", Math.Clamp(osc2, 0f, 1f));
    }

    private static void Filter(ChainDevice d, float hz, float resonance, float envAmount)
    {
        Set(d, "Filter Cutoff", Norm(hz, ChipModule.FilterCutoffMinHz, ChipModule.FilterCutoffMaxHz));
        Set(d, "Filter Resonance", Norm(resonance, ChipModule.FilterResMin, ChipModule.FilterResMax));
        Set(d, "Filter Env Amount", Math.Clamp(envAmount, 0f, 1f));
    }

    /// <summary>Times in seconds over the amp envelope's 0..4 s.</summary>
    private static void Amp(ChainDevice d, float attack, float decay, float sustain, float release)
    {
        // Attack, decay and release scale linearly against ChipModule.AmpEnvMaxSeconds; sustain is
        // already a 0..1 level.
        Set(d, "Amp Attack", Norm(attack, 0f, ChipModule.AmpEnvMaxSeconds));
        Set(d, "Amp Decay", Norm(decay, 0f, ChipModule.AmpEnvMaxSeconds));
        Set(d, "Amp Sustain", Math.Clamp(sustain, 0f, 1f));
        Set(d, "Amp Release", Norm(release, 0f, ChipModule.AmpEnvMaxSeconds));
    }
}
