/*
 * Turns a Serum parameter's normalized value into the text Serum shows for it. Exact titles are
 * checked first, then title patterns for LFO rates, envelope times and switches, then a percentage
 * or a travel description as fallbacks. Stepped parameters go through Step into lookup tables, and
 * continuous ones go through the Hz, seconds and decibel curves. Two caller-supplied flags choose
 * the cutoff curve and whether LFO rates read in Hz or as tempo divisions.
 */
using System;
using System.Globalization;

namespace Selbevex.Audio.Serum;

/// <summary>
/// Serum's own parameter display text, reproduced from its formulae.
/// </summary>
public static class SerumDisplay {
	/// <summary>
	/// Indexed directly by Step(n, 95), which yields 0 to 95, so the array needs all 96 entries in
	/// step order.
	/// </summary>
	public static readonly string[] FilterTypes = new[] {
		"MG Low 6","MG Low 12","MG Low 18","MG Low 24","Low 6","Low 12","Low 18","Low 24",
		"High 6","High 12","High 18","High 24","Band 12","Band 24","Peak 12","Peak 24",
		"Notch 12","Notch 24","LH 6","LH 12","LB 12","LP 12","LN 12","HB 12","HP 12","HN 12",
		"BP 12","BN 12","PP 12","PN 12","NN 12","L/B/H 12","L/B/H 24","L/P/H 12","L/P/H 24",
		"L/N/H 12","L/N/H 24","B/P/N 12","B/P/N 24","Cmb +","Cmb -","Cmb L6+","Cmb L6-","Cmb H6+",
		"Cmb H6-","Cmb HL6+","Cmb HL6-","Flg +","Flg -","Flg L6+","Flg L6-","Flg H6+","Flg H6-",
		"Flg HL6+","Flg HL6-","Phs 12+","Phs 12-","Phs 24+","Phs 24-","Phs 36+","Phs 36-","Phs 48+",
		"Phs 48-","Phs 48L6+","Phs 48L6-","Phs 48H6+","Phs 48H6-","Phs 48HL6+","Phs 48HL6-",
		"FPhs 12HL6+","FPhs 12HL6-","Low EQ 6","Low EQ 12","Band EQ 12","High EQ 6","High EQ 12",
		"Ring Mod","Ring Modx2","SampHold","SampHold-","Combs","Allpasses","Reverb","French LP",
		"German LP","Add Bass","Formant-I","Formant-II","Formant-III","Bandreject",
		"Dist.Comb 1 LP","Dist.Comb 1 BP","Dist.Comb 2 LP","Dist.Comb 2 BP","Scream LP","Scream BP",
	};

	/// <summary>
	/// There are 23 names while Step(n, 23) yields 0 to 23, so Text caps the index with Math.Min
	/// and the top step also shows the last name. The {0} placeholders take the other oscillator's
	/// letter through string.Format, and names without a placeholder pass through unchanged.
	/// </summary>
	static readonly string[] WarpModes = {
		"Off","Sync","Sync 1/2 Win.","Sync Window","Bend +","Bend -","Bend +/-","PWM","Asym +","Asym -",
		"Asym +/-","Flip","Mirror","Remap 1","Remap 2","Remap 3","Remap 4","Quantize",
		"FM (from {0})","AM (from {0})","RM (from {0})","FM (Noise)","FM (Sub)",
	};
	/// <summary>
	/// Six shapes, one for each result of Step(n, 5).
	/// </summary>
	public static readonly string[] SubShapes = { "Sine", "RoundRect", "Triangle", "Saw", "Square", "Pulse" };
	/// <summary>
	/// Fifteen divisions indexed 0 to 14 by the tempo-synced LFO rate; the index is clamped to the
	/// last entry.
	/// </summary>
	public static readonly string[] LfoDivisions = { "32 bar", "16 bar", "8 bar", "4 bar", "2 bar", "bar", "1/2", "1/4", "1/8", "1/16", "1/32", "1/64", "1/128", "1/256", "fast" };

