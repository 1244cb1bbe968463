/*
 * Encodes 16-bit stereo PCM into FLAC-format frames and decodes such frames back, either as
 * standalone frames for paged storage or wrapped into a complete .flac file. The Encoder picks a
 * channel assignment per block from a second-difference cost estimate, writes each channel as a
 * constant, verbatim or fixed-prediction subframe with partitioned Rice residuals, and emits bits
 * through one reused BitSink. ToFlacFile prepends a STREAMINFO header, then patches each frame
 * through Seal with its rate code and CRCs. The Decoder reads one frame from a byte offset with a
 * 64-bit bit reader, rebuilds each subframe in its own scratch arrays, then undoes the channel
 * decorrelation into the caller's spans. Encoder and Decoder instances hold mutable scratch state,
 * so each serves one caller at a time; ForThisThread hands out one Decoder per thread.
 */
using System;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Selbevex.Audio;

/// <summary>A deliberately minimal FLAC-frame-format codec for paged PCM storage.
/// It covers blocks of up to 4096 frames of 16-bit stereo. Channels are stored
/// independent, left-side, side-right or mid-side. Each subframe uses fixed
/// prediction of order 0 to 2 with Rice partitions. Decode also reads fixed
/// orders up to 4 and LPC subframes. It runs from the start of a frame and is
/// allocation-free into caller spans.</summary>
public static class PcmBlockCodec
{
    /// <summary>
    /// Upper bound on frames per block: the encoder's scratch arrays and the decoder's subframe
    /// arrays are sized to it, and DecodeFrame rejects larger frames.
    /// </summary>
    public const int BlockFrames = 4096;

    /// <summary>
    /// Caps the Rice partition order the encoder searches at 2^6 = 64 partitions; _partSum is sized
    /// 1 &lt;&lt; this.
    /// </summary>
    const int MaxPartitionOrder = 6;

    /// <summary>A complete .flac file holding the given stereo PCM.</summary>
    public static byte[] ToFlacFile(short[] left, short[] right, int sampleRate = 44100)
    {
        // Frames beyond the shorter channel are dropped, so unequal arrays encode only their
        // common length.
        int n = Math.Min(left.Length, right.Length);
        var w = new Encoder();
        var o = w.Sink;
        // The MD5 signature in STREAMINFO stays zero.
        o.Reset();
        foreach (byte b in "fLaC"u8) o.Write(b, 8);
        // Metadata block header: last-block flag set, type 0 (STREAMINFO), body length 34 bytes.
        o.Write(1, 1); o.Write(0, 7); o.Write(34, 24);
        // Minimum and maximum block size both claim BlockFrames; the final block may be shorter.
        o.Write(BlockFrames, 16); o.Write(BlockFrames, 16);
        // Minimum and maximum frame sizes of zero mean unknown.
        o.Write(0, 24); o.Write(0, 24);
        // 20-bit sample rate, channel count minus one (1 for stereo), bits per sample minus one
        // (15 for 16-bit).
        o.Write((uint)sampleRate, 20); o.Write(1, 3); o.Write(15, 5);
        // Total sample count is a 36-bit field: four zero high bits, then the frame count n.
        o.Write(0, 4); o.Write((uint)n, 32);
        for (int i = 0; i < 16; i++) o.Write(0, 8);
        // The header is 4 + 4 + 34 whole bytes, and Align flushes it so o.Length is exact before
        // the first frame starts.
        o.Align();
        int frame = 0, block = 0;
        while (frame < n)
        {
            int len = Math.Min(BlockFrames, n - frame);
            // Records where this frame starts so Seal can patch its header and checksum in place.
            int start = o.Length;
            w.EncodeBlock(left.AsSpan(frame, len), right.AsSpan(frame, len), len, block);
            Seal(o.Buffer, start, o.Length, RateCode(sampleRate));
            // Advancing by a whole block ends the loop after a short final block, because frame
            // then passes n.
            frame += BlockFrames;
            block++;
        }
        return o.Buffer.AsSpan(0, o.Length).ToArray();
    }

