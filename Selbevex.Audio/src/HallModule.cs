/*
 * Assembles a reverb as a graph definition of stock components joined by wires. The stereo input
 * passes through a trim into a plate tank. The tank's return is multiplied by an envelope-driven
 * gate, then ducked by a compressor keyed from the dry input. Finally it is scaled by one side of
 * an equal-power blend, while the dry input is scaled by the other side. A shimmer branch
 * pitch-shifts the tank output, scales it by the Shimmer dial and the decay headroom, and routes
 * it through a buffer back into the trim. Panel dials are created first, so they stack in the
 * editor's left column.
 */
namespace Selbevex.Audio;

using System;
using Selbevex.Core;

/// <summary>
/// HALL 9000, a reverb chain built from stock modules: a plate tank, an envelope gate on its return, a ducker
/// keyed from the dry input, and a shimmer loop that pitch-shifts the tank output and feeds it back into the tank
/// through a buffer. Dry and wet are blended with an equal-power crossfade.
/// </summary>
public static class HallModule
{
    /// <summary>
    /// A fixed value, so every build yields the same id. BuildDevice copies it onto the device as
    /// its source.
    /// </summary>
    public static readonly Guid DefinitionId = Guid.Parse("9a110900-0000-4000-8000-000000000900");
    public const string Name = "HALL 9000";

