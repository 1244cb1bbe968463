using System;
using System.Collections.Generic;
using Selbevex.Core;

namespace Selbevex.Audio
{
    /// <summary>
    /// Korben's factory presets. Each one inserts effects into the
    /// band racks and the output rack, then sets their values; the
    /// captured structure and values make up the preset.
    /// </summary>
    public static class KorbenPresets
    {
        /// <summary>
        /// Fixed so the Glue preset keeps the same Id every time it is built.
        /// </summary>
        private static readonly Guid GlueId = Guid.Parse("5f0c0000-2000-4000-8000-000000000001");

        /// <summary>
        /// Glue — every band gets a gentle bus compressor plus a touch of
        /// harmonic saturation and a stereo width stage, then the master
        /// limiter sits on the output.
        /// </summary>
        public static Preset Glue()
        {
            ChainDevice device = KorbenModule.CreateDevice(null, null);
            for (int b = 0; b < 5; b++)
            {
                // Insertion order sets each lane's layout. Band reads the compressor at index 0,
                // the saturator at 1 and the stereo stage at 2, so these calls must stay in this
                // order.
                KorbenModule.InsertIntoBand(device, b, StockEffects.BuildCompressor());
                KorbenModule.InsertIntoBand(device, b, StockEffects.BuildSaturator());
                KorbenModule.InsertIntoBand(device, b, StockEffects.BuildStereo());
            }
            // Index 5 is the output rack, not a sixth band. The limiter is the one effect inserted
            // here, which is why it is read back as index 0 below.
            KorbenModule.InsertIntoBand(device, 5, StockEffects.BuildLimiter()); // output rack

            // Lows get slower attack and release; thresholds drop toward
            // the air band. The two lowest bands are narrowed to mono,
            // the upper bands open up in width.
            Band(device, 0, threshold: -21f, attack: 0.04f, release: 0.35f, makeup: 1.08f, satDrive: 0.18f, satMix: 0.25f, width: 0f);
            Band(device, 1, threshold: -23f, attack: 0.03f, release: 0.30f, makeup: 1.10f, satDrive: 0.25f, satMix: 0.35f, width: 0f);
            Band(device, 2, threshold: -25f, attack: 0.015f, release: 0.18f, makeup: 1.10f, satDrive: 0.22f, satMix: 0.35f, width: 1.0f);
            Band(device, 3, threshold: -29f, attack: 0.008f, release: 0.12f, makeup: 1.12f, satDrive: 0.15f, satMix: 0.20f, width: 1.1f);
            Band(device, 4, threshold: -31f, attack: 0.005f, release: 0.08f, makeup: 1.15f, satDrive: 0.10f, satMix: 0.12f, width: 1.2f);

            // The output limiter's settings.
            ChainDevice limiter = KorbenModule.BandLanes(device, 5)[0];
            StockEffects.SetControl(limiter, "Ceiling", 0.97f);
            StockEffects.SetControl(limiter, "Release", 0.15f);
            StockEffects.SetControl(limiter, "Lookahead", 2.0f);
            StockEffects.SetControl(limiter, "Gain", 1.1f);
            return new Preset
            {
                Id = GlueId,
                Name = "Glue",
                TargetTypeId = PresetMath.ResolveTargetTypeId(device),
                Devices = KorbenModule.CaptureStructure(device),
                Values = PresetMath.CaptureValues(device)
            };
        }

        /// <summary>
        /// Ratio 2, knee 9 and saturation character 0 are the same for every band; only the values
        /// that vary per band are parameters. Expects the lane order set up by the insert loop in
        /// Glue.
        /// </summary>
        private static void Band(ChainDevice device, int band,
            float threshold, float attack, float release, float makeup,
            float satDrive, float satMix, float width)
        {
            IReadOnlyList<ChainDevice> lane = KorbenModule.BandLanes(device, band);
            ChainDevice compressor = lane[0];
            StockEffects.SetControl(compressor, "Threshold", threshold);
            StockEffects.SetControl(compressor, "Ratio", 2.0f);
            StockEffects.SetControl(compressor, "Knee", 9.0f);
            StockEffects.SetControl(compressor, "Attack", attack);
            StockEffects.SetControl(compressor, "Release", release);
            StockEffects.SetControl(compressor, "Makeup", makeup);
            ChainDevice saturator = lane[1];
            StockEffects.SetControl(saturator, "Drive", satDrive);
            StockEffects.SetControl(saturator, "Character", 0.0f);
            StockEffects.SetControl(saturator, "Mix", satMix);
            StockEffects.SetControl(lane[2], "Width", width); // the band's stereo
        }

        /// <summary>
        /// Static initializers run in declaration order, so GlueId must stay declared above this
        /// line or Glue() would read it before it is set.
        /// </summary>
        public static IReadOnlyList<Preset> All { get; } = new[] { Glue() };
    }
}
