using System;
using Selbevex.Core;

namespace Selbevex.Audio
{
    /// <summary>
    /// Korben's layout: six rack columns — five frequency bands with
    /// their mute/solo chips, and the master Output lane — plus the
    /// device-wide spectrum panel up top and the add-effect row at the
    /// bottom.
    /// </summary>
    public static class KorbenUi
    {
        /// <summary>
        /// Width fits six columns exactly: 2 × 12 margin + 6 × 216 columns + 5 × 6 gaps = 1350.
        /// </summary>
        private const int PanelWidth = 1350;
        /// <summary>
        /// Height stacks as 12 margin + 110 spectrum + 10 gap to ColumnTop (132), then 26 header +
        /// 462 lane to 620, an 8 px gap, and the 128 add-effect row ending at 756.
        /// </summary>
        private const int PanelHeight = 756;
        private const int ModRailHeight = 128; // the bottom row's height
        private const int ModRailGap = 8;
        private const int Margin = 12;
        private const int SpectrumHeight = 110;
        private const int ColumnWidth = 216;
        private const int ColumnGap = 6;
        private const int HeaderHeight = 26;
        private const int CardHeight = 96;
        private const int CardGap = 6;
        private const int RackInset = 7; // each rack sits inset in its column
        private const int AddHeight = 22;

        // A column is a header row at ColumnTop with the lane below it;
        // the rack sits inset inside the lane.
        private const int RackWidth = ColumnWidth - RackInset * 2; // 202
        /// <summary>
        /// Sized so the lane ends at 158 + 462 = 620, 8 px above the add-effect row at 756 − 128 =
        /// 628. Changing it means moving that row or the panel height.
        /// </summary>
        private const int LaneHeight = 462;
        private const int RackHeight = LaneHeight - RackInset * 2; // 448

        // The band hues (warm → cool) color the spectrum traces and the
        // column headers; Output gets a green accent.
        private const string OutputAccent = "#9fe8b0";
        private const string OutputHeaderFill = "#2b3a30";
        private const string OutputLaneFill = "#374a3d";

        private const string MuteGlyph = "\uE198";  // icon font glyph
        private const string SoloGlyph = "\uE15D";  // icon font glyph
        private const string MuteOn = "#c44444";  // lit translucent red
        private const string MuteOff = "#582222";
        private const string SoloOn = "#d4b236";  // lit translucent amber
        private const string SoloOff = "#584c1c";

        private const int ColumnTop = 132;

        private static readonly Guid LayoutId = Guid.Parse("5f0c0000-3000-4000-8000-000000000010");
        /// <summary>
        /// Each of these three arrays is indexed by band 0..4 and needs five entries. Output (lane
        /// 5) takes its colors from the constants above instead.
        /// </summary>
        private static readonly string[] BandPalette = { "#e0a34a", "#6aa9ff", "#7fe3ea", "#c4a0f6", "#f08caa" };
        private static readonly string[] BandHeaderFill = { "#43372b", "#2b384f", "#2f434b", "#3d364e", "#46323e" };
        private static readonly string[] BandLaneFill = { "#584839", "#384a68", "#3d5762", "#504767", "#5c4251" };

        public static ModuleUiLayout Build()
        {
            // The target id is "user." plus the definition Guid in "N" format, which is 32 hex
            // digits with no hyphens.
            var layout = new ModuleUiLayout
            {
                Id = LayoutId,
                Name = "Korben",
                TargetTypeId = "user." + KorbenModule.DefinitionId.ToString("N"),
                Width = PanelWidth, Height = PanelHeight,
                Revision = 3, BackgroundColor = "#131319"
            };
            layout.Elements.Add(new UiElementSpec
            {
                Kind = UiElementKind.Label, Label = "SPECTRUM",
                X = 16, Y = Margin, Width = 200, Height = 18, TextSize = 11
            });
            layout.Elements.Add(new UiElementSpec
            {
                Kind = UiElementKind.Spectrum,
                X = Margin, Y = Margin, Width = PanelWidth - 2 * Margin, Height = SpectrumHeight,
                FillColor = "#0e0e14", TapSource = "device-input", RepeatFilter = "fx.crossover",
                Palette = { BandPalette[0], BandPalette[1], BandPalette[2], BandPalette[3], BandPalette[4] }
            });
            // The band gate covers exactly the spectrum's rectangle and uses the same per-band
            // palette order.
            layout.Elements.Add(new UiElementSpec
            {
                Kind = UiElementKind.BandGate,
                X = Margin, Y = Margin, Width = PanelWidth - 2 * Margin, Height = SpectrumHeight,
                RepeatFilter = "fx.crossover",
                Palette = { BandPalette[0], BandPalette[1], BandPalette[2], BandPalette[3], BandPalette[4] }
            });
            // Frequency bands, lows first (lane 0..4), then the master
            // Output as lane 5.
            for (int band = 0; band < 5; band++)
            {
                layout.Elements.Add(Lane(band, BandLaneFill[band]));
                layout.Elements.Add(BandHeader(band));
                layout.Elements.Add(BandEdge(band, low: true));
                layout.Elements.Add(BandDash(band));
                layout.Elements.Add(BandEdge(band, low: false));
                // Chips at x 168 and 191, each 20 wide, end 5 px inside the 216 column and clear
                // the high edge label, which ends at 64 + 60 = 124.
                layout.Elements.Add(Chip(MuteGlyph, KorbenModule.MuteToggleSlot(band), MuteOn, MuteOff, x: 168, band));
                layout.Elements.Add(Chip(SoloGlyph, KorbenModule.SoloToggleSlot(band), SoloOn, SoloOff, x: 191, band));
                layout.Elements.Add(Rack(band, BandPalette[band]));
            }
            layout.Elements.Add(Lane(5, OutputLaneFill));
            layout.Elements.Add(OutputHeader());
            layout.Elements.Add(OutputLabel());
            layout.Elements.Add(Rack(5, OutputAccent));
            layout.Elements.Add(new UiElementSpec
            {
                Kind = UiElementKind.AddEffect,
                X = Margin, Y = PanelHeight - ModRailHeight, Width = PanelWidth - 2 * Margin, Height = ModRailHeight
            });
            return layout;
        }

