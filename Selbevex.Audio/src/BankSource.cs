/*
 * Turns the song's wave-bank entries into stereo 16-bit buffers for the graphs. TryGetBuffer
 * checks the slot and keys the renderer's shared bank cache by the entry's byte array. It decodes
 * only when that key is not cached yet. TryGetSample splits the cached buffer into separate left
 * and right arrays. Decode reads raw PCM as interleaved little-endian stereo frames, or WavPack
 * through its decoder.
 */
using System.Buffers.Binary;
using Selbevex.Audio.WavPack;

namespace Selbevex.Audio;

public sealed partial class NaiveSongRenderer
{
    /// <summary>
    /// The song's wave bank as the graphs' sample source: each entry's embedded PCM (interleaved 16-bit stereo,
    /// or WavPack) decoded once into the renderer's bank cache, shared with its lanes.
    /// </summary>
    private sealed class BankSource(NaiveSongRenderer renderer) : IWaveBankSampleSource
    {
        /// <summary>
        /// On failure both arrays are empty, and sampleRate keeps whatever TryGetBuffer set before
        /// it gave up.
        /// </summary>
        public bool TryGetSample(int slot, out short[] left, out short[] right, out int sampleRate)
        {
            if (TryGetBuffer(slot, out var audio, out sampleRate))
            {
                (left, right) = audio.ToArrays();
                return true;
            }
            left = right = Array.Empty<short>();
            return false;
        }

        public bool TryGetBuffer(int slot, out PcmBuffer audio, out int sampleRate)
        {
            audio = PcmBuffer.Empty;
            // An out-of-range slot reports the renderer's own rate.
            sampleRate = renderer._sampleRate;
            var entries = renderer._song.WaveBank.Entries;
            // The unsigned cast rejects negative slots and slots past the end in one comparison.
            if ((uint)slot >= (uint)entries.Count) return false;
            var entry = entries[slot];
            sampleRate = entry.SampleRate;
            // The array itself is the cache key, so entries sharing one array share one decoded
            // buffer; raw PCM is used when both fields are set.
            object? key = (object?)entry.Pcm ?? entry.PcmWv;
            if (key is null) return false;
            audio = renderer._embeddedBank.GetOrAdd(key, _ => Decode(entry.Pcm, entry.PcmWv));
            // A buffer that decodes to zero frames still stays in the cache but reports failure.
            return audio.Frames > 0;
        }

        private static PcmBuffer Decode(byte[]? pcm, byte[]? wavPack)
        {
            if (pcm is not null)
            {
                // Each frame is four bytes, two per channel; a trailing partial frame is dropped,
                // so 10 bytes give 2 frames.
                var frames = pcm.Length / 4;
                var (l, r) = (new short[frames], new short[frames]);
                for (int i = 0; i < frames; i++)
                {
                    l[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 4));
                    r[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 4 + 2));
                }
                return PcmBuffer.Create(l, r, PcmStore.Bank);
            }
            var decoder = new WavPackDecoder(wavPack!);
            // Holds two bytes per sample per channel, so each frame is Channels * 2 bytes wide.
            var bytes = new byte[decoder.SampleCount * decoder.Channels * 2];
            decoder.GetSamples(bytes, 0, decoder.SampleCount);
            var (left, right) = (new short[decoder.SampleCount], new short[decoder.SampleCount]);
            for (int i = 0; i < decoder.SampleCount; i++)
            {
                left[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(i * decoder.Channels * 2));
                // Mono copies its left sample to the right; with more than two channels only the
                // first two are read.
                right[i] = decoder.Channels > 1 ? BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(i * decoder.Channels * 2 + 2)) : left[i];
            }
            return PcmBuffer.Create(left, right, PcmStore.Bank);
        }
    }
}
