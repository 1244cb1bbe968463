using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Modyssey: six-operator FM. Each operator is a wavetable oscillator on the Basic table (its
/// Wave dial morphs sine towards square) at its ratio and fine tune, through its own envelope.
/// Nine matrix edges (<see cref="Matrix"/>) feed one operator's enveloped output into a lower one's
/// FM input at the edge's depth; every operator is heard at its Level, odd ones on the left and
/// even ones on the right as far as Spread parts them.
/// </summary>
public static class ModysseyModule
{
    public const string Name = "Modyssey";
    public static readonly Guid DefinitionId = Guid.Parse("0d155e70-1000-4000-8000-000000000001");
    public const int DefaultVoices = 8;
    public const int Operators = 6;
    /// <summary>Ratio dials span these semitones; Fine spans ±1 semitone.</summary>
    public const float RatioMin = -24f, RatioMax = 36f;
    public const float MaxEnvSeconds = 12f;
    /// <summary>The phase-modulation index of a matrix edge at full depth.</summary>
    public const float FmIndex = 6f;
    public const float VelocityDepthDefault = 0.8f;

    /// <summary>The matrix edges as (from, to) operator numbers; every edge runs from a higher operator to a lower one.</summary>
    public static readonly (int From, int To)[] Matrix = [(2, 1), (3, 2), (4, 3), (5, 4), (6, 5), (4, 1), (5, 2), (6, 3), (6, 1)];

    /// <summary>The dial that sets an edge's depth.</summary>
    public static string MatrixName(int from, int to) => $"FM {from}>{to}";

    public static ChainDevice BuildDevice()
    {
        var definition = Build();
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        device.MaxVoices = DefaultVoices;
        return device;
    }

    public static ModuleDefinition Build()
    {
        var def = new ModuleDefinition { Id = DefinitionId, Name = Name, MaxVoices = DefaultVoices };
        ModuleInstance Unit(string typeId, string name, float x, float y, float? value = null)
        {
            var unit = new ModuleInstance { ModuleTypeId = typeId, Name = name, EditorX = x, EditorY = y };
            if (value is { } v) unit.Params["value"] = v;
            def.Components.Add(unit);
            return unit;
        }
        void Link(ModuleInstance? from, string fromPort, ModuleInstance? to, string toPort, float? min = null, float? max = null) =>
            def.Wires.Add(new Wire { FromModuleId = from?.Id, FromPortId = fromPort, ToModuleId = to?.Id, ToPortId = toPort, ScaleMin = min, ScaleMax = max });

        var spread = Unit(GraphPrimitives.DialTypeId, "Spread", 20f, 20f, 0.3f);
        var level = Unit(GraphPrimitives.DialTypeId, "Output Level", 20f, 90f, 0.2f);
        var odd = Unit(GraphPrimitives.MultiplierTypeId, "Odd Sum", 1200f, 20f);
        var even = Unit(GraphPrimitives.MultiplierTypeId, "Even Sum", 1200f, 90f);
        var oddRight = Unit(GraphPrimitives.MultiplierTypeId, "Odd R", 1360f, 20f);
        var evenLeft = Unit(GraphPrimitives.MultiplierTypeId, "Even L", 1360f, 90f);
        var voices = new ModuleInstance[Operators + 1];
        for (var op = 1; op <= Operators; op++)
        {
            var y = 160f + (op - 1) * 400f;
            var wave = Unit(GraphPrimitives.DialTypeId, $"Op {op} Wave", 20f, y, 0f);
            // Ratio 1 (0 semitones) sits at 0.4 of -24..36; Fine 0.5 is untuned.
            var ratio = Unit(GraphPrimitives.DialTypeId, $"Op {op} Ratio", 20f, y + 50f, 0.4f);
            var fine = Unit(GraphPrimitives.DialTypeId, $"Op {op} Fine", 20f, y + 100f, 0.5f);
            // Only operator 1 is heard at first; the others wait for a patch to raise them.
            var opLevel = Unit(GraphPrimitives.DialTypeId, $"Op {op} Level", 20f, y + 150f, op == 1 ? 0.8f : 0f);
            var attack = Unit(GraphPrimitives.DialTypeId, $"Op {op} Attack", 20f, y + 200f, 0.002f / MaxEnvSeconds);
            var decay = Unit(GraphPrimitives.DialTypeId, $"Op {op} Decay", 20f, y + 250f, 1.5f / MaxEnvSeconds);
            var sustain = Unit(GraphPrimitives.DialTypeId, $"Op {op} Sustain", 20f, y + 300f, 0.6f);
            var release = Unit(GraphPrimitives.DialTypeId, $"Op {op} Release", 20f, y + 350f, 0.4f / MaxEnvSeconds);
            var osc = Unit(WavetableModules.WavetableTypeId, $"Op {op}", 400f, y);
            osc.Params["table"] = 0f;
            osc.Params["fmAmount"] = FmIndex;
            var env = Unit(GraphPrimitives.AdsrTypeId, $"Op {op} Env", 400f, y + 120f);
            var amp = Unit(GraphPrimitives.MultiplierTypeId, $"Op {op} Amp", 560f, y);
            var heard = Unit(GraphPrimitives.MultiplierTypeId, $"Op {op} Out", 720f, y);
            Link(null, ChainMath.NotesPitchPort, osc, "pitch");
            Link(ratio, "out", osc, "pitch", RatioMin, RatioMax);
            Link(fine, "out", osc, "pitch", -1f, 1f);
            Link(wave, "out", osc, "position");
            Link(null, ChainMath.NotesGatePort, env, "gate");
            Link(null, ChainMath.NotesTriggerPort, env, "trigger");
            Link(attack, "out", env, "attack", 0f, MaxEnvSeconds);
            Link(decay, "out", env, "decay", 0f, MaxEnvSeconds);
            Link(sustain, "out", env, "sustain", 0f, 1f);
            Link(release, "out", env, "release", 0f, MaxEnvSeconds);
            Link(osc, "out", amp, "a");
            Link(env, "out", amp, "b");
            Link(amp, "out", heard, "a");
            Link(opLevel, "out", heard, "b");
            Link(heard, "out", op % 2 == 1 ? odd : even, "a");
            voices[op] = osc;
        }
        foreach (var (from, to) in Matrix)
        {
            var depth = Unit(GraphPrimitives.DialTypeId, MatrixName(from, to), 220f, 160f + (to - 1) * 400f, 0f);
            var gain = Unit(GraphPrimitives.MultiplierTypeId, MatrixName(from, to) + " Gain", 880f, 160f + (to - 1) * 400f);
            Link(def.Components.First(c => c.Name == $"Op {from} Amp"), "out", gain, "a");
            Link(depth, "out", gain, "b");
            Link(gain, "out", voices[to], "fmIn");
        }
        // Odd operators lean left and even ones right: each side hears the other's at 1 - Spread.
        Link(level, "out", odd, "b");
        Link(level, "out", even, "b");
        Link(odd, "out", oddRight, "a");
        Link(spread, "out", oddRight, "b", 1f, 0f);
        Link(even, "out", evenLeft, "a");
        Link(spread, "out", evenLeft, "b", 1f, 0f);
        Link(odd, "out", null, "outL");
        Link(evenLeft, "out", null, "outL");
        Link(even, "out", null, "outR");
        Link(oddRight, "out", null, "outR");

        SynthVoiceParts.AppendGlideStage(def, 220f, 20f, 1520f, 20f);
        SynthVoiceParts.AppendVelocityStage(def, VelocityDepthDefault, 220f, 90f, 1520f, 160f);
        SynthVoiceParts.AppendClickLayer(def, 220f, 2600f, 70f, 1520f, 300f);
        StoreModuleFaces.Mark(def);
        return def;
    }
}
