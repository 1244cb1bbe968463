using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The performance stages every synth voice shares, appended to a module's definition after its
/// own graph: glide on the played pitch, velocity on the output level, warp on the oscillators,
/// the LFO's wave and sync, and a click and a noise layer. Each stage adds named controls
/// ("Glide", "Velocity", "Warp Mode"...) that presets set and <see cref="SynthVoiceUi"/> binds;
/// <c>x</c>/<c>y</c> place the controls (stepping down by <c>stride</c>), <c>chainX</c>/<c>chainY</c>
/// the units behind them. Each stage starts neutral: no glide, no warp, no click, no noise.
/// </summary>
public static class SynthVoiceParts
{
    /// <summary>Seconds the Glide dial spans.</summary>
    public const float MaxGlideSeconds = 2f;

    /// <summary>Click Tone's range, Hz.</summary>
    public const float ClickToneMinHz = 200f, ClickToneMaxHz = 6000f;

    /// <summary>LFO Division's range, bars.</summary>
    public const float LfoDivisionMinBars = 1f / 16f, LfoDivisionMaxBars = 4f;

    private static readonly string[] LfoWaves = ["Sine", "Triangle", "Saw", "Square", "Sample & hold"];
    private static readonly string[] NoiseTypes = ["White", "Pink"];
    private static readonly string[] WarpModes =
        ["Off", "Bend", "Sync", "Fold", "Mirror", "Squeeze", "Formant", "Quantize", "Pulse", "Asym", "Flip"];

    /// <summary>
    /// "Glide" (0..2 s, 0 = none): the played pitch reaches every unit that read it through a
    /// <c>util.glide</c> instead.
    /// </summary>
    public static void AppendGlideStage(ModuleDefinition def, float x, float y, float chainX, float chainY)
    {
        var dial = Dial("Glide", 0f, x, y);
        var glide = Unit(GraphPrimitives.GlideTypeId, "Glide Slew", chainX, chainY);
        foreach (var wire in def.Wires)
            if (wire.FromModuleId is null && wire.FromPortId == ChainMath.NotesPitchPort)
            {
                wire.FromModuleId = glide.Id;
                wire.FromPortId = "out";
            }
        def.Components.Add(dial);
        def.Components.Add(glide);
        def.Wires.Add(Wire(null, ChainMath.NotesPitchPort, glide.Id, "in"));
        def.Wires.Add(Wire(dial.Id, "out", glide.Id, "time", 0f, MaxGlideSeconds));
    }

    /// <summary>
    /// "Velocity" (its depth, starting at <paramref name="depth"/>): the outputs are scaled by
    /// <c>velocity × depth + (1 − depth)</c>, so depth 0 ignores velocity and full velocity never
    /// changes the level.
    /// </summary>
    public static void AppendVelocityStage(ModuleDefinition def, float depth, float x, float y, float chainX, float chainY)
    {
        var dial = Dial("Velocity", depth, x, y);
        var scaled = Unit(GraphPrimitives.MultiplierTypeId, "Velocity Depth", chainX, chainY);
        def.Components.Add(dial);
        def.Components.Add(scaled);
        def.Wires.Add(Wire(null, ChainMath.NotesVelocityPort, scaled.Id, "a"));
        def.Wires.Add(Wire(dial.Id, "out", scaled.Id, "b"));
        var side = 0;
        foreach (var port in new[] { ChainMath.DefOutLeftPort, ChainMath.DefOutRightPort })
        {
            var gain = Unit(GraphPrimitives.MultiplierTypeId, port == ChainMath.DefOutLeftPort ? "Velocity Gain L" : "Velocity Gain R",
                chainX + 160f, chainY + 70f * side++);
            var into = def.Wires.Where(w => w.ToModuleId is null && w.ToPortId == port).ToList();
            if (into.Count == 0) continue;
            foreach (var wire in into)
            {
                wire.ToModuleId = gain.Id;
                wire.ToPortId = "a";
            }
            def.Components.Add(gain);
            def.Wires.Add(Wire(scaled.Id, "out", gain.Id, "b"));
            def.Wires.Add(Wire(dial.Id, "out", gain.Id, "b", 1f, 0f));
            def.Wires.Add(Wire(gain.Id, "out", null, port));
        }
    }

    /// <summary>"Warp Mode" and "Warp Amount", driving each oscillator's warp.</summary>
    public static void AppendWarpControls(ModuleDefinition def, ModuleInstance[] oscs, float x, float y, float stride)
    {
        var mode = Selector("Warp Mode", x, y, WarpModes);
        var amount = Dial("Warp Amount", 0f, x, y + stride);
        def.Components.Add(mode);
        def.Components.Add(amount);
        foreach (var osc in oscs)
        {
            def.Wires.Add(Wire(mode.Id, "out", osc.Id, "warp"));
            def.Wires.Add(Wire(amount.Id, "out", osc.Id, "warpAmount"));
        }
    }