	/// <summary>Filter cutoff in Hz.</summary>
	public static double CutoffHz(double n, bool altScale) => Math.Clamp(
		altScale ? 41.214 * Math.Exp(7.39316 * n) : 8.17825 * Math.Exp(7.90149 * n),
		altScale ? 41d : 8d, 22090d);

	/// <summary>LFO rate in Hz.</summary>
	public static double LfoHz(double n) => 100d * Math.Pow(n, 4);

	/// <summary>Envelope time in seconds.</summary>
	public static double EnvelopeSeconds(double n) => 32d * Math.Pow(n, 5);

	/// <summary>
	/// Rounds n·steps to the nearest whole step, with halves going up, then clamps to 0..steps,
	/// which gives steps + 1 possible results. Example: n = 0.5 with 8 steps gives floor(4.5) = 4,
	/// and n = 0.44 gives floor(4.02) = 4.
	/// </summary>
	public static int Step(double n, int steps) => Math.Clamp((int)Math.Floor(n * steps + 0.5), 0, steps);

	/// <summary>
	/// The text Serum shows for a parameter at normalized value <paramref name="n"/>.
	/// Parameters without a known formula are described by how far along their travel they sit.
	/// </summary>
	public static string Text(int index, string title, string units, double n, SerumStateFlags flags) {
		// Clamping first keeps every Step index inside its table and keeps Log10 away from
		// negative input.
		n = Math.Clamp(n, 0, 1);
		// Exact titles win, so a title listed here never reaches the pattern checks below.
		switch (title) {
			// Nine steps from -4 to +4; n = 0.5 gives 4 - 4 = 0, shown as "0" because Signed adds
			// a plus sign only above zero.
			case "A Octave": case "B Octave": return Signed(Step(n, 8) - 4);
			// Sixteen steps, shown as 1 to 16 voices.
			case "A Unison": case "B Unison": return (Step(n, 15) + 1).ToString(CultureInfo.InvariantCulture);
			case "WarpOscA": return string.Format(CultureInfo.InvariantCulture, WarpModes[Math.Min(Step(n, 23), WarpModes.Length - 1)], "B");
			case "WarpOscB": return string.Format(CultureInfo.InvariantCulture, WarpModes[Math.Min(Step(n, 23), WarpModes.Length - 1)], "A");
			case "Fil Type": return FilterTypes[Step(n, 95)];
			// Computes 40·log10(n) to one decimal, so n = 0.5 gives -12.0; zero reads "-oo"
			// because Log10(0) is negative infinity.
			case "Env1 Sus": return n <= 0 ? "-oo" : (40 * Math.Log10(n)).ToString("0.0", CultureInfo.InvariantCulture);
			case "Env2 Sus": case "Env3 Sus": return (n * 100).ToString("0.00", CultureInfo.InvariantCulture);
			case "A Semi": case "B Semi": return Signed(Step(n, 24) - 12);
			// 201 steps from -100 to 100, printed without a plus sign, unlike Semi and Octave.
			case "A Fine": case "B Fine": return (Step(n, 200) - 100).ToString(CultureInfo.InvariantCulture);
			case "SubOscShape": return SubShapes[Step(n, 5)];
			case "SubOscOctave": return (Step(n, 8) - 4).ToString(CultureInfo.InvariantCulture);
			// Example: n = 0.5 on the default curve gives 8.17825·e^3.9507 ≈ 425 Hz, and n = 1
			// gives about 22092, which clamps to 22090. The alternate curve reaches the 22090
			// ceiling from about n = 0.85.
			case "Fil Cutoff": return CutoffHz(n, flags.AltCutoffScale).ToString("0", CultureInfo.InvariantCulture);
			// Master volume uses 60·log10(n) and the other levels use 40·log10(n), so n = 0.5
			// shows "50% (-18.1 dB)" here and "50% (-12.0 dB)" below.
			case "MasterVol": return Level(n, 3);
			case "A Vol": case "B Vol": case "Noise Level": return Level(n, 2);
			default: break;
		}
		// A length of 9 fits "LFO", one character, then " Rate", so only single-character LFO
		// numbers match.
		if (title.Length == 9 && title.StartsWith("LFO", StringComparison.Ordinal) && title.EndsWith(" Rate", StringComparison.Ordinal)) {
			if (flags.LfoRatesInHz) {
				double hz = LfoHz(n);
				// Example: n = 0.5 gives 100·0.5^4 = 6.25 Hz, which rounds to even as "6.2 Hz";
				// rates below 1 Hz keep three decimals.
				return hz < 1 ? Math.Round(hz, 3, MidpointRounding.ToEven).ToString("0.000", CultureInfo.InvariantCulture) + " Hz"
					: Math.Round(hz, 1, MidpointRounding.ToEven).ToString("0.0", CultureInfo.InvariantCulture) + " Hz";
			}
			// The 0.16 offset moves each division's start 0.16/14 earlier. So n = 0.5 gives
			// floor(7.16) = 7, which is "1/4", and n = 1 gives 14, which is "fast".
			int div = Math.Clamp((int)Math.Floor(n * 14 + 0.16), 0, LfoDivisions.Length - 1);
			return LfoDivisions[div];
		}
		if (title.StartsWith("Env", StringComparison.Ordinal) && (title.EndsWith(" Atk", StringComparison.Ordinal)
				|| title.EndsWith(" Dec", StringComparison.Ordinal) || title.EndsWith(" Rel", StringComparison.Ordinal))) {
			// Example: n = 0.5 gives 32·0.5^5 = 1 second, shown as "1.00" when units are "s" and
			// as "1000.0" otherwise.
			double seconds = EnvelopeSeconds(n);
			return units == "s" ? seconds.ToString("0.00", CultureInfo.InvariantCulture) : (seconds * 1000).ToString("0.0", CultureInfo.InvariantCulture);
		}
		// Uses the same 0.5 threshold as SerumImport.IsOn.
		if (IsSwitch(title)) return n >= 0.5 ? "on" : "off";
		// Anything that passes this check falls through to the "at ..." wording, whose prefix
		// HasRealText keys on, so change both together.
		if (units == "%") return (n * 100).ToString("0", CultureInfo.InvariantCulture);
		// No known formula: describe where the value sits in its travel.
		return "at " + (n * 100).ToString("0", CultureInfo.InvariantCulture) + "% of its travel";
	}

