/*
 * Builds the fixed list of OpStack presets. Each preset gets its own device from
 * OpStackModule.BuildDevice, a tune method rewrites dial "value" params by component name, and
 * PresetMath then records the target type and values of that tuned device. The helpers turn
 * musical units (semitones, modulation depth, envelope seconds) into the normalized 0-1 dial
 * values that the module's wires scale back out.
 */
namespace Selbevex.Audio;
using Selbevex.Core;

/// <summary>
/// Ready-made voicings for <see cref="OpStackModule"/>. Each preset starts from a
/// freshly built device, applies its tuning to the dials and captures the
/// resulting values.
/// </summary>
public static class OpStackPresets
{
    public static List<Preset> BuildAll() => new()
    {
        Build(Guid.Parse("0946fdb1-1000-4000-8000-0000000fda01"), "Init", TuneInit),
        Build(Guid.Parse("0946fdb1-1000-4000-8000-0000000fda02"), "Electric Bell", TuneElectricBell),
        Build(Guid.Parse("0946fdb1-1000-4000-8000-0000000fda03"), "FM Bass", TuneFmBass),
        Build(Guid.Parse("0946fdb1-1000-4000-8000-0000000fda04"), "Brass Stab", TuneBrassStab),
        Build(Guid.Parse("0946fdb1-1000-4000-8000-0000000fda05"), "Metallic Pluck", TuneMetallicPluck),
        Build(Guid.Parse("0946fdb1-1000-4000-8000-0000000fda06"), "Glass Pad", TuneGlassPad),
        Build(Guid.Parse("0946fdb1-1000-4000-8000-0000000fda07"), "DX Marimba", TuneDxMarimba),
    };