    /// <summary>
    /// Makes one encoded frame a valid FLAC frame: EncodeBlock writes the 44.1 kHz rate code and
    /// zero checksums, which a file decoder checks, so the rate code, the header's CRC-8 and the
    /// frame's CRC-16 are written over them.
    /// </summary>
    static void Seal(byte[] bytes, int start, int end, int rateCode)
    {
        // Keeps the block-size code in the high nibble and replaces only the low nibble, the rate
        // code.
        bytes[start + 2] = (byte)((bytes[start + 2] & 0xF0) | rateCode);
        // The header is the 4 fixed bytes, the coded frame number and, for a short block, its
        // 16-bit length; the CRC-8 byte follows it.
        int lead = bytes[start + 4];
        // The lead byte of the UTF-8-style frame number gives its length; for example 0xC3 means
        // two bytes.
        int numberBytes = lead < 0x80 ? 1 : lead < 0xE0 ? 2 : lead < 0xF0 ? 3 : lead < 0xF8 ? 4 : lead < 0xFC ? 5 : 6;
        // Block-size code 7 means a 16-bit length sits between the frame number and the CRC-8.
        int crc8At = start + 4 + numberBytes + ((bytes[start + 2] >> 4) == 7 ? 2 : 0);
        bytes[crc8At] = (byte)FlacEncoder.Crc8(bytes, start, crc8At);
        // The CRC-16 spans the sync code up to the byte before the footer, including the CRC-8
        // just written, so the CRC-8 must be written first.
        uint crc16 = FlacEncoder.Crc16(bytes, start, end - 2);
        bytes[end - 2] = (byte)(crc16 >> 8);
        bytes[end - 1] = (byte)crc16;
    }

    /// <summary>The frame-header code of a sample rate; 0, "as in STREAMINFO", for a rate with no code.</summary>
    static int RateCode(int sampleRate) => sampleRate switch
    {
        88200 => 1, 176400 => 2, 192000 => 3, 8000 => 4, 16000 => 5, 22050 => 6,
        24000 => 7, 32000 => 8, 44100 => 9, 48000 => 10, 96000 => 11, _ => 0,
    };

    public sealed class Encoder
    {
        /// <summary>
        /// Per-block scratch: widened channels, mid, side and residuals, all reused on each call.
        /// </summary>
        readonly int[] _l = new int[BlockFrames], _r = new int[BlockFrames];
        readonly int[] _m = new int[BlockFrames], _s = new int[BlockFrames];
        readonly int[] _res = new int[BlockFrames];
        readonly long[] _partSum = new long[1 << MaxPartitionOrder];
        /// <summary>
        /// EncodeBlock appends without resetting, so successive frames accumulate here; BitSink
        /// grows the buffer by doubling.
        /// </summary>
        internal readonly BitSink Sink = new(20480);

        public void EncodeBlock(ReadOnlySpan<short> left, ReadOnlySpan<short> right, int n, long frameNumber)
        {
            var o = Sink;
            for (int i = 0; i < n; i++)
            {
                int l = left[i], r = right[i];
                // Side is l - r, spanning -65535..65535, hence the 17-bit side subframes; mid
                // drops its low bit, which the decoder restores from the side's parity.
                _l[i] = l; _r[i] = r; _m[i] = (l + r) >> 1; _s[i] = l - r;
            }
            // Each channel's cost is approximated by its summed absolute second differences, the
            // residual of order-2 fixed prediction.
            long bl = Estimate(_l, n), br = Estimate(_r, n);
            long bm = Estimate(_m, n), bs = Estimate(_s, n);
            // FLAC channel assignments: 1 independent, 8 left-side, 9 side-right, 10 mid-side;
            // strict comparisons keep the earlier choice on ties.
            int assign = 1;
            long best = bl + br;
            if (bl + bs < best) { best = bl + bs; assign = 8; }
            if (bs + br < best) { best = bs + br; assign = 9; }
            if (bm + bs < best) { assign = 10; }

            // 14-bit sync code 0x3FFE, a reserved zero bit, and blocking strategy 0 (fixed size).
            o.Write(0x3FFE, 14); o.Write(0, 2);
            // Code 12 means 256 << 4 = 4096 frames; code 7 means an explicit 16-bit n - 1 follows
            // the frame number.
            int blockSize = n == BlockFrames ? 12 : 7;
            o.Write((uint)blockSize, 4);
            o.Write(9, 4); // 44.1 kHz
            // Sample-size code 4 means 16 bits, followed by a reserved zero bit.
            o.Write((uint)assign, 4); o.Write(4, 3); o.Write(0, 1);
            WriteUtf8(o, frameNumber);
            if (blockSize == 7) o.Write((uint)(n - 1), 16);
            o.Write(0, 8); // CRC-8 (not checked)

            switch (assign)
            {
                // Side always goes out at 17 bits, which is the width the decoder assumes for that
                // subframe under each assignment.
                case 8: Subframe(_l, n, 16); Subframe(_s, n, 17); break;
                case 9: Subframe(_s, n, 17); Subframe(_r, n, 16); break;
                case 10: Subframe(_m, n, 16); Subframe(_s, n, 17); break;
                default: Subframe(_l, n, 16); Subframe(_r, n, 16); break;
            }
            // Subframes end mid-byte, so padding to a byte boundary precedes the footer.
            o.Align();
            o.Write(0, 16); // frame footer CRC (not checked)
            o.Align();
        }

