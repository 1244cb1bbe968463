using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// Replace one module's parameter dictionary. Apply/Revert swap the WHOLE
/// dictionary as a unit, not param by param: the module's params are cleared
/// and every captured value is written back.
/// </summary>
public sealed class SetComponentParamsEdit : IEdit
{
    private readonly Dictionary<string, float> before;
    private readonly Dictionary<string, float> after;

    public SetComponentParamsEdit(Guid channelId, Guid deviceId, Guid componentId,
        IReadOnlyDictionary<string, float> before, IReadOnlyDictionary<string, float> after,
        string description)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        ChannelId = channelId;
        DeviceId = deviceId;
        ComponentId = componentId;
        // Both dictionaries are copied, so changes the caller makes to its own maps afterwards do
        // not alter what this edit writes.
        this.before = new Dictionary<string, float>(before);
        this.after = new Dictionary<string, float>(after);
        // A null description falls back to "edit".
        Description = description ?? "edit";
    }

    public Guid ChannelId { get; }
    public Guid DeviceId { get; }
    public Guid ComponentId { get; }
    public string Description { get; }

    public void Apply(Song song) => Write(song, after);
    public void Revert(Song song) => Write(song, before);

    private void Write(Song song, Dictionary<string, float> values)
    {
        var module = EditTargets.RequireModule(
            EditTargets.RequireChannel(song, ChannelId), DeviceId, ComponentId);
        // Clearing first removes keys that exist only on the other side. Example: before {a,b},
        // after {a}; reverting must bring b back, and applying must drop b, not leave its old
        // value.
        module.Params.Clear();
        foreach (var kv in values)
            module.Params[kv.Key] = kv.Value;
    }
}
