using System.Text;

namespace Selbevex.Audio;

/// <summary>
/// A SoundFont 2 file (the RIFF <c>sfbk</c> form) read into its presets, instruments and samples,
/// ready for the <c>gen.soundfont</c> player to voice.
/// </summary>
public sealed class SoundFontFile
{
    private SoundFontFile(MeltySynth.SoundFont font) => Font = font;

    /// <summary>The parsed font the player's synthesiser plays.</summary>
    internal MeltySynth.SoundFont Font { get; }

    /// <summary>Reads a SoundFont; anything not a whole RIFF <c>sfbk</c> form is refused with <see cref="InvalidDataException"/>.</summary>
    public static SoundFontFile Parse(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "sfbk")
            throw new InvalidDataException("Not a SoundFont 2 file.");
        try
        {
            return new SoundFontFile(new MeltySynth.SoundFont(new MemoryStream(data, writable: false)));
        }
        catch (Exception e) when (e is EndOfStreamException or ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            throw new InvalidDataException("A SoundFont chunk runs past its file.", e);
        }
    }
}