        static long Estimate(int[] s, int n)
        {
            long bits = 0;
            // Starts at index 2 because the first two samples have no second difference; n below 3
            // yields 0.
            for (int i = 2; i < n; i++) bits += Math.Abs(s[i] - 2 * s[i - 1] + s[i - 2]);
            return bits;
        }
        static void WriteUtf8(BitSink w, long v)
        {
            // For example, 200 gives n = 2, lead 0xC0 | 3 = 0xC3, then 0x80 | 8 = 0x88.
            if (v < 0x80) { w.Write((uint)v, 8); return; }
            int n = v < 0x800 ? 2 : v < 0x10000 ? 3 : v < 0x200000 ? 4 : v < 0x4000000 ? 5 : 6;
            // Sets the top n bits: n = 2 gives 0xC0, n = 3 gives 0xE0.
            uint head = (uint)((0xFF00 >> n) & 0xFF);
            w.Write(head | (uint)(v >> (6 * (n - 1))), 8);
            for (int k = n - 2; k >= 0; k--) w.Write((uint)(0x80 | ((v >> (6 * k)) & 0x3F)), 8);
        }

        void Subframe(int[] s, int n, int bits)
        {
            var o = Sink;
            int w = 0, i;
            int constant = s[0];
            // w only flags whether any sample differs from the first.
            for (i = 1; i < n; i++) if (s[i] != constant) { w = 1; break; }
            // Constant subframe: an all-zero 8-bit header (padding, type 0, no wasted bits) and
            // one value, which Write masks to bits-wide two's complement.
            if (w == 0) { o.Write(0, 8); o.Write((uint)constant, bits); return; }
            // A two-sample block cannot use order 2, leaving orders 0 and 1.
            int max = Math.Min(2, n - 1);
            long s0 = 0, s1 = 0, s2 = 0;
            // All candidate orders are scored over the same index range, starting at max, so their
            // sums compare fairly.
            for (i = max; i < n; i++)
            {
                long a = s[i], d = a - s[i - 1];
                s0 += Math.Abs(a); s1 += Math.Abs(d);
                if (max == 2) s2 += Math.Abs(d - (s[i - 1] - s[i - 2]));
            }
            int order = 0;
            long best = s0;
            if (s1 < best) { best = s1; order = 1; }
            if (max == 2 && s2 < best) order = 2;
            var res = _res;
            switch (order)
            {
                case 0: for (i = 0; i < n; i++) res[i] = s[i]; break;
                case 1: for (i = 1; i < n; i++) res[i] = s[i] - s[i - 1]; break;
                default: for (i = 2; i < n; i++) res[i] = s[i] - 2 * s[i - 1] + s[i - 2]; break;
            }
            // Picks the finest split, up to order 6, where n divides evenly and the first
            // partition still holds more than order samples; n = 4096 gives 6, and n = 1000 gives
            // 3 (eight leaves of 125).
            int k = 0;
            while (k < MaxPartitionOrder && n % (2 << k) == 0 && (n >> (k + 1)) > order) k++;
            // Partition sums of zigzag residuals, per leaf. Every Rice parameter
            // below is derived from these, so the residual array is walked once
            // for all candidate partition orders.
            var sum = _partSum;
            int leaves = 1 << k, leafLen = n >> k;
            for (int p = 0; p < leaves; p++)
            {
                long ps = 0;
                int from = p == 0 ? order : p * leafLen, to = (p + 1) * leafLen;
                // Zigzag maps signed residuals to unsigned: 0→0, -1→1, 1→2, -2→3. The first leaf
                // skips the order warm-up samples, which are not residuals.
                for (i = from; i < to; i++) { int v = res[i]; ps += (uint)((v << 1) ^ (v >> 31)); }
                sum[p] = ps;
            }
            long bestBits = long.MaxValue;
            int bestK = 0;
            for (int pk = k; pk >= 0; pk--)
            {
                // A coarser order pk merges 2^(k - pk) adjacent leaves into each partition.
                int parts = 1 << pk, leafN = n >> pk, merge = 1 << (k - pk);
                long est = 0;
                for (int p = 0; p < parts; p++)
                {
                    long msum = 0;
                    for (int j = 0; j < merge; j++) msum += sum[p * merge + j];
                    int from = p == 0 ? leafN - order : leafN;
                    int rk = RiceParameter(msum, from);
                    // Rice cost: 4 parameter bits, then one stop bit plus rk low bits per
                    // residual, and about sum >> rk unary zeros.
                    est += 4 + (long)from * (rk + 1) + (msum >> rk);
                }
                // Because pk counts down, strict < keeps the finer partition order on ties.
                if (est < bestBits) { bestBits = est; bestK = pk; }
            }
            // If the Rice coding, plus its warm-up samples and 6 bits of method and order, costs
            // no less than raw samples, a verbatim subframe (type 1) is written instead.
            if (bestBits + order * bits + 6 >= (long)n * bits)
            {
                o.Write(0, 1); o.Write(1, 6); o.Write(0, 1);
                for (i = 0; i < n; i++) o.Write((uint)s[i], bits);
                return;
            }
            // Fixed-prediction subframe type is 8 + order, followed by order raw warm-up samples.
            o.Write(0, 1); o.Write((uint)(8 + order), 6); o.Write(0, 1);
            for (i = 0; i < order; i++) o.Write((uint)s[i], bits);
            // Residual method 0 (4-bit Rice parameters), then the chosen partition order.
            o.Write(0, 2); o.Write((uint)bestK, 4);
            int parts2 = 1 << bestK, leafN2 = n >> bestK, merge2 = 1 << (k - bestK);
            for (int p = 0; p < parts2; p++)
            {
                long msum = 0;
                for (int j = 0; j < merge2; j++) msum += sum[p * merge2 + j];
                int from = p == 0 ? order : p * leafN2, to = (p + 1) * leafN2;
                // Each parameter is recomputed from the same merged sums the estimate used, so the
                // stream matches the chosen cost.
                int rk = RiceParameter(msum, to - from);
                o.Write((uint)rk, 4);
                for (int t = from; t < to; t++)
                {
                    int v = res[t];
                    o.WriteRice((uint)((v << 1) ^ (v >> 31)), rk);
                }
            }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static int RiceParameter(long sum, int count)
        {
            // Returns 0 when the partition is empty or its mean zigzag value is at most 1.
            if (count <= 0 || sum <= count) return 0;
            // floor(log2(mean)); for example, a sum of 1000 over 100 residuals has mean 10 and
            // gives 3.
            int k = 63 - BitOperations.LeadingZeroCount((ulong)(sum / count));
            // Capped at 14 because 15 is the escape code among 4-bit parameters.
            return Math.Min(14, k);
        }
    }

