using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// One decision — loading a preset into a device that may be built for a different structure — shared by the editor (<c>ModuleUi.ApplyStructure</c>), the receiving hosts (<c>ModuleHostHandler.ApplyStructures</c>),
/// and the headless render the MCP tools run (#247).
/// </summary>
public static class PresetRestructure
{
    /// <summary>
    /// The decision, for one device and a preset: for a Bifrost preset that carries a sample or import notes, make sure the sample player is there and give synced LFOs
    /// their tick from their division; then build out the named slots when the device has a chain; then apply the mod matrix.
    /// Returns whether anything rebuilt; <paramref name="missing"/> collects the stock names not installed (the editor's message).
    /// </summary>
    public static bool Apply(ChainDevice device, Preset preset, IReadOnlyList<ModuleDefinition>? definitions, List<string>? missing = null)
    {
        // A null device or preset counts as no rebuild rather than an error.
        if (device is null || preset is null) return false;
        bool changed = false;
        // Only presets aimed at the Bifrost definition, matched by its id in "N" form behind
        // "user.", get the sample-player step.
        if (preset.TargetTypeId == "user." + BifrostModule.DefinitionId.ToString("N")
            && (preset.ImportNotes.Count > 0 || BifrostModule.CarriesSample(preset)))
        {
            changed |= BifrostModule.EnsureSamplePlayer(device);
            foreach (var slot in preset.Values)
            {
                // Only LFO slots are touched, matched by the ordinal "mod.lfo#" prefix.
                if (!slot.Key.StartsWith("mod.lfo#", StringComparison.Ordinal)) continue;
                // Free-running LFOs, with sync below 0.5, keep their own timing.
                if (slot.Value.GetValueOrDefault("sync") < 0.5f) continue;
                // A tick already at 1 or above is kept, so a preset that sets one isn't
                // overwritten.
                if (slot.Value.GetValueOrDefault("tick") >= 1f) continue;
                // Without a stored division the tick comes from 0.25 bars. This writes into the
                // preset's own values.
                slot.Value["tick"] = (float)LfoDivision.FromBars(slot.Value.GetValueOrDefault("division", 0.25f));
            }
        }
        // The slot build-out runs only when the preset names devices and the device already holds
        // a chain.
        if (preset.Devices.Count > 0 && ModuleChain.In(device).Count > 0)
            changed |= KorbenModule.ApplyStructure(device, preset.Devices, Resolver(definitions), missing);
        // A non-short-circuit OR, so the mod matrix is always applied even when an earlier step
        // already changed something.
        return changed | ModMatrixMath.Apply(device, preset, definitions);
    }

    /// <summary>The shared stock resolver — cached definitions first, then the stock lookup.</summary>
    public static Func<Guid, ModuleDefinition?> Resolver(IReadOnlyList<ModuleDefinition>? definitions)
        => id =>
        {
            // The first definition with a matching id wins over the stock lookup; a null list goes
            // straight to stock.
            if (definitions is not null)
                foreach (var def in definitions)
                    if (def.Id == id) return def;
            return KorbenModule.ResolveStock(id);
        };
}
