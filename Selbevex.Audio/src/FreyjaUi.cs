using System;
using System.IO;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Freyja's effect, laid out by Freyja.
///
/// The controls have to be a filter's and an envelope's and a VCA's and an
/// LFO's, and the shape of the panel is decided by the banner above it and by
/// how many there are — so it is laid out here, where both are in scope.
///
/// The layout is computed rather than hard-wired, for the same reason the
/// device is: changing a control is an editor change, and a number 41 pixels
/// further down an absolute layout is a panel nobody will ever do.
/// </summary>
public static class FreyjaUi
{
    // Identity, for the same reason as the device — minted once, here, and
    // independent of the display names anyone might want to rename later. The
    // banner is its own item so an instrument carries its artwork and nothing
    // else has to find it by name.
    public static readonly Guid LayoutId = Guid.Parse("f9e70a00-2000-4000-8000-000000000001");
    public static readonly Guid BannerAssetId = Guid.Parse("f9e70a00-3000-4000-8000-000000000001");

    // The banner is assets/freyja/banner.png at about 70% scale — 2613x379
    // is a strip too awkward to lay out by, so it ships smaller.
    public const string BannerName = "Freyja banner.png";
    private const int BannerPixelsWide = 1840;
    private const int BannerPixelsHigh = 267;
    // The banner is the panel's width less 12px a side, at its own shape
    // (rounded): as wide as the controls it dresses, as tall as it is.
    public const int PanelWidth = 1450;
    private const int BannerWidth = PanelWidth - 2 * 12;
    /// <summary>
    /// Adding half the divisor rounds to the nearest pixel: (1426 × 267 + 920) / 1840 = 207.4, so
    /// 207 high and 1426 wide.
    /// </summary>
    private const int BannerHeight = (BannerWidth * BannerPixelsHigh + BannerPixelsWide / 2) / BannerPixelsWide;

    /// <summary>The height of the panel's content, without its margins above and below.</summary>
    public const int ContentHeight = 557;

    /// <summary>
    /// 675: the content, with 59px of margin above and below it.
    /// </summary>
    public const int PanelHeight = ContentHeight + 2 * 59;

    // The panel's plate: deep navy to match the banner, fading towards
    // near-black.
    private const string Backdrop = "#0d1220";
    private const string BackdropLow = "#06080f";
    private const string Face = "#16203a";
    private const string InkSoft = "#7f8aa6";
    private const string Track = "#0a0f1c";
    // The aurora, by effect: modulation is green, the oscillator is gold, the
    // filter is violet, the envelope magenta, amplitude gold, and the high-pass
    // and chorus teal.
    private const string AuroraGreen = "#5fd6a4";
    private const string AuroraTeal = "#48c7d8";
    private const string AuroraViolet = "#a97cd8";
    private const string AuroraMagenta = "#e069b8";
    private const string AuroraGold = "#e8c26a";

    // The rows, from the top. The sections start a little below the banner,
    // which ends at 10 + 207.
    private const int SectionTop = 225;
    private const int SectionHeight = 320;

    // A real switch and a real fader apiece, so the panel responds to the
    // editor's drag gesture and not only the device's Set.
    private const float SwitchTop = SectionTop + 36;
    private const float FaderTop = SectionTop + 114;
    private const float SwitchHeight = 36;
    private const float FaderHeight = 196;
    private const float FaderWidth = 44;
    /// <summary>
    /// A 50px pitch for 44px faders leaves 6px between neighbours.
    /// </summary>
    private const float FaderStep = 50;

    /// <summary>The banner's PNG bytes, as embedded in the assembly.</summary>
    public static byte[] BannerPng()
    {
        // GetManifestResourceStream returns null when the name matches no embedded resource, so a
        // missing banner fails here rather than later.
        using var stream = typeof(FreyjaUi).Assembly.GetManifestResourceStream("Selbevex.Audio.Assets.FreyjaBanner.png")
            ?? throw new InvalidOperationException("Freyja's banner is missing from the assembly.");
        using var image = new MemoryStream();
        stream.CopyTo(image);
        return image.ToArray();
    }