    public static ModuleDefinition Build()
    {
        // The Comp, Dial and Toggle helpers fill Components and Wire fills Wires.
        var definition = new ModuleDefinition { Id = DefinitionId, Name = Name, Category = "Processors" };

        var space = Dial(definition, "Space", 0.3f);
        var decay = Dial(definition, "Decay", 0.55f);
        var diffusion = Dial(definition, "Diffusion", 0.85f);
        var damping = Dial(definition, "Damping", 0.35f);
        var modulation = Dial(definition, "Mod", 0.45f);
        var shimmer = Dial(definition, "Shimmer", 0f);
        var duck = Dial(definition, "Duck", 0f);
        var mix = Dial(definition, "Mix", 0.3f);
        var freeze = Toggle(definition, "Freeze");
        // 40 ms written in seconds, on the same footing as the 0..0.5 range of the predelay wire
        // below.
        var preDelay = Dial(definition, "Pre-delay", 40f / 1000f);
        var lowCut = Dial(definition, "Low cut", 0.1f);
        var bandwidth = Dial(definition, "Tone", 0.9f);
        var width = Dial(definition, "Width", 1f);
        var modRate = Dial(definition, "Mod rate", 0.25f);
        var gateDepth = Dial(definition, "Gate", 0f);
        var gateTime = Dial(definition, "Gate time", 0.25f);

        var inputTrim = Comp(definition, "fx.gain", "Input trim", 320, 20);
        var tank = Comp(definition, "fx.plate", "Tank", 520, 20);
        // The tank's own mix is pinned at 1, because the dry/wet balance is done after it by Blend
        // and the Dry/Wet multipliers.
        tank.Params["mix"] = 1f;
        var gateFollower = Comp(definition, "mod.follower", "Gate follower", 320, 220);
        gateFollower.Params["attack"] = 0.002f;
        var gateFloor = Comp(definition, "math.const", "Gate floor", 320, 300);
        // Gate L and Gate R each get two wires into "b": the Gate floor constant and the follower
        // scaled by Gate depth.
        var gateAmount = Comp(definition, "mod.amount", "Gate depth", 440, 300);
        var gateL = Comp(definition, "math.mul", "Gate L", 720, 20);
        var gateR = Comp(definition, "math.mul", "Gate R", 720, 90);

        var ducker = Comp(definition, "fx.compressor", "Ducker", 860, 20);
        // Keyed mode makes the graph's dry inputs (keyL/keyR below) drive the gain reduction of
        // the reverb return, rather than the return itself.
        ducker.Params["useKeySource"] = 1f;
        ducker.Params["ratio"] = 8f;
        ducker.Params["attack"] = 0.005f;
        ducker.Params["release"] = 0.25f;
        ducker.Params["knee"] = 6f;

        // outA scales the dry path and outB scales the wet path. The Mix dial feeds "in".
        var blend = Comp(definition, "math.equalpower", "Blend", 1000, 300);
        var dryL = Comp(definition, "math.mul", "Dry L", 1140, 220);
        var dryR = Comp(definition, "math.mul", "Dry R", 1140, 290);
        var wetL = Comp(definition, "math.mul", "Wet L", 1140, 20);
        var wetR = Comp(definition, "math.mul", "Wet R", 1140, 90);

        var shimmerShift = Comp(definition, "fx.pitchshift", "Shimmer shift", 720, 380);
        shimmerShift.Params["on"] = 1f;
        shimmerShift.Params["rate"] = 0.5f;
        var shimmerGain = Comp(definition, "math.mul", "Shimmer gain", 600, 380);
        var shimmerHeadroom = Comp(definition, "math.const", "Shimmer headroom", 440, 450);
        var shimmerAmount = Comp(definition, "math.mul", "Shimmer amount", 560, 450);
        var shimmerBuffer = Comp(definition, "util.buffer", "Shimmer return", 460, 380);
        // The return buffer runs with its time set to 0 and closes the loop from the shimmer gain
        // back into the input trim.
        shimmerBuffer.Params["time"] = 0f;

        Wire(definition, null, "inL", inputTrim.Id, "inL");
        Wire(definition, null, "inR", inputTrim.Id, "inR");
        Wire(definition, inputTrim.Id, "outL", tank.Id, "inL");
        Wire(definition, inputTrim.Id, "outR", tank.Id, "inR");
        Wire(definition, space.Id, "out", tank.Id, "size", scaleMin: 0.05f, scaleMax: 3f);
        Wire(definition, decay.Id, "out", tank.Id, "decay", scaleMin: 0f, scaleMax: 1f);
        Wire(definition, diffusion.Id, "out", tank.Id, "diffusion", scaleMin: 0f, scaleMax: 1f);
        Wire(definition, damping.Id, "out", tank.Id, "damping", scaleMin: 0f, scaleMax: 1f);
        Wire(definition, modulation.Id, "out", tank.Id, "modDepth", scaleMin: 0f, scaleMax: 1f);
        Wire(definition, preDelay.Id, "out", tank.Id, "predelay", scaleMin: 0f, scaleMax: 0.5f);
        Wire(definition, lowCut.Id, "out", tank.Id, "lowcut", scaleMin: 20f, scaleMax: 1000f);
        Wire(definition, bandwidth.Id, "out", tank.Id, "bandwidth", scaleMin: 0.05f, scaleMax: 1f);
        Wire(definition, width.Id, "out", tank.Id, "width", scaleMin: 0f, scaleMax: 1f);
        Wire(definition, modRate.Id, "out", tank.Id, "modRate", scaleMin: 0.05f, scaleMax: 4f);
        // Freeze is a second wire into the tank's decay, alongside the Decay dial.
        Wire(definition, freeze.Id, "out", tank.Id, "decay", scaleMin: 0f, scaleMax: 1f);
        // The scale runs from 1 to 0, so the Freeze toggle drives the input trim's gain toward the
        // 0 end when on.
        Wire(definition, freeze.Id, "out", inputTrim.Id, "gain", scaleMin: 1f, scaleMax: 0f);

        Wire(definition, null, "inL", gateFollower.Id, "inL");
        Wire(definition, null, "inR", gateFollower.Id, "inR");
        Wire(definition, gateTime.Id, "out", gateFollower.Id, "release", scaleMin: 0.005f, scaleMax: 2f);
        // Reversed scale: raising Gate moves the floor constant from the 1 end toward 0.
        Wire(definition, gateDepth.Id, "out", gateFloor.Id, "value", scaleMin: 1f, scaleMax: 0f);
        Wire(definition, gateFollower.Id, "out", gateAmount.Id, "source");
        Wire(definition, gateDepth.Id, "out", gateAmount.Id, "depth", scaleMin: 0f, scaleMax: 1f);
        Wire(definition, tank.Id, "outL", gateL.Id, "a");
        Wire(definition, tank.Id, "outR", gateR.Id, "a");
        Wire(definition, gateFloor.Id, "out", gateL.Id, "b");
        Wire(definition, gateAmount.Id, "out", gateL.Id, "b");
        Wire(definition, gateFloor.Id, "out", gateR.Id, "b");
        Wire(definition, gateAmount.Id, "out", gateR.Id, "b");

        Wire(definition, gateL.Id, "out", ducker.Id, "inL");
        Wire(definition, gateR.Id, "out", ducker.Id, "inR");
        Wire(definition, null, "inL", ducker.Id, "keyL");
        Wire(definition, null, "inR", ducker.Id, "keyR");
        // Reversed scale from 6 to -40: turning Duck up lowers the compressor threshold.
        Wire(definition, duck.Id, "out", ducker.Id, "threshold", scaleMin: 6f, scaleMax: -40f);

        Wire(definition, tank.Id, "outL", shimmerShift.Id, "inL");
        Wire(definition, tank.Id, "outR", shimmerShift.Id, "inR");
        Wire(definition, shimmerShift.Id, "outL", shimmerGain.Id, "a");
        // Headroom is Decay mapped from 1 to 0, so a higher decay leaves less room for shimmer
        // feedback.
        Wire(definition, decay.Id, "out", shimmerHeadroom.Id, "value", scaleMin: 1f, scaleMax: 0f);
        Wire(definition, shimmer.Id, "out", shimmerAmount.Id, "a", scaleMin: 0f, scaleMax: ShimmerLoopCeiling);
        Wire(definition, shimmerHeadroom.Id, "out", shimmerAmount.Id, "b");
        Wire(definition, shimmerAmount.Id, "out", shimmerGain.Id, "b");
        Wire(definition, shimmerGain.Id, "out", shimmerBuffer.Id, "in");
        // The single buffer output feeds both trim inputs, so the shimmer return re-enters the
        // tank identically on both sides.
        Wire(definition, shimmerBuffer.Id, "out", inputTrim.Id, "inL");
        Wire(definition, shimmerBuffer.Id, "out", inputTrim.Id, "inR");

        Wire(definition, mix.Id, "out", blend.Id, "in", scaleMin: 0f, scaleMax: 1f);
        Wire(definition, null, "inL", dryL.Id, "a");
        Wire(definition, null, "inR", dryR.Id, "a");
        Wire(definition, blend.Id, "outA", dryL.Id, "b");
        Wire(definition, blend.Id, "outA", dryR.Id, "b");
        Wire(definition, ducker.Id, "outL", wetL.Id, "a");
        Wire(definition, ducker.Id, "outR", wetR.Id, "a");
        Wire(definition, blend.Id, "outB", wetL.Id, "b");
        Wire(definition, blend.Id, "outB", wetR.Id, "b");
        Wire(definition, dryL.Id, "out", null, "outL");
        Wire(definition, dryR.Id, "out", null, "outR");
        Wire(definition, wetL.Id, "out", null, "outL");
        Wire(definition, wetR.Id, "out", null, "outR");

        StoreModuleFaces.Mark(definition);
        return definition;
    }

