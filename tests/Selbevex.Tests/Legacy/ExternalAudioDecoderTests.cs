/*
 * Builds small audio files in memory and checks that ExternalAudioDecoder reads each one to the
 * expected rate and float samples. The inputs are a hand-written WAV, FLAC and WavPack from the
 * project's encoders, silent MP3 frames, a hand-built AIFF, and float and 8-bit WAV. Unknown data
 * and an unsupported WAV format must give null. The WavPack decoder must accept the cross-channel
 * flag yet still refuse a negative term.
 */
using System.Buffers.Binary;
using System.Text;
using Selbevex.Audio;
using Selbevex.Audio.WavPack;
using Selbevex.Legacy.Audio;

namespace Selbevex.Tests.Legacy;

public class ExternalAudioDecoderTests
{
    /// <summary>
    /// A 3000-sample sine peaking at 20000; Right is Left negated and halved, so the two channels
    /// differ.
    /// </summary>
    static readonly short[] Left = Enumerable.Range(0, 3000).Select(i => (short)(20000 * Math.Sin(i * 0.03))).ToArray();
    static readonly short[] Right = Left.Select(s => (short)(-s / 2)).ToArray();

    /// <summary>A RIFF file: "fmt " then "data", with the given format tag, channels and width.</summary>
    static byte[] Wav(int format, int channels, int bits, int rate, byte[] data)
    {
        // Writes a 44-byte header: the RIFF size is 36 plus the data, the fmt chunk is 16 bytes,
        // and the byte rate and block align come from channels and bits.
        var w = new BinaryWriter(new MemoryStream());
        w.Write("RIFF"u8); w.Write(36 + data.Length); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)format); w.Write((short)channels); w.Write(rate); w.Write(rate * channels * bits / 8);
        w.Write((short)(channels * bits / 8)); w.Write((short)bits); w.Write("data"u8); w.Write(data.Length); w.Write(data);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    /// <summary>
    /// Each 16-bit sample must come out as exactly s / 32768.
    /// </summary>
    static void Same(short[] want, float[] got) => Assert.Equal(want.Select(s => s / 32768f), got);

    [Fact]
    public void A_wav_flac_wv_and_mp3_decode_to_their_samples()
    {
        // Interleaves left and right 16-bit samples in host byte order.
        byte[] pcm = Left.Zip(Right).SelectMany(p => BitConverter.GetBytes(p.First).Concat(BitConverter.GetBytes(p.Second))).ToArray();
        var inputs = new[]
        {
            // A title with no extension still decodes: the header names the format.
            ("Field recording", Wav(1, 2, 16, 48000, pcm), 48000),
            ("a.flac", FlacEncoder.EncodeStereo16(Left, Right, 44100), 44100),
            ("a.wv", WavPackEncoder.Encode(Left, Right, 22050), 22050),
        };
        foreach (var (name, bytes, rate) in inputs)
        {
            var audio = ExternalAudioDecoder.Decode(bytes, name);
            Assert.Equal(rate, audio.SampleRate);
            Same(Left, audio.Left);
            Same(Right, audio.Right);
        }

        // Ten silent MPEG-1 layer III mono frames (128 kbit/s, 44.1 kHz) of 1152 samples each.
        byte[] mp3 = new byte[10 * 417];
        // Writes the same header every 417 bytes, which is 144 × 128000 / 44100 rounded down with
        // no padding; the rest of each frame stays zero.
        for (int f = 0; f < 10; f++) new byte[] { 0xFF, 0xFB, 0x90, 0xC0 }.CopyTo(mp3, f * 417);
        var silence = ExternalAudioDecoder.Decode(mp3, "a.mp3");
        // Ten frames of 1152 samples give 11520.
        Assert.Equal((44100, 11520), (silence.SampleRate, silence.Left.Length));
        Assert.All(silence.Left.Concat(silence.Right), s => Assert.Equal(0f, s));

        Assert.Null(ExternalAudioDecoder.Decode(Encoding.ASCII.GetBytes("not audio at all"), "a.txt"));
        // Format tag 2 at 4 bits is refused with null, not with an exception.
        Assert.Null(ExternalAudioDecoder.Decode(Wav(2, 1, 4, 8000, [1, 2]), "adpcm.wav"));
    }

    [Fact]
    public void A_stereo_wv_flagged_for_cross_channel_terms_decodes_and_a_negative_term_is_still_refused()
    {
        // The standard encoder sets the cross-channel flag (0x20) on every stereo block, even when its terms are all positive.
        byte[] wv = WavPackEncoder.Encode(Left, Right, 44100);
        // Sets the flag in the first block header's flags field, which starts at byte 24.
        wv[24] |= 0x20;
        var audio = ExternalAudioDecoder.Decode(wv, "a.wv");
        Same(Left, audio!.Left);
        Same(Right, audio.Right);

        // The terms follow the header at byte 32 (id, size, then one byte each): the third, 2, becomes -2.
        wv[36] = (byte)((wv[36] & 0xE0) | 3);
        // Constructing the decoder directly throws, with a message that names the term.
        Assert.Equal("WavPack decorrelation term -2 is not read.", Assert.Throws<NotSupportedException>(() => new WavPackDecoder(wv)).Message);
    }

    [Fact]
    public void Aiff_float_and_8_bit_layouts_are_read()
    {
        // AIFF: big-endian 16-bit mono at 22050 Hz (80-bit rate: exponent 16383 + 14, mantissa 22050 << 49).
        byte[] ssnd = Left.SelectMany(s => new[] { (byte)(s >> 8), (byte)s }).ToArray();
        var aiff = new MemoryStream();
        void Be32(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); aiff.Write(b); }
        // The FORM size is 4 for "AIFF", 26 for the COMM chunk with its header, and 16 for the
        // SSND header with its offset and block size, plus the data.
        aiff.Write("FORM"u8); Be32(4 + 26 + 16 + ssnd.Length); aiff.Write("AIFFCOMM"u8); Be32(18);
        // One channel, the frame count, 16 bits, then the sign-and-exponent bytes of the rate.
        aiff.Write([0, 1]); Be32(Left.Length); aiff.Write([0, 16, 0x40, 0x0D]);
        // 22050 needs 15 bits, so the shift puts its top bit at bit 63, and exponent 14 scales it
        // back to 22050.
        var mantissa = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(mantissa, 22050UL << 49); aiff.Write(mantissa);
        aiff.Write("SSND"u8); Be32(8 + ssnd.Length); Be32(0); Be32(0); aiff.Write(ssnd);
        var fromAiff = ExternalAudioDecoder.Decode(aiff.ToArray(), "a.aif");
        Assert.Equal(22050, fromAiff.SampleRate);
        Same(Left, fromAiff.Left);
        // Mono input is copied into the right channel.
        Same(Left, fromAiff.Right);

        // Format tag 3 floats pass through unchanged.
        var floats = ExternalAudioDecoder.Decode(Wav(3, 1, 32, 8000, [.. BitConverter.GetBytes(0.25f), .. BitConverter.GetBytes(-1f)]), "f.wav");
        Assert.Equal(new[] { 0.25f, -1f }, floats.Left);
        // 8-bit data is unsigned around 128: 128 gives 0, 0 gives -1 and 192 gives 0.5.
        var bytes8 = ExternalAudioDecoder.Decode(Wav(1, 1, 8, 8000, [128, 0, 192]), "b.wav");
        Assert.Equal(new[] { 0f, -1f, 0.5f }, bytes8.Left);
    }
}
