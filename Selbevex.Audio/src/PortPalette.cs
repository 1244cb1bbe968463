using System.Globalization;

using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The family palette for module ports: what a red, blue, or green wire means at a glance.
///
/// This states the shared vocabulary once, from the port's kind, rate, id and direction:
/// audio is green, drive red, frequency amber, time blue, control violet, level teal,
/// gates magenta, choices slate, content cream. A device's explicit colour on a port still
/// wins, so a device can depart where it means something by it.
///
/// Direction sets the shade of the dot: an output is the same hue lifted toward white,
/// see <see cref="Lift"/>.
///
/// Pure and static on purpose, so a wire and the node it leaves are the same colour in
/// every view that draws them.
/// </summary>
public static class PortPalette
{
    // Each hue sits a touch to one side of the rainbow so none reads as a primary.
    public const string Audio = "#5fd48a";
    public const string Drive = "#e8564f";
    public const string Frequency = "#f0a83c";
    public const string Time = "#5aa9f0";
    public const string Control = "#a978f0";
    public const string Level = "#35d6c4";
    public const string Gate = "#f06a9a";
    public const string Choice = "#8b95ad";
    public const string Content = "#f2e8c4";
    public const string Unknown = "#7e8fa6";

    // How far an output's hue steps toward white (0 leaves it, 1 is white). Light enough
    // that every output still reads as its family, firm enough that an output never sits
    // lost against the node body behind it.
    private const float LiftToward = 0.34f;

    /// The port's colour. <paramref name="port"/> may be null (a port whose descriptor is
    /// missing), in which case the neutral unknown colour comes back.
    public static string For(PortDescriptor? port)
    {
        // A port whose descriptor is missing gets the neutral colour.
        if (port is null)
        {
            return Unknown;
        }

        // The device's own word, if it has one. An explicit colour travels on the
        // descriptor, so it wins in every view.
        if (!string.IsNullOrWhiteSpace(port.Color))
        {
            // Safe to dereference here: the check above has already ruled out null and blank.
            return port.Color!;
        }

        // Content is checked before rate, so a content port stays cream whatever its rate.
        if (port.Kind == PortKind.Content)
        {
            return Content;
        }

        // Audio rate beats every name rule, so an audio-rate port with "drive" in its id is still
        // green.
        if (port.Rate == PortRate.Audio)
        {
            return Audio;
        }

        // The name groups run in order, and the first substring hit wins. "saturate" is Drive
        // before Time's "rate" is reached, and "feedback_delay" is Time before Level's "feedback".
        // Reordering the groups recolours ports. A null id matches nothing and falls through.
        var id = port.Id ?? string.Empty;
        if (Names(id, "drive", "distort", "crush", "fold", "saturat", "grit", "bits"))
        {
            return Drive;
        }

        if (Names(id, "cutoff", "freq", "resonance", "tone", "vowel", "formant", "band"))
        {
            return Frequency;
        }

        if (Names(id, "pitch", "coarse", "fine", "detune", "semis", "transpose", "glide",
                "rate", "time", "attack", "decay", "sustain", "release", "delay", "division",
                "speed", "beats", "seconds", "samples"))
        {
            return Time;
        }

        // Depth, amount, warp, index, morph and the rest of the "how much" pins: a
        // modulation amount is the same kind of thing wherever it appears.
        if (Names(id, "depth", "amount", "macro", "index", "select", "warp", "position", "morph"))
        {
            return Control;
        }

        // Gain staging: levels, mixes, wetness, widths.
        if (Names(id, "level", "gain", "mix", "volume", "makeup", "feedback", "send", "pan", "width", "spread"))
        {
            return Level;
        }

        // Only inputs reach the kind switch. An unmatched output is always Control, never Gate or
        // Choice.
        if (port.Direction == PortDirection.Output)
        {
            // Anything else an output offers is a changing number of some sort.
            return Control;
        }

        return port.Kind switch
        {
            PortKind.Gate => Gate,
            PortKind.Choice => Choice,
            PortKind.Pitch => Time,
            PortKind.Seconds => Time,
            PortKind.Level => Level,
            _ => Unknown
        };
    }

    /// The dot's fill.
    ///
    /// An output's dot shows the same hue lifted toward white, an input's dot is just
    /// <see cref="For"/>. The wire itself stays on plain <see cref="For"/>.
    public static string ForDot(PortDescriptor? port)
    {
        var hue = For(port);
        // Inputs and null ports keep the plain hue. Only outputs are lifted.
        return port is null || port.Direction != PortDirection.Output ? hue : Lift(hue);
    }

    /// The one shared treatment for an output: its own family hue stepped toward white.
    ///
    /// A colour that will not parse is treated as the neutral unknown colour rather than
    /// throwing: a readable wire is worth more than a dot that fails to draw.
    public static string Lift(string hex)
    {
        // The fallback is Unknown (#7e8fa6) with full alpha, packed as RGBA with red in the top
        // byte. Alpha is dropped from the result.
        var packed = ModuleUiMath.ParseColor(hex, 0x7E8FA6FF);
        var red = Step((byte)(packed >> 24));
        var green = Step((byte)(packed >> 16));
        var blue = Step((byte)(packed >> 8));
        return "#" + red.ToString("x2", CultureInfo.InvariantCulture)
            + green.ToString("x2", CultureInfo.InvariantCulture)
            + blue.ToString("x2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The cast truncates. With 0.34, channel 0 becomes 86 (86.7), 255 stays 255, and 0x5f (95)
    /// becomes 149 (149.4). Clamp keeps the value within a byte.
    /// </summary>
    private static byte Step(byte channel) =>
        (byte)Math.Clamp(channel + ((255 - channel) * LiftToward), 0f, 255f);

    /// <summary>
    /// Ordinal, case-insensitive substring match. An empty id matches no needle.
    /// </summary>
    private static bool Names(string id, params string[] needles)
    {
        foreach (var needle in needles)
        {
            if (id.Contains(needle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
