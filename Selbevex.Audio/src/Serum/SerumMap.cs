/*
 * Builds a fixed table that turns Serum patch parameters into Bifrost control values. Each entry
 * carries a reader lambda that reads a SerumPatch and returns a Bifrost normalised value, and most
 * readers finish in Clamp01. Build runs once, through the static initializer of Entries. For
 * indexes Entries by Serum title on its first call. ForDestination turns a patch parameter index
 * into its title and then uses the same lookup.
 */
namespace Selbevex.Audio.Serum;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Maps Serum parameters onto Bifrost controls. Each entry names the Serum parameter, the
/// Bifrost control it lands on, how faithful the translation is, a reader that produces the
/// Bifrost normalised value from a patch, and a note on what is lost.
/// </summary>
public static class SerumMap
{
    /// <summary>
    /// Divisor in Seconds: a 10-second Serum envelope time maps to 1.0, and longer times are
    /// clipped to 1.
    /// </summary>
    private const float MaxEnvSeconds = 10f;

    /// <summary>Bifrost's default output level.</summary>
    public const float BifrostDefaultLevel = 0.16f;

    /// <summary>Serum's default master volume.</summary>
    public const double SerumDefaultMaster = 0.7;

    /// <summary>
    /// Filled from Entries on the first For call. ToDictionary throws if two entries share a Serum
    /// title, so every title added in Build must be unique.
    /// </summary>
    private static Dictionary<string, MapEntry>? bySerum;

    /// <summary>Entry for a Serum parameter title, or null when it is not mapped.</summary>
    public static MapEntry? For(string serumParameter)
    {
        // Ordinal comparison, so a title must match exactly, including case.
        bySerum ??= Entries.ToDictionary(e => e.Serum, StringComparer.Ordinal);
        return bySerum.TryGetValue(serumParameter, out var entry) ? entry : null;
    }

    /// <summary>Entry for the parameter at <paramref name="parameterIndex"/> of a patch, or null.</summary>
    public static MapEntry? ForDestination(SerumPatch patch, int parameterIndex)
    {
        var param = patch.At(parameterIndex);
        // When the index holds no parameter, the result is null and no lookup happens.
        return param.HasValue ? For(param.Value.Title) : null;
    }