    /// <summary>Accumulator-based MSB-first bit writer. The buffer is reused
    /// across blocks and doubles when it runs short; whole bytes are emitted
    /// once 32 bits have accumulated.</summary>
    internal sealed class BitSink
    {
        public byte[] Buffer;
        public int Length;
        /// <summary>
        /// Pending bits sit in the low _n bits of _acc; older bits above them are shifted out or
        /// ignored when bytes are cut.
        /// </summary>
        ulong _acc;
        int _n;
        public BitSink(int capacity) => Buffer = new byte[Math.Max(64, capacity)];

        public void Reset() { Length = 0; _acc = 0; _n = 0; }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(uint v, int n)
        {
            if (n == 0) return;
            // Masks v to n bits, so negative values become n-bit two's complement. Flushing at 32
            // keeps _n at 31 or less between writes, so n up to 32 still fits the 64-bit
            // accumulator.
            _acc = (_acc << n) | (v & (uint)((1L << n) - 1));
            _n += n;
            if (_n >= 32) Flush();
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void WriteRice(uint u, int k)
        {
            uint q = u >> k;
            // rem is the unary stop bit followed by the k low bits, k + 1 bits in all.
            uint rem = (1u << k) | (u & ((1u << k) - 1));
            // Long quotients go out as zero runs of at most 24 bits so that no single Write
            // exceeds 32 bits; q = 40 with k = 3 becomes 24 zeros, 16 zeros, then 4 bits.
            if (q + k > 30)
            {
                while (q > 0) { int take = (int)Math.Min(24u, q); Write(0, take); q -= (uint)take; }
                Write(rem, k + 1);
            }
            else Write(rem, (int)q + k + 1);
        }
        public void Align()
        {
            // Pads with zero bits to the next byte boundary, then flushes, leaving _n at 0.
            int rest = _n & 7;
            if (rest != 0) Write(0, 8 - rest);
            Flush();
        }
        void Flush()
        {
            // A single doubling suffices because one flush emits at most 7 bytes.
            if (Length + 8 > Buffer.Length) Array.Resize(ref Buffer, Buffer.Length * 2);
            while (_n >= 8)
            {
                // The byte cast keeps only the 8 bits just below the pending count, so stale high
                // bits in _acc never leak out.
                Buffer[Length++] = (byte)(_acc >> (_n - 8));
                _n -= 8;
            }
        }
    }

