namespace Selbevex.Audio;

/// <summary>
/// A numbered set of 16-bit stereo samples that wave-bank players read from.
/// </summary>
public interface IWaveBankSampleSource
{
    /// <summary>On false the slot holds no sample and the outputs are not to be used.</summary>
    bool TryGetSample(int slot, out short[] left, out short[] right, out int sampleRate);

    /// <summary>The slot's sample as a buffer; by default the arrays <see cref="TryGetSample"/> gives.</summary>
    bool TryGetBuffer(int slot, out PcmBuffer audio, out int sampleRate)
    {
        var found = TryGetSample(slot, out var left, out var right, out sampleRate);
        audio = found ? PcmBuffer.FromArrays(left, right) : PcmBuffer.Empty;
        return found;
    }
}