	/// <summary>True when <paramref name="text"/> came from a known formula rather than the travel description.</summary>
	public static bool HasRealText(string text) => !text.StartsWith("at ", StringComparison.Ordinal);

	/// <summary>
	/// The parameters shown as on/off switches.
	/// </summary>
	public static bool IsSwitch(string title) =>
		title.EndsWith(" On", StringComparison.Ordinal) || title.EndsWith("Enable", StringComparison.Ordinal)
		|| title.Contains(">Fil", StringComparison.Ordinal) || title.EndsWith("BPM_Sync", StringComparison.Ordinal)
		|| title.EndsWith("PitchTrack", StringComparison.Ordinal) || title.EndsWith("Uni Stack", StringComparison.Ordinal)
		|| title == "Hyp_Retrig";

	static string Signed(int v) => v > 0 ? "+" + v.ToString(CultureInfo.InvariantCulture) : v.ToString(CultureInfo.InvariantCulture);
	/// <summary>
	/// The is var pattern always matches, so the result is always a percentage followed by
	/// decibels, with "-oo" dB at n ≤ 0.
	/// </summary>
	static string Level(double n, int power) => (n <= 0 ? "-oo" : (20 * power * Math.Log10(n)).ToString("0.0", CultureInfo.InvariantCulture))
		is var dB ? (n * 100).ToString("0", CultureInfo.InvariantCulture) + $"% ({dB} dB)" : "";
}

/// <summary>The two pieces of state the display text depends on beyond the value itself.</summary>
public readonly record struct SerumStateFlags(bool AltCutoffScale, bool LfoRatesInHz);
