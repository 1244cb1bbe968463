/*
 * Works out how many frames of latency a chain device adds, from the two delay types here and any
 * other registered type that declares latency. Each module's own latency comes from the registry,
 * or, for user types, from a recursive pass over the nested sub-device or definition. Wires then
 * form a graph, and the result is the largest summed latency along any path reaching an output
 * wire. A shared stack of user-type ids stops a type from recursing into itself.
 */
namespace Selbevex.Audio;

using Selbevex.Core;

public static class LookaheadModules
{
    public const string AlignTypeId = "util.align";
    public const string PeekTypeId = "test.peek";
    public const string FramesParam = "frames";
    public const int MaxFrames = 192_000;

    /// <summary>
    /// One-way switch with no reset; volatile so the set is seen by readers on other threads.
    /// </summary>
    private static volatile bool _testPeekEnabled;

    public static void EnableTestPeek() => _testPeekEnabled = true;

    public static bool TestPeekEnabled => _testPeekEnabled;

    public static Guid AlignIdFor(Guid deviceId)
    {
        Span<byte> bytes = stackalloc byte[16];
        deviceId.TryWriteBytes(bytes);
        // Flips fixed bits of the device id, so each device maps to one distinct id and applying
        // this twice returns the original.
        bytes[0] ^= 0xA7;
        bytes[15] ^= 0x1D;
        return new Guid(bytes);
    }

    public static int FramesOf(ModuleInstance instance)
    {
        var frames = instance.Params.TryGetValue(FramesParam, out var value) ? value : 0f;
        // NaN and a missing parameter give 0; otherwise the value is rounded and clamped, so
        // 300000 gives 192000 and -5 gives 0.
        return float.IsNaN(frames) ? 0 : (int)Math.Clamp(MathF.Round(frames), 0, MaxFrames);
    }

    private static PortDescriptor[] DelayPorts() =>
    [
        new() { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1, Max = 1 },
        new() { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1, Max = 1 },
        new() { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1, Max = 1 },
        new() { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1, Max = 1 },
    ];

    public static readonly ModuleDescriptor AlignDescriptor = new()
    {
        TypeId = AlignTypeId,
        Ports = DelayPorts(),
        DeclaredLatencyFrames = static (instance, _) => FramesOf(instance),
    };

    public static readonly ModuleDescriptor PeekDescriptor = new()
    {
        TypeId = PeekTypeId,
        Ports = DelayPorts(),
        DeclaredLatencyFrames = static (instance, _) => FramesOf(instance),
    };

    public static int ComponentLatencyFrames(ModuleInstance component, int sampleRate)
    {
        var declared = ModuleRegistry.Find(component.ModuleTypeId)?.DeclaredLatencyFrames;
        // Unknown types or types without a declared-latency function count as zero; declared
        // values are clamped to 0 to 192000.
        return declared is null ? 0 : Math.Clamp(declared(component, sampleRate), 0, MaxFrames);
    }

    public static int DeviceLatencyFrames(
        ChainDevice device,
        IReadOnlyList<ModuleDefinition> definitions,
        int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(device);
        var expanded = ModuleChain.Expand(device);

        // Keyed by id across all nesting depths, so a user-type component at any level can find
        // its body here.
        var subDevices = new Dictionary<Guid, ChainDevice>();
        CollectSubDevices(expanded, subDevices);

        return LevelLatency(expanded.Components, expanded.Wires, definitions,
            subDevices, sampleRate, new HashSet<Guid>());
    }

    public static bool ChainDeclaresLatency(
        Channel channel,
        IReadOnlyList<ModuleDefinition> definitions,
        int sampleRate)
    {
        foreach (var device in channel.Chain)
        {
            if (DeviceLatencyFrames(device, definitions, sampleRate) > 0)
            {
                return true;
            }
        }

        return false;
    }

    private static void CollectSubDevices(ChainDevice device, Dictionary<Guid, ChainDevice> into)
    {
        foreach (var sub in device.SubDevices)
        {
            // Depth-first; for a duplicate id the first one met is kept.
            into.TryAdd(sub.Id, sub);
            CollectSubDevices(sub, into);
        }
    }

