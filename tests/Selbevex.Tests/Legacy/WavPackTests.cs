/*
 * Round-trips tone-plus-noise loops through WavPackEncoder and the legacy WavePackDecoder,
 * lossless and hybrid, mono and stereo, then checks that WavPackDecoder refuses a flipped bit or a
 * cut stream.
 */
using Selbevex.Audio.WavPack;
using Selbevex.Legacy.WavPack;

namespace Selbevex.Tests.Legacy;

public class WavPackTests
{
    /// <summary>A tone with a little noise, 5000 frames, so 2048-frame blocks make three blocks.</summary>
    static short[] Tone(double gain, int seed)
    {
        var random = new Random(seed);
        // A fixed seed makes the noise the same on every run.
        return Enumerable.Range(0, 5000).Select(i => (short)(gain * Math.Sin(i * 0.05) + random.Next(-40, 40))).ToArray();
    }

    static short[] Shorts(byte[] pcm) => Enumerable.Range(0, pcm.Length / 2).Select(i => BitConverter.ToInt16(pcm, i * 2)).ToArray();

    [Fact]
    public void Encoded_loops_decode_to_the_same_samples_mono_and_stereo_lossless_and_hybrid()
    {
        short[] left = Tone(12000, 1), right = Tone(-9000, 2);
        var decoder = new WavePackDecoder();
        // 0 is lossless and must match exactly; TwinBitrate is hybrid and must stay within ±600
        // per sample.
        foreach (int bitrate in new[] { 0, WavPackEncoder.TwinBitrate })
        {
            // A null second channel encodes mono, and the decoder gives the left samples on both
            // sides.
            foreach (short[] second in new[] { null, right })
            {
                byte[] encoded = WavPackEncoder.Encode(left, second, 44100, 2048, bitrate);
                var (l, r) = decoder.Decode(new MemoryStream(encoded));
                short[] gotLeft = Shorts(l), gotRight = Shorts(r);
                short[] wantRight = second ?? left;
                if (bitrate == 0)
                {
                    Assert.Equal(left, gotLeft);
                    Assert.Equal(wantRight, gotRight);
                }
                else
                {
                    // Each block's CRC covers the lossy values, so a decode that passes it is the stream's own.
                    Assert.Equal(left.Length, gotLeft.Length);
                    Assert.All(left.Zip(gotLeft).Concat(wantRight.Zip(gotRight)), p => Assert.InRange(p.First - p.Second, -600, 600));
                    // The hybrid output is smaller than a default encode of the same input.
                    Assert.True(encoded.Length < WavPackEncoder.Encode(left, second).Length);
                }
            }
        }
        // The extension check ignores case.
        Assert.True(decoder.CanDecode("a/00_Foo.WV"));
    }

    [Fact]
    public void A_damaged_stream_is_refused()
    {
        byte[] encoded = WavPackEncoder.Encode(Tone(12000, 1), Tone(5000, 2), 44100, 2048);
        // One flipped bit inside the data makes the constructor throw.
        encoded[300] ^= 0x10;
        Assert.Throws<InvalidDataException>(() => new WavPackDecoder(encoded));
        // Dropping the last 40 bytes is refused too.
        Assert.Throws<InvalidDataException>(() => new WavPackDecoder(encoded[..(encoded.Length - 40)]));
    }
}