    public static ModuleUiLayout Build()
    {
        // The device is built again here only to read its component ids, so slots and the target
        // type come from the same definition.
        var device = FreyjaModule.BuildDevice();
        var slots = PresetMath.ComponentSlots(device.Components);
        // First throws if no component has this name, so a renamed component fails the whole
        // build.
        string Slot(string componentName) =>
            slots[device.Components.First(c => c.Name == componentName).Id];

        var layout = new ModuleUiLayout
        {
            Id = LayoutId,
            Name = "Freyja",
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Width = PanelWidth,
            Height = PanelHeight,
            Revision = 7,
            ThemeId = "vintage",
            // The panel beyond the banner, as deep as the banner's sky.
            BackgroundColor = Backdrop,
            BackgroundColor2 = BackdropLow,
        };

        // The banner, at the panel's top — inset 12px a side and at its own
        // shape. The sections carry their own panels below.
        const int bannerX = 12, bannerY = 10;
        layout.Elements.Add(new UiElementSpec
        {
            Kind = UiElementKind.Image,
            X = bannerX,
            Y = bannerY,
            Width = BannerWidth,
            Height = BannerHeight,
            ImageAssetId = BannerAssetId,
        });

        // The sections flow, and the width follows from how much the section
        // holds — a voice's boards do not all want the same room. A section
        // never narrows below its minimum width.
        var row = new Row(layout);

        // Sections are placed left to right in call order. Every control call belongs to the most
        // recent Open.
        row.Open("LFO", AuroraGreen, faders: 2);
        row.Fader(Slot("LFO Rate"), "RATE");
        row.Fader(Slot("LFO Delay"), "DELAY");

        // Seven faders need 7 × 50 + 18 = 368px.
        row.Open("DCO", AuroraGold, faders: 7);
        // The octave, and what drives the pulse width: two switches sharing
        // the section's width.
        row.Switch(Slot("Range"), "RANGE", .5f);
        row.Switch(Slot("PWM Source"), "PWM", .5f);
        row.Fader(Slot("Saw"), "SAW");
        row.Fader(Slot("Pulse"), "PULSE");
        row.Fader(Slot("PW"), "PW");
        row.Fader(Slot("PWM"), "PWM");
        row.Fader(Slot("Sub"), "SUB");
        row.Fader(Slot("Noise"), "NOISE");
        row.Fader(Slot("DCO Vibrato"), "VIB");

        // One fader would need only 68px, so the minimum sets the width. The fader is centred at
        // (96 − 44) / 2 = 26px in.
        row.Open("HPF", AuroraTeal, faders: 1, minWidth: 96);
        row.Switch(Slot("High Pass"), "POSITION", 1f);
        // This note follows a switch, so it starts at 305 and is clamped to 339 − 305 − 4 = 30px.
        row.Note("Thins from the bottom.", 60);

        row.Open("VCF", AuroraViolet, faders: 5);
        row.Fader(Slot("Cutoff"), "FREQ");
        row.Fader(Slot("Resonance"), "RES");
        row.Fader(Slot("VCF Env"), "ENV", bipolar: true);
        row.Fader(Slot("VCF LFO"), "LFO");
        row.Fader(Slot("Key Follow"), "KYBD");

        row.Open("ENV", AuroraMagenta, faders: 4);
        // The graph sits on the switch row, 261 to 321, above the faders at 339. It does not move
        // faderX, so the faders still start from the left.
        row.Graph(Slot("Attack"), Slot("Decay"), Slot("Sustain"), Slot("Release"));
        row.Fader(Slot("Attack"), "A");
        row.Fader(Slot("Decay"), "D");
        row.Fader(Slot("Sustain"), "S");
        row.Fader(Slot("Release"), "R");

        row.Open("VCA", AuroraGold, faders: 1, minWidth: 96);
        row.Switch(Slot("VCA"), "MODE", 1f);
        row.Fader(Slot("Volume"), "VOL");

        row.Open("CHORUS", AuroraTeal, faders: 1, minWidth: 112);
        row.Switch(Slot("Chorus"), "MODE", 1f);
        row.Fader(Slot("Chorus Depth"), "DEPTH");

        // The last section runs to 1344 + 92 = 1436, inside the 1450 panel. Adding a section here
        // needs room, because the row does not wrap.
        row.Open("ANALOGUE", AuroraGreen, faders: 1, minWidth: 92);
        // With no switch yet, this note starts at 261 and keeps its full 60px, since 339 − 261 − 4
        // = 74.
        row.Note("Filter and VCA, per voice.", 60);
        row.Fader(Slot("Drift"), "DRIFT");

        // Shut the last section.
        row.Close();

        // The performance strip shared with the other synth voices, laid out
        // against the content area.
        layout.Elements.AddRange(SynthVoiceUi.PerformanceStrip(
            glideSlot: Slot("Glide"),
            velocitySlot: Slot("Velocity"),
            panelWidth: PanelWidth,
            panelHeight: ContentHeight,
            panelFill: "#16203a",
            accent: AuroraGold,
            knobFace: Track,
            textColour: InkSoft,
            legend: "Glide slews pitch between notes, per voice, so a chord slides as a chord. Velocity is modest by default: a 106 has none at all.",
            lfoWaveSlot: Slot("LFO Wave"),
            lfoSyncSlot: Slot("LFO Sync"),
            lfoDivisionSlot: Slot("LFO Division"),
            warpModeSlot: Slot("Warp Mode"), warpAmountSlot: Slot("Warp Amount"),
            wovenWarp: true));

        return layout;
    }

