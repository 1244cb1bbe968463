/*
 * Builds the Bifrost panel layout from a freshly built Bifrost device. Component names are
 * resolved to preset slots through their ids. Card specs list controls by name, and SynthVoiceUi
 * lays them out and adds the performance strip with the glide, velocity, LFO and noise slots.
 * BannerPng reads the banner image from the assembly resources.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The Bifrost panel: its banner, then cards for the three oscillators, the sub and noise, the two filters,
/// the envelopes, the macros and the effects, each card's controls in a grid (selectors as rows of choices,
/// switches as toggles, the rest as knobs), over the shared performance strip.
/// </summary>
public static class BifrostUi
{
    public static readonly Guid LayoutId = Guid.Parse("b1f205f0-2000-4000-8000-000000000001");
    /// <summary>
    /// The layout's height is ContentHeight plus the performance strip's height.
    /// </summary>
    public const int PanelWidth = 1480, ContentHeight = 760;
    private const string Backdrop = "#10141e", PanelFill = "#1b2233", KnobFace = "#0b0f18", TitleText = "#e7eeff", LegendText = "#8a96b3";

    public static readonly Guid BannerAssetId = Guid.Parse("b1f205f0-5000-4000-8000-000000000001");

    /// <summary>The banner image, the embedded resource <c>Selbevex.Audio.Assets.BifrostBanner.png</c>.</summary>
    public static byte[] BannerPng()
    {
        // A missing resource throws instead of returning an empty image.
        using var stream = typeof(BifrostUi).Assembly.GetManifestResourceStream("Selbevex.Audio.Assets.BifrostBanner.png")
            ?? throw new InvalidOperationException("Bifrost's banner is missing from the assembly.");
        using var image = new MemoryStream();
        stream.CopyTo(image);
        return image.ToArray();
    }

    public static ModuleUiLayout Build()
    {
        // The layout is built from a new device, so slots come from the same construction
        // BifrostModule.BuildDevice performs.
        var device = BifrostModule.BuildDevice();
        var slots = PresetMath.ComponentSlots(device.Components);
        // Looks up a component by name and returns its slot. First throws if no component has that
        // name, so every name passed here must match one the device builds.
        string Slot(string name) => slots[device.Components.First(c => c.Name == name).Id];
        var layout = new ModuleUiLayout
        {
            Id = LayoutId, Name = BifrostModule.Name, TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth, Height = ContentHeight + (int)SynthVoiceUi.StripHeight, BackgroundColor = Backdrop,
        };
        // The banner is inset 12 units on each side, 1480 - 24 = 1456 wide, and the title label
        // sits on top of it.
        layout.Elements.Add(new UiElementSpec { Kind = UiElementKind.Image, X = 12, Y = 10, Width = PanelWidth - 24, Height = 100, ImageAssetId = BannerAssetId });
        layout.Elements.Add(new UiElementSpec { Kind = UiElementKind.Label, X = 28, Y = 40, Width = 400, Height = 30, Label = "BIFROST", AccentColor = TitleText, TextSize = 24 });
        // Cards: title, accent, position and size, then its controls in grid order.
        (string Title, string Accent, float X, float Y, float W, float H, string[] Controls)[] cards =
        [
            ("OSC A", "#8ab4ff", 14, 120, 280, 400, ["Osc A Table", "Osc A Warp", "Osc A Position", "Osc A Warp Amount", "Osc A Coarse", "Osc A Fine", "Osc A Unison", "Osc A Detune", "Osc A Level", "Osc A Pan"]),
            ("OSC B", "#b49bff", 304, 120, 280, 400, ["Osc B Table", "Osc B Warp", "Osc B Position", "Osc B Warp Amount", "Osc B Coarse", "Osc B Fine", "Osc B Unison", "Osc B Detune", "Osc B Level", "Osc B Pan"]),
            ("OSC C", "#ff9b6a", 594, 120, 280, 400, ["Osc C Table", "Osc C Warp", "Osc C Position", "Osc C Warp Amount", "Osc C Coarse", "Osc C Fine", "Osc C Unison", "Osc C Detune", "Osc C Level", "Osc C Pan"]),
            ("SUB & NOISE", "#c0c0ff", 884, 120, 170, 200, ["Sub Octave", "Sub Level"]),
            ("FILTERS", "#7ee0d0", 1064, 120, 400, 400, ["Filter Kind", "Filter Slope", "Cutoff", "Resonance", "Filter Drive", "Filter Env Amount", "Key Track", "Filter 2 Kind", "Filter 2 Slope", "Filter 2 Cutoff", "Filter 2 Resonance", "Filter 2 Drive", "Filter 2 Mix"]),
            ("ENVELOPES", "#f0c27a", 14, 530, 420, 220, ["Amp Attack", "Amp Decay", "Amp Sustain", "Amp Release", "Mod Attack", "Mod Decay", "Mod Sustain", "Mod Release", "Env 3 Attack", "Env 3 Decay", "Env 3 Sustain", "Env 3 Release"]),
            ("MACROS", "#ffd86a", 444, 530, 280, 220, ["Macro 1", "Macro 2", "Macro 3", "Macro 4"]),
            ("EFFECTS", "#ff9bb8", 734, 530, 730, 220, ["Drive", "Drive Mix", "EQ Low", "EQ Mid", "EQ Mid Freq", "EQ High", "Phaser Rate", "Phaser Depth", "Phaser Feedback", "Flanger Mix", "Chorus Mix", "Delay Time", "Delay Feedback", "Delay Mix", "Reverb Size", "Reverb Mix", "Comp Amount", "Comp Makeup", "Output Level"]),
        ];
        // Card control names must match the module's component names. The two card rows end within
        // the content height: 120 + 400 = 520 and 530 + 220 = 750, under 760.
        layout.Elements.AddRange(SynthVoiceUi.ControlCards(device, cards, PanelFill, KnobFace));
        // The strip is placed at ContentHeight, under the cards. Its LFO and noise slots come from
        // controls SynthVoiceParts adds to the definition.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            Slot("Glide"), Slot("Velocity"), PanelWidth, ContentHeight, PanelFill, "#8ab4ff", KnobFace, LegendText,
            "Glide slews pitch between notes. Velocity sets how much note velocity scales level.",
            Slot("LFO Wave"), Slot("LFO Sync"), Slot("LFO Division"),
            noiseLevelSlot: Slot("Noise Level"), noiseTypeSlot: Slot("Noise Type")));
        return layout;
    }
}