        // Lane background of a column: 0 = bass … 4 = air, 5 = master Output.
        private static UiElementSpec Lane(int lane, string fill)
        {
            return new UiElementSpec
            {
                Kind = UiElementKind.Lane, X = ColumnX(lane), Y = ColumnTop + HeaderHeight, Width = ColumnWidth, Height = LaneHeight,
                FillColor = fill
            };
        }
        /// <summary>
        /// Example: band 2 starts at 12 + 2 × 222 = 456. Lane 5 starts at 1122 and ends at 1338,
        /// leaving the 12 px right margin.
        /// </summary>
        private static int ColumnX(int band)
        {
            return Margin + band * (ColumnWidth + ColumnGap);
        }
        // The rack that fills a column: inset from the lane edges, with
        // the lane's hue as its accent.
        private static UiElementSpec Rack(int lane, string accent)
        {
            // Lane 5 is the output rack, the same index the presets insert the limiter at. The
            // rack spans y 165..613, which is 7 px inside the lane on every side.
            return new UiElementSpec
            {
                Kind = UiElementKind.Rack,
                ComponentSlot = PresetMath.SlotKey("fx.chain", lane), AccentColor = accent,
                FillColor = "#191921",
                X = ColumnX(lane) + RackInset, Y = ColumnTop + HeaderHeight + RackInset,
                Width = RackWidth, Height = RackHeight
            };
        }
        // Output's header row, in its green fill.
        private static UiElementSpec OutputHeader()
        {
            return new UiElementSpec
            {
                Kind = UiElementKind.Lane,
                X = ColumnX(5), Y = ColumnTop, Width = ColumnWidth, Height = HeaderHeight,
                FillColor = OutputHeaderFill, AccentColor = OutputAccent
            };
        }
        private static UiElementSpec OutputLabel()
        {
            return new UiElementSpec
            {
                Kind = UiElementKind.Label, Label = "OUTPUT", AccentColor = OutputAccent,
                X = ColumnX(5) + 8, Y = ColumnTop + 4,
                Width = ColumnWidth - 16, Height = 18, TextSize = 11
            };
        }
        private static UiElementSpec BandHeader(int band)
        {
            return new UiElementSpec
            {
                Kind = UiElementKind.Lane,
                X = ColumnX(band), Y = ColumnTop, Width = ColumnWidth, Height = HeaderHeight,
                FillColor = BandHeaderFill[band], AccentColor = BandPalette[band]
            };
        }
        // Each band header carries its edge frequencies. An edge bound to
        // a crossover's frequency whenever there's a neighbor band on that
        // side; the bass band's low edge (0 Hz) and the air band's high
        // edge (20 kHz) are plain text.
        private static UiElementSpec BandEdge(int band, bool low)
        {
            int? freqBand = Edge(band, low);
            return new UiElementSpec
            {
                Kind = UiElementKind.Label,
                Label = low ? "0 Hz" : "20 kHz",
                ComponentSlot = freqBand is { } edgeBand ? PresetMath.SlotKey("fx.crossover", edgeBand) : "",
                ParamId = freqBand is { } editableEdge ? "freq" : "",
                AccentColor = BandPalette[band],
                X = ColumnX(band) + (low ? 8 : 64), Y = ColumnTop + 4,
                Width = low ? 46 : 60, Height = 16, TextSize = 11
            };
        }
        // Crossover index (edge between band bi and bi+1) for the low
        // (left side) or high (right side) edge of band `band`, or null
        // when that side has no shared edge (lowest low / highest high).
        private static int? Edge(int band, bool low)
        {
            // Crossover i is shared by band i's high edge and band i+1's low edge. Example: band 2
            // maps low to 1 and high to 2. Band 0's low edge gives −1 and band 4's high edge gives
            // 4, so both return null.
            int bi = low ? band - 1 : band;
            return bi is >= 0 and < 4 ? bi : null;
        }
        /// <summary>
        /// The dash fills the 10 px between the low edge label (8..54) and the high one (64..124).
        /// </summary>
        private static UiElementSpec BandDash(int band)
        {
            return new UiElementSpec
            {
                Kind = UiElementKind.Label, Label = "–", AccentColor = BandPalette[band],
                X = ColumnX(band) + 54, Y = ColumnTop + 4,
                Width = 10, Height = 16, TextSize = 11
            };
        }
        // Mute/solo chips sit in the band's header row.
        private static UiElementSpec Chip(string glyph, string slot, string on, string off, int x, int band)
        {
            // Y + 5 with height 16 keeps the chip inside the 26 px header row.
            return new UiElementSpec
            {
                Kind = UiElementKind.Toggle, ToggleStyle = ToggleStyle.Chip,
                Label = glyph,
                ComponentSlot = slot, ParamId = "value", AccentColor = on, FillColor = off,
                X = ColumnX(band) + x, Y = ColumnTop + 5, Width = 20, Height = 16
            };
        }
    }
}
