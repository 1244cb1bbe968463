/*
 * Formats float DSP values as unit-labelled text and parses typed text back into base units,
 * always with the invariant culture. Format dispatches on ValueUnit to per-unit formatters, which
 * share Trim and Sign so a rounded negative zero loses its minus and a + appears only on non-zero
 * positives. TryParse first runs Normalise (trim, Unicode minus or dash to '-', comma to '.') and
 * then a per-unit parser. Each parser strips an optional unit suffix with TryStripSuffix and hands
 * the rest to TryParseNumber. Hz and Note parsing cross over through note names and
 * HzToMidi/MidiToHz, with MIDI 69 at 440 Hz.
 */
using System;
using System.Globalization;

namespace Selbevex.Core;

/// <summary>Display and entry of plain DSP values across the GUI, CLI and web panel.</summary>
public static class ValueUnits
{
    /// <summary>
    /// Db shows any value at or below this, negative infinity included, as "-inf dB".
    /// </summary>
    public const float SilenceDb = -120f;

    /// <summary>
    /// The invariant culture keeps '.' as the decimal point on every machine, which matches
    /// Normalise turning ',' into '.'.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Formats a value for display. <paramref name="signed"/> adds a leading + on
    /// positive values, used where the sign carries meaning such as tempo changes or pitch.</summary>
    public static string Format(ValueUnit unit, float value, bool signed = false)
    {
        // Degrees keep one decimal below 10 in magnitude and none above, e.g. 7.42 → "7.4°" and
        // 45.6 → "46°".
        return unit switch
        {
            ValueUnit.Hertz => Hz(value),
            ValueUnit.Decibels => Db(value, signed),
            ValueUnit.Percent => Percent(value, signed),
            ValueUnit.Seconds => Time(value),
            ValueUnit.Milliseconds => Time(value / 1000f),
            ValueUnit.Ratio => Ratio(value),
            ValueUnit.Semitones => Semitones(value),
            ValueUnit.Cents => Cents(value),
            ValueUnit.Note => NoteName(value),
            ValueUnit.Division => Division(value),
            ValueUnit.Degrees => Sign(Trim(Math.Abs(value) < 10 ? value.ToString("0.#", Inv) : value.ToString("0", Inv)), value, signed) + "°",
            _ => Plain(value, signed),
        };
    }

    /// <summary>Two decimals at most, trailing zeros dropped, never negative zero.</summary>
    public static string Plain(float value, bool signed = false)
        => Sign(Trim(value.ToString("0.##", Inv)), value, signed);

    public static string Hz(float hz)
    {
        // The magnitude is formatted on its own and the minus prefixed, so the precision
        // thresholds apply equally to both signs.
        float a = Math.Abs(hz);
        string neg = hz < 0 ? "-" : "";
        // Anything under 0.005 would round to zero anyway, and returning early avoids "-0 Hz".
        if (a < 0.005f)
            return "0 Hz";
        // Values that "0" would round to 1000 switch to kHz instead: 999.6 → "1 kHz", 12345 →
        // "12.3 kHz".
        if (a >= 999.5f)
        {
            float khz = a / 1000f;
            return neg + khz.ToString(khz < 10 ? "0.##" : "0.#", Inv) + " kHz";
        }
        // Precision narrows as the value grows: 3.456 → "3.46 Hz", 44.44 → "44.4 Hz", 440 → "440
        // Hz".
        string f = a < 10 ? "0.##" : a < 100 ? "0.#" : "0";
        return neg + a.ToString(f, Inv) + " Hz";
    }

    public static string Db(float db, bool signed = false)
    {
        if (float.IsNegativeInfinity(db) || db <= SilenceDb)
            return "-inf dB";
        // Trim runs before Sign, so -0.04 becomes "0 dB" rather than "-0 dB", and Sign adds no +
        // to it.
        return Sign(Trim(db.ToString("0.#", Inv)), db, signed) + " dB";
    }

    public static string Percent(float fraction, bool signed = false)
    {
        // Fractions are shown ×100: 0.055 → "5.5%", 0.5 → "50%".
        float p = fraction * 100f;
        string f = Math.Abs(p) < 10 ? "0.#" : "0";
        return Sign(Trim(p.ToString(f, Inv)), p, signed) + "%";
    }