    private static int LevelLatency(
        List<ModuleInstance> components,
        List<Wire> wires,
        IReadOnlyList<ModuleDefinition> definitions,
        Dictionary<Guid, ChainDevice> subDevices,
        int sampleRate,
        HashSet<Guid> stack)
    {
        var own = new Dictionary<Guid, int>();
        var anyComponent = false;
        foreach (var component in components)
        {
            int frames = 0;
            if (ModuleRegistry.IsUserType(component.ModuleTypeId))
            {
                frames = NestedLatency(component, definitions, subDevices, sampleRate, stack);
            }
            else if (component.ModuleTypeId == "fx.chain")
            {
                frames = 0;
            }
            else
            {
                frames = ComponentLatencyFrames(component, sampleRate);
            }

            own[component.Id] = frames;
            anyComponent |= frames > 0;
        }

        // No component adds latency, so the wire graph is not walked.
        if (!anyComponent)
        {
            return 0;
        }

        var incoming = new Dictionary<Guid, List<Guid>>();
        foreach (var wire in wires)
        {
            // Wires missing either end are not internal edges; output wires are handled below.
            if (wire.FromModuleId is not { } from || wire.ToModuleId is not { } to)
            {
                continue;
            }
            // Sources that are not components of this level add no latency and get no edge.
            if (!own.ContainsKey(from))
            {
                continue;
            }

            if (!incoming.TryGetValue(to, out var list))
            {
                incoming[to] = list = [];
            }

            list.Add(from);
        }

        var memo = new Dictionary<Guid, int>();
        var visiting = new HashSet<Guid>();

        // Longest path by memoised depth-first search: own latency plus the largest Dist among its
        // sources. For A (64) and C (128) both wired into B (0), Dist(B) is 128, not 192.
        int Dist(Guid id)
        {
            if (memo.TryGetValue(id, out var cached))
            {
                return cached;
            }

            // A node already on the current path means a cycle; returning 0 there stops the
            // recursion.
            if (!visiting.Add(id))
            {
                return 0;
            }

            var best = 0;
            if (incoming.TryGetValue(id, out var sources))
            {
                foreach (var source in sources)
                {
                    best = Math.Max(best, Dist(source));
                }
            }

            visiting.Remove(id);
            var total = best + (own.TryGetValue(id, out var mine) ? mine : 0);
            memo[id] = total;
            return total;
        }

        var worst = 0;
        foreach (var wire in wires)
        {
            // Only wires leaving the level (no target module) from a known component are termini;
            // with none, the result is 0.
            if (wire.ToModuleId is not null || wire.FromModuleId is not { } terminus || !own.ContainsKey(terminus))
            {
                continue;
            }

            worst = Math.Max(worst, Dist(terminus));
        }

        return worst;
    }

    private static int NestedLatency(
        ModuleInstance component,
        IReadOnlyList<ModuleDefinition> definitions,
        Dictionary<Guid, ChainDevice> subDevices,
        int sampleRate,
        HashSet<Guid> stack)
    {
        // The text after the prefix must parse as a Guid; a failure, or an id already on the stack
        // because the type contains itself, gives 0.
        if (!Guid.TryParse(component.ModuleTypeId["user.".Length..], out var id) ||
            !stack.Add(id))
        {
            return 0;
        }

        try
        {
            // A sub-device with that id is used before a stored definition.
            if (subDevices.TryGetValue(id, out var sub))
            {
                return LevelLatency(sub.Components, sub.Wires, definitions, subDevices, sampleRate, stack);
            }

            var definition = ModuleRegistry.FindDefinition(component.ModuleTypeId, definitions);
            return definition is null
                ? 0
                : LevelLatency(definition.Components, definition.Wires, definitions, subDevices, sampleRate, stack);
        }
        finally
        {
            // Removed on the way out so sibling uses of the same type are still counted.
            stack.Remove(id);
        }
    }
}
