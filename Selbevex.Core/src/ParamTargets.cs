namespace Selbevex.Core;

/// <summary>
/// Pure resolution logic for the control verbs' "which component is this" questions, and the
/// <see cref="SetModuleParamEdit"/> that writes to the component found.
/// </summary>
public static class ParamTargets
{
    public sealed record Target(Channel Channel, ChainDevice? Device, ModuleInstance Component);

    /// <summary>
    /// Finds the one component a set_channel_device_param/set_module_param request is about, or
    /// explains why there isn't exactly one. A channel with a custom label is found under either
    /// name. With no <paramref name="deviceName"/>, both the channel's own modules and every chain
    /// device are searched, and a name found in more than one place is reported as ambiguous
    /// rather than picked. The result reports the channel graph (Device null) or the chain device
    /// it is on. Returns null on success, otherwise the reason no single component was found.
    /// </summary>
    public static string? Resolve(
        Song song, string channelName, string? deviceName, string componentName,
        out Target? target)
    {
        // Set first so target is null on every failure return.
        target = null;
        var channel = FindChannel(song, channelName);
        if (channel is null) return $"no channel called {channelName}";

        var matches = new List<Target>();
        // Channel modules are searched only when no device is named, so naming a device always
        // restricts the search to the chain.
        if (string.IsNullOrEmpty(deviceName))
        {
            foreach (var m in channel.Modules)
                if (NameIs(m.Name, componentName)) matches.Add(new Target(channel, null, m));
        }
        var deviceFound = false;
        foreach (var d in channel.Chain)
        {
            // Every device whose name matches is searched, so a component on two devices sharing
            // that name comes back as ambiguous.
            if (!string.IsNullOrEmpty(deviceName) && !NameIs(d.Name, deviceName)) continue;
            deviceFound = true;
            foreach (var m in d.Components)
                if (NameIs(m.Name, componentName)) matches.Add(new Target(channel, d, m));
        }
        // Checked before the match count, so a mistyped device name is reported as a missing
        // device rather than as a missing component.
        if (!string.IsNullOrEmpty(deviceName) && !deviceFound)
            return $"no device called {deviceName} on {channel.Name}";
        if (matches.Count == 0)
            return $"no component called {componentName} on {channel.Name}"
                   + (string.IsNullOrEmpty(deviceName) ? "" : $" / {deviceName}");
        // Several matches are reported, never resolved by taking the first, so an edit cannot land
        // on the wrong component.
        if (matches.Count > 1)
            return $"{componentName} is on more than one device of {channel.Name} ("
                   + string.Join(", ", matches.Select(m => m.Device?.Name ?? "(channel graph)"))
                   + "); name the device";

        target = matches[0];
        return null;
    }

    // A channel is matched by its name first and by its custom label second, both ignoring case.
    public static Channel? FindChannel(Song song, string channelName) =>
        song.Channels.FirstOrDefault(c => NameIs(c.Name, channelName))
        ?? song.Channels.FirstOrDefault(c => NameIs(c.CustomName, channelName));

    /// <summary>
    /// Builds the <see cref="SetModuleParamEdit"/> that moves one control of the target: the
    /// undo half records what the control holds right now (null if the component has no value
    /// for that id), the redo half writes the new value.
    /// </summary>
    public static SetModuleParamEdit SetParam(Target target, string paramId, float value)
    {
        // Null rather than zero records that the control held no value, so undo can tell that
        // apart from a stored 0.
        var previous = target.Component.Params.TryGetValue(paramId, out var current) ? current : (float?)null;
        return new SetModuleParamEdit(target.Channel.Id, target.Component.Id, paramId, previous, value,
            target.Device?.Id);
    }

    // Trimmed, case-insensitive comparison; a missing or empty name never matches.
    private static bool NameIs(string? name, string wanted) =>
        !string.IsNullOrEmpty(name) && string.Equals(name.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase);
}
