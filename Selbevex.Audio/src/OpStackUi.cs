/*
 * Builds the on-screen layout for the OpStack four-operator FM module. It first creates the
 * module's device and maps each component Id to its slot string, so the local Slot helper can turn
 * a component name into the slot a control binds to. The panels, labels, dials and envelope graphs
 * are then placed at fixed pixel positions. Last, the shared performance strip from SynthVoiceUi
 * is appended. Every call rebuilds the device, so it yields a new layout with the same Id and the
 * same bindings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Layout for the OpStack editor: one 4-operator FM synth, drawn like a small
/// synth panel in the <c>lab</c> theme — the operator routing up top, two
/// envelope graphs (amplitude, and modulation-index/brightness) that
/// redraw live from their drag handles, then the carrier ADSR, modulator ADSR,
/// and output/effect strip below.
/// </summary>
public static class OpStackUi
{
    /// <summary>
    /// Parsed once when the class is initialised. Build assigns it as the layout Id, so every
    /// layout it returns has the same identity.
    /// </summary>
    public static readonly Guid LayoutId =
        Guid.Parse("0946fdb1-2000-4000-8000-0000000fda01");

    /// <summary>
    /// Used both as the layout Width and as the width handed to PerformanceStrip, so the strip
    /// spans the whole panel.
    /// </summary>
    public const int PanelWidth = 940;
    /// <summary>
    /// Height of the hand-placed content passed to PerformanceStrip. The output panel ends at 516 +
    /// 148 = 664, just inside this value.
    /// </summary>
    public const int ContentHeight = 670;
    /// <summary>
    /// Total layout height. It exceeds ContentHeight by 236 pixels, which is room below the
    /// hand-placed panels.
    /// </summary>
    public const int PanelHeight = 906;

    public static ModuleUiLayout Build()
    {
        // The device is built only to read its Components. Their names select controls and their
        // Ids key the slot map.
        var device = OpStackModule.BuildDevice();
        // Maps component Id to slot string, and Slot indexes it by the Id it finds.
        var slots = PresetMath.ComponentSlots(device.Components);

        // The carrier / modulator envelope graphs are drawn live by
        // EnvelopeGraph, but they stay ordinary `ComponentSlot` targets — so
        // the diff key is the same machinery every other slider uses.
        string Slot(string componentName)
        {
            // First throws if no component has this name, so a renamed component makes Build fail
            // rather than leave a control unbound. If two components share a name, the earlier one
            // wins.
            var c = device.Components.First(x => x.Name == componentName);
            return slots[c.Id];
        }

        // Backdrop and BackdropLow become the layout's two background colours. KnobFace and
        // BlurbText reach only PerformanceStrip, because Dial and EnvelopeGraph write the KnobFace
        // value as their own literal.
        const string Backdrop    = "#0c0e14";
        const string BackdropLow = "#161a24";
        const string PanelFill   = "#181c26";
        const string HeaderFill  = "#0f131b";
        const string KnobFace    = "#242a36";
        const string BlurbText   = "#68758c";
        const string TitleText   = "#e6f3fb";

        // Each accent marks one section. Panels and the dials inside them take the same accent.
        const string AccentOp  = "#ff9d4d";   // operator/FM
        const string AccentEnv = "#b07cff";   // envelopes
        const string AccentOut = "#5fe0a0";   // output/effect spine

        // Positions are absolute pixels. Dials are 108 wide and 114 apart, so a 6-pixel gap
        // separates them: carrier dials at 480, 594, 708 and 822 end at 930, inside the 940 panel.
        // Each envelope graph is 70 tall, from 104 to 174, leaving 10 pixels above its dials at
        // 184. The modulator panel starts at 296 = 76 + 220, directly under the carrier panel, and
        // the output panel starts at 516 = 296 + 220.
        var layout = new ModuleUiLayout
        {
            Id = LayoutId, Name = "OpStack",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth, Height = PanelHeight, Revision = 2,
            ThemeId = "lab",
            BackgroundColor  = Backdrop,
            BackgroundColor2 = BackdropLow,
            Elements =
            {
                // ---------- chrome ----------
                Panel(14, 12, 912, 52, HeaderFill, AccentOp),
                Label("OpStack", 34, 20, 220, 34, TitleText, 30),
                Label("4-operator FM synth", 240, 33, 260, 20, "#4d5b70", 14),
                Label("Op4 -> Op3 -> Op2 -> Op1(carrier)", 520, 33, 380, 20, "#3c4657", 13),

                // ---------- operators ----------
                Panel(14, 76, 440, 320, PanelFill, AccentOp, "Operators"),
                RowKnob(Slot("Op2 Depth"),  "Op2 depth",  24, 112, AccentOp),
                RowKnob(Slot("Op3 Depth"),  "Op3 depth", 138, 112, AccentOp),
                RowKnob(Slot("Op4 Depth"),  "Op4 depth", 252, 112, AccentOp),
                RowKnob(Slot("Op2 Coarse"), "Op2 coarse", 24,  228, AccentOp),
                RowKnob(Slot("Op3 Coarse"), "Op3 coarse", 138, 228, AccentOp),
                RowKnob(Slot("Op4 Coarse"), "Op4 coarse", 252, 228, AccentOp),

                // ---------- carrier envelope ----------
                Panel(468, 76, 466, 220, PanelFill, AccentEnv,
                    "Carrier env  -  amplitude"),
                EnvelopeGraph(Slot("Carrier Attack"), Slot("Carrier Decay"),
                              Slot("Carrier Sustain"), Slot("Carrier Release"),
                              480, 104, 434, 70, AccentEnv),
                RowKnob(Slot("Carrier Attack"),  "Attack",  480, 184, AccentEnv),
                RowKnob(Slot("Carrier Decay"),   "Decay",   594, 184, AccentEnv),
                RowKnob(Slot("Carrier Sustain"), "Sustain", 708, 184, AccentEnv),
                RowKnob(Slot("Carrier Release"), "Release", 822, 184, AccentEnv),

                // ---------- modulator envelope ----------
                Panel(468, 296, 466, 220, PanelFill, AccentEnv,
                    "Mod env  -  FM brightness"),
                EnvelopeGraph(Slot("Mod Attack"), Slot("Mod Decay"),
                              Slot("Mod Sustain"), Slot("Mod Release"),
                              480, 324, 434, 70, AccentEnv),
                RowKnob(Slot("Mod Attack"),  "Attack",  480, 404, AccentEnv),
                RowKnob(Slot("Mod Decay"),   "Decay",   594, 404, AccentEnv),
                RowKnob(Slot("Mod Sustain"), "Sustain", 708, 404, AccentEnv),
                RowKnob(Slot("Mod Release"), "Release", 822, 404, AccentEnv),

                // ---------- output / effects ----------
                Panel(14, 516, 912, 148, PanelFill, AccentOut, "Output"),
                RowKnob(Slot("Output Level"), "Level",   40, 550, AccentOut),
                RowKnob(Slot("Chorus Mix"),   "Chorus", 400, 550, AccentOut),
                RowKnob(Slot("Reverb Mix"),   "Reverb", 760, 550, AccentOut),
            },
        };

        // Velocity is high by default — FM level and brightness both scale
        // with it, the DX-style expectation.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"), Slot("Velocity"), PanelWidth, ContentHeight,
            PanelFill, AccentOut, KnobFace, BlurbText,
            "FM level and perceived brightness move together, so Velocity is high by default — the DX-style expectation." +
            " Glide slews pitch between notes.",
            null, null, null,
            Slot("Warp Mode"), Slot("Warp Amount"),
            Slot("Click Level"), Slot("Click Tone"),
            null, null));

        // The strip's elements follow the hand-placed ones in Elements, so list order is the order
        // they were added.
        return layout;
    }

    // ---- element helpers ----

    private static UiElementSpec Panel(float x, float y, float w, float h,
        string fill, string accent, string label = "") => new()
    {
        Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h,
        FillColor = fill, AccentColor = accent, Label = label,
    };

    /// <summary>
    /// The text goes into the Label field and the colour into AccentColor, the same fields Panel
    /// uses for its caption and accent.
    /// </summary>
    private static UiElementSpec Label(string text, float x, float y, float w, float h,
        string colour, float size) => new()
    {
        Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h,
        Label = text, AccentColor = colour, TextSize = size,
    };

    /// <summary>
    /// Fixes every row dial at 108 by 108, which sets the 114-pixel spacing used in the grid above.
    /// </summary>
    private static UiElementSpec RowKnob(string slot, string caption,
        float x, float y, string accent) => Dial(slot, caption, x, y, 108, 108, accent);

    /// <summary>
    /// Binds to the slot's "value" parameter. EnvelopeGraph targets use the same parameter, so a
    /// dial and the graph handle for the same slot drive one value.
    /// </summary>
    private static UiElementSpec Dial(string slot, string caption,
        float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.Dial, X = x, Y = y, Width = w, Height = h,
        Label = caption, ComponentSlot = slot, ParamId = "value",
        AccentColor = accent, FillColor = "#242a36",
    };

    /// <summary>
    /// An interactive attack/decay/sustain/release curve for one operator's
    /// envelope, bound to the four given component slots.
    /// </summary>
    private static UiElementSpec EnvelopeGraph(
        string attackSlot, string decaySlot, string sustainSlot, string releaseSlot,
        float x, float y, float w, float h, string accent) => new()
    {
        Kind = UiElementKind.EnvelopeGraph, X = x, Y = y, Width = w, Height = h,
        AccentColor = accent, FillColor = "#242a36",
        Targets =
        {
            new UiTarget { Role = "attack",  ComponentSlot = attackSlot,  ParamId = "value" },
            new UiTarget { Role = "decay",   ComponentSlot = decaySlot,   ParamId = "value" },
            new UiTarget { Role = "sustain", ComponentSlot = sustainSlot, ParamId = "value" },
            new UiTarget { Role = "release", ComponentSlot = releaseSlot, ParamId = "value" },
        },
    };
}
