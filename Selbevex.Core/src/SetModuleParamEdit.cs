using System;
using System.Collections.Generic;

namespace Selbevex.Core;

/// <summary>
/// Set one parameter of one module on a chain device — by address, not by
/// position in some UI list, so the edit still means the same thing whatever
/// the module rack happens to be displaying.
/// </summary>
public sealed class SetModuleParamEdit : IEdit
{
    /// <summary>
    /// Changed together with the primary — keeping a fader strip's level and
    /// mute in step, which is how a fader actually works.
    /// </summary>
    public IReadOnlyList<SetModuleParamEdit> Companions { get; init; }
        = Array.Empty<SetModuleParamEdit>();

    public SetModuleParamEdit(
        Guid channelId, Guid moduleId,
        string paramId, float? fromValue, float toValue,
        Guid? deviceId = null)
    {
        ArgumentNullException.ThrowIfNull(paramId);
        ChannelId = channelId;
        ModuleId  = moduleId;
        ParamId   = paramId;
        FromValue = fromValue;
        ToValue   = toValue;
        DeviceId  = deviceId;
    }

    public Guid    ChannelId { get; }
    /// <summary>The chain device the module lives on, or <c>null</c> for the
    /// channel's legacy inline chain.</summary>
    public Guid?   DeviceId  { get; }
    public Guid    ModuleId  { get; }
    public string  ParamId   { get; }
    /// <summary>Value before the change; null when the <i>param</i> did not
    /// exist yet and revert should delete it again.</summary>
    public float?  FromValue { get; }
    /// <summary>
    /// Settable only so coalescing can move the target value forward.
    /// </summary>
    public float   ToValue   { get; private set; }

    public string  Description => "set " + ParamId;

    public void Apply(Song song)
    {
        EditTargets.RequireModule(
                EditTargets.RequireChannel(song, ChannelId),
                DeviceId, ModuleId)
            .Params[ParamId] = ToValue;
        foreach (SetModuleParamEdit c in Companions)
            c.Apply(song);
    }

    public void Revert(Song song)
    {
        // Companions revert in reverse of Apply order, and the primary last, so each value is
        // restored in the opposite order it was set.
        for (int i = Companions.Count - 1; i >= 0; i--)
            Companions[i].Revert(song);
        ModuleInstance m = EditTargets.RequireModule(
            EditTargets.RequireChannel(song, ChannelId), DeviceId, ModuleId);
        if (FromValue is float f) m.Params[ParamId] = f;
        else                      m.Params.Remove(ParamId);
    }

    public bool TryCoalesceWith(IEdit next)
    {
        // A drag merges into one step: 0.2→0.5 then 0.5→0.8 becomes 0.2→0.8, keeping this edit's
        // FromValue. Companions must match pairwise, in the same order.
        if (next is not SetModuleParamEdit n || !SameTarget(n)
            || n.Companions.Count != Companions.Count)
            return false;
        for (int i = 0; i < Companions.Count; i++)
            if (!Companions[i].SameTarget(n.Companions[i])) return false;
        ToValue = n.ToValue;
        for (int i = 0; i < Companions.Count; i++)
            Companions[i].ToValue = n.Companions[i].ToValue;
        return true;
    }

    /// <summary>
    /// ParamId matches case-sensitively, and a null DeviceId only matches another null.
    /// </summary>
    private bool SameTarget(SetModuleParamEdit other)
        => other.ModuleId == ModuleId && other.ChannelId == ChannelId
           && other.DeviceId == DeviceId
           && string.Equals(other.ParamId, ParamId, StringComparison.Ordinal);
}