    /// <summary>"LFO Wave", "LFO Sync" and "LFO Division" (bars a synced cycle lasts) on an LFO.</summary>
    public static void AppendLfoShapeControls(ModuleDefinition def, ModuleInstance lfo, float x, float y, float stride)
    {
        var wave = Selector("LFO Wave", x, y, LfoWaves);
        wave.Params["value"] = lfo.Params.GetValueOrDefault("wave", 0f);
        var sync = new ModuleInstance { ModuleTypeId = GraphPrimitives.ToggleTypeId, Name = "LFO Sync", EditorX = x, EditorY = y + stride };
        sync.Params["value"] = 0f;
        var division = Dial("LFO Division",
            (0.25f - LfoDivisionMinBars) / (LfoDivisionMaxBars - LfoDivisionMinBars), x, y + 2f * stride);
        def.Components.Add(wave);
        def.Components.Add(sync);
        def.Components.Add(division);
        def.Wires.Add(Wire(wave.Id, "out", lfo.Id, "wave"));
        def.Wires.Add(Wire(sync.Id, "out", lfo.Id, "sync"));
        def.Wires.Add(Wire(division.Id, "out", lfo.Id, "division", LfoDivisionMinBars, LfoDivisionMaxBars));
    }

    /// <summary>
    /// "Click Level" and "Click Tone": a few milliseconds of noise through a band pass at the tone
    /// (200..6000 Hz), struck with each note and added to the outputs.
    /// </summary>
    public static void AppendClickLayer(ModuleDefinition def, float x, float y, float stride, float chainX, float chainY)
    {
        var level = Dial("Click Level", 0f, x, y);
        var tone = Dial("Click Tone", (2400f - ClickToneMinHz) / (ClickToneMaxHz - ClickToneMinHz), x, y + stride);
        var noise = Unit(WavetableModules.NoiseTypeId, "Click Noise", chainX, chainY);
        var filter = Unit("fx.multifilter", "Click Filter", chainX + 160f, chainY);
        filter.Params["kind"] = 2f;
        filter.Params["resonance"] = 1.5f;
        var env = Unit(GraphPrimitives.AdsrTypeId, "Click Env", chainX, chainY + 70f);
        env.Params["attack"] = 0f;
        env.Params["decay"] = 0.008f;
        env.Params["sustain"] = 0f;
        env.Params["release"] = 0.004f;
        var amount = Unit(GraphPrimitives.MultiplierTypeId, "Click Amount", chainX + 160f, chainY + 70f);
        var left = Unit(GraphPrimitives.MultiplierTypeId, "Click L", chainX + 320f, chainY);
        var right = Unit(GraphPrimitives.MultiplierTypeId, "Click R", chainX + 320f, chainY + 70f);
        foreach (var c in new[] { level, tone, noise, filter, env, amount, left, right }) def.Components.Add(c);
        def.Wires.Add(Wire(noise.Id, "out", filter.Id, "inL"));
        def.Wires.Add(Wire(noise.Id, "out", filter.Id, "inR"));
        def.Wires.Add(Wire(tone.Id, "out", filter.Id, "cutoff", ClickToneMinHz, ClickToneMaxHz));
        def.Wires.Add(Wire(null, ChainMath.NotesGatePort, env.Id, "gate"));
        def.Wires.Add(Wire(null, ChainMath.NotesTriggerPort, env.Id, "trigger"));
        def.Wires.Add(Wire(env.Id, "out", amount.Id, "a"));
        def.Wires.Add(Wire(level.Id, "out", amount.Id, "b"));
        def.Wires.Add(Wire(filter.Id, "outL", left.Id, "a"));
        def.Wires.Add(Wire(amount.Id, "out", left.Id, "b"));
        def.Wires.Add(Wire(filter.Id, "outR", right.Id, "a"));
        def.Wires.Add(Wire(amount.Id, "out", right.Id, "b"));
        def.Wires.Add(Wire(left.Id, "out", null, ChainMath.DefOutLeftPort));
        def.Wires.Add(Wire(right.Id, "out", null, ChainMath.DefOutRightPort));
    }

    /// <summary>
    /// "Noise Level" and "Noise Type" (white or pink): a noise source added into the target's
    /// two inputs, so it is shaped as the target shapes the oscillators.
    /// </summary>
    public static void AppendNoiseLayer(ModuleDefinition def, ModuleInstance target, string inLeft, string inRight,
        float x, float y, float stride, float chainX, float chainY)
    {
        var level = Dial("Noise Level", 0f, x, y);
        var type = Selector("Noise Type", x, y + stride, NoiseTypes);
        var noise = Unit(WavetableModules.NoiseTypeId, "Noise", chainX, chainY);
        foreach (var c in new[] { level, type, noise }) def.Components.Add(c);
        def.Wires.Add(Wire(level.Id, "out", noise.Id, "level", 0f, 0.5f));
        def.Wires.Add(Wire(type.Id, "out", noise.Id, "type"));
        def.Wires.Add(Wire(noise.Id, "out", target.Id, inLeft));
        def.Wires.Add(Wire(noise.Id, "out", target.Id, inRight));
    }

    private static ModuleInstance Dial(string name, float value, float x, float y) =>
        new() { ModuleTypeId = GraphPrimitives.DialTypeId, Name = name, EditorX = x, EditorY = y, Params = { ["value"] = value } };

    private static ModuleInstance Selector(string name, float x, float y, string[] choices)
    {
        var selector = new ModuleInstance
        {
            ModuleTypeId = GraphPrimitives.SelectorTypeId, Name = name, EditorX = x, EditorY = y,
            Params = { ["value"] = 0f, ["count"] = choices.Length },
        };
        selector.DisplayChoices.AddRange(choices);
        return selector;
    }

    private static ModuleInstance Unit(string typeId, string name, float x, float y) =>
        new() { ModuleTypeId = typeId, Name = name, EditorX = x, EditorY = y };

    private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort, float? min = null, float? max = null) =>
        new() { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort, ScaleMin = min, ScaleMax = max };
}