    /// <summary>
    /// The device is built before tune runs and captured after it, so TargetTypeId and Values both
    /// come from the tuned device.
    /// </summary>
    static Preset Build(Guid id, string name, Action<ChainDevice> tune)
    {
        var device = OpStackModule.BuildDevice();
        tune(device);
        return new Preset
        {
            Id = id,
            Name = name,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device),
        };
    }

    /// <summary>
    /// First throws InvalidOperationException when no component has exactly this name, so a
    /// misspelled dial name makes the whole BuildAll call fail.
    /// </summary>
    static ModuleInstance C(ChainDevice device, string name) =>
        device.Components.First(c => c.Name == name);

    static void Dial(ChainDevice device, string name, float value) =>
        C(device, name).Params["value"] = value;

    /// <summary>
    /// Inverts the CoarseMin..CoarseMax wire scaling: 14 semitones gives (14 + 24) / 60 ≈ 0.633.
    /// There is no clamp, so semitones outside -24..36 produce a dial value outside 0..1.
    /// </summary>
    static void Coarse(ChainDevice device, string name, float semitones) =>
        Dial(device, name, (semitones - OpStackModule.CoarseMin)
            / (OpStackModule.CoarseMax - OpStackModule.CoarseMin));

    /// <summary>
    /// Divides by DepthMax and clamps: 5.5 gives 0.6875, while 10 clamps to 1, which is depth 8.
    /// </summary>
    static void Depth(ChainDevice device, string name, float depth) =>
        Dial(device, name, Math.Clamp(depth / OpStackModule.DepthMax, 0f, 1f));

    /// <summary>
    /// Attack, decay and release are divided by 8 to undo the 0..8 wire scale on the envelope
    /// stages, so a 1.6 release gives 0.2. Sustain already uses the 0..1 wire scale and passes
    /// straight through.
    /// </summary>
    static void CarrierEnv(ChainDevice device, float a, float d, float s, float r)
    {
        Dial(device, "Carrier Attack", a / 8f);
        Dial(device, "Carrier Decay", d / 8f);
        Dial(device, "Carrier Sustain", s);
        Dial(device, "Carrier Release", r / 8f);
    }

    /// <summary>
    /// Uses the same conversion as CarrierEnv, but for the modulator envelope dials.
    /// </summary>
    static void ModEnv(ChainDevice device, float a, float d, float s, float r)
    {
        Dial(device, "Mod Attack", a / 8f);
        Dial(device, "Mod Decay", d / 8f);
        Dial(device, "Mod Sustain", s);
        Dial(device, "Mod Release", r / 8f);
    }

    /// <summary>
    /// Leaves every dial at the value the freshly built device holds.
    /// </summary>
    private static void TuneInit(ChainDevice device)
    {
    }

    /// <summary>
    /// With Op3 and Op4 depths at 0, only Op2 modulates the carrier, and Op2 itself runs
    /// unmodulated.
    /// </summary>
    private static void TuneElectricBell(ChainDevice device)
    {
        Coarse(device, "Op2 Coarse", 14);
        Depth(device, "Op2 Depth", 5.5f);
        Depth(device, "Op3 Depth", 0);
        Depth(device, "Op4 Depth", 0);
        CarrierEnv(device, 0.001f, 0.6f, 0.15f, 1.6f);
        ModEnv(device, 0.001f, 0.35f, 0.05f, 0.8f);
        Dial(device, "Chorus Mix", 0.15f);
        Dial(device, "Reverb Mix", 0.28f);
        Dial(device, "Output Level", 0.34f);
    }

    private static void TuneFmBass(ChainDevice device)
    {
        Coarse(device, "Op2 Coarse", 0);
        Coarse(device, "Op3 Coarse", -12);
        Depth(device, "Op2 Depth", 3.5f);
        Depth(device, "Op3 Depth", 2.5f);
        Depth(device, "Op4 Depth", 0);
        CarrierEnv(device, 0.001f, 0.25f, 0.55f, 0.12f);
        ModEnv(device, 0.001f, 0.15f, 0.1f, 0.1f);
        Dial(device, "Output Level", 0.55f);
        Dial(device, "Chorus Mix", 0.05f);
        Dial(device, "Reverb Mix", 0.05f);
    }

    /// <summary>
    /// Output Level is not set here, so it keeps the built device's value.
    /// </summary>
    private static void TuneBrassStab(ChainDevice device)
    {
        Coarse(device, "Op2 Coarse", 0);
        Coarse(device, "Op3 Coarse", 0);
        Coarse(device, "Op4 Coarse", 7);
        Depth(device, "Op2 Depth", 2.5f);
        Depth(device, "Op3 Depth", 1.8f);
        Depth(device, "Op4 Depth", 1.2f);
        CarrierEnv(device, 0.06f, 0.3f, 0.75f, 0.3f);
        ModEnv(device, 0.04f, 0.5f, 0.4f, 0.3f);
        Dial(device, "Chorus Mix", 0.3f);
        Dial(device, "Reverb Mix", 0.15f);
    }

    private static void TuneMetallicPluck(ChainDevice device)
    {
        Coarse(device, "Op2 Coarse", 11);
        Coarse(device, "Op3 Coarse", 23);
        Depth(device, "Op2 Depth", 6);
        Depth(device, "Op3 Depth", 3);
        Depth(device, "Op4 Depth", 0);
        CarrierEnv(device, 0.001f, 0.4f, 0.05f, 0.5f);
        // A modulator sustain of 0 lets the depth-times-envelope product fall to zero after the
        // decay, leaving a plain carrier tone.
        ModEnv(device, 0.001f, 0.2f, 0, 0.2f);
        Dial(device, "Reverb Mix", 0.2f);
    }

    private static void TuneGlassPad(ChainDevice device)
    {
        Coarse(device, "Op2 Coarse", 12);
        Coarse(device, "Op3 Coarse", -5);
        Depth(device, "Op2 Depth", 1.2f);
        Depth(device, "Op3 Depth", 0.8f);
        Depth(device, "Op4 Depth", 0.4f);
        CarrierEnv(device, 1.2f, 1.5f, 0.8f, 2.2f);
        ModEnv(device, 1, 2, 0.5f, 2);
        Dial(device, "Chorus Mix", 0.45f);
        Dial(device, "Reverb Mix", 0.15f);
        Dial(device, "Output Level", 0.34f);
    }

    private static void TuneDxMarimba(ChainDevice device)
    {
        // 25 semitones maps to (25 + 24) / 60 ≈ 0.817.
        Coarse(device, "Op2 Coarse", 25);
        Depth(device, "Op2 Depth", 4.5f);
        Depth(device, "Op3 Depth", 0);
        Depth(device, "Op4 Depth", 0);
        CarrierEnv(device, 0.001f, 0.25f, 0, 0.15f);
        ModEnv(device, 0.001f, 0.1f, 0, 0.1f);
        Dial(device, "Reverb Mix", 0.1f);
    }
}