    /// <summary>
    /// Adds entries for each oscillator, then the sub, filter, three envelopes, effects and master
    /// level. Readers run later, once for each patch they are given.
    /// </summary>
    private static MapEntry[] Build()
    {
        var list = new List<MapEntry>();

        // The foreach variables are fresh on each pass, so every lambda keeps its own letter and
        // reads only its own oscillator.
        foreach (var (letter, osc) in new[] { ("A", "Osc A"), ("B", "Osc B") })
        {
            list.Add(new MapEntry(letter + " Vol", osc + " Level", Fidelity.Direct,
                p => (float)p.Norm(letter + " Vol", 0d), ""));
            // A missing pan reads as 0.5, the centre.
            list.Add(new MapEntry(letter + " Pan", osc + " Pan", Fidelity.Direct,
                p => (float)p.Norm(letter + " Pan", 0.5), ""));
            list.Add(new MapEntry(letter + " WTPos", osc + " Position", Fidelity.Direct,
                p => (float)p.Norm(letter + " WTPos", 0d),
                "Serum's table may have 7 to 112 frames; Bifrost's always has 32, so the knob is coarser"));
            list.Add(new MapEntry(letter + " Semi", osc + " Coarse", Fidelity.Direct,
                p => Semitones(p, letter),
                "combined with Octave; clipped to Bifrost's +/-24 semitones"));
            list.Add(new MapEntry(letter + " Fine", osc + " Fine", Fidelity.Direct,
                p => Clamp01((float)((p.Plain(letter + " Fine") + 50d) / 100d)),
                "Bifrost's fine is +/-50 cents"));
            list.Add(new MapEntry(letter + " Unison", osc + " Unison", Fidelity.Direct,
                p => Clamp01((float)((p.Plain(letter + " Unison") - 1d) / 6d)),
                "Serum goes to 16 voices and Bifrost to 7, so a wide supersaw narrows"));
            list.Add(new MapEntry(letter + " UniDet", osc + " Detune", Fidelity.Approximate,
                p => (float)p.Norm(letter + " UniDet", 0d),
                "Serum's detune curve is not linear and was not measured; this is its normalised position"));
            list.Add(new MapEntry(letter + " Warp", osc + " Warp Amount", Fidelity.Approximate,
                p => (float)Math.Abs(2d * p.Norm(letter + " Warp", 0.5) - 1d),
                "Serum's warp is bipolar and Bifrost's amount is not, so the direction is lost"));
            list.Add(new MapEntry("WarpOsc" + letter, osc + " Warp", Fidelity.Approximate,
                p => WarpMode(p.Text("WarpOsc" + letter)),
                "Serum's FM/RM/AM from the other oscillator become Bifrost's oscillator links; remap and FM (Noise/Sub) become Off"));
        }

        list.Add(new MapEntry("Sub Osc Level", "Sub Level", Fidelity.Direct,
            p => (float)p.Norm("Sub Osc Level", 0d), ""));
        list.Add(new MapEntry("SubOscOctave", "Sub Octave", Fidelity.Direct,
            p => p.Plain("SubOscOctave") <= -2d ? 1f : 0f,
            "Bifrost's sub is -1 or -2 octaves"));
        list.Add(new MapEntry("Fil Cutoff", "Cutoff", Fidelity.Direct,
            p => Clamp01((float)((p.Plain("Fil Cutoff") - 20d) / 11980d)),
            "Bifrost's cutoff dial is linear and stops at 12 kHz; Serum reaches 22 kHz"));
        list.Add(new MapEntry("Fil Reso", "Resonance", Fidelity.Approximate,
            p => (float)p.Norm("Fil Reso", 0d),
            "Serum reports a percentage and Bifrost a Q of 0.5..10; the curve between them was not measured"));
        list.Add(new MapEntry("Fil Driv", "Filter Drive", Fidelity.Direct,
            p => (float)p.Norm("Fil Driv", 0d), ""));
        list.Add(new MapEntry("Fil Type", "Filter Kind", Fidelity.Approximate,
            p => FilterKind(p.Text("Fil Type")),
            "Serum has about forty filter models and Bifrost four kinds; only the kind survives"));

        // Same fresh-variable capture as the oscillator loop: Env1 feeds Amp, Env2 feeds Mod and
        // Env3 feeds Env 3.
        foreach (var (serum, bifrost) in new[] { ("Env1", "Amp"), ("Env2", "Mod"), ("Env3", "Env 3") })
        {
            list.Add(new MapEntry(serum + " Atk", bifrost + " Attack", Fidelity.Direct,
                p => Seconds(p, serum + " Atk"), ""));
            list.Add(new MapEntry(serum + " Dec", bifrost + " Decay", Fidelity.Direct,
                p => Seconds(p, serum + " Dec"), ""));
            list.Add(new MapEntry(serum + " Rel", bifrost + " Release", Fidelity.Direct,
                p => Seconds(p, serum + " Rel"), ""));
            list.Add(new MapEntry(serum + " Sus", bifrost + " Sustain", Fidelity.Direct,
                p => Sustain(p, serum + " Sus"),
                serum == "Env1" ? "Serum reports this one in dB, not per cent" : ""));
        }

        list.Add(new MapEntry("Verb Wet", "Reverb Mix", Fidelity.Approximate,
            p => p.Norm("Rev Enable", 0d) >= 0.5 ? (float)p.Norm("Verb Wet", 0d) : 0f,
            "enable respected; Bifrost and Serum use different reverb algorithms"));
        list.Add(new MapEntry("VerbSize", "Reverb Size", Fidelity.Approximate,
            p => (float)p.Norm("VerbSize", 0d),
            "normalised size; room geometry differs"));
        list.Add(new MapEntry("Cho_Wet", "Chorus Mix", Fidelity.Approximate,
            p => p.Norm("Cho Enable", 0d) >= 0.5 ? (float)p.Norm("Cho_Wet", 0d) : 0f,
            "enable respected; Serum's chorus rate, depth and filtering are not carried"));
        list.Add(new MapEntry("Dly_Wet", "Delay Mix", Fidelity.Approximate,
            p => p.Norm("Dly Enable", 0d) >= 0.5 ? (float)p.Norm("Dly_Wet", 0d) : 0f,
            "enable respected; Serum's stereo delay times are reduced to one mix"));
        list.Add(new MapEntry("Dly_Feed", "Delay Feedback", Fidelity.Approximate,
            p => (float)p.Norm("Dly_Feed", 0d),
            "delay filtering and left/right times are not carried"));
        list.Add(new MapEntry("Dist_Wet", "Drive Mix", Fidelity.Approximate,
            p => p.Norm("Dist Enable", 0d) >= 0.5 ? (float)p.Norm("Dist_Wet", 0d) : 0f,
            "enable respected; distortion model differs"));
        list.Add(new MapEntry("Dist_Drv", "Drive", Fidelity.Approximate,
            p => (float)p.Norm("Dist_Drv", 0d),
            "distortion drive reduced to Bifrost's saturator"));
        list.Add(new MapEntry("CmpGain", "Comp Makeup", Fidelity.Approximate,
            p => p.Norm("Comp Enable", 0d) >= 0.5 ? (float)p.Norm("CmpGain", 0.5) : 0f,
            "enable respected; compressor threshold, ratio and timing are not carried"));
        list.Add(new MapEntry("MasterVol", "Output Level", Fidelity.Approximate,
            p => Clamp01(BifrostDefaultLevel * (float)Math.Pow(p.Norm("MasterVol", SerumDefaultMaster) / SerumDefaultMaster, 3d)),
            "Serum's master level carried as its offset from Serum's default, applied to Bifrost's"));

        return list.ToArray();
    }

