/*
 * Switches a Lua component between two fixed states supplied at construction. Apply writes the
 * after pair and Revert writes the before pair, and neither reads the module's current values.
 */
namespace Selbevex.Core;

/// <summary>Replaces the embedded source and imported-file identity as one undoable component edit.</summary>
public sealed class SetLuaSourceEdit : IEdit
{
    private readonly Guid channelId, deviceId, componentId;
    private readonly string before, after;
    private readonly LuaComponentFile? beforeFile, afterFile;
    private readonly string description;

    public SetLuaSourceEdit(Guid channelId, Guid deviceId, Guid componentId, string before, string after,
        LuaComponentFile? beforeFile = null, LuaComponentFile? afterFile = null, string description = "edit Lua component")
    {
        this.channelId = channelId; this.deviceId = deviceId; this.componentId = componentId;
        this.before = before; this.after = after; this.beforeFile = beforeFile; this.afterFile = afterFile;
        this.description = description;
    }

    public string Description => description;
    public void Apply(Song song) => Set(song, after, afterFile);
    public void Revert(Song song) => Set(song, before, beforeFile);
    /// <summary>
    /// Every source change stays a separate undo step.
    /// </summary>
    public bool TryCoalesceWith(IEdit next) => false;

    /// <summary>
    /// Each call resolves the channel and then the module afresh, throwing if either is missing.
    /// Source and file are always written together, so they never come from different states.
    /// </summary>
    private void Set(Song song, string value, LuaComponentFile? file)
    {
        var module = EditTargets.RequireModule(EditTargets.RequireChannel(song, channelId), deviceId, componentId);
        module.LuaSource = value;
        module.LuaFile = file;
    }
}
