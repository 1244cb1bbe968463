namespace Selbevex.Core;

/// <summary>
/// util.switch's pair machinery: its port ids, its pair count and the migration that
/// records a count on switches saved without one.
/// </summary>
public static class SwitchPairs
{
    /// <summary>
    /// Matched ordinally, so the case must agree exactly.
    /// </summary>
    public const string TypeId = "util.switch";

    /// <summary>The fewest pairs a switch has.</summary>
    public const int Declared = 2;

    /// <summary>
    /// How far the control can grow.
    /// </summary>
    public const int Max = 64;

    /// <summary>
    /// The pair count of a switch that has not been told one.
    /// </summary>
    public const int Legacy = 16;

    /// <summary>The parameter holding a switch's pair count.</summary>
    public static readonly string CountParam = PortUnits.CountParam(true);

    /// <summary>
    /// PortId(3, true) is "in3L". For any pair of 1 or more, TryParsePair reads it back to the same
    /// pair and side.
    /// </summary>
    public static string PortId(int pair, bool left) => "in" + pair + (left ? "L" : "R");

    /// <summary>
    /// The id as its pair number and side.
    /// </summary>
    public static bool TryParsePair(string portId, out int pair, out bool left)
    {
        pair = 0;
        left = false;
        // The shortest id accepted is four characters, such as "in1L": the prefix, at least one
        // digit and the side.
        if (portId == null || portId.Length < 4 || !portId.StartsWith("in", StringComparison.Ordinal))
            return false;
        char side = portId[^1];
        if (side != 'L' && side != 'R') return false;
        // NumberStyles.None rejects signs and whitespace between the prefix and the side. Leading
        // zeros still parse, so "in03L" is pair 3. An overflowing number fails the parse.
        if (!int.TryParse(portId.AsSpan(2, portId.Length - 3),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out pair) || pair < 1)
        {
            // TryParse may already have written 0 here, so pair is reset before returning false.
            pair = 0;
            return false;
        }
        left = side == 'L';
        return true;
    }

    /// <summary>
    /// How many pairs this switch instance has: its count parameter, rounded and
    /// clamped to <see cref="Declared"/>..<see cref="Max"/>, or <see cref="Legacy"/>
    /// when it has none or a non-finite one.
    /// </summary>
    public static int CountOf(ModuleInstance component)
    {
        // MathF.Round rounds halves to even, so 2.5 gives 2. Out-of-range values clamp, so 100
        // gives 64 and 0 gives 2. NaN and infinity fall through to Legacy.
        if (component != null
            && component.Params.TryGetValue(CountParam, out float raw)
            && float.IsFinite(raw))
            return Math.Clamp((int)MathF.Round(raw), Declared, Max);
        return Legacy;
    }

    /// <summary>
    /// The highest pair any referenced port id, parameter key or panel port names.
    /// Floored at <see cref="Declared"/> and capped at <see cref="Max"/>.
    /// </summary>
    public static int HighestReferencedPair(ModuleInstance component,
        IEnumerable<string> referencedPortIds)
    {
        // Starting at Declared sets the floor. A switch with no references at all gets 2.
        int highest = Declared;
        void Consider(string id)
        {
            if (TryParsePair(id, out int p, out _) && p > highest) highest = p;
        }
        foreach (string id in referencedPortIds) Consider(id);
        // Parameter keys are read the same way as port ids, and only keys shaped like "in<n>L" or
        // "in<n>R" count.
        foreach (string key in component.Params.Keys) Consider(key);
        foreach (string id in component.InPanelPorts) Consider(id);
        // A reference such as "in80L" is capped to 64.
        return Math.Min(highest, Max);
    }

    /// <summary>
    /// Record a pair count on every switch in the song that has none: the highest pair
    /// its wires, automation lanes, parameters and panel ports reference. A count that
    /// already exists is never touched.
    /// </summary>
    public static void NormaliseLegacy(Song song)
    {
        if (song == null) return;

        // Keyed by id, so a switch reached more than once is recorded once.
        var pending = new Dictionary<Guid, ModuleInstance>();

        var graphs = new List<(IReadOnlyList<ModuleInstance> Components, IReadOnlyList<Wire> Wires)>();
        void Collect(IReadOnlyList<ModuleInstance> components, IReadOnlyList<Wire> wires)
        {
            graphs.Add((components, wires));
            foreach (var c in components)
            {
                if (string.Equals(c.ModuleTypeId, TypeId, StringComparison.Ordinal)
                    && !c.Params.ContainsKey(CountParam))
                    pending[c.Id] = c;
                // Chains nest, so devices inside components are walked recursively.
                foreach (var d in c.Chain) CollectDevice(d);
            }
        }
        void CollectDevice(ChainDevice d)
        {
            Collect(d.Components, d.Wires);
            foreach (var s in d.SubDevices) CollectDevice(s);
        }

        foreach (var ch in song.Channels)
        {
            Collect(ch.Modules, ch.Wires);
            foreach (var d in ch.Chain) CollectDevice(d);
        }
        foreach (var def in song.ModuleDefinitions)
        {
            Collect(def.Components, def.Wires);
            foreach (var d in def.SubDevices) CollectDevice(d);
        }

        // Nothing to record, so the reference scan is skipped.
        if (pending.Count == 0) return;

        // Port ids referenced per pending switch, from wires and automation lanes.
        var references =
            new Dictionary<Guid, List<string>>();
        void Reference(Guid? componentId, string portId)
        {
            // Only pending switches collect references. References to every other component are
            // ignored.
            if (componentId is Guid id && pending.ContainsKey(id))
            {
                if (!references.TryGetValue(id, out var keys))
                    references[id] = keys = new List<string>();
                keys.Add(portId);
            }
            // A parameter port names a port of another component as well.
            if (ChainMath.TryParseParamPortId(portId, out var pairComponentId, out var pairName))
                Reference(pairComponentId, pairName);
        }
        // Wires come from every collected graph, including module definitions. Automation lanes
        // come from channels only.
        foreach (var (components, wires) in graphs)
            foreach (var wire in wires)
            {
                Reference(wire.FromModuleId, wire.FromPortId);
                Reference(wire.ToModuleId, wire.ToPortId);
            }
        foreach (var ch in song.Channels)
            foreach (var lane in ch.AutomationLanes)
                Reference(lane.ModuleInstanceId, lane.ParamId);

        foreach (var c in pending.Values)
        {
            references.TryGetValue(c.Id, out var keys);
            // After the count is written, CountOf reads it instead of Legacy. An unreferenced
            // switch therefore changes from 16 pairs to 2.
            int count = HighestReferencedPair(c, keys ?? []);
            c.Params[CountParam] = count;
        }
    }
}