    /// <summary>Octave and semitone combined, mapped from -24..+24 semitones onto 0..1.</summary>
    private static float Semitones(SerumPatch p, string letter)
    {
        var octave = p.Plain(letter + " Octave");
        var semi = p.Plain(letter + " Semi");
        // A NaN octave or semitone counts as 0, so a patch missing both lands at the centre, 0.5.
        if (double.IsNaN(octave))
            octave = 0d;
        if (double.IsNaN(semi))
            semi = 0d;
        // Subtracting -24 shifts the range to 0..48. Octave +1 with semi +3 gives (12 + 3 + 24) /
        // 48 = 0.8125.
        return Clamp01((float)((octave * 12d + semi - -24d) / 48d));
    }

    /// <summary>Serum's envelope time curve, scaled onto Bifrost's 10-second range.</summary>
    private static float Seconds(SerumPatch p, string name)
    {
        var param = p.Find(name);
        // An absent parameter gives 0, the shortest time.
        if (!param.HasValue)
            return 0f;
        // Serum time in seconds is read as 32 * n^5. For n = 0.5 that is 1 second, giving 0.1.
        // Around n ≈ 0.79 it reaches about 10 seconds and 1.0.
        return Clamp01((float)(32d * Math.Pow(param.Value.Normalized, 5d) / MaxEnvSeconds));
    }

    /// <summary>Sustain as a level; dB readings are converted to linear gain.</summary>
    private static float Sustain(SerumPatch p, string name)
    {
        var param = p.Find(name);
        // Missing or NaN sustain falls back to 0.8.
        if (!param.HasValue)
            return 0.8f;
        var plain = param.Value.Plain;
        if (double.IsNaN(plain))
            return 0.8f;
        // Any unit other than exactly "dB" is treated as per cent, so 50 gives 0.5.
        if (!string.Equals(param.Value.Units, "dB", StringComparison.Ordinal))
            return Clamp01((float)(plain / 100d));
        // Decibels convert to linear gain: 0 dB gives 1 and -6 dB gives about 0.501.
        return Clamp01((float)Math.Pow(10d, plain / 20d));
    }

    /// <summary>
    /// Only the Warp value of the result from BifrostImportMaps.SerumWarp is used.
    /// </summary>
    private static float WarpMode(string serumMode) => BifrostImportMaps.SerumWarp(serumMode).Warp;

    /// <summary>Low-pass 0, high-pass 1, band-pass 2, notch 3.</summary>
    private static float FilterKind(string serumType)
    {
        // Order matters. Notch is tested before band-pass and high-pass, so a name containing both
        // "Notch" and "Band" gives 3. Names matching nothing, including unknown models, fall to
        // low-pass 0.
        if (serumType.Contains("Notch", StringComparison.OrdinalIgnoreCase))
            return 3;
        if (serumType.Contains("Band", StringComparison.OrdinalIgnoreCase))
            return 2;
        // "BP" and "HP" are matched with case, so lower-case letters inside other words do not
        // count.
        if (serumType.Contains("BP", StringComparison.Ordinal))
            return 2;
        if (serumType.Contains("High", StringComparison.OrdinalIgnoreCase))
            return 1;
        if (serumType.Contains("HP", StringComparison.Ordinal))
            return 1;
        return 0;
    }

    /// <summary>
    /// Math.Clamp returns NaN unchanged, so NaN is caught first and mapped to 0.
    /// </summary>
    private static float Clamp01(float v) => float.IsNaN(v) ? 0f : Math.Clamp(v, 0f, 1f);

    /// <summary>Every mapped parameter.</summary>
    public static readonly MapEntry[] Entries = Build();
}
