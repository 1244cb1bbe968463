namespace Selbevex.Legacy.Audio;

/// <summary>
/// A decoder of one kind of loop file found in legacy packs, giving 16-bit little-endian PCM, one
/// buffer per stereo side.
/// </summary>
public interface ILegacyAudioDecoder
{
    /// <summary>The file extensions it reads, without the dot.</summary>
    List<string> SupportedExtensions();

    /// <summary>Whether it reads this extension; a file name or path is compared by the text after
    /// its last dot.</summary>
    bool CanDecode(string extension);

    (byte[] left, byte[] right) Decode(Stream data);
}