    public sealed class Decoder
    {
        /// <summary>
        /// One instance per thread, because reader state and scratch arrays change on every frame.
        /// </summary>
        [ThreadStatic] static Decoder? _forThread;
        public static Decoder ForThisThread => _forThread ??= new();
        readonly int[] _a = new int[BlockFrames], _b = new int[BlockFrames];
        /// <summary>
        /// LPC orders run from 1 to 32 (types 32 to 63).
        /// </summary>
        readonly int[] _coef = new int[32];
        byte[] _d = [];
        int _pos, _len;
        /// <summary>
        /// Unconsumed bits are left-aligned in _buf, and every bit below the top _bits stays zero;
        /// Refill's OR and ReadUnary's zero test rely on this.
        /// </summary>
        ulong _buf;
        int _bits;

        /// <summary>Byte offset of the first byte the bit reader has not yet
        /// consumed.</summary>
        public int Position => _pos - (_bits >> 3);

        public int DecodeFrame(byte[] data, int offset, Span<short> left, Span<short> right)
        {
            // All reader state resets, so each call decodes one frame from offset, independent of
            // earlier calls.
            _d = data; _pos = offset; _len = data.Length; _buf = 0; _bits = 0;
            Read(16); // sync + reserved + blocking strategy (fixed)
            int blockCode = (int)Read(4), rateCode = (int)Read(4), assign = (int)Read(4);
            Read(4); // sample-size (fixed in STREAMINFO)
            // Lead byte of the UTF-8-style frame number; its value gives how many continuation
            // bytes to skip.
            int junk = (int)Read(8);
            int extra = junk < 0x80 ? 0 : junk < 0xE0 ? 1 : junk < 0xF0 ? 2 : junk < 0xF8 ? 3 : junk < 0xFC ? 4 : junk < 0xFE ? 5 : 6;
            for (int i = 0; i < extra; i++) Read(8);
            // The frame number is skipped first because codes 6 and 7 read an explicit n - 1
            // stored after it; code 12 gives 256 << 4 = 4096.
            int n = blockCode switch
            {
                1 => 192,
                >= 2 and <= 5 => 576 << (blockCode - 2),
                6 => (int)Read(8) + 1,
                7 => (int)Read(16) + 1,
                >= 8 => 256 << (blockCode - 8),
                _ => throw new InvalidDataException("reserved block size"),
            };
            // An n above BlockFrames would overrun the scratch arrays; assignment 0 and codes
            // above 10 are rejected.
            if (n > BlockFrames || assign < 1 || assign > 10)
                throw new InvalidDataException("not a 16-bit stereo frame of this codec's size");
            // Rate codes 12 to 14 carry an explicit rate, which must be skipped to reach the
            // CRC-8, read here without being checked.
            if (rateCode == 12) Read(8);
            else if (rateCode is 13 or 14) Read(16);
            Read(8);
            // The side channel, at 17 bits, is the second subframe for left-side and mid-side and
            // the first for side-right.
            Subframe(_a, n, assign == 9 ? 17 : 16);
            Subframe(_b, n, assign == 8 || assign == 10 ? 17 : 16);
            AlignToByte();
            // The frame CRC-16 is skipped without being checked, which leaves Position just past
            // the frame.
            Read(16);
            var sa = _a; var sb = _b;
            // The caller's spans must hold at least n frames; slicing shorter spans throws.
            left = left[..n]; right = right[..n];
            switch (assign)
            {
                case 8:
                    for (int i = 0; i < n; i++) { int l = sa[i]; left[i] = (short)l; right[i] = (short)(l - sb[i]); }
                    break;
                case 9:
                    for (int i = 0; i < n; i++) { int r = sb[i]; left[i] = (short)(sa[i] + r); right[i] = (short)r; }
                    break;
                case 10:
                    for (int i = 0; i < n; i++)
                    {
                        // Restores mid's dropped low bit from the side's parity, since l + r and l
                        // - r share parity; for l = 3, r = 0: mid 1, side 3, m 3, left 3, right 0.
                        int s = sb[i], m = (sa[i] << 1) | (s & 1);
                        left[i] = (short)((m + s) >> 1);
                        right[i] = (short)((m - s) >> 1);
                    }
                    break;
                default:
                    for (int i = 0; i < n; i++) { left[i] = (short)sa[i]; right[i] = (short)sb[i]; }
                    break;
            }
            return n;
        }