    // The shared atoms, so the panel and the device's preview read identically.
    internal static UiElementSpec Panel(float x, float y, float w, float h, string fill, string accent, string label) =>
        new() { Kind = UiElementKind.Panel, X = x, Y = y, Width = w, Height = h, FillColor = fill, AccentColor = accent, Label = label };

    internal static UiElementSpec Label(string text, float x, float y, float w, float h, string colour, float size) =>
        new() { Kind = UiElementKind.Label, X = x, Y = y, Width = w, Height = h, Label = text, AccentColor = colour, TextSize = size };

    internal static UiElementSpec Fader(string slot, string caption, float x, string accent, bool bipolar = false) =>
        new()
        {
            Kind = UiElementKind.Fader, Vertical = true, X = x, Y = FaderTop, Width = FaderWidth, Height = FaderHeight,
            Label = caption, ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = Track, Bipolar = bipolar,
        };

    /// <summary>
    /// A <see cref="UiElementKind.Switch"/> rather than a fader the panel would
    /// round for itself.
    /// </summary>
    internal static UiElementSpec SwitchRow(string slot, string caption, float x, float y, float w, string accent) =>
        new()
        {
            Kind = UiElementKind.Switch, X = x, Y = y, Width = w, Height = SwitchHeight,
            Label = caption, ComponentSlot = slot, ParamId = "value", AccentColor = accent, FillColor = Track, ShowValue = false,
        };

    /// <summary>The EG's shape, drawn and draggable in one: the four parameters
    /// belong to it as much as their faders do.</summary>
    internal static UiElementSpec EnvelopeGraph(string attackSlot, string decaySlot, string sustainSlot, string releaseSlot,
        float x, float y, float w, float h, string accent) =>
        new()
        {
            Kind = UiElementKind.EnvelopeEditor, X = x, Y = y, Width = w, Height = h,
            AccentColor = accent, FillColor = Track,
            Targets =
            {
                new UiTarget { Role = "attack", ComponentSlot = attackSlot, ParamId = "value" },
                new UiTarget { Role = "decay", ComponentSlot = decaySlot, ParamId = "value" },
                new UiTarget { Role = "sustain", ComponentSlot = sustainSlot, ParamId = "value" },
                new UiTarget { Role = "release", ComponentSlot = releaseSlot, ParamId = "value" },
            },
        };

