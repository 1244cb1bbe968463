/*
 * Round-trips stereo 16-bit audio through FlacEncoder and through PcmBlockCodec's FLAC file,
 * decoding with FlacDecoder and comparing the samples. It also walks each frame of a block-codec
 * file, checking the 48 kHz rate code, the header CRC-8 and the whole-frame CRC-16 with an
 * MSB-first CRC computed in the test.
 */
using Selbevex.Audio;

namespace Selbevex.Tests.Audio;

public class FlacTests
{
    private static void DecodesTo(byte[] flac, short[] left, short[] right, int rate)
    {
        var decoded = FlacDecoder.Decode(flac);
        Assert.Equal((rate, 2, 16), (decoded.SampleRate, decoded.Channels, decoded.BitsPerSample));
        // Decoded samples are floats scaled by 1/32768; scaling back and rounding must give the
        // exact input.
        Assert.Equal(left, decoded.Samples[0].Select(v => (short)Math.Round(v * 32768)).ToArray());
        Assert.Equal(right, decoded.Samples[1].Select(v => (short)Math.Round(v * 32768)).ToArray());
    }

    [Fact]
    public void Flac_export_decodes_back_to_the_same_samples()
    {
        // Two full blocks and a short last one; a silent stretch gives constant subframes too.
        var left = Signals.Pcm(9000, 1);
        var right = Signals.Pcm(9000, 2);
        // Zeroes 500 left samples from frame 4,096, giving a silent stretch.
        Array.Clear(left, 4096, 500);
        DecodesTo(FlacEncoder.EncodeStereo16(left, right, 48000, "Title", "Artist"), left, right, 48000);
        DecodesTo(PcmBlockCodec.ToFlacFile(left, right, 48000), left, right, 48000);
    }

    /// <summary>
    /// MSB-first CRC with zero start and no reflection. Running it over data that ends in its own
    /// stored CRC gives 0, which is how the checks below use it.
    /// </summary>
    private static int Crc(byte[] data, int from, int to, int bits, int poly)
    {
        int crc = 0, top = 1 << (bits - 1), mask = (1 << bits) - 1;
        for (int i = from; i < to; i++)
        {
            crc ^= data[i] << (bits - 8);
            for (int b = 0; b < 8; b++) crc = ((crc & top) != 0 ? (crc << 1) ^ poly : crc << 1) & mask;
        }
        return crc;
    }

    [Fact]
    public void Block_codec_flac_file_carries_the_frame_checksums_and_rate_a_decoder_checks()
    {
        var left = Signals.Pcm(5000, 3);
        var right = Signals.Pcm(5000, 4);
        var flac = PcmBlockCodec.ToFlacFile(left, right, 48000);
        var decoder = PcmBlockCodec.Decoder.ForThisThread;
        var l = new short[PcmBlockCodec.BlockFrames];
        var r = new short[PcmBlockCodec.BlockFrames];
        // "fLaC", one block header and the 34-byte STREAMINFO come before the first frame.
        int start = 42, frames = 0;
        while (start < flac.Length)
        {
            int n = decoder.DecodeFrame(flac, start, l, r);
            int end = decoder.Position;
            // Byte 4 begins the UTF-8-style coded frame number; its lead byte sets the length at
            // 1, 2 or 3 bytes.
            int lead = flac[start + 4];
            // Four fixed header bytes plus the frame number, plus 2 bytes of explicit block size
            // when the frame is shorter than a full block.
            int header = 4 + (lead < 0x80 ? 1 : lead < 0xE0 ? 2 : 3) + (n == PcmBlockCodec.BlockFrames ? 0 : 2);
            Assert.Equal(10, flac[start + 2] & 0x0F); // the rate code of 48 kHz
            // The CRC-8 (polynomial 0x07) covers the header and its own trailing byte.
            Assert.Equal(0, Crc(flac, start, start + header + 1, 8, 0x07));
            // The CRC-16 (polynomial 0x8005) runs from the frame start through the two CRC bytes
            // that end it.
            Assert.Equal(0, Crc(flac, start, end, 16, 0x8005));
            start = end;
            frames++;
        }
        // The 5,000 frames come out as two frames: a full block and a shorter one.
        Assert.Equal(2, frames);
    }
}
