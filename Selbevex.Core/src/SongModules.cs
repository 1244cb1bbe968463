namespace Selbevex.Core;

/// <summary>
/// The song-side work around <see cref="ModuleRef"/> chain devices.
/// </summary>
/// <remarks>
/// Keep this free of engines and services.
/// </remarks>
public static class SongModules
{
    /// <summary>
    /// Every device in the song that resolves to a module — the ones that make a stored song
    /// depend on the central catalogue.
    /// </summary>
    public static IEnumerable<ChainDevice> ReferencedDevices(Song song)
    {
        foreach (var device in AllDevices(song))
        {
            if (device.Ref != null)
            {
                yield return device;
            }
        }
    }

    /// <inheritdoc cref="ReferencedDevices(Song)"/>
    public static IEnumerable<ChainDevice> ReferencedDevices(Channel channel)
    {
        // A null channel yields nothing rather than throwing, matching AllDevices for a null song.
        if (channel == null)
        {
            yield break;
        }

        foreach (var root in channel.Chain)
        {
            foreach (var device in Walk(root))
            {
                if (device.Ref != null)
                {
                    yield return device;
                }
            }
        }
    }

    /// <summary>Every device in every chain, nested components included.</summary>
    public static IEnumerable<ChainDevice> AllDevices(Song song)
    {
        if (song == null)
        {
            yield break;
        }

        foreach (var channel in song.Channels)
        {
            foreach (var root in channel.Chain)
            {
                foreach (var device in Walk(root))
                {
                    yield return device;
                }
            }
        }
    }

    /// <summary>
    /// Pre-order walk: the device itself, then every device in its components' chains, then its
    /// sub-devices, each recursively. A parent therefore always comes before what it contains, and
    /// recursion depth follows nesting depth.
    /// </summary>
    static IEnumerable<ChainDevice> Walk(ChainDevice device)
    {
        yield return device;
        foreach (var component in device.Components)
        {
            foreach (var inner in component.Chain)
            {
                foreach (var nested in Walk(inner))
                {
                    yield return nested;
                }
            }
        }
        foreach (var sub in device.SubDevices)
        {
            foreach (var nested in Walk(sub))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// The engine's hook for capturing a preset's component structure into a saved song without
    /// core taking on the bundle encoder or the per-format wavetable writers.
    /// </summary>
    public static event Action<ChainDevice, Preset> CapturePresetStructure;

    /// <summary>
    /// Snapshots a device's settings into its reference and unedited preset before the song is
    /// written, so the song opens without the catalogue. Devices without components are left
    /// as they are.
    /// </summary>
    public static void CaptureState(Song song)
    {
        foreach (var device in ReferencedDevices(song))
        {
            if (device.Components.Count == 0)
            {
                continue; // not fetched yet, so the reference still holds the truth
            }

            // Values are captured before the hook runs, and the preset's Values and ComponentState
            // are replaced only after it, so a handler sees the preset as it stood before this
            // save.
            device.RefState = PresetMath.CaptureValues(device);
            if (device.RefPreset != null)
            {
                // With no handler attached, values and component state are still written; only the
                // structure is not.
                CapturePresetStructure?.Invoke(device, device.RefPreset);
                device.RefPreset.Values = device.RefState;

                // Only slots carrying a Lua source, a Lua file or an imported wavetable are kept,
                // and the dictionary is rebuilt on every save. ToDictionary throws if two slots
                // share a SlotPath.
                device.RefPreset.ComponentState = PresetMath.WalkSlots(device)
                    .Where(slot => slot.Component.LuaSource != null
                        || slot.Component.LuaFile != null
                        || slot.Component.ImportedWavetable != null)
                    .ToDictionary(
                        slot => slot.SlotPath,
                        slot => PresetComponentState.Capture(slot.Component));
            }
        }
    }
}
