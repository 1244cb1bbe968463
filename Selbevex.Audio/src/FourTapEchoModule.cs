using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The 4-tap echo: per side, four <c>util.buffer</c> delays in a row, each <c>Time</c> long, so
/// tap N sounds N times Time after the note; each tap at its own level ("Tap 1".."Tap 4") over the
/// dry signal, and the last tap fed back into the first by <c>Feedback</c>. The rack the older
/// songs saved (<see cref="FourTapEchoIdentity"/>): ten multipliers, eight buffers, six dials.
/// </summary>
public static class FourTapEchoModule
{
    public const string Name = "4-tap echo";
    public static Guid DefinitionId => FourTapEchoIdentity.DefinitionId;
    public const float MinTimeSeconds = 0.01f, MaxTimeSeconds = 1f, MaxFeedback = 0.9f;

    public static ModuleDefinition Build()
    {
        var def = new ModuleDefinition { Id = DefinitionId, Name = Name, Category = "Delay" };
        // Time 0.375 of 0.01..1 s is about 0.38 s a tap.
        var time = Dial(def, "Time", 0.375f, 0f);
        var feedback = Dial(def, "Feedback", 0.3f, 70f);
        var taps = new[] { 0.6f, 0.45f, 0.3f, 0.2f }.Select((level, k) => Dial(def, $"Tap {k + 1}", level, 140f + 70f * k)).ToArray();
        foreach (var side in new[] { "L", "R" })
        {
            var y = side == "L" ? 20f : 420f;
            var loop = Unit(def, GraphPrimitives.MultiplierTypeId, $"Feedback {side}", 220f, y);
            Guid? previous = null;
            for (var k = 0; k < 4; k++)
            {
                var buffer = Unit(def, GraphPrimitives.BufferTypeId, $"Delay {k + 1} {side}", 380f + 160f * k, y);
                var gain = Unit(def, GraphPrimitives.MultiplierTypeId, $"Tap {k + 1} {side}", 380f + 160f * k, y + 140f);
                def.Wires.Add(Wire(previous, previous is null ? "in" + side : "out", buffer.Id, "in"));
                if (previous is null) def.Wires.Add(Wire(loop.Id, "out", buffer.Id, "in"));
                def.Wires.Add(Wire(time.Id, "out", buffer.Id, "time", MinTimeSeconds, MaxTimeSeconds));
                def.Wires.Add(Wire(buffer.Id, "out", gain.Id, "a"));
                def.Wires.Add(Wire(taps[k].Id, "out", gain.Id, "b"));
                def.Wires.Add(Wire(gain.Id, "out", null, "out" + side));
                previous = buffer.Id;
            }
            def.Wires.Add(Wire(previous, "out", loop.Id, "a"));
            def.Wires.Add(Wire(feedback.Id, "out", loop.Id, "b", 0f, MaxFeedback));
            def.Wires.Add(Wire(null, "in" + side, null, "out" + side));
        }
        return def;
    }

    public static ChainDevice BuildDevice()
    {
        var def = Build();
        var device = ModuleRegistry.DeviceFromDefinition(def);
        device.SourceDefinitionId = def.Id;
        device.Kind = ChainDeviceKind.Effect;
        return device;
    }

    private static ModuleInstance Dial(ModuleDefinition def, string name, float value, float y) =>
        Unit(def, GraphPrimitives.DialTypeId, name, 20f, 20f + y, value);

    private static ModuleInstance Unit(ModuleDefinition def, string typeId, string name, float x, float y, float? value = null)
    {
        var unit = new ModuleInstance { ModuleTypeId = typeId, Name = name, EditorX = x, EditorY = y };
        if (value is { } v) unit.Params["value"] = v;
        def.Components.Add(unit);
        return unit;
    }

    private static Wire Wire(Guid? from, string fromPort, Guid? to, string toPort, float? min = null, float? max = null) =>
        new() { FromModuleId = from, FromPortId = fromPort, ToModuleId = to, ToPortId = toPort, ScaleMin = min, ScaleMax = max };
}
