/*
 * Decodes a FLAC byte stream into one float array per channel. Decode checks the marker, walks the
 * metadata blocks to take the rate, channel count, bit depth and total sample count from
 * STREAMINFO, then repeatedly finds a frame sync and passes one shared BitReader to Frame. Frame
 * parses the header and decodes one subframe per channel through Subframe, which calls Residual
 * for the predicted kinds, then undoes stereo decorrelation. The reader's byte and bit position is
 * the only shared state, so each step must consume its fields exactly, in stream order. Samples
 * are scaled as they are collected, then trimmed to the STREAMINFO count when that count is
 * nonzero.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selbevex.Audio;

/// <summary>
/// A small pure-C# FLAC decoder. It lets sample content ship as FLAC rather than
/// raw WAV.
///
/// It handles constant, verbatim, fixed-predictor and LPC subframes, Rice
/// residuals with escape partitions, wasted bits, and the three stereo
/// decorrelation modes. It does not check CRC-8 or CRC-16. Every value is read
/// with bounds checks, and a frame's channel count must match the stream's.
///
/// STREAMINFO gives the exact sample count, so the output is trimmed to it.
/// </summary>
public static class FlacDecoder
{
    /// <summary>One float array per channel, scaled to the ±1 range.</summary>
    public sealed record Result(int SampleRate, int Channels, int BitsPerSample, float[][] Samples);

    // Each sample is divided by 2^(bits-1), which puts it in [-1, 1).
    public static Result Decode(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Forty-two bytes is the smallest input that can hold the 4-byte marker, a 4-byte block
        // header and the 34-byte STREAMINFO body.
        if (data.Length < 42 || data[0] != 'f' || data[1] != 'L' || data[2] != 'a' || data[3] != 'C')
            throw new InvalidDataException("not a FLAC stream");

        int p = 4;
        int sampleRate = 0, channels = 0, bitsPerSample = 0;
        long totalSamples = 0;
        bool last;
        do
        {
            if (p + 4 > data.Length) throw new InvalidDataException("truncated metadata");
            // The high bit flags the last metadata block; after it the loop ends with p at the
            // first audio frame.
            last = (data[p] & 0x80) != 0;
            int type = data[p] & 0x7F;
            int len = (data[p + 1] << 16) | (data[p + 2] << 8) | data[p + 3];
            p += 4;
            if (p + len > data.Length) throw new InvalidDataException("truncated metadata block");
            if (type == 0) // STREAMINFO: 16b min/max block, 24b min/max frame, 44b rate/chan/bps/total
            {
                ulong q = 0;
                // Bytes 10 to 17 of the STREAMINFO body form one big-endian 64-bit value: 20 bits
                // of rate, 3 bits of channels minus one, 5 bits of depth minus one and 36 bits of
                // total samples. For 16-bit stereo the fields hold 1 and 15, giving 2 and 16.
                for (int i = 10; i < 18; i++) q = (q << 8) | data[p + i];
                sampleRate = (int)(q >> 44);
                channels = (int)((q >> 41) & 7) + 1;
                bitsPerSample = (int)((q >> 36) & 0x1F) + 1;
                // A total of zero means the count is unknown; then nothing is trimmed and the
                // lists start at 65536 capacity.
                totalSamples = (long)(q & 0xF_FFFF_FFFFUL);
            }
            p += len;
        } while (!last);

        // Both stay zero when no STREAMINFO block was seen.
        if (channels == 0 || bitsPerSample == 0) throw new InvalidDataException("no STREAMINFO");
        // Reject streams longer than 64M samples per channel.
        if (totalSamples > 64L * 1024 * 1024) throw new InvalidDataException("stream too long");

        var chans = new List<float>[channels];
        for (int c = 0; c < channels; c++)
            chans[c] = new List<float>(totalSamples > 0 ? (int)totalSamples : 65536);

        var r = new BitReader(data, p);
        // For 16 bits the scale is 1/32768, so -32768 maps to -1 and 32767 to just under 1.
        float scale = 1f / (1L << (bitsPerSample - 1));
        // A sync needs two bytes, so fewer left means no further frame; SeekSync failing also ends
        // decoding.
        while (r.BytesLeft > 2)
        {
            if (!r.SeekSync()) break;
            int[][] frame = Frame(r, sampleRate, bitsPerSample, channels);
            for (int c = 0; c < channels; c++)
                foreach (int v in frame[c]) chans[c].Add(v * scale);
            // The last frame can overshoot the count; the excess is removed when trimming below.
            if (totalSamples > 0 && chans[0].Count >= totalSamples) break; // stop at the last real sample
        }

        var trimmed = new float[channels][];
        for (int c = 0; c < channels; c++)
        {
            // Math.Min covers a stream whose frames ran out before the STREAMINFO count was
            // reached.
            int n = totalSamples > 0 ? (int)Math.Min(totalSamples, chans[c].Count) : chans[c].Count;
            trimmed[c] = chans[c].GetRange(0, n).ToArray();
        }
        return new(sampleRate, channels, bitsPerSample, trimmed);
    }

    // ---- frame + subframe decode ----------------------------------------------

    private static int[][] Frame(BitReader r, int streamRate, int streamBits, int streamChannels)
    {
        r.Read(14); // sync
        r.Read(1);  // reserved
        r.Read(1);  // blocking strategy
        int blockField = (int)r.Read(4);
        int rateField = (int)r.Read(4);
        int chanField = (int)r.Read(4);
        int bitsField = (int)r.Read(3);
        r.Read(1);  // reserved

        // UTF-8-coded frame number: skip the continuation bytes.
        uint lead = r.Read(8);
        // The lead byte gives the number of continuation bytes as in UTF-8; for example 0xE3 is
        // below 0xF0, so two more bytes are skipped.
        int contBytes = lead < 0x80 ? 0 : lead < 0xE0 ? 1 : lead < 0xF0 ? 2 : lead < 0xF8 ? 3 : lead < 0xFC ? 4 : lead < 0xFE ? 5 : 6;
        for (int i = 0; i < contBytes; i++) r.Read(8);

        int blockSize;
        switch (blockField)
        {
            case 0: throw new InvalidDataException("reserved block size");
            case 1: blockSize = 192; break;
            // Codes 6 and 7 store the block size minus one in 8 or 16 bits after the frame number.
            case 6: blockSize = (int)r.Read(8) + 1; break;
            case 7: blockSize = (int)r.Read(16) + 1; break;
            // Codes 2 to 5 give 576 doubled per step (3 gives 1152); codes 8 to 15 give 256
            // doubled per step (12 gives 4096).
            default: blockSize = blockField >= 2 && blockField <= 5 ? 576 << (blockField - 2) : 256 << (blockField - 8); break;
        }

        // Rate codes 12 to 14 carry extra header bytes, read here only to keep the reader in step.
        if (rateField == 12) r.Read(8);
        else if (rateField == 13 || rateField == 14) r.Read(16);

        int bits;
        switch (bitsField)
        {
            // Code 0 takes the stream's depth; code 3 falls through to the reserved case.
            case 0: bits = streamBits; break;
            case 1: bits = 8; break;
            case 2: bits = 12; break;
            case 4: bits = 16; break;
            case 5: bits = 20; break;
            case 6: bits = 24; break;
            case 7: bits = 32; break;
            default: throw new InvalidDataException("reserved sample size");
        }

        r.Read(8); // CRC-8, not checked

        // Codes 0 to 7 are one to eight independent channels; codes 8 and above give two.
        int channels = chanField < 8 ? chanField + 1 : 2; // 8/9/10 are the stereo modes
        var output = new int[channels][];
        for (int c = 0; c < channels; c++)
        {
            // The side channel carries one extra bit, because it holds a difference.
            int side = (chanField == 8 && c == 1) || (chanField == 9 && c == 0) || (chanField == 10 && c == 1) ? 1 : 0;
            output[c] = Subframe(r, blockSize, bits + side);
        }

        // Subframes end on any bit, so padding is skipped before the CRC-16.
        r.AlignToByte();
        r.Read(16); // CRC-16, not checked

        switch (chanField)
        {
            case 8: // left, side
                // Right equals left minus side; left 100 and side 30 give right 70.
                for (int i = 0; i < blockSize; i++) output[1][i] = output[0][i] - output[1][i];
                break;
            case 9: // side, right
                // Left equals side plus right.
                for (int i = 0; i < blockSize; i++) output[0][i] = output[1][i] + output[0][i];
                break;
            case 10:// mid, side
                for (int i = 0; i < blockSize; i++)
                {
                    // Mid was stored halved and its dropped low bit equals the side's low bit, so
                    // it is restored first. Mid 50 and side 21 give 101, then left (101+21)>>1 =
                    // 61 and right (101-21)>>1 = 40.
                    long mid = ((long)output[0][i] << 1) | (output[1][i] & 1);
                    long side_ = output[1][i];
                    output[0][i] = (int)((mid + side_) >> 1);
                    output[1][i] = (int)((mid - side_) >> 1);
                }
                break;
        }
        // Decode indexes its lists by the stream's count, so a frame with a different count is
        // rejected here.
        if (channels != streamChannels)
            throw new InvalidDataException("channel count changed mid-stream");
        return output;
    }

    private static int[] Subframe(BitReader r, int n, int bits)
    {
        r.Read(1); // zero pad
        int kind = (int)r.Read(6);
        int wasted = 0;
        // The wasted-bit count is unary: flag 1 then 0, 0, 1 gives 3. The sample width shrinks by
        // it, and samples are shifted back at the end.
        if (r.Read(1) == 1)
        {
            wasted = 1;
            while (r.Read(1) == 0) wasted++;
        }
        bits -= wasted;
        var s = new int[n];

        if (kind == 0) // CONSTANT
        {
            int v = r.ReadSigned(bits);
            Array.Fill(s, v);
        }
        else if (kind == 1) // VERBATIM
            for (int i = 0; i < n; i++) s[i] = r.ReadSigned(bits);
        else if (kind >= 8 && kind <= 12) // FIXED, order 0-4
        {
            int order = kind - 8;
            // The first order samples are stored verbatim as warm-up.
            for (int i = 0; i < order; i++) s[i] = r.ReadSigned(bits);
            // Residual writes residuals into s from index order onward; the loop below adds each
            // prediction in place.
            Residual(r, s, order);
            for (int i = order; i < n; i++)
            {
                // The fixed polynomials use long so intermediate sums of large samples do not
                // overflow int.
                long pred = order switch
                {
                    0 => 0,
                    1 => s[i - 1],
                    2 => 2L * s[i - 1] - s[i - 2],
                    3 => 3L * s[i - 1] - 3L * s[i - 2] + s[i - 3],
                    _ => 4L * s[i - 1] - 6L * s[i - 2] + 4L * s[i - 3] - s[i - 4],
                };
                s[i] = (int)(s[i] + pred);
            }
        }
        else if (kind >= 32) // LPC
        {
            // Kinds 32 to 63 give LPC orders 1 to 32.
            int order = kind - 31;
            for (int i = 0; i < order; i++) s[i] = r.ReadSigned(bits);
            int precision = (int)r.Read(4) + 1;
            // A stored field of 15, all ones, is reserved and shows up here as 16.
            if (precision == 16) throw new InvalidDataException("bad LPC precision");
            int shift = r.ReadSigned(5);
            var coef = new int[order];
            for (int i = 0; i < order; i++) coef[i] = r.ReadSigned(precision);
            Residual(r, s, order);
            for (int i = order; i < n; i++)
            {
                long pred = 0;
                for (int k = 0; k < order; k++) pred += (long)coef[k] * s[i - k - 1];
                // A negative shift shifts left. Order 1, coefficient 3, shift 1 and previous
                // sample 10 give 30 >> 1 = 15, added to the residual.
                s[i] = (int)(s[i] + (shift >= 0 ? pred >> shift : pred << -shift));
            }
        }
        else throw new InvalidDataException("reserved subframe type");

        // Wasted bits are restored only after prediction, which works at the reduced width.
        if (wasted > 0) for (int i = 0; i < n; i++) s[i] <<= wasted;
        return s;
    }

    private static void Residual(BitReader r, int[] s, int order)
    {
        uint coding = r.Read(2);
        if (coding > 1) throw new InvalidDataException("reserved residual coding");
        // Coding 0 uses 4-bit Rice parameters with escape 15; coding 1 uses 5-bit parameters with
        // escape 31.
        int prWidth = coding == 0 ? 4 : 5;
        int prEscape = coding == 0 ? 15 : 31;
        int prOrder = (int)r.Read(4);
        int partitions = 1 << prOrder;
        int n = s.Length;
        int idx = order;
        for (int p = 0; p < partitions; p++)
        {
            // Each partition holds n >> prOrder samples, except that the first loses the warm-up
            // samples. With n 4096, prOrder 2 and order 2 the counts are 1022, 1024, 1024, 1024.
            int count = prOrder == 0 ? n - order : p == 0 ? (n >> prOrder) - order : n >> prOrder;
            int enc = (int)r.Read(prWidth);
            if (enc == prEscape)
            {
                // Escape: a raw run of count signed values at the stated width.
                int rawBits = (int)r.Read(5);
                // A raw width of zero means every residual in the partition is zero.
                for (int i = 0; i < count; i++) s[idx++] = rawBits == 0 ? 0 : r.ReadSigned(rawBits);
                continue;
            }
            for (int i = 0; i < count; i++)
            {
                uint msbs = 0;
                while (r.Read(1) == 0) msbs++;
                uint u = (msbs << enc) | (enc > 0 ? r.Read(enc) : 0);
                // Zigzag maps u values 0, 1, 2, 3 to 0, -1, 1, -2.
                s[idx++] = (int)(u >> 1) ^ -((int)u & 1); // zigzag
            }
        }
    }

    private sealed class BitReader
    {
        private readonly byte[] data;
        private int bytePos, bitPos;
        public BitReader(byte[] data, int start) { this.data = data; bytePos = start; }
        public int BytesLeft => data.Length - bytePos;

        /// <summary>
        /// Bits are taken most significant first and may cross byte boundaries; running past the
        /// data throws.
        /// </summary>
        public uint Read(int count)
        {
            uint v = 0;
            for (int i = 0; i < count; i++)
            {
                if (bytePos >= data.Length) throw new InvalidDataException("truncated frame");
                v = (v << 1) | ((uint)(data[bytePos] >> (7 - bitPos)) & 1);
                if (++bitPos == 8) { bitPos = 0; bytePos++; }
            }
            return v;
        }

        public int ReadSigned(int count)
        {
            if (count == 0) return 0;
            uint u = Read(count);
            int shift = 32 - count;
            // Shifting up then arithmetic shifting down sign-extends; count 5 with u of 30 (11110)
            // gives -2.
            return (int)(u << shift) >> shift;
        }

        public void AlignToByte()
        {
            // The position moves to the next byte only when it is partway through one.
            if (bitPos != 0) { bitPos = 0; bytePos++; }
        }

        // Find the next two-byte frame sync: 0xFF followed by 1111 100X.
        // It byte-aligns first, because a frame starts on a byte boundary.
        public bool SeekSync()
        {
            AlignToByte();
            // The mask ignores the lowest bit, so second bytes 0xF8 and 0xF9 both match.
            for (; bytePos + 1 < data.Length; bytePos++)
                if (data[bytePos] == 0xFF && (data[bytePos + 1] & 0xFE) == 0xF8) return true;
            return false;
        }
    }
}
