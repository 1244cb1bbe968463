/*
 * Builds the factory preset bank for the Cerebrum device. BuildAll lists each preset as a fixed
 * Guid, a display name and a tune callback. Build creates a fresh device with
 * CerebrumModule.BuildDevice, lets the callback change it in place, then reads back the target
 * type id and all values through PresetMath. Tune callbacks reach controls only by component name,
 * through C and a few helpers that normalize or range-check raw inputs such as a table index,
 * semitones or envelope times before writing a control. Modulation is set by writing depth on
 * matrix rows the device already wires, and a missing component, a missing row or an out-of-range
 * transpose throws an exception that ends the whole build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

public static class CerebrumPresets
{
    /// <summary>
    /// Wavetable indices stored as floats. Presets never write them raw; they go through Table,
    /// which divides by WavetableTableCount − 1. Index 0 becomes 0 and index count − 1 becomes
    /// exactly 1, so an index stays inside 0..1 only while it is below the table count.
    /// </summary>
    private const float TableBasic = 0f;
    private const float TablePulseWidth = 1f;
    private const float TableFormant = 2f;
    private const float TableBuzz = 3f;
    private const float TableAnalogSaw = 4f;
    private const float TableGrowl = 5f;
    private const float TableVowelMorph = 6f;
    private const float TableMetallic = 7f;
    private const float TableSubTriangle = 8f;
    private const float TableFmBell = 9f;
    private const float TableHollow = 10f;
    private const float TableDarkPad = 11f;
    private const float TableHyperSaw = 12f;
    private const float TablePwmSweep = 13f;
    private const float TableAdditiveStack = 14f;
    private const float TableMetalBar = 15f;
    private const float TableVoxChoir = 16f;

    /// <summary>
    /// Warp mode numbers. Unlike table indices, Warp writes these to the "Warp &lt;osc&gt; Mode"
    /// control unchanged, with no normalization, so WarpMirror stores 4.
    /// </summary>
    private const float WarpOff = 0f;
    private const float WarpBend = 1f;
    private const float WarpSync = 2f;
    private const float WarpFold = 3f;
    private const float WarpMirror = 4f;

    /// <summary>
    /// Each entry calls Build, which makes its own device, so the presets share no state. The list
    /// order shown is the bank order, and it does not follow the hex suffix of the ids. Ids are
    /// fixed literals, so a preset keeps the same Id every time the bank is rebuilt. If any tune
    /// callback throws, the exception leaves BuildAll and no list is returned.
    /// </summary>
    public static List<Preset> BuildAll() => new()
    {
        // The Init preset first, then the rest of the bank.
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000001"), "Init", TuneInit),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000002"), "Reese Growl", TuneReeseGrowl),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000009"), "Reese Growl — Metallic", TuneReeseGrowlMetallic),
        Build(Guid.Parse("cafefeed-1000-4000-8000-00000000000a"), "Reese Growl — FM Bite", TuneReeseGrowlFmBite),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000004"), "Fat Sub", TuneFatSub),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000011"), "Liquid Bass", TuneLiquidBass),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000020"), "Fold Wobble Bass", TuneFoldWobbleBass),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000021"), "Sync Lead", TuneSyncLead),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000005"), "Screech Lead", TuneScreechLead),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000022"), "PWM Lead", TunePwmLead),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000006"), "Ambient Pad", TuneAmbientPad),
        Build(Guid.Parse("cafefeed-1000-4000-8000-00000000000c"), "Cinematic Pad", TuneCinematicPad),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000012"), "Liquid Pad", TuneLiquidPad),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000023"), "Choir Pad", TuneChoirPad),
        Build(Guid.Parse("cafefeed-1000-4000-8000-00000000000f"), "Liquid Epiano", TuneLiquidEpiano),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000010"), "Bright Epiano", TuneBrightEpiano),
        Build(Guid.Parse("cafefeed-1000-4000-8000-00000000000b"), "Neuro Pluck", TuneNeuroPluck),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000024"), "Additive Bell", TuneAdditiveBell),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000008"), "Neuro Stab", TuneNeuroStab),
        Build(Guid.Parse("cafefeed-1000-4000-8000-00000000000d"), "Texture Atmosphere", TuneTextureAtmosphere),
        Build(Guid.Parse("cafefeed-1000-4000-8000-00000000000e"), "Riser Sweep", TuneRiserSweep),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000025"), "Metal Scrape", TuneMetalScrape),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000007"), "Formant Vox", TuneFormantVox),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000026"), "Velocity Morph Keys", TuneVelocityMorphKeys),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000027"), "Key Track Lead", TuneKeyTrackLead),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000028"), "Wall Lead", TuneWallLead),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000029"), "Talking Bass", TuneTalkingBass),
        Build(Guid.Parse("cafefeed-1000-4000-8000-00000000002a"), "PWM Pluck", TunePwmPluck),
        Build(Guid.Parse("cafefeed-1000-4000-8000-00000000002b"), "Split Stack", TuneSplitStack),
        Build(Guid.Parse("cafefeed-1000-4000-8000-00000000002c"), "Macro Morph", TuneMacroMorph),
        Build(Guid.Parse("cafefeed-1000-4000-8000-00000000002d"), "Drift Texture", TuneDriftTexture),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000030"), "Table Walker", TuneTableWalker),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000031"), "Three Octave Stack", TuneThreeOctaveStack),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000032"), "Harmonic Riser", TuneHarmonicRiser),
        Build(Guid.Parse("cafefeed-1000-4000-8000-000000000033"), "Wavetable Vox", TuneWavetableVox),
    };

    /// <summary>
    /// Runs three steps in a fixed order: create a default device, let the tune callback change it
    /// in place, then capture it. Capture has to come last because Values records only the state at
    /// that moment. When a callback writes the same control twice, only the later write reaches the
    /// preset.
    /// </summary>
    private static Preset Build(Guid id, string name, Action<ChainDevice> tune)
    {
        // A fresh device per preset keeps one preset's settings out of the next. Each callback
        // sets only what it changes and leaves every other control at the BuildDevice default.
        var device = CerebrumModule.BuildDevice();
        // Lookup failures from C and Mod, and the range check in Transpose, propagate from this
        // call and abort the preset.
        tune(device);
        // TargetTypeId and Values both come from the tuned device, not from the caller, so they
        // always describe the state the callback left behind.
        return new Preset
        {
            Id = id,
            Name = name,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device),
        };
    }

    // --- Addressing helpers (named controls, never indices) ---

    private static ModuleInstance C(ChainDevice device, string name) =>
        device.Components.First(c => c.Name == name);

    /// <summary>
    /// Writes the "value" parameter of the first component whose Name matches exactly. C uses LINQ
    /// First, so a name that matches no component throws InvalidOperationException, and if two
    /// components share a name the earlier one wins. The value is stored as passed, with no
    /// clamping. Fat Sub's 1.1 for "Sub Level" is kept as 1.1. The only clamping in this file is in
    /// the Amp Env mirror inside Env.
    /// </summary>
    private static void Dial(ChainDevice device, string name, float value) =>
        C(device, name).Params["value"] = value;

    /// <summary>
    /// Normalizes a table index onto 0..1 by dividing it by count − 1. The control written is
    /// "&lt;osc&gt; Table", so osc must be the full oscillator name such as "Osc A".
    /// </summary>
    private static void Table(ChainDevice device, string osc, float table) =>
        Dial(device, osc + " Table", table / (CerebrumModule.WavetableTableCount - 1f));

    /// <summary>
    /// Writes kind unchanged to "&lt;filter&gt; Kind". FilterKind(device, "Filter B", k) reaches
    /// the same control that Split Stack sets with Dial(device, "Filter B Kind", k).
    /// </summary>
    private static void FilterKind(ChainDevice device, string filter, float kind) =>
        Dial(device, filter + " Kind", kind);

    private static void Transpose(ChainDevice device, string osc, int semitones)
    {
        // The range check runs before anything is written. An out-of-range call therefore leaves
        // the device untouched and ends the build with ArgumentOutOfRangeException. The bounds −24
        // and 24 are both allowed.
        if (semitones is < -24 or > 24) throw new ArgumentOutOfRangeException(nameof(semitones), semitones, "transpose is +-24 semitones");
        const int range = 24;
        // Maps −24..+24 semitones linearly onto 0..1 over a span of 48. For example −12 gives
        // 12/48 = 0.25, 0 gives 0.5, +7 gives 31/48 ≈ 0.646 and +12 gives 36/48 = 0.75. osc can
        // also be "Sub", which targets "Sub Transpose".
        Dial(device, osc + " Transpose", (semitones + range) / (2f * range));
    }

    /// <summary>
    /// Takes the short oscillator letter ("A" or "B"), not "Osc A", and builds "Warp A Mode" and
    /// "Warp A Amount". The amount control has the same name Mod uses as a destination. A preset
    /// can therefore set a base amount here and also point a matrix row at it.
    /// </summary>
    private static void Warp(ChainDevice device, string osc, float mode, float amount)
    {
        // Mode and amount are written straight to the components' "value" parameters. Neither goes
        // through Dial, and neither is clamped.
        C(device, "Warp " + osc + " Mode").Params["value"] = mode;
        C(device, "Warp " + osc + " Amount").Params["value"] = amount;
    }

    /// <summary>
    /// stage is the full control name, for example "Reverb On". true writes 1 and false writes 0.
    /// Stages not passed here keep their BuildDevice state.
    /// </summary>
    private static void Fx(ChainDevice device, string stage, bool on) =>
        C(device, stage).Params["value"] = on ? 1f : 0f;

    // Modulation is set through existing mod-matrix rows, found by source label
    // and destination name; a missing row points to CerebrumModule.MatrixLayout.
    private static void Mod(ChainDevice device, string source, string destination, float depth)
    {
        // Slots are derived from the device's current components and wires. The loop stops at the
        // first row whose source label and destination name both match. A row with no destination
        // never matches, because of the null-conditional compare. Only the depth parameter
        // changes; no routing is created. If two rows would match, only the first gets the depth.
        foreach (var slot in ModMatrixMath.Slots(device.Components, device.Wires))
            if (slot.SourceLabel == source && slot.Destination?.Name == destination)
            {
                slot.Amount.Params["depth"] = depth;
                return;
            }
        // Reached only when no row matched. The message names both ends of the missing row.
        throw new InvalidOperationException(
            $"No pre-wired mod-matrix row \"{source} -> {destination}\"; add it to CerebrumModule.MatrixLayout.");
    }

    /// <summary>
    /// Writes attack, decay, sustain and release on the named envelope component exactly as given.
    /// The times are in the same units the presets pass, and nothing is clamped at this step. The
    /// names used in this bank are "Amp Env", "Mod Env" and "Env 3".
    /// </summary>
    private static void Env(ChainDevice device, string name, float a, float d, float s, float r)
    {
        var env = C(device, name);
        env.Params["attack"] = a;
        env.Params["decay"] = d;
        env.Params["sustain"] = s;
        env.Params["release"] = r;
        // The amp envelope is also mirrored onto its four stage dials.
        if (name == "Amp Env")
        {
            // Attack is divided by 4 and clamped to 0..1. So 1.4 → 0.35, 2.5 → 0.625, and any
            // attack of 4 or more → 1.
            Dial(device, "Amp Env Attack", Math.Clamp(a / 4f, 0f, 1f));
            // Decay is divided by 5 and clamped: 1.5 → 0.3 and 0.2 → 0.04.
            Dial(device, "Amp Env Decay", Math.Clamp(d / 5f, 0f, 1f));
            // Sustain is only clamped, not scaled, so 0.85 stays 0.85. A value above 1 would be
            // stored as 1 on this dial but unclamped on the envelope.
            Dial(device, "Amp Env Sustain", Math.Clamp(s, 0f, 1f));
            // Release uses the same divide-by-5 scale as decay: 2.2 → 0.44 and 3.5 → 0.7.
            Dial(device, "Amp Env Release", Math.Clamp(r / 5f, 0f, 1f));
        }
    }

    // Init: the default device with only the sub position and output level set.
    private static void TuneInit(ChainDevice device)
    {
        // Only these two controls differ from the BuildDevice defaults. Every other control and
        // every matrix depth is captured exactly as the default device holds it.
        C(device, "Sub").Params["position"] = 0.35f;
        Dial(device, "Output Level", 0.576f);
    }

    // Reese Growl: unison hyper-saw bass with warp bend on osc A.
    private static void TuneReeseGrowl(ChainDevice device)
    {
        // Osc B keeps its default table, because only Osc A's table is set. This callback changes
        // its position alone.
        Dial(device, "Osc A Position", 0.55f);
        Table(device, "Osc A", TableHyperSaw);
        Dial(device, "Osc B Position", 0.15f);
        C(device, "Noise").Params["level"] = 0.04f;
        // Filter A kind 0 is written raw through FilterKind. Reese Growl, Talking Bass and several
        // later presets pick the same kind.
        FilterKind(device, "Filter A", 0f);
        Env(device, "Amp Env", 0.006f, 0.2f, 0.85f, 0.25f);
        Env(device, "Mod Env", 0.05f, 0.6f, 0.5f, 0.4f);
        // LFO 1 is set to sync with division 1 through its own parameters, while "LFO Rate" below
        // is a separate dial.
        C(device, "LFO 1").Params["sync"] = 1f;
        C(device, "LFO 1").Params["division"] = 1f;
        C(device, "LFO 2").Params["wave"] = 1f;
        C(device, "Comb").Params["mix"] = 0.15f;
        C(device, "Saturator").Params["drive"] = 0.28f;
        C(device, "Saturator").Params["mix"] = 0.4f;
        Fx(device, "Reverb On", false);
        Dial(device, "Osc Mix", 0.5f);
        Dial(device, "Filter Cutoff", 0.07f);
        Dial(device, "Filter Res", 0.3f);
        Dial(device, "Filter Drive", 0.15f);
        Dial(device, "Env Amount", 0.3f);
        Dial(device, "LFO Rate", 0.2f);
        Dial(device, "LFO Depth", 0.25f);
        // Unison Voices is at 1, the highest value this bank writes to that dial.
        Dial(device, "Unison Voices", 1f);
        Dial(device, "Unison Detune", 0.5f);
        Dial(device, "Unison Width", 0.4f);
        Dial(device, "FM/Ring Amount", 0.04f);
        Dial(device, "FX Mix", 0.15f);
        Dial(device, "Sub Level", 0.5f);
        // Bend warp on osc A at amount 0.3. No matrix row targets Warp A Amount here, so 0.3 stays
        // fixed.
        Warp(device, "A", WarpBend, 0.3f);
        // The LFO 2 → Osc B Position row must already exist in CerebrumModule.MatrixLayout,
        // otherwise Mod throws and the whole bank fails.
        Mod(device, "LFO 2", "Osc B Position", 0.4f);
        // Sub position is given here as a plain fraction. Later presets write it as n/40, for
        // example 24f / 40f = 0.6.
        C(device, "Sub").Params["position"] = 0.7f;
        Dial(device, "Output Level", 0.602f);
    }

    // Reese Growl — Metallic: growl body, sync warp on B, comb and hard saturation.
    private static void TuneReeseGrowlMetallic(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.55f);
        // Osc A uses the growl table and Osc B the hyper-saw table, the reverse of Reese Growl's
        // choice for osc A.
        Table(device, "Osc A", TableGrowl);
        Dial(device, "Osc B Position", 0.6f);
        Table(device, "Osc B", TableHyperSaw);
        C(device, "Noise").Params["level"] = 0.05f;
        Env(device, "Amp Env", 0.006f, 0.18f, 0.85f, 0.25f);
        Env(device, "Mod Env", 0.04f, 0.5f, 0.5f, 0.35f);
        // Env 3 has zero sustain and short times. In this preset its only use is the Filter Res
        // row below.
        Env(device, "Env 3", 0.002f, 0.12f, 0f, 0.1f);
        C(device, "LFO 1").Params["sync"] = 1f;
        C(device, "LFO 1").Params["division"] = 0.5f;
        // Comb delay, feedback, feedforward and polarity are set directly on the Comb component,
        // not through dials. Reese Growl — Metallic and Metal Scrape are the only presets that
        // touch these parameters.
        C(device, "Comb").Params["delayMs"] = 2f;
        C(device, "Comb").Params["feedback"] = 0.6f;
        C(device, "Comb").Params["feedforward"] = 0.5f;
        C(device, "Comb").Params["polarity"] = 1f;
        C(device, "Comb").Params["mix"] = 0.5f;
        C(device, "Saturator").Params["drive"] = 0.55f;
        // Saturator character 2 is written raw. Other presets use 0 or leave the default.
        C(device, "Saturator").Params["character"] = 2f;
        C(device, "Saturator").Params["mix"] = 0.5f;
        Fx(device, "Chorus On", false);
        Fx(device, "Reverb On", false);
        Dial(device, "Osc Mix", 0.65f);
        Dial(device, "Filter Cutoff", 0.22f);
        Dial(device, "Filter Res", 0.4f);
        Dial(device, "Filter Drive", 0.25f);
        Dial(device, "Env Amount", 0.35f);
        Dial(device, "LFO Rate", 0.3f);
        Dial(device, "LFO Depth", 0.3f);
        Dial(device, "Unison Voices", 1f);
        Dial(device, "Unison Detune", 0.75f);
        Dial(device, "Unison Width", 0.35f);
        Dial(device, "FM/Ring Amount", 0.06f);
        // FX Mix is 0 and Chorus and Reverb are switched off above, while Comb and Saturator stay
        // at their component settings.
        Dial(device, "FX Mix", 0f);
        Dial(device, "Sub Level", 0.5f);
        // Sync warp goes on osc B here; Reese Growl bends osc A.
        Warp(device, "B", WarpSync, 0.45f);
        // Two separate rows feed Filter Res: Env 3 at 0.35 and LFO 2 at 0.2. Each row must be
        // pre-wired, and each Mod call finds its own row.
        Mod(device, "Env 3", "Filter Res", 0.35f);
        Mod(device, "LFO 2", "Filter Res", 0.2f);
        C(device, "Sub").Params["position"] = 0.7f;
        Dial(device, "Output Level", 0.283f);
    }

    // Reese Growl — FM Bite: FM bell osc B, envelope FM on top.
    private static void TuneReeseGrowlFmBite(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.5f);
        Table(device, "Osc A", TableHyperSaw);
        Dial(device, "Osc B Position", 0.55f);
        Table(device, "Osc B", TableFmBell);
        C(device, "Noise").Params["level"] = 0.05f;
        Env(device, "Amp Env", 0.006f, 0.2f, 0.85f, 0.25f);
        Env(device, "Mod Env", 0.05f, 0.6f, 0.5f, 0.4f);
        // Env 3 has a 0.001 attack, 0.09 decay and 0.05 sustain. Its row, set below, drives
        // FM/Ring Amount.
        Env(device, "Env 3", 0.001f, 0.09f, 0.05f, 0.12f);
        C(device, "LFO 1").Params["sync"] = 1f;
        C(device, "LFO 1").Params["division"] = 2f;
        C(device, "Comb").Params["mix"] = 0.2f;
        C(device, "Saturator").Params["drive"] = 0.2f;
        C(device, "Saturator").Params["character"] = 0f;
        C(device, "Saturator").Params["mix"] = 0.3f;
        Fx(device, "Reverb On", false);
        Dial(device, "Osc Mix", 0.5f);
        Dial(device, "Filter Cutoff", 0.1f);
        Dial(device, "Filter Res", 0.35f);
        Dial(device, "Filter Drive", 0.15f);
        Dial(device, "Env Amount", 0.35f);
        Dial(device, "LFO Rate", 0.15f);
        Dial(device, "LFO Depth", 0.25f);
        // Unison Voices is 0.83 instead of Reese Growl's 1.
        Dial(device, "Unison Voices", 0.83f);
        Dial(device, "Unison Detune", 0.48f);
        Dial(device, "Unison Width", 0.4f);
        // The static FM/Ring Amount is only 0.02. The Env 3 row at depth 0.55 below targets the
        // same control.
        Dial(device, "FM/Ring Amount", 0.02f);
        Dial(device, "FX Mix", 0.15f);
        Dial(device, "Sub Level", 0.55f);
        // The Env 3 → FM/Ring Amount row is also used by Liquid Epiano and Bright Epiano with
        // other depths.
        Mod(device, "Env 3", "FM/Ring Amount", 0.55f);
        C(device, "Sub").Params["position"] = 0.7f;
        Dial(device, "Output Level", 0.42f);
    }

    // Fat Sub: sub-forward sine/triangle.
    private static void TuneFatSub(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.05f);
        // TableBasic is index 0, so Table writes exactly 0 whatever the table count is.
        Table(device, "Osc A", TableBasic);
        Dial(device, "Osc B Position", 0.05f);
        Table(device, "Osc B", TableSubTriangle);
        C(device, "Noise").Params["level"] = 0f;
        // Only Amp Env is set. Mod Env and Env 3 keep their defaults, since no row here uses them.
        Env(device, "Amp Env", 0.01f, 0.1f, 0.9f, 0.3f);
        C(device, "Saturator").Params["drive"] = 0.05f;
        C(device, "Saturator").Params["mix"] = 0.15f;
        // Comb, Chorus, Reverb and Comp are all switched off. This is the only preset in the bank
        // that turns Comp off.
        Fx(device, "Comb On", false);
        Fx(device, "Chorus On", false);
        Fx(device, "Reverb On", false);
        Fx(device, "Comp On", false);
        Dial(device, "Osc Mix", 0.3f);
        Dial(device, "Filter Cutoff", 0.08f);
        Dial(device, "Filter Res", 0.05f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.03f);
        Dial(device, "LFO Depth", 0f);
        // Unison Voices, Detune and Width are all 0, and there is no Mod call, so every matrix row
        // keeps its BuildDevice depth.
        Dial(device, "Unison Voices", 0f);
        Dial(device, "Unison Detune", 0f);
        Dial(device, "Unison Width", 0f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0f);
        // 1.1 is stored unclamped, above the 0..1 range the other dials here use.
        Dial(device, "Sub Level", 1.1f);
        // −12 semitones → (−12 + 24) / 48 = 0.25 on "Osc B Transpose". The next line writes the
        // same 0.25 to "Sub Transpose".
        Transpose(device, "Osc B", -12);
        Transpose(device, "Sub", -12);
        // 6f / 40f = 0.15.
        C(device, "Sub").Params["position"] = 6f / 40f;
        Dial(device, "Output Level", 0.546f);
    }

    // Liquid Bass: rounder sub with saw warmth, light character.
    private static void TuneLiquidBass(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.15f);
        Table(device, "Osc A", TableSubTriangle);
        Dial(device, "Osc B Position", 0.2f);
        Table(device, "Osc B", TableAnalogSaw);
        C(device, "Noise").Params["level"] = 0.02f;
        Env(device, "Amp Env", 0.008f, 0.25f, 0.8f, 0.3f);
        Env(device, "Mod Env", 0.03f, 0.4f, 0.35f, 0.3f);
        C(device, "Saturator").Params["drive"] = 0.05f;
        C(device, "Saturator").Params["character"] = 0f;
        C(device, "Saturator").Params["mix"] = 0.12f;
        // Only Reverb2's mix is set. Reverb On is not touched, so the reverb stage keeps its
        // default switch state.
        C(device, "Reverb2").Params["mix"] = 0.08f;
        // Only the Comb stage is switched off here; Chorus, Reverb and Comp keep their defaults.
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.4f);
        Dial(device, "Filter Cutoff", 0.15f);
        Dial(device, "Filter Res", 0.15f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.15f);
        Dial(device, "LFO Rate", 0.12f);
        Dial(device, "LFO Depth", 0.15f);
        Dial(device, "Unison Voices", 0.17f);
        Dial(device, "Unison Detune", 0.08f);
        Dial(device, "Unison Width", 0.3f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.2f);
        Dial(device, "Sub Level", 0.95f);
        // The Key Track → Filter Cutoff row at depth 0.45. Key Track Lead and Three Octave Stack
        // reuse the same row at other depths.
        Mod(device, "Key Track", "Filter Cutoff", 0.45f);
        // Sub position 0.4 is written as a plain fraction; it equals 16f / 40f.
        C(device, "Sub").Params["position"] = 0.4f;
        Dial(device, "Output Level", 0.639f);
    }

    // Fold Wobble Bass: Hyper Saw body with an LFO-animated fold on the PWM-sweep osc B.
    private static void TuneFoldWobbleBass(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.4f);
        Table(device, "Osc A", TableHyperSaw);
        Dial(device, "Osc B Position", 0.3f);
        Table(device, "Osc B", TablePwmSweep);
        C(device, "Noise").Params["level"] = 0.03f;
        Env(device, "Amp Env", 0.005f, 0.2f, 0.9f, 0.2f);
        Env(device, "Mod Env", 0.02f, 0.3f, 0.6f, 0.2f);
        // LFO 2 is tempo-synced with division 0.25 and wave 0. It is the source of the Warp B
        // Amount row below.
        C(device, "LFO 2").Params["sync"] = 1f;
        C(device, "LFO 2").Params["division"] = 0.25f;
        C(device, "LFO 2").Params["wave"] = 0f;
        C(device, "Saturator").Params["drive"] = 0.2f;
        C(device, "Saturator").Params["mix"] = 0.3f;
        Fx(device, "Reverb On", false);
        Fx(device, "Chorus On", false);
        Dial(device, "Osc Mix", 0.6f);
        Dial(device, "Filter Cutoff", 0.25f);
        Dial(device, "Filter Res", 0.2f);
        Dial(device, "Filter Drive", 0.1f);
        Dial(device, "Env Amount", 0.15f);
        Dial(device, "LFO Rate", 0.1f);
        // The "LFO Depth" dial is only 0.05, a separate control from the 0.55 depth of the LFO 2
        // row.
        Dial(device, "LFO Depth", 0.05f);
        Dial(device, "Unison Voices", 0.67f);
        Dial(device, "Unison Detune", 0.3f);
        Dial(device, "Unison Width", 0.45f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0f);
        Dial(device, "Sub Level", 0.7f);
        // Fold warp on osc B with a base amount of 0.1.
        Warp(device, "B", WarpFold, 0.1f);
        // The LFO 2 → Warp B Amount row targets the same control that Warp set to 0.1 just above.
        Mod(device, "LFO 2", "Warp B Amount", 0.55f);
        // 24f / 40f = 0.6.
        C(device, "Sub").Params["position"] = 24f / 40f;
        Dial(device, "Output Level", 0.603f);
    }

    // Sync Lead: warp sync on osc A with an envelope-driven amount sweep.
    private static void TuneSyncLead(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.3f);
        Table(device, "Osc A", TableAnalogSaw);
        Dial(device, "Osc B Position", 0.2f);
        Table(device, "Osc B", TablePwmSweep);
        C(device, "Noise").Params["level"] = 0.02f;
        Env(device, "Amp Env", 0.004f, 0.15f, 0.85f, 0.25f);
        Env(device, "Mod Env", 0.01f, 0.25f, 0.5f, 0.2f);
        // Env 3 has a 0.35 attack, much longer than Amp Env's 0.004. In this preset it feeds only
        // the Warp A Amount row.
        Env(device, "Env 3", 0.35f, 0.9f, 0.25f, 0.5f);
        C(device, "Comb").Params["mix"] = 0.05f;
        C(device, "Saturator").Params["drive"] = 0.18f;
        C(device, "Saturator").Params["mix"] = 0.3f;
        // Reverb2 size and mix are set while Reverb On keeps its default.
        C(device, "Reverb2").Params["size"] = 0.4f;
        C(device, "Reverb2").Params["mix"] = 0.16f;
        Dial(device, "Osc Mix", 0.3f);
        Dial(device, "Filter Cutoff", 0.6f);
        Dial(device, "Filter Res", 0.25f);
        Dial(device, "Filter Drive", 0.1f);
        Dial(device, "Env Amount", 0.2f);
        Dial(device, "LFO Rate", 0.35f);
        Dial(device, "LFO Depth", 0.08f);
        Dial(device, "Unison Voices", 0.33f);
        Dial(device, "Unison Detune", 0.16f);
        Dial(device, "Unison Width", 0.5f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.25f);
        Dial(device, "Sub Level", 0.12f);
        // Sync warp on osc A with a small base amount of 0.05.
        Warp(device, "A", WarpSync, 0.05f);
        // The Env 3 row at depth 0.85 targets Warp A Amount, the same control Warp set to 0.05.
        Mod(device, "Env 3", "Warp A Amount", 0.85f);
        // 12f / 40f = 0.3.
        C(device, "Sub").Params["position"] = 12f / 40f;
        Dial(device, "Output Level", 0.617f);
    }

    // Screech Lead: resonant scream with an LFO-driven mirror warp on osc A.
    private static void TuneScreechLead(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.5f);
        // Osc A uses the formant table and Osc B the buzz table. Osc B is also transposed an
        // octave up further down.
        Table(device, "Osc A", TableFormant);
        Dial(device, "Osc B Position", 0.7f);
        Table(device, "Osc B", TableBuzz);
        C(device, "Noise").Params["level"] = 0.08f;
        Env(device, "Amp Env", 0.002f, 0.1f, 0.8f, 0.15f);
        Env(device, "Mod Env", 0.01f, 0.2f, 0.4f, 0.2f);
        // LFO 1 is set free-running (sync 0). Below, it is the source for two rows.
        C(device, "LFO 1").Params["sync"] = 0f;
        C(device, "Comb").Params["mix"] = 0.1f;
        C(device, "Saturator").Params["drive"] = 0.2f;
        C(device, "Saturator").Params["mix"] = 0.25f;
        C(device, "Reverb2").Params["mix"] = 0.12f;
        Dial(device, "Osc Mix", 0.4f);
        Dial(device, "Filter Cutoff", 0.7f);
        Dial(device, "Filter Res", 0.35f);
        Dial(device, "Filter Drive", 0.12f);
        Dial(device, "Env Amount", 0.35f);
        // LFO Rate is 0.95, the highest value this bank writes to that dial.
        Dial(device, "LFO Rate", 0.95f);
        Dial(device, "LFO Depth", 0.5f);
        Dial(device, "Unison Voices", 0.5f);
        Dial(device, "Unison Detune", 0.3f);
        Dial(device, "Unison Width", 0.5f);
        Dial(device, "FM/Ring Amount", 0.05f);
        Dial(device, "FX Mix", 0.3f);
        Dial(device, "Sub Level", 0.05f);
        // Mirror warp on osc A at 0.2.
        Warp(device, "A", WarpMirror, 0.2f);
        // LFO 1 drives both Warp A Amount (0.5) and FM/Ring Amount (0.2). Each is its own
        // pre-wired row, and each Mod call sets only its own row.
        Mod(device, "LFO 1", "Warp A Amount", 0.5f);
        Mod(device, "LFO 1", "FM/Ring Amount", 0.2f);
        // +12 semitones → 36/48 = 0.75 on "Osc B Transpose".
        Transpose(device, "Osc B", 12);
        // 8f / 40f = 0.2.
        C(device, "Sub").Params["position"] = 8f / 40f;
        Dial(device, "Output Level", 0.24f);
    }

    // PWM Lead: pulse oscs with an LFO-moved osc B table position.
    private static void TunePwmLead(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.1f);
        // Both oscillators use the PWM-sweep table, and only their positions differ: 0.1 on A and
        // 0.55 on B.
        Table(device, "Osc A", TablePwmSweep);
        Dial(device, "Osc B Position", 0.55f);
        Table(device, "Osc B", TablePwmSweep);
        C(device, "Noise").Params["level"] = 0.01f;
        Env(device, "Amp Env", 0.006f, 0.2f, 0.85f, 0.22f);
        Env(device, "Mod Env", 0.02f, 0.3f, 0.4f, 0.25f);
        // LFO 2 wave is set to 1 here. LFO 2 is the source of the Osc B Position row below.
        C(device, "LFO 2").Params["wave"] = 1f;
        C(device, "Comb").Params["mix"] = 0f;
        C(device, "Saturator").Params["drive"] = 0.12f;
        C(device, "Saturator").Params["mix"] = 0.2f;
        C(device, "Reverb2").Params["size"] = 0.45f;
        C(device, "Reverb2").Params["mix"] = 0.18f;
        Dial(device, "Osc Mix", 0.5f);
        Dial(device, "Filter Cutoff", 0.55f);
        Dial(device, "Filter Res", 0.2f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.25f);
        Dial(device, "LFO Rate", 0.25f);
        Dial(device, "LFO Depth", 0.1f);
        Dial(device, "Unison Voices", 0.5f);
        Dial(device, "Unison Detune", 0.2f);
        Dial(device, "Unison Width", 0.65f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.3f);
        Dial(device, "Sub Level", 0.2f);
        // Same LFO 2 → Osc B Position row as Reese Growl and Ambient Pad, here at depth 0.5.
        Mod(device, "LFO 2", "Osc B Position", 0.5f);
        // 14f / 40f = 0.35.
        C(device, "Sub").Params["position"] = 14f / 40f;
        // Output Level 0.946 is written as given, like every dial value, with no clamping.
        Dial(device, "Output Level", 0.946f);
    }

    // --- Pads ---

    // Ambient Pad: slow evolving long-release texture.
    private static void TuneAmbientPad(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.25f);
        Table(device, "Osc A", TableVowelMorph);
        Dial(device, "Osc B Position", 0.65f);
        Table(device, "Osc B", TablePulseWidth);
        // Sub position is written here and again before Output Level. Build captures the later
        // 0.25.
        C(device, "Sub").Params["position"] = 0.1f;
        C(device, "Noise").Params["type"] = 1f; // pink
        C(device, "Noise").Params["level"] = 0.03f;
        // On the mirrored dials: attack 1.4/4 = 0.35, decay 1/5 = 0.2, sustain 0.8, release 2.2/5
        // = 0.44.
        Env(device, "Amp Env", 1.4f, 1f, 0.8f, 2.2f);
        Env(device, "Mod Env", 1.6f, 1.2f, 0.5f, 1.8f);
        C(device, "Saturator").Params["drive"] = 0.05f;
        C(device, "Saturator").Params["mix"] = 0.1f;
        // Reverb2 size, damping and mix are all set on the component. Reverb On keeps its default.
        C(device, "Reverb2").Params["size"] = 0.75f;
        C(device, "Reverb2").Params["damping"] = 0.35f;
        C(device, "Reverb2").Params["mix"] = 0.4f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.5f);
        Dial(device, "Filter Cutoff", 0.55f);
        Dial(device, "Filter Res", 0.12f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.15f);
        Dial(device, "LFO Rate", 0.08f);
        Dial(device, "LFO Depth", 0.3f);
        // Unison Voices and Unison Width are both at 1.
        Dial(device, "Unison Voices", 1f);
        Dial(device, "Unison Detune", 0.5f);
        Dial(device, "Unison Width", 1f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.5f);
        Dial(device, "Sub Level", 0.3f);
        // The LFO 2 → Osc B Position row at depth 0.35.
        Mod(device, "LFO 2", "Osc B Position", 0.35f);
        // 0.25 replaces the 0.1 written near the top of this method.
        C(device, "Sub").Params["position"] = 0.25f;
        Dial(device, "Output Level", 0.735f);
    }

    // Cinematic Pad: long swells with a slow amp-envelope filter bloom.
    private static void TuneCinematicPad(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.5f);
        // Osc A uses the dark-pad table at position 0.5, and Osc B the vowel-morph table at 0.15.
        Table(device, "Osc A", TableDarkPad);
        Dial(device, "Osc B Position", 0.15f);
        Table(device, "Osc B", TableVowelMorph);
        C(device, "Noise").Params["type"] = 1f;
        C(device, "Noise").Params["level"] = 0.02f;
        // Mirrored Amp Env dials: 2.5/4 = 0.625 attack, 1.5/5 = 0.3 decay, 0.85 sustain, 3.5/5 =
        // 0.7 release.
        Env(device, "Amp Env", 2.5f, 1.5f, 0.85f, 3.5f);
        // Mod Env gets a 3 attack, but no row in this preset names Mod Env as its source.
        Env(device, "Mod Env", 3f, 2f, 0.4f, 3f);
        C(device, "Saturator").Params["drive"] = 0.03f;
        C(device, "Saturator").Params["mix"] = 0.05f;
        // Reverb2 size 0.95 is the largest size this bank sets.
        C(device, "Reverb2").Params["size"] = 0.95f;
        C(device, "Reverb2").Params["damping"] = 0.25f;
        C(device, "Reverb2").Params["mix"] = 0.5f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.45f);
        Dial(device, "Filter Cutoff", 0.28f);
        Dial(device, "Filter Res", 0.08f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.05f);
        Dial(device, "LFO Rate", 0.05f);
        Dial(device, "LFO Depth", 0.2f);
        Dial(device, "Unison Voices", 0.83f);
        Dial(device, "Unison Detune", 0.6f);
        Dial(device, "Unison Width", 0.9f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.4f);
        Dial(device, "Sub Level", 0.25f);
        // Amp Env is also the mod source for Filter Cutoff at 0.35. This is the only preset that
        // uses an Amp Env row.
        Mod(device, "Amp Env", "Filter Cutoff", 0.35f);
        // 0.2 is written as a plain fraction, 8f / 40f.
        C(device, "Sub").Params["position"] = 0.2f;
        Dial(device, "Output Level", 0.614f);
    }

    // Liquid Pad: smooth pad with a key-followed osc B position.
    private static void TuneLiquidPad(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.2f);
        Table(device, "Osc A", TableBasic);
        Dial(device, "Osc B Position", 0.15f);
        Table(device, "Osc B", TableAnalogSaw);
        // Written again near the end as 0.3, and only that later value is captured.
        C(device, "Sub").Params["position"] = 0.1f;
        C(device, "Noise").Params["type"] = 1f;
        C(device, "Noise").Params["level"] = 0.025f;
        // Mirrored dials: 1.1/4 = 0.275 attack, 0.8/5 = 0.16 decay, 0.85 sustain, 1.8/5 = 0.36
        // release.
        Env(device, "Amp Env", 1.1f, 0.8f, 0.85f, 1.8f);
        Env(device, "Mod Env", 1.3f, 1f, 0.5f, 1.5f);
        C(device, "Saturator").Params["drive"] = 0.04f;
        C(device, "Saturator").Params["character"] = 0f;
        C(device, "Saturator").Params["mix"] = 0.08f;
        C(device, "Reverb2").Params["size"] = 0.55f;
        C(device, "Reverb2").Params["damping"] = 0.5f;
        C(device, "Reverb2").Params["mix"] = 0.28f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.48f);
        Dial(device, "Filter Cutoff", 0.4f);
        Dial(device, "Filter Res", 0.1f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.12f);
        Dial(device, "LFO Rate", 0.1f);
        Dial(device, "LFO Depth", 0.25f);
        Dial(device, "Unison Voices", 0.83f);
        Dial(device, "Unison Detune", 0.3f);
        Dial(device, "Unison Width", 0.85f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.42f);
        Dial(device, "Sub Level", 0.35f);
        // The Key Track → Osc B Position row at depth 0.4. Choir Pad and Key Track Lead use the
        // same row.
        Mod(device, "Key Track", "Osc B Position", 0.4f);
        // The final Sub position, 0.3, replaces the 0.1 written earlier.
        C(device, "Sub").Params["position"] = 0.3f;
        Dial(device, "Output Level", 0.864f);
    }

    // Choir Pad: vox choir oscs, warp bend on B.
    private static void TuneChoirPad(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.3f);
        // Both oscillators use the vox-choir table, at positions 0.3 and 0.15. Osc B is also
        // raised an octave below.
        Table(device, "Osc A", TableVoxChoir);
        Dial(device, "Osc B Position", 0.15f);
        Table(device, "Osc B", TableVoxChoir);
        C(device, "Noise").Params["type"] = 1f;
        C(device, "Noise").Params["level"] = 0.04f;
        // Mirrored dials: 0.55/4 = 0.1375 attack, 0.14 decay, 0.85 sustain, 1.2/5 = 0.24 release.
        Env(device, "Amp Env", 0.55f, 0.7f, 0.85f, 1.2f);
        Env(device, "Mod Env", 0.7f, 0.9f, 0.5f, 1f);
        C(device, "Saturator").Params["drive"] = 0.04f;
        C(device, "Saturator").Params["mix"] = 0.1f;
        C(device, "Reverb2").Params["size"] = 0.8f;
        C(device, "Reverb2").Params["damping"] = 0.4f;
        C(device, "Reverb2").Params["mix"] = 0.42f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.5f);
        Dial(device, "Filter Cutoff", 0.5f);
        Dial(device, "Filter Res", 0.14f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.12f);
        Dial(device, "LFO Rate", 0.14f);
        Dial(device, "LFO Depth", 0.14f);
        Dial(device, "Unison Voices", 0.67f);
        Dial(device, "Unison Detune", 0.24f);
        Dial(device, "Unison Width", 0.8f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.36f);
        Dial(device, "Sub Level", 0.2f);
        // Bend warp on osc B at a small base amount of 0.05.
        Warp(device, "B", WarpBend, 0.05f);
        // Key Track drives two rows: Osc B Position at 0.5 and Warp B Amount at 0.3. The second
        // targets the control Warp just set.
        Mod(device, "Key Track", "Osc B Position", 0.5f);
        Mod(device, "Key Track", "Warp B Amount", 0.3f);
        // +12 semitones → 0.75.
        Transpose(device, "Osc B", 12);
        C(device, "Sub").Params["position"] = 0.3f;
        Dial(device, "Output Level", 0.748f);
    }

    // --- Keys ---

    // Liquid Epiano: soft electric piano with envelope-driven FM.
    private static void TuneLiquidEpiano(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.08f);
        Table(device, "Osc A", TableBasic);
        Dial(device, "Osc B Position", 0.4f);
        // Osc B uses the FM-bell table at position 0.4, and Osc A the basic table (index 0 → 0).
        Table(device, "Osc B", TableFmBell);
        C(device, "Noise").Params["level"] = 0.02f;
        Env(device, "Amp Env", 0.004f, 0.65f, 0.42f, 0.9f);
        Env(device, "Mod Env", 0.001f, 0.18f, 0.12f, 0.35f);
        // Env 3 has zero sustain. Its row to FM/Ring Amount, below, sits over a static FM/Ring
        // Amount of only 0.01.
        Env(device, "Env 3", 0.001f, 0.16f, 0f, 0.3f);
        C(device, "LFO 1").Params["sync"] = 0f;
        C(device, "Saturator").Params["drive"] = 0.06f;
        C(device, "Saturator").Params["mix"] = 0.15f;
        C(device, "Reverb2").Params["size"] = 0.35f;
        C(device, "Reverb2").Params["damping"] = 0.55f;
        C(device, "Reverb2").Params["mix"] = 0.18f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.3f);
        Dial(device, "Filter Cutoff", 0.28f);
        Dial(device, "Filter Res", 0.08f);
        Dial(device, "Filter Drive", 0f);
        // Env Amount 0.5 is a separate dial from the Env 3 row depth set below.
        Dial(device, "Env Amount", 0.5f);
        Dial(device, "LFO Rate", 0.5f);
        Dial(device, "LFO Depth", 0.22f);
        Dial(device, "Unison Voices", 0.33f);
        Dial(device, "Unison Detune", 0.14f);
        Dial(device, "Unison Width", 0.45f);
        Dial(device, "FM/Ring Amount", 0.01f);
        Dial(device, "FX Mix", 0.38f);
        Dial(device, "Sub Level", 0.25f);
        // Env 3 → FM/Ring Amount at depth 0.65.
        Mod(device, "Env 3", "FM/Ring Amount", 0.65f);
        // 14f / 40f = 0.35.
        C(device, "Sub").Params["position"] = 14f / 40f;
        Dial(device, "Output Level", 0.736f);
    }

    // Bright Epiano: bright electric piano with bell-like FM under the key.
    private static void TuneBrightEpiano(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.05f);
        Table(device, "Osc A", TableBasic);
        Dial(device, "Osc B Position", 0.62f);
        Table(device, "Osc B", TableFmBell);
        C(device, "Noise").Params["level"] = 0.03f;
        // Mirrored dials: 0.002/4 = 0.0005 attack, 0.5/5 = 0.1 decay, 0.3 sustain, 0.6/5 = 0.12
        // release.
        Env(device, "Amp Env", 0.002f, 0.5f, 0.3f, 0.6f);
        Env(device, "Mod Env", 0.001f, 0.09f, 0.08f, 0.25f);
        Env(device, "Env 3", 0.001f, 0.05f, 0.01f, 0.2f);
        C(device, "LFO 1").Params["sync"] = 0f;
        C(device, "Comb").Params["mix"] = 0.15f;
        C(device, "Saturator").Params["drive"] = 0.1f;
        C(device, "Saturator").Params["mix"] = 0.2f;
        C(device, "Reverb2").Params["size"] = 0.3f;
        C(device, "Reverb2").Params["damping"] = 0.6f;
        C(device, "Reverb2").Params["mix"] = 0.14f;
        Dial(device, "Osc Mix", 0.72f);
        Dial(device, "Filter Cutoff", 0.8f);
        Dial(device, "Filter Res", 0.12f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.82f);
        Dial(device, "LFO Rate", 0.55f);
        Dial(device, "LFO Depth", 0.18f);
        Dial(device, "Unison Voices", 0.17f);
        Dial(device, "Unison Detune", 0.1f);
        Dial(device, "Unison Width", 0.35f);
        // The static FM/Ring Amount is 0.28, much higher than Liquid Epiano's 0.01.
        Dial(device, "FM/Ring Amount", 0.28f);
        Dial(device, "FX Mix", 0.3f);
        Dial(device, "Sub Level", 0.15f);
        // Two rows target FM/Ring Amount: Env 3 at 0.72 and Velocity at 0.35. Each needs its own
        // pre-wired row in the matrix layout.
        Mod(device, "Env 3", "FM/Ring Amount", 0.72f);
        Mod(device, "Velocity", "FM/Ring Amount", 0.35f);
        // 12f / 40f = 0.3.
        C(device, "Sub").Params["position"] = 12f / 40f;
        Dial(device, "Output Level", 0.59f);
    }

    // Neuro Pluck: short hollow pluck.
    private static void TuneNeuroPluck(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.6f);
        Table(device, "Osc A", TableHollow);
        Dial(device, "Osc B Position", 0.5f);
        Table(device, "Osc B", TableBuzz);
        C(device, "Noise").Params["level"] = 0.05f;
        // Both envelopes are short: Amp Env sustain is 0.05 and Mod Env sustain is 0. Env 3 is
        // left at its default.
        Env(device, "Amp Env", 0.001f, 0.11f, 0.05f, 0.08f);
        Env(device, "Mod Env", 0.001f, 0.08f, 0f, 0.04f);
        C(device, "Comb").Params["mix"] = 0.1f;
        C(device, "Saturator").Params["drive"] = 0.1f;
        C(device, "Saturator").Params["mix"] = 0.2f;
        C(device, "Reverb2").Params["mix"] = 0.08f;
        Dial(device, "Osc Mix", 0.45f);
        Dial(device, "Filter Cutoff", 0.65f);
        Dial(device, "Filter Res", 0.3f);
        Dial(device, "Filter Drive", 0.1f);
        Dial(device, "Env Amount", 0.35f);
        // LFO Depth is 0, and this preset makes no Mod call, so every matrix row keeps its
        // BuildDevice depth.
        Dial(device, "LFO Depth", 0f);
        Dial(device, "Unison Voices", 0.33f);
        Dial(device, "Unison Detune", 0.2f);
        Dial(device, "Unison Width", 0.6f);
        Dial(device, "FM/Ring Amount", 0.05f);
        Dial(device, "FX Mix", 0.25f);
        Dial(device, "Sub Level", 0.1f);
        // Sub position 0.7, the same plain fraction the Reese Growl presets use.
        C(device, "Sub").Params["position"] = 0.7f;
        Dial(device, "Output Level", 0.296f);
    }

    // Additive Bell: additive and metal-bar bell with a long tail and an envelope-driven fold warp.
    private static void TuneAdditiveBell(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.35f);
        // Osc A uses the additive-stack table and Osc B the metal-bar table.
        Table(device, "Osc A", TableAdditiveStack);
        Dial(device, "Osc B Position", 0.5f);
        Table(device, "Osc B", TableMetalBar);
        C(device, "Noise").Params["level"] = 0.015f;
        // Mirrored dials: attack 0.002/4 = 0.0005, decay 1.1/5 = 0.22, sustain 0.15, release 1.4/5
        // = 0.28.
        Env(device, "Amp Env", 0.002f, 1.1f, 0.15f, 1.4f);
        Env(device, "Mod Env", 0.001f, 0.5f, 0.1f, 0.5f);
        Env(device, "Env 3", 0.001f, 0.35f, 0.04f, 0.5f);
        C(device, "Comb").Params["mix"] = 0.08f;
        C(device, "Saturator").Params["drive"] = 0.07f;
        C(device, "Saturator").Params["mix"] = 0.15f;
        C(device, "Reverb2").Params["size"] = 0.6f;
        C(device, "Reverb2").Params["damping"] = 0.45f;
        C(device, "Reverb2").Params["mix"] = 0.3f;
        Dial(device, "Osc Mix", 0.35f);
        Dial(device, "Filter Cutoff", 0.6f);
        Dial(device, "Filter Res", 0.12f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.2f);
        Dial(device, "LFO Rate", 0.2f);
        Dial(device, "LFO Depth", 0.08f);
        Dial(device, "Unison Voices", 0.17f);
        Dial(device, "Unison Detune", 0.08f);
        Dial(device, "Unison Width", 0.55f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.28f);
        Dial(device, "Sub Level", 0.12f);
        // Fold warp on osc A with base amount 0.05.
        Warp(device, "A", WarpFold, 0.05f);
        // Env 3 → Warp A Amount at 0.6, the same row Sync Lead uses at 0.85.
        Mod(device, "Env 3", "Warp A Amount", 0.6f);
        // Osc B and Sub are both raised +12 semitones, so each transpose control gets 0.75.
        Transpose(device, "Osc B", 12);
        Transpose(device, "Sub", 12);
        // 20f / 40f = 0.5.
        C(device, "Sub").Params["position"] = 20f / 40f;
        Dial(device, "Output Level", 0.775f);
    }

    // Neuro Stab: short resonant stab with a velocity-opened filter.
    private static void TuneNeuroStab(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.85f);
        Table(device, "Osc A", TableBuzz);
        Dial(device, "Osc B Position", 0.7f);
        Table(device, "Osc B", TableFmBell);
        C(device, "Noise").Params["level"] = 0.12f;
        // Filter A kind 2 is written raw. Metal Scrape uses the same kind.
        FilterKind(device, "Filter A", 2f);
        Env(device, "Amp Env", 0.001f, 0.09f, 0.05f, 0.08f);
        Env(device, "Mod Env", 0.001f, 0.07f, 0f, 0.05f);
        // Env 3 is the shortest of the three envelopes here, and in this preset it feeds only
        // Filter Res.
        Env(device, "Env 3", 0.001f, 0.05f, 0f, 0.04f);
        C(device, "Comb").Params["mix"] = 0.25f;
        C(device, "Saturator").Params["drive"] = 0.25f;
        C(device, "Saturator").Params["mix"] = 0.3f;
        C(device, "Reverb2").Params["mix"] = 0.05f;
        Dial(device, "Osc Mix", 0.55f);
        Dial(device, "Filter Cutoff", 0.42f);
        // Filter Res 0.55 is the highest static resonance in the bank, matched only by Riser
        // Sweep.
        Dial(device, "Filter Res", 0.55f);
        Dial(device, "Filter Drive", 0.2f);
        Dial(device, "Env Amount", 0.7f);
        Dial(device, "LFO Rate", 0.2f);
        Dial(device, "LFO Depth", 0.1f);
        Dial(device, "Unison Voices", 0.5f);
        Dial(device, "Unison Detune", 0.3f);
        Dial(device, "Unison Width", 0.7f);
        Dial(device, "FM/Ring Amount", 0.3f);
        Dial(device, "FX Mix", 0.2f);
        Dial(device, "Sub Level", 0.15f);
        // Velocity drives Filter Cutoff at 0.35, and Env 3 drives Filter Res at 0.3. These are
        // separate rows with different sources.
        Mod(device, "Velocity", "Filter Cutoff", 0.35f);
        Mod(device, "Env 3", "Filter Res", 0.3f);
        // 30f / 40f = 0.75.
        C(device, "Sub").Params["position"] = 30f / 40f;
        Dial(device, "Output Level", 0.181f);
    }

    // Texture Atmosphere: noisy wide texture with an LFO-moved detune.
    private static void TuneTextureAtmosphere(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.9f);
        Table(device, "Osc A", TableMetallic);
        Dial(device, "Osc B Position", 0.9f);
        Table(device, "Osc B", TableDarkPad);
        C(device, "Noise").Params["type"] = 1f;
        // Pink noise (type 1) at level 0.5, the highest noise level in this bank.
        C(device, "Noise").Params["level"] = 0.5f;
        // Filter A kind 1 is written raw. Drift Texture uses the same kind.
        FilterKind(device, "Filter A", 1f);
        // Only Amp Env is set here. Mod Env and Env 3 keep their BuildDevice values.
        Env(device, "Amp Env", 2f, 1.5f, 0.6f, 3f);
        C(device, "Comb").Params["mix"] = 0.1f;
        C(device, "Saturator").Params["drive"] = 0.05f;
        C(device, "Saturator").Params["mix"] = 0.1f;
        C(device, "Reverb2").Params["size"] = 0.9f;
        C(device, "Reverb2").Params["damping"] = 0.3f;
        C(device, "Reverb2").Params["mix"] = 0.55f;
        Dial(device, "Osc Mix", 0.35f);
        Dial(device, "Filter Cutoff", 0.3f);
        Dial(device, "Filter Res", 0.15f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.1f);
        Dial(device, "LFO Rate", 0.06f);
        Dial(device, "LFO Depth", 0.4f);
        Dial(device, "Unison Voices", 0.67f);
        Dial(device, "Unison Detune", 0.55f);
        Dial(device, "Unison Width", 1f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.45f);
        Dial(device, "Sub Level", 0.1f);
        // LFO 2 → Unison Detune at 0.45. No other preset here sets this row.
        Mod(device, "LFO 2", "Unison Detune", 0.45f);
        // 8f / 40f = 0.2.
        C(device, "Sub").Params["position"] = 8f / 40f;
        Dial(device, "Output Level", 0.733f);
    }

    // Riser Sweep: slow envelopes sweeping osc A position and the filter.
    private static void TuneRiserSweep(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.1f);
        Table(device, "Osc A", TableGrowl);
        Dial(device, "Osc B Position", 0.3f);
        Table(device, "Osc B", TableMetallic);
        C(device, "Noise").Params["level"] = 0.1f;
        // All three envelopes here have sustain 1, so each holds at its peak until release.
        Env(device, "Amp Env", 1.8f, 0.3f, 1f, 1f);
        Env(device, "Mod Env", 1.8f, 0.1f, 1f, 0.5f);
        Env(device, "Env 3", 2.4f, 0.2f, 1f, 0.8f);
        C(device, "Comb").Params["mix"] = 0.2f;
        C(device, "Saturator").Params["drive"] = 0.3f;
        C(device, "Saturator").Params["mix"] = 0.35f;
        C(device, "Reverb2").Params["size"] = 0.7f;
        C(device, "Reverb2").Params["mix"] = 0.3f;
        Dial(device, "Osc Mix", 0.5f);
        // Filter Cutoff starts at 0.05, the lowest static cutoff here. The Env 3 row at 0.45 below
        // targets it.
        Dial(device, "Filter Cutoff", 0.05f);
        Dial(device, "Filter Res", 0.55f);
        Dial(device, "Filter Drive", 0.25f);
        Dial(device, "Env Amount", 0.45f);
        Dial(device, "LFO Rate", 0.5f);
        Dial(device, "LFO Depth", 0.3f);
        Dial(device, "Unison Voices", 1f);
        Dial(device, "Unison Detune", 0.9f);
        Dial(device, "Unison Width", 1f);
        Dial(device, "FM/Ring Amount", 0.1f);
        Dial(device, "FX Mix", 0.4f);
        Dial(device, "Sub Level", 0.4f);
        // Env 3 drives both Osc A Position (0.8) and Filter Cutoff (0.45), while osc A's static
        // position is 0.1.
        Mod(device, "Env 3", "Osc A Position", 0.8f);
        Mod(device, "Env 3", "Filter Cutoff", 0.45f);
        // Osc B and Sub are both +12 semitones → 0.75.
        Transpose(device, "Osc B", 12);
        Transpose(device, "Sub", 12);
        // 20f / 40f = 0.5.
        C(device, "Sub").Params["position"] = 20f / 40f;
        Dial(device, "Output Level", 0.41f);
    }

    // Metal Scrape: metal-bar tables under mirror warp on A and modulated fold on B.
    private static void TuneMetalScrape(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.75f);
        // Both oscillators use the metal-bar table, at positions 0.75 and 0.95.
        Table(device, "Osc A", TableMetalBar);
        Dial(device, "Osc B Position", 0.95f);
        Table(device, "Osc B", TableMetalBar);
        C(device, "Noise").Params["level"] = 0.12f;
        FilterKind(device, "Filter A", 2f);
        Env(device, "Amp Env", 0.4f, 0.9f, 0.5f, 1.6f);
        Env(device, "Mod Env", 0.25f, 0.7f, 0.3f, 0.9f);
        // LFO 2 wave 4 is written raw. It is one of two sources for Warp B Amount below.
        C(device, "LFO 2").Params["wave"] = 4f;
        // Comb delay 1.5 and feedback 0.5 are set on the component, and Comb is left switched on.
        C(device, "Comb").Params["delayMs"] = 1.5f;
        C(device, "Comb").Params["feedback"] = 0.5f;
        C(device, "Comb").Params["mix"] = 0.35f;
        C(device, "Saturator").Params["drive"] = 0.15f;
        C(device, "Saturator").Params["mix"] = 0.25f;
        C(device, "Reverb2").Params["size"] = 0.85f;
        C(device, "Reverb2").Params["damping"] = 0.2f;
        C(device, "Reverb2").Params["mix"] = 0.45f;
        Fx(device, "Chorus On", false);
        Dial(device, "Osc Mix", 0.5f);
        Dial(device, "Filter Cutoff", 0.45f);
        Dial(device, "Filter Res", 0.3f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.25f);
        Dial(device, "LFO Rate", 0.4f);
        Dial(device, "LFO Depth", 0.2f);
        Dial(device, "Unison Voices", 0.33f);
        Dial(device, "Unison Detune", 0.85f);
        Dial(device, "Unison Width", 0.95f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0f);
        Dial(device, "Sub Level", 0.05f);
        // Mirror warp on A at 0.35 and fold warp on B at 0.15. Each Warp call writes its own mode
        // and amount pair.
        Warp(device, "A", WarpMirror, 0.35f);
        Warp(device, "B", WarpFold, 0.15f);
        // Two sources, LFO 2 at 0.4 and Mod Env at 0.3, both target Warp B Amount. Each must exist
        // as its own row in the matrix layout.
        Mod(device, "LFO 2", "Warp B Amount", 0.4f);
        Mod(device, "Mod Env", "Warp B Amount", 0.3f);
        // +7 semitones → (7 + 24) / 48 = 31/48 ≈ 0.646. This is the only transpose in the bank
        // that is not a multiple of 12.
        Transpose(device, "Osc B", 7);
        // Sub goes up +12 → 0.75 while Osc B goes up only 7.
        Transpose(device, "Sub", 12);
        // 24f / 40f = 0.6.
        C(device, "Sub").Params["position"] = 24f / 40f;
        Dial(device, "Output Level", 0.554f);
    }

    // Formant Vox: vowel-morph tables with an LFO-moved osc B position.
    private static void TuneFormantVox(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.15f);
        // Both oscillators use the vowel-morph table, at positions 0.15 and 0.85.
        Table(device, "Osc A", TableVowelMorph);
        Dial(device, "Osc B Position", 0.85f);
        Table(device, "Osc B", TableVowelMorph);
        C(device, "Noise").Params["level"] = 0.05f;
        Env(device, "Amp Env", 0.06f, 0.3f, 0.7f, 0.4f);
        // LFO 2 wave 2 is written raw, and LFO 2 is the source of the Osc B Position row.
        C(device, "LFO 2").Params["wave"] = 2f;
        C(device, "Comb").Params["mix"] = 0.05f;
        C(device, "Saturator").Params["drive"] = 0.1f;
        C(device, "Saturator").Params["mix"] = 0.2f;
        C(device, "Reverb2").Params["mix"] = 0.15f;
        Dial(device, "Osc Mix", 0.5f);
        Dial(device, "Filter Cutoff", 0.55f);
        Dial(device, "Filter Res", 0.3f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.25f);
        Dial(device, "LFO Rate", 0.35f);
        // LFO Depth 0.6 is the highest value this bank writes to that dial.
        Dial(device, "LFO Depth", 0.6f);
        Dial(device, "Unison Voices", 0.33f);
        Dial(device, "Unison Detune", 0.2f);
        Dial(device, "Unison Width", 0.6f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.35f);
        Dial(device, "Sub Level", 0.1f);
        // LFO 2 → Osc B Position at 0.6.
        Mod(device, "LFO 2", "Osc B Position", 0.6f);
        // 16f / 40f = 0.4.
        C(device, "Sub").Params["position"] = 16f / 40f;
        Dial(device, "Output Level", 0.967f);
    }

    // Velocity Morph Keys: velocity drives warp amount, osc mix, cutoff and FM.
    private static void TuneVelocityMorphKeys(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.45f);
        Table(device, "Osc A", TableAdditiveStack);
        Dial(device, "Osc B Position", 0.45f);
        Table(device, "Osc B", TableFmBell);
        C(device, "Noise").Params["level"] = 0.015f;
        Env(device, "Amp Env", 0.003f, 0.55f, 0.35f, 0.7f);
        Env(device, "Mod Env", 0.002f, 0.25f, 0.15f, 0.3f);
        C(device, "Saturator").Params["drive"] = 0.08f;
        C(device, "Saturator").Params["mix"] = 0.18f;
        C(device, "Reverb2").Params["size"] = 0.4f;
        C(device, "Reverb2").Params["mix"] = 0.2f;
        Fx(device, "Comb On", false);
        // Osc Mix starts at 0.15. Velocity moves it through the row below.
        Dial(device, "Osc Mix", 0.15f);
        Dial(device, "Filter Cutoff", 0.3f);
        Dial(device, "Filter Res", 0.12f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.2f);
        Dial(device, "LFO Rate", 0.3f);
        Dial(device, "LFO Depth", 0.05f);
        Dial(device, "Unison Voices", 0.33f);
        Dial(device, "Unison Detune", 0.12f);
        Dial(device, "Unison Width", 0.5f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.3f);
        Dial(device, "Sub Level", 0.2f);
        // Fold mode with a base amount of 0, so Warp A Amount starts at 0. The Velocity row below
        // is the only modulation this preset sets on it.
        Warp(device, "A", WarpFold, 0f);
        // Four Velocity rows target Warp A Amount (0.7), Osc Mix (0.35), Filter Cutoff (0.4) and
        // FM/Ring Amount (0.02). Each must be pre-wired.
        Mod(device, "Velocity", "Warp A Amount", 0.7f);
        Mod(device, "Velocity", "Osc Mix", 0.35f);
        Mod(device, "Velocity", "Filter Cutoff", 0.4f);
        Mod(device, "Velocity", "FM/Ring Amount", 0.02f);
        // 14f / 40f = 0.35.
        C(device, "Sub").Params["position"] = 14f / 40f;
        Dial(device, "Output Level", 0.412f);
    }

    // Key Track Lead: the played key drives cutoff, osc B position and the sync warp amount on B.
    private static void TuneKeyTrackLead(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.35f);
        Table(device, "Osc A", TableAnalogSaw);
        Dial(device, "Osc B Position", 0.2f);
        Table(device, "Osc B", TableHyperSaw);
        C(device, "Noise").Params["level"] = 0.02f;
        Env(device, "Amp Env", 0.005f, 0.25f, 0.8f, 0.3f);
        Env(device, "Mod Env", 0.01f, 0.3f, 0.4f, 0.25f);
        C(device, "Saturator").Params["drive"] = 0.14f;
        C(device, "Saturator").Params["mix"] = 0.25f;
        C(device, "Reverb2").Params["size"] = 0.45f;
        C(device, "Reverb2").Params["mix"] = 0.2f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.45f);
        Dial(device, "Filter Cutoff", 0.25f);
        Dial(device, "Filter Res", 0.22f);
        Dial(device, "Filter Drive", 0.08f);
        Dial(device, "Env Amount", 0.25f);
        Dial(device, "LFO Rate", 0.3f);
        Dial(device, "LFO Depth", 0.1f);
        Dial(device, "Unison Voices", 0.5f);
        Dial(device, "Unison Detune", 0.24f);
        Dial(device, "Unison Width", 0.55f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.28f);
        Dial(device, "Sub Level", 0.3f);
        // Sync mode on osc B with base amount 0. The Key Track row below is what this preset sets
        // on Warp B Amount.
        Warp(device, "B", WarpSync, 0f);
        // Three Key Track rows target Filter Cutoff (0.7), Osc B Position (0.45) and Warp B Amount
        // (0.6).
        Mod(device, "Key Track", "Filter Cutoff", 0.7f);
        Mod(device, "Key Track", "Osc B Position", 0.45f);
        Mod(device, "Key Track", "Warp B Amount", 0.6f);
        // 20f / 40f = 0.5.
        C(device, "Sub").Params["position"] = 20f / 40f;
        Dial(device, "Output Level", 0.928f);
    }

    // Wall Lead: wide full-unison saw lead.
    private static void TuneWallLead(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.2f);
        // Osc A uses the hyper-saw table and Osc B the analog-saw table.
        Table(device, "Osc A", TableHyperSaw);
        Dial(device, "Osc B Position", 0.75f);
        Table(device, "Osc B", TableAnalogSaw);
        C(device, "Noise").Params["level"] = 0.02f;
        Env(device, "Amp Env", 0.008f, 0.2f, 0.9f, 0.35f);
        Env(device, "Mod Env", 0.02f, 0.3f, 0.6f, 0.3f);
        C(device, "Saturator").Params["drive"] = 0.1f;
        C(device, "Saturator").Params["mix"] = 0.2f;
        C(device, "Reverb2").Params["size"] = 0.35f;
        C(device, "Reverb2").Params["mix"] = 0.2f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.5f);
        Dial(device, "Filter Cutoff", 0.75f);
        Dial(device, "Filter Res", 0.15f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.1f);
        Dial(device, "LFO Rate", 0.1f);
        // LFO Depth is 0, and this preset makes no Mod call, so the matrix keeps its BuildDevice
        // depths.
        Dial(device, "LFO Depth", 0f);
        // Unison Voices and Width are both 1, with Detune at 0.85.
        Dial(device, "Unison Voices", 1f);
        Dial(device, "Unison Detune", 0.85f);
        Dial(device, "Unison Width", 1f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.3f);
        Dial(device, "Sub Level", 0.2f);
        // Sub position 0.65 is written as a plain fraction, 26f / 40f.
        C(device, "Sub").Params["position"] = 0.65f;
        Dial(device, "Output Level", 0.836f);
    }

    // Talking Bass: tempo-synced LFO wah on a resonant filter over a strong sub.
    private static void TuneTalkingBass(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.15f);
        Table(device, "Osc A", TableVowelMorph);
        Dial(device, "Osc B Position", 0.1f);
        Table(device, "Osc B", TableSubTriangle);
        C(device, "Noise").Params["level"] = 0.02f;
        FilterKind(device, "Filter A", 0f);
        Env(device, "Amp Env", 0.01f, 0.15f, 0.85f, 0.2f);
        Env(device, "Mod Env", 0.02f, 0.25f, 0.5f, 0.25f);
        // LFO 1 is tempo-synced with division 0.5. It is the source of the Filter Cutoff row
        // below.
        C(device, "LFO 1").Params["sync"] = 1f;
        C(device, "LFO 1").Params["division"] = 0.5f;
        C(device, "Saturator").Params["drive"] = 0.15f;
        C(device, "Saturator").Params["mix"] = 0.25f;
        Fx(device, "Reverb On", false);
        Dial(device, "Osc Mix", 0.35f);
        Dial(device, "Filter Cutoff", 0.18f);
        // Filter Res 0.45 over a low static cutoff of 0.18.
        Dial(device, "Filter Res", 0.45f);
        Dial(device, "Filter Drive", 0.1f);
        Dial(device, "Env Amount", 0.1f);
        Dial(device, "LFO Rate", 0.15f);
        // The LFO Depth dial is 0. The LFO 1 row depth of 0.55 set below is written separately, on
        // the matrix row.
        Dial(device, "LFO Depth", 0f);
        Dial(device, "Unison Voices", 0.17f);
        Dial(device, "Unison Detune", 0.1f);
        Dial(device, "Unison Width", 0.3f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.15f);
        Dial(device, "Sub Level", 0.9f);
        // LFO 1 → Filter Cutoff at 0.55.
        Mod(device, "LFO 1", "Filter Cutoff", 0.55f);
        // 22f / 40f = 0.55.
        C(device, "Sub").Params["position"] = 22f / 40f;
        Dial(device, "Output Level", 0.437f);
    }

    // PWM Pluck: short pulse-rich pluck.
    private static void TunePwmPluck(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.12f);
        // Both oscillators use the PWM-sweep table, at positions 0.12 and 0.42.
        Table(device, "Osc A", TablePwmSweep);
        Dial(device, "Osc B Position", 0.42f);
        Table(device, "Osc B", TablePwmSweep);
        C(device, "Noise").Params["level"] = 0.02f;
        // Both envelopes have sustain 0. Mirrored Amp Env dials: 0.00025 attack, 0.018 decay, 0
        // sustain, 0.012 release.
        Env(device, "Amp Env", 0.001f, 0.09f, 0f, 0.06f);
        Env(device, "Mod Env", 0.001f, 0.06f, 0f, 0.04f);
        C(device, "Comb").Params["mix"] = 0f;
        C(device, "Saturator").Params["drive"] = 0.22f;
        C(device, "Saturator").Params["mix"] = 0.32f;
        C(device, "Reverb2").Params["size"] = 0.3f;
        C(device, "Reverb2").Params["mix"] = 0.12f;
        Dial(device, "Osc Mix", 0.5f);
        Dial(device, "Filter Cutoff", 0.78f);
        Dial(device, "Filter Res", 0.1f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.15f);
        // LFO Depth is 0, and this preset makes no Mod call.
        Dial(device, "LFO Depth", 0f);
        Dial(device, "Unison Voices", 0.5f);
        Dial(device, "Unison Detune", 0.12f);
        Dial(device, "Unison Width", 0.7f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.2f);
        Dial(device, "Sub Level", 0.3f);
        C(device, "Sub").Params["position"] = 0.4f;
        // Output Level is 1, the highest output level in this bank.
        Dial(device, "Output Level", 1f);
    }

    // Split Stack: Filter Routing gives Filter B its own kind, cutoff, resonance and drive.
    private static void TuneSplitStack(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.15f);
        Table(device, "Osc A", TableSubTriangle);
        Dial(device, "Osc B Position", 0.6f);
        Table(device, "Osc B", TableBuzz);
        C(device, "Noise").Params["level"] = 0.06f;
        // Filter Routing 2 is written raw through Dial, since no helper wraps it.
        Dial(device, "Filter Routing", 2f);
        // Filter A gets kind 0 through FilterKind, and Filter B gets kind 2 through Dial on the
        // same kind of control name.
        FilterKind(device, "Filter A", 0f);
        Dial(device, "Filter B Kind", 2f);
        Env(device, "Amp Env", 0.006f, 0.3f, 0.75f, 0.4f);
        Env(device, "Mod Env", 0.02f, 0.4f, 0.4f, 0.3f);
        C(device, "Saturator").Params["drive"] = 0.15f;
        C(device, "Saturator").Params["mix"] = 0.25f;
        C(device, "Reverb2").Params["size"] = 0.45f;
        C(device, "Reverb2").Params["mix"] = 0.22f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.5f);
        Dial(device, "Filter Cutoff", 0.18f);
        Dial(device, "Filter Res", 0.15f);
        Dial(device, "Filter Drive", 0f);
        // Filter B has its own cutoff, resonance and drive dials, set apart from the Filter
        // Cutoff/Res/Drive values just above.
        Dial(device, "Filter B Cutoff", 0.65f);
        Dial(device, "Filter B Res", 0.4f);
        Dial(device, "Filter B Drive", 0.1f);
        Dial(device, "Env Amount", 0.2f);
        Dial(device, "LFO Rate", 0.15f);
        Dial(device, "LFO Depth", 0.1f);
        Dial(device, "Unison Voices", 0.5f);
        Dial(device, "Unison Detune", 0.25f);
        Dial(device, "Unison Width", 0.6f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.3f);
        Dial(device, "Sub Level", 0.55f);
        // 18f / 40f = 0.45.
        C(device, "Sub").Params["position"] = 18f / 40f;
        Dial(device, "Output Level", 0.885f);
    }

    // Macro Morph: Macro 1 drives osc B position, filter cutoff and warp A amount.
    private static void TuneMacroMorph(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.3f);
        Table(device, "Osc A", TableHollow);
        Dial(device, "Osc B Position", 0.2f);
        Table(device, "Osc B", TableAdditiveStack);
        C(device, "Noise").Params["level"] = 0.02f;
        Env(device, "Amp Env", 0.015f, 0.4f, 0.75f, 0.6f);
        Env(device, "Mod Env", 0.03f, 0.35f, 0.5f, 0.4f);
        C(device, "Saturator").Params["drive"] = 0.1f;
        C(device, "Saturator").Params["mix"] = 0.18f;
        C(device, "Reverb2").Params["size"] = 0.5f;
        C(device, "Reverb2").Params["mix"] = 0.25f;
        // Macro 1 is set to 0.35 as a dial. It is the source of the three rows below.
        Dial(device, "Macro 1", 0.35f);
        Dial(device, "Osc Mix", 0.5f);
        Dial(device, "Filter Cutoff", 0.15f);
        Dial(device, "Filter Res", 0.2f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.15f);
        Dial(device, "LFO Rate", 0.2f);
        Dial(device, "LFO Depth", 0.1f);
        Dial(device, "Unison Voices", 0.5f);
        Dial(device, "Unison Detune", 0.2f);
        Dial(device, "Unison Width", 0.6f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.3f);
        Dial(device, "Sub Level", 0.25f);
        // Fold mode on osc A with base amount 0, so Warp A Amount starts at 0 and the Macro 1 row
        // moves it.
        Warp(device, "A", WarpFold, 0f);
        // Macro 1 drives Osc B Position (0.5), Filter Cutoff (0.45) and Warp A Amount (0.6). Each
        // must be its own pre-wired row.
        Mod(device, "Macro 1", "Osc B Position", 0.5f);
        Mod(device, "Macro 1", "Filter Cutoff", 0.45f);
        Mod(device, "Macro 1", "Warp A Amount", 0.6f);
        // 16f / 40f = 0.4.
        C(device, "Sub").Params["position"] = 16f / 40f;
        Dial(device, "Output Level", 0.772f);
    }

    // Drift Texture: dark wide texture with an LFO-moved resonance.
    private static void TuneDriftTexture(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.3f);
        Table(device, "Osc A", TableDarkPad);
        // The wave bank slot is written through Dial, not Table, so 0.02 is stored as given and
        // not divided by the table count.
        Dial(device, "Osc A Wave Bank Slot", 0.02f);
        Dial(device, "Osc B Position", 0.7f);
        Table(device, "Osc B", TableHollow);
        C(device, "Noise").Params["type"] = 1f;
        C(device, "Noise").Params["level"] = 0.06f;
        // Filter A kind 1 is written raw, as in Texture Atmosphere.
        FilterKind(device, "Filter A", 1f);
        // Mirrored dials: attack 2.2/4 = 0.55, decay 1.2/5 = 0.24, sustain 0.7, release 3/5 = 0.6.
        Env(device, "Amp Env", 2.2f, 1.2f, 0.7f, 3f);
        C(device, "Saturator").Params["drive"] = 0.04f;
        C(device, "Saturator").Params["mix"] = 0.08f;
        C(device, "Reverb2").Params["size"] = 0.85f;
        C(device, "Reverb2").Params["damping"] = 0.3f;
        C(device, "Reverb2").Params["mix"] = 0.5f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.4f);
        Dial(device, "Filter Cutoff", 0.16f);
        Dial(device, "Filter Res", 0.1f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.08f);
        Dial(device, "LFO Rate", 0.06f);
        Dial(device, "LFO Depth", 0.25f);
        Dial(device, "Unison Voices", 1f);
        Dial(device, "Unison Detune", 0.45f);
        Dial(device, "Unison Width", 0.9f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.45f);
        Dial(device, "Sub Level", 0.22f);
        // LFO 2 → Filter Res at 0.25, the same row Reese Growl — Metallic sets at 0.2.
        Mod(device, "LFO 2", "Filter Res", 0.25f);
        // 12f / 40f = 0.3.
        C(device, "Sub").Params["position"] = 12f / 40f;
        Dial(device, "Output Level", 0.839f);
    }

    // Table Walker: Env 3 sweeps osc A position; LFO 2 moves osc B position.
    private static void TuneTableWalker(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.05f);
        Table(device, "Osc A", TableGrowl);
        Dial(device, "Osc B Position", 0.5f);
        Table(device, "Osc B", TableVowelMorph);
        C(device, "Noise").Params["level"] = 0.02f;
        FilterKind(device, "Filter A", 0f);
        Env(device, "Amp Env", 0.02f, 0.5f, 0.85f, 0.5f);
        Env(device, "Mod Env", 0.4f, 1.2f, 0.6f, 0.8f);
        // Env 3 has a 1.6 attack and 0.9 sustain. Below, it drives Osc A Position at full depth.
        Env(device, "Env 3", 1.6f, 2f, 0.9f, 1.2f);
        C(device, "LFO 2").Params["wave"] = 1f;
        C(device, "Saturator").Params["drive"] = 0.12f;
        C(device, "Saturator").Params["mix"] = 0.2f;
        C(device, "Reverb2").Params["size"] = 0.4f;
        C(device, "Reverb2").Params["mix"] = 0.2f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.45f);
        Dial(device, "Filter Cutoff", 0.75f);
        Dial(device, "Filter Res", 0.08f);
        Dial(device, "Filter Drive", 0f);
        // The Env Amount and LFO Depth dials are both 0. The two Mod rows below are what this
        // preset sets for movement.
        Dial(device, "Env Amount", 0f);
        Dial(device, "LFO Rate", 0.1f);
        Dial(device, "LFO Depth", 0f);
        // "LFO 2 Rate" is its own dial, separate from "LFO Rate" set just above.
        Dial(device, "LFO 2 Rate", 0.35f);
        Dial(device, "Unison Voices", 0.33f);
        Dial(device, "Unison Detune", 0.18f);
        Dial(device, "Unison Width", 0.6f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.25f);
        Dial(device, "Sub Level", 0.35f);
        // Depth 1, the largest depth this bank writes to any row, over a static Osc A Position of
        // 0.05.
        Mod(device, "Env 3", "Osc A Position", 1f);
        Mod(device, "LFO 2", "Osc B Position", 0.55f);
        // 18f / 40f = 0.45.
        C(device, "Sub").Params["position"] = 18f / 40f;
        Dial(device, "Output Level", 0.81f);
    }

    // Three Octave Stack: saw stack with osc B an octave up and key-tracked cutoff.
    private static void TuneThreeOctaveStack(ChainDevice device)
    {
        Dial(device, "Osc A Position", 0.7f);
        // Osc A uses the hyper-saw table and Osc B the analog-saw table, with osc B raised an
        // octave below.
        Table(device, "Osc A", TableHyperSaw);
        Dial(device, "Osc B Position", 0.55f);
        Table(device, "Osc B", TableAnalogSaw);
        C(device, "Noise").Params["level"] = 0.03f;
        FilterKind(device, "Filter A", 0f);
        Env(device, "Amp Env", 0.01f, 0.35f, 0.85f, 0.35f);
        Env(device, "Mod Env", 0.02f, 0.5f, 0.5f, 0.4f);
        C(device, "Saturator").Params["drive"] = 0.2f;
        C(device, "Saturator").Params["mix"] = 0.3f;
        C(device, "Reverb2").Params["size"] = 0.35f;
        C(device, "Reverb2").Params["mix"] = 0.15f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.5f);
        Dial(device, "Filter Cutoff", 0.45f);
        Dial(device, "Filter Res", 0.15f);
        Dial(device, "Filter Drive", 0.1f);
        Dial(device, "Env Amount", 0.25f);
        Dial(device, "LFO Rate", 0.12f);
        Dial(device, "LFO Depth", 0.05f);
        Dial(device, "Unison Voices", 0.67f);
        Dial(device, "Unison Detune", 0.3f);
        Dial(device, "Unison Width", 0.8f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.2f);
        Dial(device, "Sub Level", 0.7f);
        // Key Track → Filter Cutoff at 0.3, lower than Key Track Lead's 0.7.
        Mod(device, "Key Track", "Filter Cutoff", 0.3f);
        // +12 semitones → 0.75 on "Osc B Transpose". Osc A and Sub keep their default transpose.
        Transpose(device, "Osc B", 12);
        // 30f / 40f = 0.75.
        C(device, "Sub").Params["position"] = 30f / 40f;
        Dial(device, "Output Level", 0.846f);
    }

    // Harmonic Riser: Env 3 sweeps the additive table position; LFO 2 moves osc B.
    private static void TuneHarmonicRiser(ChainDevice device)
    {
        // Osc A position 0 with an Env 3 row at depth 1, so all of osc A's position movement comes
        // through that row.
        Dial(device, "Osc A Position", 0f);
        Table(device, "Osc A", TableAdditiveStack);
        Dial(device, "Osc B Position", 0.1f);
        Table(device, "Osc B", TableMetalBar);
        C(device, "Noise").Params["type"] = 1f;
        C(device, "Noise").Params["level"] = 0.05f;
        FilterKind(device, "Filter A", 0f);
        // Mirrored dials: attack 1.2/4 = 0.3, decay 1.5/5 = 0.3, sustain 0.9, release 0.3.
        Env(device, "Amp Env", 1.2f, 1.5f, 0.9f, 1.5f);
        Env(device, "Mod Env", 2.5f, 1f, 0.9f, 1f);
        // Env 3 attack of 3.5 is the longest envelope time set in this bank. It maps to 0.875 only
        // on the Amp Env mirror, which Env 3 does not get.
        Env(device, "Env 3", 3.5f, 1f, 1f, 1f);
        C(device, "Saturator").Params["drive"] = 0.1f;
        C(device, "Saturator").Params["mix"] = 0.15f;
        C(device, "Reverb2").Params["size"] = 0.9f;
        C(device, "Reverb2").Params["damping"] = 0.2f;
        C(device, "Reverb2").Params["mix"] = 0.55f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.4f);
        Dial(device, "Filter Cutoff", 0.6f);
        Dial(device, "Filter Res", 0.12f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0.15f);
        Dial(device, "LFO Rate", 0.08f);
        Dial(device, "LFO Depth", 0.05f);
        // LFO 2 Rate is 0.8 here, against 0.35 in Table Walker and 0.25 in Wavetable Vox.
        Dial(device, "LFO 2 Rate", 0.8f);
        Dial(device, "Unison Voices", 0.67f);
        Dial(device, "Unison Detune", 0.35f);
        Dial(device, "Unison Width", 0.9f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.5f);
        Dial(device, "Sub Level", 0.2f);
        Mod(device, "Env 3", "Osc A Position", 1f);
        // LFO 2 → Osc B Position at 0.4, with osc B raised +12 → 0.75 on the next line.
        Mod(device, "LFO 2", "Osc B Position", 0.4f);
        Transpose(device, "Osc B", 12);
        // 12f / 40f = 0.3.
        C(device, "Sub").Params["position"] = 12f / 40f;
        Dial(device, "Output Level", 0.557f);
    }

    // Wavetable Vox: choir table swept by Env 3, formant osc B moved by LFO 2.
    private static void TuneWavetableVox(ChainDevice device)
    {
        // Osc A position 0 with Env 3 at depth 1, the same pattern as Table Walker and Harmonic
        // Riser.
        Dial(device, "Osc A Position", 0f);
        Table(device, "Osc A", TableVoxChoir);
        Dial(device, "Osc B Position", 0.35f);
        // Osc B uses the formant table (index 2), normalized to 2 / (count − 1).
        Table(device, "Osc B", TableFormant);
        C(device, "Noise").Params["level"] = 0.015f;
        FilterKind(device, "Filter A", 0f);
        Env(device, "Amp Env", 0.15f, 0.6f, 0.85f, 0.6f);
        Env(device, "Mod Env", 0.3f, 0.8f, 0.7f, 0.5f);
        // Env 3 has a 1.1 attack and 0.95 sustain. It drives only the Osc A Position row here.
        Env(device, "Env 3", 1.1f, 1.4f, 0.95f, 0.9f);
        C(device, "LFO 2").Params["wave"] = 1f;
        C(device, "Saturator").Params["drive"] = 0.06f;
        C(device, "Saturator").Params["mix"] = 0.12f;
        C(device, "Reverb2").Params["size"] = 0.65f;
        C(device, "Reverb2").Params["mix"] = 0.35f;
        Fx(device, "Comb On", false);
        Dial(device, "Osc Mix", 0.35f);
        Dial(device, "Filter Cutoff", 0.8f);
        Dial(device, "Filter Res", 0.05f);
        Dial(device, "Filter Drive", 0f);
        Dial(device, "Env Amount", 0f);
        Dial(device, "LFO Rate", 0.1f);
        Dial(device, "LFO Depth", 0f);
        // LFO 2 Rate 0.25. LFO 2, with wave 1 set above, is the source of the Osc B Position row.
        Dial(device, "LFO 2 Rate", 0.25f);
        Dial(device, "Unison Voices", 0.5f);
        Dial(device, "Unison Detune", 0.2f);
        Dial(device, "Unison Width", 0.75f);
        Dial(device, "FM/Ring Amount", 0f);
        Dial(device, "FX Mix", 0.4f);
        Dial(device, "Sub Level", 0.3f);
        Mod(device, "Env 3", "Osc A Position", 1f);
        // LFO 2 → Osc B Position at 0.3.
        Mod(device, "LFO 2", "Osc B Position", 0.3f);
        // 14f / 40f = 0.35.
        C(device, "Sub").Params["position"] = 14f / 40f;
        Dial(device, "Output Level", 0.827f);
    }
}
