/*
 * Decodes WavPack audio into separate left and right byte buffers. The decoder fills one
 * interleaved buffer of two bytes per sample per channel, and GetAudioData splits it per channel.
 * Mono input is copied into both outputs.
 */
using Selbevex.Audio.WavPack;
using Selbevex.Legacy.Audio;

namespace Selbevex.Legacy.WavPack
{
    public class WavePackDecoder : ILegacyAudioDecoder
    {
        public List<string> SupportedExtensions()
        {
            var extensions = new List<string> { "wv" };
            return extensions;
        }
        public bool CanDecode(string extension)
        {
            // Compares the text after the last '.' without regard to case, so "loop.WV" and "wv"
            // both match.
            return SupportedExtensions().Any(x => x.ToLower() == extension.Split('.').Last().ToLower());
        }

        public (byte[] left, byte[] right) Decode(Stream data)
        {
            using (var stream = new MemoryStream())
            {
                // The whole input is buffered because the decoder is built from a byte array.
                data.CopyTo(stream);
                return DecodeAudio(stream.ToArray());
            }
        }

        public (byte[] left, byte[] right) DecodeAudio(byte[] rawData)
        {
            var decoder = new WavPackDecoder(rawData);
            // Two bytes per sample per channel: 1000 stereo samples need 4000 bytes.
            byte[] wav = new byte[(decoder.SampleCount * 2) * decoder.Channels];
            decoder.GetSamples(wav, 0, decoder.SampleCount);

            var data = WavePackDecoder.GetAudioData(wav, decoder.Channels);
            return (data.LeftBytes, data.RightBytes);
        }

        public static WavData GetAudioData(byte[] wav, int channels)
        {
            // Counts two-byte units, halved for stereo. A 4000-byte stereo buffer gives 1000
            // samples and 2000-byte output buffers.
            int sample_count = wav.Length / 2;
            if (channels == 2)
                sample_count /= 2;
            byte[] leftSampleWavBuffer = new byte[sample_count * 2];
            byte[] rightSampleWavBuffer = new byte[sample_count * 2];
            if (channels == 1)
            {
                // Mono fills both outputs with the same samples, so callers always get a left and
                // right pair of equal length.
                System.Array.Copy(wav, leftSampleWavBuffer, leftSampleWavBuffer.Length);
                System.Array.Copy(wav, rightSampleWavBuffer, rightSampleWavBuffer.Length);
            }
            else
            {
                for (int i = 0; i < sample_count; i++)
                {
                    // For stereo, sample i starts at byte 4i: the first two bytes go left and the
                    // next two go right. For i = 3, bytes 12 and 13 go left and 14 and 15 go
                    // right.
                    int ii = i * 2;
                    int s = ii * channels;
                    leftSampleWavBuffer[ii] = wav[s + 0];
                    leftSampleWavBuffer[ii + 1] = wav[s + 1];
                    rightSampleWavBuffer[ii] = wav[s + 2];
                    rightSampleWavBuffer[ii + 1] = wav[s + 3];
                }
            }
            return new WavData
            {
                Channels = channels,
                Samples = sample_count,
                LeftBytes = leftSampleWavBuffer,
                RightBytes = rightSampleWavBuffer
            };
        }

        public class WavData
        {
            public int Channels { get; set; }
            public int Samples { get; set; }
            public byte[]? LeftBytes { get; set; }
            public byte[]? RightBytes { get; set; }
        }
    }
}