    public static ChainDevice BuildDevice()
    {
        // Each call builds a fresh definition, so devices made here do not share component
        // instances.
        var device = ModuleRegistry.DeviceFromDefinition(Build());
        device.SourceDefinitionId = DefinitionId;
        device.Kind = ChainDeviceKind.Definition;
        return device;
    }

    /// <summary>
    /// The returned instance is kept so that callers can set its Params and wire its Id.
    /// </summary>
    static ModuleInstance Comp(ModuleDefinition definition, string typeId, string name, float x, float y)
    {
        var instance = new ModuleInstance { ModuleTypeId = typeId, Name = name, EditorX = x, EditorY = y };
        definition.Components.Add(instance);
        return instance;
    }

    static ModuleInstance Dial(ModuleDefinition definition, string name, float value)
    {
        // The y position follows the current component count. Space is added first at y 20 and
        // Decay second at y 66. Gate time is sixteenth and lands at 20 + 15 × 46 = 710. Reordering
        // the calls therefore moves the controls.
        var instance = Comp(definition, "ctl.dial", name, 20, 20 + definition.Components.Count * 46f);
        instance.Params["value"] = value;
        return instance;
    }

    static ModuleInstance Toggle(ModuleDefinition definition, string name)
    {
        var instance = Comp(definition, "ctl.toggle", name, 20, 20 + definition.Components.Count * 46f);
        instance.Params["value"] = 0f;
        return instance;
    }

    /// <summary>
    /// A null module id names the definition's own boundary ports, as used here for inL/inR and
    /// outL/outR. scaleMin and scaleMax stay null on plain signal wires.
    /// </summary>
    static void Wire(ModuleDefinition definition, Guid? from, string fromPort, Guid? to, string toPort,
        float? scaleMin = null, float? scaleMax = null) => definition.Wires.Add(new Wire
        {
            FromModuleId = from,
            FromPortId = fromPort,
            ToModuleId = to,
            ToPortId = toPort,
            ScaleMin = scaleMin,
            ScaleMax = scaleMax,
        });

    /// <summary>
    /// Upper bound of the shimmer amount. The shifted return is also scaled by the headroom the decay dial
    /// leaves (one minus decay), so the feedback loop through the tank stays below unity.
    /// </summary>
    public const float ShimmerLoopCeiling = 0.9f;
}
