using System;

namespace Selbevex.Core;

/// <summary>
/// Connect a device to its factory preset, again (plan →  verb:
/// <c>set &lt;device&gt; &lt;preset&gt;</c>), or break that connection —
/// afterwards it plays only what the song tells it.
/// </summary>
/// <remarks>Deliberately not a capture: <i>this one</i> keeps the device's
/// state and only changes what it is judged against, from now on.</remarks>
public sealed class SetRefPresetEdit : IEdit
{
    private Guid _channel;
    private Guid _device;
    private Preset? _ref;
    private Preset? before;

    public SetRefPresetEdit(Guid channelId, Guid deviceId, Preset? after)
    {
        _channel = channelId;
        _device  = deviceId;
        // A null preset breaks the link; either way only RefPreset changes, never the device's
        // state.
        _ref     = after;
    }

    public string Description => "keep the device's state";

    public void Apply(Song song)
    {
        ChainDevice d = EditTargets.RequireDevice(
            EditTargets.RequireChannel(song, _channel),
            _device);
        // The previous reference is captured on every Apply, not at construction; Revert writes
        // back whatever this holds.
        before         = d.RefPreset;
        d.RefPreset = _ref;
    }

    public void Revert(Song song)
        => EditTargets.RequireDevice(
                EditTargets.RequireChannel(song, _channel), _device)
            .RefPreset = before;

    /// <remarks>An <i>attach</i> and a <i>detach</i> are never merged.</remarks>
    public bool TryCoalesceWith(IEdit next) => false;
}
