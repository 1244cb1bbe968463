namespace Selbevex.Core;

/// <summary>
/// Applies a <see cref="PortUnitChange"/> to one module: its param map and
/// index-supporting In-panel list (the widget struct records are the caller's
/// business), every wire endpoint on its ports, and — for an instrument — the
/// automation lanes that target the ports being renamed or removed (clip
/// contents keyed to the renamed port must keep reading it). Reversible:
/// `Apply` snapshots the displaced params, panel list, wires and lane fields so
/// `Revert` restores them exactly. One edit, so one undo step resizes and
/// re-routes the whole instrument.
/// </summary>
public sealed class ChangePortUnitsEdit : IEdit
{
    private readonly PortUnitChange change;
    private Dictionary<string, float> paramsBefore = null!;
    private List<string> panelBefore = null!;
    private readonly List<(List<Wire> OurWires, List<Wire> Snapshot, List<(Wire Wire, string Port, string To, float? Min, float? Max)> Before)> wireSnapshots = [];
    private List<AutomationLane>? lanesBefore;
    private readonly List<(AutomationLane Lane, string ParamId, float[] PointValues)> laneFields = [];

    public ChangePortUnitsEdit(Guid channelId, Guid? deviceId, Guid moduleId, PortUnitChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        ChannelId = channelId;
        DeviceId = deviceId;
        ModuleId = moduleId;
        this.change = change;
    }

    public Guid ChannelId { get; }
    public Guid? DeviceId { get; }
    /// <summary>The module whose ports are changing (root owner).</summary>
    public Guid ModuleId { get; }
    public PortUnitChange Change => change;

    public string Description => change.Description;

    public void Apply(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        ModuleInstance module = EditTargets.RequireModule(channel, DeviceId, ModuleId);
        // Snapshot copied before any mutation; Revert restores exactly this, so a redo re-captures
        // it fresh.
        paramsBefore = new Dictionary<string, float>(module.Params);
        panelBefore = [.. module.InPanelPorts];

        // Params: rename / remap values / drop, then land the new count.
        Dictionary<string, float> next = [];
        foreach (KeyValuePair<string, float> pair in paramsBefore)
        {
            // Removals, renames and value remaps are all keyed by the old id, so a remap follows
            // its value to the renamed id.
            if (change.Removed.Contains(pair.Key)) continue;
            string id = change.Renames.TryGetValue(pair.Key, out string? renamed) ? renamed : pair.Key;
            float value = change.ValueRemaps.TryGetValue(pair.Key, out Func<float, float>? remap)
                ? remap(pair.Value) : pair.Value;
            // If two old ids rename to the same id, the later pair in enumeration order overwrites
            // the earlier.
            next[id] = value;
        }
        // Written last, so the new count wins over any rename or remap that lands on the count
        // param's id.
        next[change.CountParam] = change.ToCount;
        // Cleared and refilled rather than replaced, so the module keeps the same dictionary
        // instance.
        module.Params.Clear();
        foreach (KeyValuePair<string, float> pair in next)
            module.Params[pair.Key] = pair.Value;

        // Panel order is kept; removed ports drop out and renamed ones keep their position.
        List<string> panel = [];
        foreach (string id in panelBefore)
        {
            if (change.Removed.Contains(id)) continue;
            panel.Add(change.Renames.TryGetValue(id, out string? renamed) ? renamed : id);
        }
        module.InPanelPorts.Clear();
        module.InPanelPorts.AddRange(panel);

        // Wires: every endpoint that lands on this module, top level out to where the
        // device chain and its nested levels feed, settles here or leaves from here.
        wireSnapshots.Clear();
        foreach (List<Wire> wires in WireLists(channel))
            RewriteWires(wires);

        // Automation: instrument lanes aimed at the changed ports.
        lanesBefore = [.. channel.AutomationLanes];
        laneFields.Clear();
        // Backwards, so RemoveAt never shifts a lane that is still to be visited.
        for (int index = channel.AutomationLanes.Count - 1; index >= 0; index--)
        {
            AutomationLane lane = channel.AutomationLanes[index];
            if (!Addresses(lane.ModuleInstanceId, lane.ParamId, out string port, out bool viaParamPort)) continue;
            // Captured before removal or remap; removed lanes are recorded too, which is harmless
            // because Revert re-adds the same objects.
            laneFields.Add((lane, lane.ParamId, [.. lane.Points.Select(p => p.Value)]));
            if (change.Removed.Contains(port))
            {
                channel.AutomationLanes.RemoveAt(index);
                continue;
            }
            if (change.ValueRemaps.TryGetValue(port, out Func<float, float>? remap))
                foreach (AutomationPoint point in lane.Points)
                    point.Value = remap(point.Value);
            if (change.Renames.TryGetValue(port, out string? rename))
                lane.ParamId = viaParamPort ? ChainMath.ParamPortId(ModuleId, rename) : rename;
        }
    }