    public static string Time(float seconds)
    {
        float a = Math.Abs(seconds);
        string neg = seconds < 0 ? "-" : "";
        // 0.9996 s shows as "1 s" rather than "999.6 ms", so the s form starts where ms would
        // round up to 1000.
        if (a >= 0.9995f)
            return neg + a.ToString(a < 10 ? "0.##" : "0.#", Inv) + " s";
        float ms = a * 1000f;
        if (ms < 0.005f)
            return "0 ms";
        // e.g. 0.01234 s → 12.34 ms → "12.3 ms".
        string f = ms < 10 ? "0.##" : ms < 100 ? "0.#" : "0";
        return neg + ms.ToString(f, Inv) + " ms";
    }

    /// <summary>
    /// e.g. 4 → "4 : 1", 2.4 → "2.4 : 1".
    /// </summary>
    public static string Ratio(float ratio)
        => Trim(ratio.ToString(ratio < 10 ? "0.#" : "0", Inv)) + " : 1";

    public static string Semitones(float semitones)
        => Sign(Trim(semitones.ToString("0.##", Inv)), semitones, signed: true) + " st";

    public static string Cents(float cents)
        => Sign(Trim(cents.ToString("0.#", Inv)), cents, signed: true) + " ct";

    /// <summary>
    /// Index 0 is C, so a MIDI number modulo 12 picks the name.
    /// </summary>
    private static readonly string[] NoteNames = new[] { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

    /// <summary>MIDI-style note label: 69 is A4.</summary>
    public static string NoteName(float midi)
    {
        // Rounding to the nearest note keeps cents within ±50: 60.3 → "C4+30c", 60.7 → note 61 and
        // -30 → "C#4-30c". 69 gives A (69 % 12 = 9) in octave 69 / 12 - 1 = 4.
        midi = Math.Clamp(midi, 0f, 127f);
        int whole = (int)Math.Round(midi);
        int cents = (int)Math.Round((midi - whole) * 100f);
        string name = NoteNames[whole % 12] + (whole / 12 - 1).ToString(Inv);
        return cents == 0 ? name : name + (cents > 0 ? "+" : "") + cents.ToString(Inv) + "c";
    }

    /// <summary>A length in beats as a musical fraction of a bar, e.g. 0.25 → 1/16.</summary>
    public static string Division(float beats, int beatsPerBar = 4)
    {
        if (beats <= 0)
            return "0";
        if (beatsPerBar <= 0)
            beatsPerBar = 4;
        double bars = beats / beatsPerBar;
        // Whole bars are caught first: 8 beats in 4/4 → "2 bars". 6 beats is 1.5 bars and falls
        // through.
        if (bars >= 1 && Near(bars, Math.Round(bars)))
        {
            long n = (long)Math.Round(bars);
            return n == 1 ? "1 bar" : n + " bars";
        }
        // Note values are measured against a 4-beat whole note, whatever the meter. d=16 gives
        // 0.25 beats → "1/16", 0.75 beats matches dotted d=8 → "1/8.", and 1/3 beat matches
        // triplet d=8 → "1/8t".
        for (int d = 1; d <= 128; d *= 2)
        {
            double straight = 4.0 / d;
            if (Near(beats, straight)) return "1/" + d;
            if (Near(beats, straight * 1.5)) return "1/" + d + ".";
            if (Near(beats, straight * 2.0 / 3.0)) return "1/" + d + "t";
        }
        // Lengths matching no division print as beats, e.g. 0.3 → "0.3 beats".
        return beats.ToString("0.##", Inv) + (Near(beats, 1) ? " beat" : " beats");
    }

    /// <summary>Parses a typed field back into base units. Accepts unit labels, magnitude words and
    /// bare numbers, which are read as the unit in question. <paramref name="current"/> lets a bare
    /// Time value keep its reading: 2500 means ms when the field already shows ms, 2.5 s when it shows s.</summary>
    public static bool TryParse(string text, ValueUnit unit, out float value, float? current = null)
    {
        value = 0;
        string s = Normalise(text);
        if (s.Length == 0)
            return false;
        switch (unit)
        {
            case ValueUnit.Hertz:
                return TryParseHz(s, out value);
            case ValueUnit.Decibels:
                return TryParseDb(s, out value);
            case ValueUnit.Percent:
                return TryParsePercent(s, out value);
            case ValueUnit.Seconds:
                // A bare number counts as seconds only when the current value is at least 1 s.
                // Otherwise, including when no current value is passed, it counts as ms, so "250"
                // → 0.25 s.
                return TryParseTime(s, bareIsSeconds: current is >= 1f, out value);
            case ValueUnit.Milliseconds:
            {
                // The value is held in ms, but the field shows seconds from 1000 ms up. With
                // current 1500, "2.5" is read as 2.5 s, and the multiplication turns it back into
                // 2500 ms.
                bool convert = current is >= 1000f;
                if (!TryParseTime(s, convert, out float convSec))
                    return false;
                value = convSec * 1000f;
                return true;
            }
            case ValueUnit.Ratio:
                return TryParseRatio(s, out value);
            case ValueUnit.Semitones:
                return TryNumberWithSuffix(s, out value, "semitones", "semitone", "semis", "semi", "st");
            case ValueUnit.Cents:
                return TryNumberWithSuffix(s, out value, "cents", "cent", "ct", "c");
            case ValueUnit.Note:
                return TryParseNote(s, out value);
            case ValueUnit.Division:
                return TryParseDivision(s, out value);
            case ValueUnit.Degrees:
                return TryNumberWithSuffix(s, out value, "degrees", "degree", "deg", "°");
            default:
                return TryParsePlain(s, out value);
        }
    }

    /// <summary>A bare number: digits with an optional sign, one decimal point and an optional
    /// exponent. No thousands separators, and no enumeration markers — "1,2,3" is three targets,
    /// not one number, so it must fail here instead of parsing as 123.</summary>
    public static bool TryParseNumber(string text, out float value)
    {
        // The character filter rejects spaces, letters other than e/E, and words such as "inf".
        // Since Normalise turns commas into points, "1,5" reads as 1.5, while "1,2,3" becomes
        // "1.2.3" and fails in float.TryParse.
        value = 0;
        string s = Normalise(text);
        if (s.Length == 0)
            return false;
        foreach (char c in s)
            if (!char.IsDigit(c) && c != '+' && c != '-' && c != '.' && c != 'e' && c != 'E')
                return false;
        // A value outside float range such as "1e40" is rejected, so callers never get infinity
        // from here.
        if (!float.TryParse(s, NumberStyles.Float, Inv, out value) || float.IsNaN(value) || float.IsInfinity(value))
        {
            value = 0;
            return false;
        }
        return true;
    }

    /// <summary>A note name for MIDI input: letter, optional # or b, octave, optional
    /// cents. C-1 is 0. Not case sensitive, "-" for a negative octave. Without "#" or "b" the
    /// octave follows the letter directly, so "Ab1" is A♭1 and "A1b" is not a note.</summary>
    public static bool TryParseNoteName(string text, out float midi)
    {
        midi = 0;
        // Spaces are removed so "C# 4" parses like "C#4".
        string s = Normalise(text).Replace(" ", "", StringComparison.Ordinal);
        if (s.Length < 2)
            return false;
        int semis = char.ToUpperInvariant(s[0]) switch
        {
            'C' => 0,
            'D' => 2,
            'E' => 4,
            'F' => 5,
            'G' => 7,
            'A' => 9,
            'B' => 11,
            _ => -1
        };
        if (semis < 0)
            return false;
        int i = 1;
        int accidental = 0;
        // Accidentals add up: "C##4" is D4. Only lower-case b counts as a flat, so "bb3" is B♭3 =
        // 58.
        while (i < s.Length && (s[i] == '#' || s[i] == '♯' || s[i] == 'b' || s[i] == '♭'))
        {
            accidental += s[i] == '#' || s[i] == '♯' ? 1 : -1;
            i++;
        }
        int octaveStart = i;
        // A '-' directly before the digits makes the octave negative: "C-1" → 0.
        if (i < s.Length && s[i] == '-')
            i++;
        int digitsStart = i;
        while (i < s.Length && char.IsDigit(s[i]))
            i++;
        // At least one octave digit is required, so "C" or "C-" fails.
        if (i == digitsStart || !int.TryParse(s.AsSpan(octaveStart, i - octaveStart), NumberStyles.AllowLeadingSign, Inv, out int octave))
            return false;
        float cents = 0;
        // Any trailing text must be signed cents, e.g. "A4+25c" → 69.25, while "A4x" fails.
        if (i < s.Length)
        {
            string rest = s.Substring(i);
            if (!rest.StartsWith('+') && !rest.StartsWith('-'))
                return false;
            if (!TryNumberWithSuffix(rest, out cents, "cents", "cent", "ct", "c"))
                return false;
        }
        // "A4" → (4 + 1) × 12 + 9 = 69. There is no range clamp, so "C10" gives 132.
        midi = (octave + 1) * 12 + semis + accidental + cents / 100f;
        return true;
    }

    /// <summary>
    /// 12 MIDI notes per octave around A4: 880 Hz → 81 and 220 Hz → 57.
    /// </summary>
    public static float HzToMidi(float hz) => 69f + 12f * MathF.Log2(hz / 440f);
    public static float MidiToHz(float midi) => 440f * MathF.Pow(2f, (midi - 69f) / 12f);

    // ── per-unit parsers ───────────────────────────────────────────────────────

    private static bool TryParseHz(string s, out float hz)
    {
        string lower = s.ToLowerInvariant();
        // "khz" is stripped before "hz"; otherwise "2khz" would leave "2k", which fails as a
        // number. "2.5k" → 2500 Hz.
        if (TryStripSuffix(lower, out string rest, "khz", "k"))
        {
            bool ok = TryParseNumber(rest, out float k);
            hz = k * 1000f;
            return ok;
        }
        if (TryStripSuffix(lower, out rest, "hz"))
            return TryParseNumber(rest, out hz);
        if (TryParseNumber(lower, out hz))
            return true;
        // A note name parses as a frequency: "A4" → 440 Hz.
        if (TryParseNoteName(s, out float midi))
        {
            hz = MidiToHz(midi);
            return true;
        }
        return false;
    }

    private static bool TryParseDb(string s, out float db)
    {
        // The dB suffix is optional. Every infinity spelling, including unsigned "inf", gives
        // negative infinity, which Db shows as "-inf dB".
        TryStripSuffix(s.ToLowerInvariant(), out string rest, "db");
        if (rest is "-inf" or "-∞" or "inf" or "-infinity")
        {
            db = float.NegativeInfinity;
            return true;
        }
        return TryParseNumber(rest, out db);
    }

    private static bool TryParsePercent(string s, out float fraction)
    {
        fraction = 0;
        // The percent sign is optional: "50%" and "50" both give 0.5.
        TryStripSuffix(s.ToLowerInvariant(), out string rest, "%", "percent", "pct");
        if (!TryParseNumber(rest, out float p))
            return false;
        fraction = p / 100f;
        return true;
    }

    private static bool TryParseTime(string s, bool bareIsSeconds, out float seconds)
    {
        string lower = s.ToLowerInvariant();
        // The ms suffixes are tried before the s suffixes, since "250ms" also ends in "s" and
        // would leave "250m".
        if (TryStripSuffix(lower, out string rest, "milliseconds", "millisecond", "msec", "ms"))
        {
            bool ok = TryParseNumber(rest, out float ms);
            seconds = ms / 1000f;
            return ok;
        }
        if (TryStripSuffix(lower, out rest, "seconds", "second", "secs", "sec", "s"))
            return TryParseNumber(rest, out seconds);
        if (!TryParseNumber(lower, out float bare))
        {
            seconds = 0;
            return false;
        }
        seconds = bareIsSeconds ? bare : bare / 1000f;
        return true;
    }

    private static bool TryParseRatio(string s, out float ratio)
    {
        ratio = 0;
        // "4:1" → 4, "3:2" → 1.5, and a bare "4" → 4. Zero or negative results fail.
        string t = s.Replace(" ", "", StringComparison.Ordinal);
        int colon = t.IndexOf(':');
        if (colon < 0)
            return TryParseNumber(t, out ratio) && ratio > 0;
        if (!TryParseNumber(t.Substring(0, colon), out float num) || !TryParseNumber(t.Substring(colon + 1), out float den) || den <= 0)
            return false;
        ratio = num / den;
        return ratio > 0;
    }

    private static bool TryParseNote(string s, out float midi)
    {
        if (TryParseNoteName(s, out midi))
            return true;
        string lower = s.ToLowerInvariant();
        // A frequency counts only with an explicit "hz" or "k" suffix, so "440hz" → 69 while a
        // bare "60" stays MIDI 60.
        if (TryParseHz(lower, out float hz) && (lower.EndsWith("hz", StringComparison.Ordinal) || lower.EndsWith('k')))
        {
            if (hz <= 0)
                return false;
            midi = HzToMidi(hz);
            return true;
        }
        return TryParseNumber(lower, out midi);
    }

    /// <summary>Musical divisions of a bar: "1/8", "2 bars", "1/8 dotted", "1/16t".</summary>
    private static bool TryParseDivision(string s, out float beats)
    {
        beats = 0;
        string lower = s.ToLowerInvariant();
        if (TryStripSuffix(lower, out string rest, "bars", "bar"))
        {
            if (!TryParseNumber(rest, out float bars) || bars <= 0)
                return false;
            // A bar is always taken as 4 beats here, matching the 4/4 default of Division.
            beats = bars * 4f;
            return true;
        }
        if (TryStripSuffix(lower, out rest, "beats", "beat"))
            return TryParseNumber(rest, out beats) && beats > 0;
        double scale = 1;
        string body = lower.Replace(" ", "", StringComparison.Ordinal);
        // The long words come before "d" and "t", since "dotted" ends in "d" and "triplet" ends in
        // "t". "1/8d" and "1/8." both mean dotted.
        if (TryStripSuffix(body, out string trimmed, "dotted", ".", "d"))
        {
            scale = 1.5;
            body = trimmed;
        }
        else if (TryStripSuffix(body, out trimmed, "triplet", "trip", "t"))
        {
            scale = 2.0 / 3.0;
            body = trimmed;
        }
        int slash = body.IndexOf('/');
        if (slash <= 0 || !TryParseNumber(body.Substring(0, slash), out float num) || !TryParseNumber(body.Substring(slash + 1), out float den) || num <= 0 || den <= 0)
            return false;
        // "1/8." → 4 × 1 / 8 × 1.5 = 0.75 beats, and "1/16t" → 4 / 16 × 2/3 ≈ 0.167. A leading '/'
        // (slash index 0) is rejected above.
        beats = (float)(4.0 * num / den * scale);
        return true;
    }

    private static bool TryParsePlain(string s, out float value)
    {
        string lower = s.ToLowerInvariant();
        // Plain values typed with % become fractions: "50%" → 0.5.
        if (TryStripSuffix(lower, out string rest, "%"))
        {
            bool ok = TryParseNumber(rest, out float p);
            value = p / 100f;
            return ok;
        }
        return TryParseNumber(lower, out value);
    }

    private static string Normalise(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return "";
        // e.g. " −3,5 " becomes "-3.5".
        return text.Trim().Replace('−', '-').Replace('–', '-').Replace(',', '.');
    }

    private static bool TryNumberWithSuffix(string s, out float value, params string[] suffixes)
    {
        // The suffix is optional, so an unsuffixed number also parses.
        TryStripSuffix(s.ToLowerInvariant(), out string rest, suffixes);
        return TryParseNumber(rest, out value);
    }

    private static bool TryStripSuffix(string s, out string rest, params string[] suffixes)
    {
        foreach (string suffix in suffixes)
        {
            // A suffix is stripped only when a number precedes it, so "ms" alone stays unchanged
            // and then fails. The first match wins, so a suffix that ends another listed suffix
            // must come after it ("ct" before "c").
            if (s.Length > suffix.Length && s.EndsWith(suffix, StringComparison.Ordinal))
            {
                // TrimEnd drops the space between number and unit, as in "250 ms".
                rest = s.Substring(0, s.Length - suffix.Length).TrimEnd();
                return true;
            }
        }
        rest = s;
        return false;
    }

    private static string Sign(string text, float value, bool signed)
        => signed && value > 0 && !IsZero(text) ? "+" + text : text;

    /// <summary>
    /// Removes the minus from rounded zeros such as "-0" or "-0.0".
    /// </summary>
    private static string Trim(string text)
        => text.StartsWith("-", StringComparison.Ordinal) && IsZero(text) ? text.Substring(1) : text;

    /// <summary>True when the number carries no non-zero digit, so "-0.0" never shows as negative.</summary>
    private static bool IsZero(string text)
    {
        foreach (char c in text)
            if (c is >= '1' and <= '9')
                return false;
        return true;
    }

    /// <summary>
    /// Beats within 0.0001 count as equal, which absorbs float error such as 1/3 beat for a
    /// triplet.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) < 0.0001;
}
