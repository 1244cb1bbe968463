using Selbevex.Legacy.WavPack;

namespace Selbevex.Legacy.Audio;

/// <summary>
/// The loop-file decoders of legacy packs; a pack's files count as loops when one of these reads
/// them.
/// </summary>
public static class LegacyDecoderRegistry
{
    private static IReadOnlyList<ILegacyAudioDecoder> Decoders { get; } = [new WavePackDecoder()];

    /// <summary>True when a registered decoder reads the file's extension, e.g. "a/00_Foo.wv".</summary>
    public static bool IsSupportedExtension(string path)
        => Decoders.Any(decoder => decoder.CanDecode(path));
}