    public void Revert(Song song)
    {
        Channel channel = EditTargets.RequireChannel(song, ChannelId);
        ModuleInstance module = EditTargets.RequireModule(channel, DeviceId, ModuleId);
        module.Params.Clear();
        foreach (KeyValuePair<string, float> pair in paramsBefore)
            module.Params[pair.Key] = pair.Value;
        module.InPanelPorts.Clear();
        module.InPanelPorts.AddRange(panelBefore);
        // Restores list contents first, bringing removed wires back, then the fields of every
        // recorded wire, which are the same objects.
        foreach ((List<Wire> ourWires, List<Wire> snapshot, List<(Wire Wire, string Port, string To, float? Min, float? Max)> before) in wireSnapshots)
        {
            ourWires.Clear();
            ourWires.AddRange(snapshot);
            foreach ((Wire wire, string port, string to, float? min, float? max) in before)
            {
                wire.FromPortId = port;
                wire.ToPortId = to;
                wire.ScaleMin = min;
                wire.ScaleMax = max;
            }
        }
        foreach ((AutomationLane lane, string paramId, float[] values) in laneFields)
        {
            lane.ParamId = paramId;
            // Bounded by both counts, so points added or removed since Apply do not throw.
            for (int i = 0; i < values.Length && i < lane.Points.Count; i++)
                lane.Points[i].Value = values[i];
        }
        channel.AutomationLanes.Clear();
        channel.AutomationLanes.AddRange(lanesBefore!);
    }

    /// <summary>Whether a component-port address names one of this module's ports and,
    /// if so, which port and whether it travels as its param port id.</summary>
    private bool Addresses(Guid? componentId, string portId, out string port, out bool viaParamPort)
    {
        viaParamPort = false;
        port = portId;
        // A null component id never equals ModuleId, so unowned addresses fall through to the
        // param-port parse.
        if (componentId == ModuleId) return true; // live-param shape
        if (ChainMath.TryParseParamPortId(portId, out Guid owner, out string localPort) && owner == ModuleId)
        {
            port = localPort;
            viaParamPort = true;
            return true;
        }
        return false;
    }

    private void RewriteWires(List<Wire> wires)
    {
        List<(Wire Wire, string Port, string To, float? Min, float? Max)>? before = null;
        List<Wire>? snapshot = null;
        for (int index = wires.Count - 1; index >= 0; index--)
        {
            Wire wire = wires[index];
            bool landsHere = Addresses(wire.ToModuleId, wire.ToPortId, out string toPort, out bool toParamPort);
            bool leavesHere = Addresses(wire.FromModuleId, wire.FromPortId, out string fromPort, out bool fromParamPort);
            // && binds tighter than ||. A scale remap only counts on the landing end and only for
            // a scaled wire; the leaving end counts only for removals and renames.
            bool touches = landsHere
                && (change.Removed.Contains(toPort) || change.Renames.ContainsKey(toPort)
                    || (change.ScaleRemaps.ContainsKey(toPort) && wire.ScaleMin != null))
                || leavesHere && (change.Removed.Contains(fromPort) || change.Renames.ContainsKey(fromPort));
            if (!touches) continue;
            // The snapshot is lazy, so untouched lists are never recorded. It is taken before this
            // list's first change, because nothing changes until a wire touches.
            if (before == null)
            {
                snapshot = [.. wires];
                before = [];
                wireSnapshots.Add((wires, snapshot, before));
            }
            // Recorded before any change, including wires about to be removed.
            before.Add((wire, wire.FromPortId, wire.ToPortId, wire.ScaleMin, wire.ScaleMax));
            // Removal wins: a wire with either end on a removed port is dropped rather than
            // renamed.
            if (landsHere && change.Removed.Contains(toPort) || leavesHere && change.Removed.Contains(fromPort))
            {
                wires.RemoveAt(index);
                continue;
            }
            if (landsHere)
            {
                // Both bounds must be set. For example, with remap x => x / 2 and a 0..1 scale,
                // the range becomes 0..0.5.
                if (change.ScaleRemaps.TryGetValue(toPort, out Func<float, float>? remap)
                    && wire.ScaleMin is float min && wire.ScaleMax is float max)
                {
                    wire.ScaleMin = remap(min);
                    wire.ScaleMax = remap(max);
                }
                if (change.Renames.TryGetValue(toPort, out string? rename))
                    wire.ToPortId = toParamPort ? ChainMath.ParamPortId(ModuleId, rename) : rename;
            }
            if (leavesHere && change.Renames.TryGetValue(fromPort, out string? rename2))
                wire.FromPortId = fromParamPort ? ChainMath.ParamPortId(ModuleId, rename2) : rename2;
        }
    }

    /// <summary>Every wire list in the channel: its patch, each top-level device's,
    /// every component's own and every nested sub-device's.</summary>
    private static IEnumerable<List<Wire>> WireLists(Channel channel)
    {
        // Channel patch first, then devices on component chains, then the channel's own chain.
        yield return channel.Wires;
        foreach (ModuleInstance component in channel.Modules)
            foreach (ChainDevice device in component.Chain)
                foreach (List<Wire> list in DeviceWireLists(device))
                    yield return list;
        foreach (ChainDevice device in channel.Chain)
            foreach (List<Wire> list in DeviceWireLists(device))
                yield return list;
    }

    /// <summary>
    /// Recurses through component chains and sub-devices to any depth.
    /// </summary>
    private static IEnumerable<List<Wire>> DeviceWireLists(ChainDevice device)
    {
        yield return device.Wires;
        foreach (ModuleInstance component in device.Components)
            foreach (ChainDevice nested in component.Chain)
                foreach (List<Wire> list in DeviceWireLists(nested))
                    yield return list;
        foreach (ChainDevice nested in device.SubDevices)
            foreach (List<Wire> list in DeviceWireLists(nested))
                yield return list;
    }
}
