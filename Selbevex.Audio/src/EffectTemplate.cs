using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A built-in effect as a module: a control per declared control (a dial over its range, or a
/// selector over its choices) beside the kernel, the kernel wired between the device's stereo
/// input and output — the shape <see cref="StockEffects"/> gives its effects.
/// </summary>
public static class EffectTemplate
{
    public static ModuleDefinition BuildDefinition(EffectDeclaration effect)
    {
        var definition = new ModuleDefinition { Id = effect.Id, Name = effect.Name, Category = effect.Category };
        var core = new ModuleInstance { ModuleTypeId = effect.TypeId, Name = effect.Name + " core", EditorX = 320f, EditorY = 20f };
        for (var i = 0; i < effect.Controls.Count; i++)
        {
            var control = effect.Controls[i];
            var choice = control.Choices is not null;
            var instance = new ModuleInstance
            {
                ModuleTypeId = choice ? GraphPrimitives.SelectorTypeId : GraphPrimitives.DialTypeId,
                Name = control.Name, EditorX = 20f, EditorY = 20f + i * 70f,
            };
            instance.Params["value"] = choice ? control.Default
                : control.Max > control.Min ? (control.Default - control.Min) / (control.Max - control.Min) : 0f;
            if (choice)
            {
                instance.Params["count"] = control.Choices!.Length;
                instance.DisplayChoices.AddRange(control.Choices);
            }
            definition.Components.Add(instance);
            definition.Wires.Add(choice
                ? new Wire { FromModuleId = instance.Id, FromPortId = "out", ToModuleId = core.Id, ToPortId = control.Port }
                : new Wire
                {
                    FromModuleId = instance.Id, FromPortId = "out", ToModuleId = core.Id, ToPortId = control.Port,
                    ScaleMin = control.Min, ScaleMax = control.Max,
                });
        }
        definition.Components.Add(core);
        definition.Wires.Add(new Wire { FromPortId = "inL", ToModuleId = core.Id, ToPortId = "inL" });
        definition.Wires.Add(new Wire { FromPortId = "inR", ToModuleId = core.Id, ToPortId = "inR" });
        definition.Wires.Add(new Wire { FromModuleId = core.Id, FromPortId = "outL", ToPortId = "outL" });
        definition.Wires.Add(new Wire { FromModuleId = core.Id, FromPortId = "outR", ToPortId = "outR" });
        return definition;
    }

    /// <summary>A placeable effect device, remembering its declaration's definition.</summary>
    public static ChainDevice BuildDevice(EffectDeclaration effect)
    {
        var definition = BuildDefinition(effect);
        var device = ModuleRegistry.DeviceFromDefinition(definition);
        device.SourceDefinitionId = definition.Id;
        device.Kind = ChainDeviceKind.Effect;
        return device;
    }
}
