/*
 * Checks a module upgrade that drops a custom input port and replaces a knob param with a fader
 * param. The old version's device sits on the Lead channel of a sample song, so an automation lane
 * and a wire hang on the parts that go away. The plan must count and describe each loss, gain and
 * kept setting, and the version-swap edit must apply through the shared song helper.
 */
using Selbevex.Core;

namespace Selbevex.Tests.Core;

public class UpgradeTests
{
    /// <summary>
    /// Each component gets a single param, "value".
    /// </summary>
    private static ModuleInstance C(string type, string name, float value) => new() { ModuleTypeId = type, Name = name, Params = { ["value"] = value } };

    /// <summary>
    /// Copies a definition into a device: each component gets its own params dictionary, and each
    /// custom port id is derived from the new device id and the definition's port id.
    /// </summary>
    private static ChainDevice Materialize(ModuleDefinition definition, ModuleRef reference)
    {
        var device = new ChainDevice { Name = definition.Name, Ref = reference };
        device.Components = definition.Components.Select(c => new ModuleInstance { ModuleTypeId = c.ModuleTypeId, Name = c.Name, Params = new(c.Params) }).ToList();
        device.CustomPorts = definition.CustomPorts.Select(p => new CustomPort { Id = ModuleIds.ForCustomPort(device.Id, p.Id), Name = p.Name, IsInput = p.IsInput }).ToList();
        return device;
    }

    [Fact]
    public void Upgrade_plan_names_what_is_lost_and_the_edit_swaps_and_reverts()
    {
        var port = new CustomPort { Name = "Mod", IsInput = true };
        var old = new ModuleDefinition { Name = "Pad", Components = [C("gen.wave", "osc", 1), C("ctl.knob", "Cutoff", 0.3f), C("ctl.knob", "Res", 0.5f)], CustomPorts = [port] };
        // Same Id as the old definition, no custom port, and the third component changed from the
        // "Res" knob to a "Drive" fader.
        var next = new ModuleDefinition { Id = old.Id, Name = "Pad", Components = [C("gen.wave", "osc", 1), C("ctl.knob", "Cutoff", 0.3f), C("ctl.fader", "Drive", 0.7f)] };
        var device = Materialize(old, new ModuleRef { ProductCode = "pad", Name = "Pad", Version = 1 });
        var song = SongFiles.Rich();
        var lead = song.Channels[1];
        lead.Chain.Add(device);
        // The third component is Res, the param that disappears, so this lane will be lost.
        lead.AutomationLanes.Add(new AutomationLane { ModuleInstanceId = device.Components[2].Id, ParamId = "value" });
        // The wire leaves from the port that the new version removes.
        lead.Wires.Add(new Wire { FromModuleId = device.Id, FromPortId = ChainMath.CustomPortId(device.CustomPorts[0].Id), ToModuleId = Guid.NewGuid(), ToPortId = "in" });

        // The changelog text is trimmed.
        var plan = ModuleUpgrade.Plan(old, next, device, song, changelog: " new drive ");
        Assert.False(plan.Compatible);
        Assert.Equal((lead.Id, 1, 2, "new drive"), (plan.ChannelId, plan.FromVersion, plan.ToVersion, plan.Changelog));
        Assert.Equal(["Res"], plan.Settings.Select(s => s.Label));
        // A slot is the type plus the index among components of that type: Res is the second knob,
        // so #1.
        Assert.Equal("ctl.knob#1", plan.Lanes.Single().Slot);
        Assert.Equal("Mod", plan.Wires.Single().PortName);
        Assert.Equal("1 automation lane, 1 setting and 1 wire will be dropped", plan.Cost);
        Assert.Equal([
            (ModuleUpgradeMark.Loss, "removed port `Mod` — 1 wire on Lead will be dropped"),
            (ModuleUpgradeMark.Loss, "removed param `Res` on `ctl.knob#1` — your setting 0.50 will be lost and 1 automation lane on Lead will be dropped"),
            (ModuleUpgradeMark.Gain, "added param `Drive` on `ctl.fader#0` (default 0.70)"),
            (ModuleUpgradeMark.Kept, "2 other settings carry over by slot"),
        ], plan.Lines.Select(l => (l.Mark, l.Text)));
        // Two removals, the port and the param, are warned about when no songs are affected.
        Assert.Equal(2, ModuleUpgrade.RemovalWarnings(old, next, songsAffected: 0).Count);
        // The same definition on both sides is compatible, also with no song.
        Assert.True(ModuleUpgrade.Plan(old, old, device, null).Compatible);

        var materialized = Materialize(next, device.Ref with { Version = 2 });
        var edit = new UpgradeModuleVersionEdit(lead.Id, device.Id, materialized, materialized.Ref, device);
        // The callback checks the applied state: version 2, the Drive component in the third slot
        // and no custom ports.
        SongFiles.AppliesAndReverts(song, edit, _ =>
        {
            Assert.Equal(("upgrade to v2", 2, "Drive"), (edit.Description, device.Ref.Version, device.Components[2].Name));
            Assert.Empty(device.CustomPorts);
        });
        // An empty device in place of the channel's current device is refused.
        Assert.Throws<InvalidOperationException>(() => new UpgradeModuleVersionEdit(lead.Id, device.Id, materialized, materialized.Ref, new ChainDevice()));
    }
}
