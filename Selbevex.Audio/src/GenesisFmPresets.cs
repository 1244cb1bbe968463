/*
 * Builds the GenesisFm factory presets. Each one starts from a new GenesisFm device, lets its
 * tuning callback set dial positions by dial name, then captures the device's values and target
 * type into a Preset. Helpers take human units and convert them to the dials' 0..1 positions the
 * way the module does.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>The GenesisFm factory bank: each preset tunes a fresh device and carries a fixed id.</summary>
public static class GenesisFmPresets
{
    public static List<Preset> BuildAll()
    {
        var bank = new List<Preset>();
        var id = 0;
        // The counter fills the id's last group in call order, so Init ends in 1 and PSG Lead in
        // 5; inserting or reordering presets changes the ids of those after it.
        void Add(string folder, string name, Action<ChainDevice> tune) =>
            bank.Add(Build(Guid.Parse($"9e6e5200-3000-4000-8000-{++id:x12}"), folder, name, tune));

        // Init changes nothing, keeping the module's built defaults.
        Add("Basics", "Init", _ => { });
        Add("Brass", "Genesis Brass", d =>
        {
            Fm(d, depth2: 0.45f, depth3: 0.2f, coarse2: 0f, coarse3: 12f);
            Env(d, "Carrier", 0.04f, 0.5f, 0.8f, 0.25f);
            Env(d, "Mod", 0.08f, 0.6f, 0.5f, 0.3f);
        });
        Add("Bass", "Slap Bass", d =>
        {
            Fm(d, depth2: 0.6f, depth3: 0.1f, coarse2: 0f, coarse3: 24f);
            Env(d, "Carrier", 0.002f, 0.35f, 0.4f, 0.1f);
            Env(d, "Mod", 0.001f, 0.12f, 0.05f, 0.1f);
        });
        Add("Keys", "Chip Piano", d =>
        {
            Fm(d, depth2: 0.3f, depth3: 0.15f, coarse2: 12f, coarse3: 19f);
            Env(d, "Carrier", 0.002f, 1.2f, 0.2f, 0.4f);
            Env(d, "Mod", 0.002f, 0.5f, 0.1f, 0.3f);
        });
        Add("Leads", "PSG Lead", d =>
        {
            Set(d, "PSG Mix", 0.7f);
            Fm(d, depth2: 0.15f, depth3: 0f, coarse2: 12f, coarse3: 19f);
            Env(d, "PSG", 0.005f, 0.2f, 0.7f, 0.15f);
        });
        return bank;
    }

    private static Preset Build(Guid id, string folder, string name, Action<ChainDevice> tune)
    {
        var device = GenesisFmModule.BuildDevice();
        // Tuning must run before capture, since CaptureValues snapshots the device as it is at
        // that moment.
        tune(device);
        return new Preset
        {
            Id = id, Name = name, Category = folder, Author = "Selbevex",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device),
        };
    }

    /// <summary>
    /// First throws when no component bears the name, so names here must match the module's dials.
    /// </summary>
    private static void Set(ChainDevice device, string name, float value) =>
        device.Components.First(c => c.Name == name).Params["value"] = value;

    /// <summary>Depths 0..1 of the dial; coarse tunings in semitones.</summary>
    private static void Fm(ChainDevice d, float depth2, float depth3, float coarse2, float coarse3)
    {
        Set(d, "Op2 Depth", depth2);
        Set(d, "Op3 Depth", depth3);
        Set(d, "Op2 Coarse", Coarse(coarse2));
        Set(d, "Op3 Coarse", Coarse(coarse3));
    }

    /// <summary>
    /// Unlike the module's own conversion this clamps: 24 semitones gives 48 / 60 = 0.8, while 48
    /// would give 1.2 and is held at 1.
    /// </summary>
    private static float Coarse(float semitones) =>
        Math.Clamp((semitones - GenesisFmModule.CoarseMin) / (GenesisFmModule.CoarseMax - GenesisFmModule.CoarseMin), 0f, 1f);

    /// <summary>Times in seconds over the envelopes' 0..8 s.</summary>
    private static void Env(ChainDevice d, string prefix, float attack, float decay, float sustain, float release)
    {
        Set(d, prefix + " Attack", attack / GenesisFmModule.MaxEnvSeconds);
        Set(d, prefix + " Decay", decay / GenesisFmModule.MaxEnvSeconds);
        Set(d, prefix + " Sustain", sustain);
        Set(d, prefix + " Release", release / GenesisFmModule.MaxEnvSeconds);
    }
}