    /// <summary>
    /// The sections, laid out in a row and widened to fit. There is no
    /// position to get wrong, because there is no position: you name a
    /// section and what is in it, and it is where they all fit.
    ///
    /// A section is as wide as its faders need, or its minimum width if that
    /// is more, and the next section starts a gap after it.
    /// </summary>
    private sealed class Row(ModuleUiLayout layout)
    {
        /// <summary>
        /// Margin is the row's left inset, Gap the space between sections and between switches, Pad
        /// a section's inner inset.
        /// </summary>
        private const float Margin = 12, Gap = 8, Pad = 12;

        private float sectionX = Margin;
        private float sectionWidth;
        private float faderX;
        private float switchX;
        private int switches;
        private string accent = "";

        /// <summary>Where the section's note will sit — on the switch row until a
        /// switch is placed, and then below it.</summary>
        private float noteTop = SwitchTop;

        public void Open(string title, string accent, int faders, float minWidth = 0)
        {
            // Opening shuts the previous section first, so callers only need Close after the last
            // one.
            Close();
            this.accent = accent;
            // Faders span n × 50 − 6, plus 12px pad a side: n × 50 + 18. Two faders give 118px.
            sectionWidth = Math.Max(minWidth, faders * FaderStep + Pad * 2 - (FaderStep - FaderWidth));

            layout.Elements.Add(Panel(sectionX, SectionTop, sectionWidth, SectionHeight, Face, accent, title));

            float faderWidth = faders * FaderStep - (FaderStep - FaderWidth);
            // The faders are centred, so a minimum width wider than they need splits evenly on
            // both sides.
            faderX = sectionX + (sectionWidth - faderWidth) / 2;
            switchX = sectionX + Pad;
            switches = 0;
            noteTop = SwitchTop;
        }

        /// <summary>Shut the section that is open, so the next one belongs to the row.</summary>
        public void Close()
        {
            // Nothing is open before the first Open, or after a Close. This keeps sectionX at
            // Margin and stops a double Close from skipping a gap.
            if (sectionWidth <= 0) return;
            sectionX += sectionWidth + Gap;
            sectionWidth = 0;
        }

        public void Fader(string slot, string caption, bool bipolar = false)
        {
            layout.Elements.Add(FreyjaUi.Fader(slot, caption, faderX, accent, bipolar));
            // Faders don't wrap. More Fader calls than the count given to Open run past the
            // section's right edge.
            faderX += FaderStep;
        }

        /// <summary>
        /// Switches derive their own width rather than joining the fader pitch. A
        /// switch reads better wide: its label and its setting sit at the two ends
        /// instead of in one small trough.
        /// </summary>
        public void Switch(string slot, string caption, float share)
        {
            // The share is of the width inside the pad. Every switch after the first loses one
            // Gap, so shares summing to 1 end exactly at the right pad.
            float w = (sectionWidth - Pad * 2) * share - (switches > 0 ? Gap : 0);
            layout.Elements.Add(SwitchRow(slot, caption, switchX, SwitchTop, w, accent));
            switchX += w + Gap;
            switches++;
            // Once any switch is placed, notes drop below the switch row: 261 + 36 + 8 = 305.
            noteTop = SwitchTop + SwitchHeight + Gap;
        }

        public void Graph(string attack, string decay, string sustain, string release) =>
            layout.Elements.Add(EnvelopeGraph(attack, decay, sustain, release,
                sectionX + Pad, SwitchTop, sectionWidth - Pad * 2, 60, accent));

        public void Note(string text, float height) =>
            layout.Elements.Add(Label(text, sectionX + Pad, noteTop, sectionWidth - Pad * 2,
                Math.Min(height, FaderTop - noteTop - 4), InkSoft, 10));
    }
}