        void Refill()
        {
            // The fast path needs 8 readable bytes at _pos.
            if (_pos + 8 <= _len)
            {
                // Fill the accumulator in one 64-bit big-endian load rather than
                // byte by byte, keeping only the whole bytes that fit and masking
                // off the rest. Only the tail of the data takes the slower fill below.
                int emptyBytes = (64 - _bits) >> 3;
                if (emptyBytes == 0) return;
                ulong loaded = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(_d.AsSpan(_pos, 8));
                // The new bytes land just below the bits still pending.
                _buf |= loaded >> _bits;
                _pos += emptyBytes;
                // For example, with _bits = 13, six bytes fit and _bits becomes 61; the low 3
                // bits, part of a seventh byte not counted in _pos, are masked off next.
                _bits += emptyBytes << 3;
                if (_bits >= 64) return;
                _buf &= ~(ulong.MaxValue >> _bits);
                return;
            }
            // Near the end of the data, bytes are loaded one at a time while a whole byte still
            // fits.
            while (_bits <= 56 && _pos < _len) { _buf |= (ulong)_d[_pos++] << (56 - _bits); _bits += 8; }
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        uint Read(int n)
        {
            if (n == 0) return 0;
            if (_bits < n)
            {
                Refill();
                // Throws only when the data ends before n bits are available.
                if (_bits < n) throw new InvalidDataException("truncated frame");
            }
            uint v = (uint)(_buf >> (64 - n));
            _buf <<= n; _bits -= n;
            return v;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        int ReadSigned(int n)
        {
            if (n == 0) return 0;
            int shift = 32 - n;
            // Sign-extends the n-bit value: n = 5 with raw 31 gives -1.
            return (int)Read(n) << shift >> shift;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        uint ReadUnary()
        {
            uint q = 0;
            for (;;)
            {
                // Because bits below _bits are zero, a nonzero _buf has its first one bit among
                // the pending bits.
                if (_buf != 0)
                {
                    int lz = BitOperations.LeadingZeroCount(_buf);
                    q += (uint)lz;
                    int consume = lz + 1; // the terminating one bit
                    // C# masks ulong shift counts to 6 bits, so a shift by 64 would leave _buf
                    // unchanged; the explicit 0 covers that case.
                    _buf = consume == 64 ? 0 : _buf << consume;
                    _bits -= consume;
                    return q;
                }
                // All pending bits are zeros, so they count toward q, and a refill continues the
                // run.
                q += (uint)_bits; _bits = 0;
                Refill();
                if (_bits == 0) throw new InvalidDataException("truncated residual");
            }
        }
        void AlignToByte()
        {
            // Only whole bytes are loaded, so _bits mod 8 is what remains of the current partial
            // byte.
            int drop = _bits & 7;
            _buf <<= drop; _bits -= drop;
        }

        void Subframe(int[] s, int n, int bits)
        {
            Read(1);
            int type = (int)Read(6);
            int wasted = 0;
            // Wasted-bits flag, then the count in unary: 1 plus the zeros before the next one bit.
            if (Read(1) == 1) { wasted = 1; while (Read(1) == 0) wasted++; }
            bits -= wasted;
            // Type 0 is constant, 1 verbatim, 8 to 12 fixed order 0 to 4, and 32 and up LPC of
            // order type - 31; any other type throws.
            if (type == 0) { Array.Fill(s, ReadSigned(bits), 0, n); }
            else if (type == 1) for (int i = 0; i < n; i++) s[i] = ReadSigned(bits);
            else if (type >= 8 && type <= 12)
            {
                int order = type - 8;
                for (int i = 0; i < order; i++) s[i] = ReadSigned(bits);
                // Residuals land in s after the warm-up samples and become samples in place, in
                // increasing index order, so each prediction uses already restored values.
                Residual(s, n, order);
                // Inverse fixed prediction, one loop per order.
                switch (order)
                {
                    case 1: for (int i = 1; i < n; i++) s[i] += s[i - 1]; break;
                    case 2: for (int i = 2; i < n; i++) s[i] += 2 * s[i - 1] - s[i - 2]; break;
                    case 3: for (int i = 3; i < n; i++) s[i] += 3 * s[i - 1] - 3 * s[i - 2] + s[i - 3]; break;
                    case 4: for (int i = 4; i < n; i++) s[i] += 4 * s[i - 1] - 6 * s[i - 2] + 4 * s[i - 3] - s[i - 4]; break;
                }
            }
            else if (type >= 32)
            {
                int order = type - 31;
                for (int i = 0; i < order; i++) s[i] = ReadSigned(bits);
                int prec = (int)Read(4) + 1;
                int shift = ReadSigned(5);
                // Precision code 15 is reserved, and a negative shift is rejected.
                if (prec == 16 || shift < 0) throw new InvalidDataException("bad LPC header");
                var coef = _coef;
                for (int i = 0; i < order; i++) coef[i] = ReadSigned(prec);
                Residual(s, n, order);
                for (int i = order; i < n; i++)
                {
                    long acc = 0;
                    // Accumulates in long because each product can exceed int.
                    for (int j = 0; j < order; j++) acc += (long)coef[j] * s[i - j - 1];
                    // The right shift is arithmetic, so predictions round toward negative
                    // infinity.
                    s[i] += (int)(acc >> shift);
                }
            }
            else throw new InvalidDataException("reserved subframe type");
            // Shifting left restores the zero low bits that the wasted-bits count removed.
            if (wasted > 0) for (int i = 0; i < n; i++) s[i] <<= wasted;
        }

        void Residual(int[] s, int n, int order)
        {
            uint method = Read(2);
            if (method > 1) throw new InvalidDataException("reserved residual coding");
            // Method 1 widens parameters to 5 bits and moves the escape code to 31.
            int prmBits = method == 0 ? 4 : 5, escape = method == 0 ? 15 : 31;
            int partOrder = (int)Read(4);
            int parts = 1 << partOrder;
            // Residuals start after the warm-up samples, which the first partition's count
            // excludes.
            int pos = order;
            for (int p = 0; p < parts; p++)
            {
                int count = p == 0 ? (n >> partOrder) - order : n >> partOrder;
                int k = (int)Read(prmBits);
                int end = pos + count;
                if (k == escape)
                {
                    // Escape: a 5-bit width, then raw signed residuals; a width of 0 makes them
                    // all zero.
                    int raw = (int)Read(5);
                    while (pos < end) s[pos++] = ReadSigned(raw);
                }
                else if (k == 0)
                {
                    // Rice with k == 0 is the zigzag value itself, so no shifts.
                    while (pos < end) { uint u = ReadUnary(); s[pos++] = (int)(u >> 1) ^ -(int)(u & 1); }
                }
                else while (pos < end)
                {
                    // Rice: the unary quotient shifted up by k, joined with k low bits.
                    uint u = (ReadUnary() << k) | Read(k);
                    // (u >> 1) ^ -(u & 1) undoes zigzag: u = 3 gives 1 ^ -1 = -2.
                    s[pos++] = (int)(u >> 1) ^ -(int)(u & 1);
                }
            }
        }
    }
}
