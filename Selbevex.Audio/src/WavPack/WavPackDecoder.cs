using System;
using System.Buffers.Binary;
using System.IO;

namespace Selbevex.Audio.WavPack
{
    /// <summary>
    /// Decodes the WavPack streams <see cref="WavPackEncoder"/> writes: 16-bit audio, mono or stereo,
    /// joint stereo or not, lossless or hybrid. Each block brings its own decorrelation terms, weights,
    /// history and entropy state in its metadata; its samples are checked against the block's CRC.
    /// A hybrid stream decodes to the values its lossy words carry, which are the ones the encoder's
    /// CRC covers.
    /// </summary>
    public sealed class WavPackDecoder
    {
        /// <summary>The sample-rate table, indexed by the four flag bits; 15 means a rate outside it.</summary>
        private static readonly int[] SampleRates =
        {
            6000, 8000, 9600, 11025, 12000, 16000, 22050, 24000,
            32000, 44100, 48000, 64000, 88200, 96000, 192000
        };

        /// <summary>
        /// Features of the format the encoder never writes, so this decoder does not read them. The
        /// cross-channel flag is not one: the standard encoder sets it on every stereo block, and the
        /// negative terms it allows are refused in <see cref="ReadTerms"/>.
        /// </summary>
        private const long Unsupported = Defines.HYBRID_SHAPE | Defines.FLOAT_DATA
                                       | Defines.INT32_DATA | Defines.SHIFT_MASK;

        /// <summary>The whole stream, interleaved like the encoder's input (A, B, A, B for stereo).</summary>
        private readonly short[] samples;

        /// <summary>Frames already handed out by <see cref="GetSamples"/>.</summary>
        private int position;

        /// <summary>Frames per channel in the stream.</summary>
        public int SampleCount { get; }

        public int Channels { get; }

        /// <summary>From the header's rate bits; a rate outside the table reads as 44100.</summary>
        public int SampleRate { get; }

        /// <summary>Decodes every block of <paramref name="data"/>.</summary>
        /// <exception cref="InvalidDataException">The data is not a whole, intact WavPack stream.</exception>
        /// <exception cref="NotSupportedException">The stream uses a feature the encoder never writes.</exception>
        public WavPackDecoder(byte[] data)
        {
            ArgumentNullException.ThrowIfNull(data);
            int pos = 0;
            do
            {
                WavpackHeader header = ReadHeader(data, pos);
                long end = pos + 8 + header.ckSize;
                if (header.ckSize < 24 || end > data.Length) throw new InvalidDataException("WavPack block runs past the end of the data.");
                if ((header.flags & Unsupported) != 0 || (header.flags & Defines.BYTES_STORED) != 1)
                    throw new NotSupportedException("Only 16-bit integer WavPack without shaping is read.");

                int channels = (header.flags & Defines.MONO_FLAG) != 0 ? 1 : 2;
                // The first block fixes the stream's shape; the others must fit in it.
                if (pos == 0)
                {
                    // Callers size a byte buffer of SampleCount * 2 * Channels, so that has to fit an int.
                    if (header.total_samples > int.MaxValue / 4) throw new InvalidDataException("WavPack stream is too long.");
                    Channels = channels;
                    SampleCount = (int)header.total_samples;
                    int rate = (int)((header.flags & Defines.SRATE_MASK) >> Defines.SRATE_LSB);
                    SampleRate = rate < SampleRates.Length ? SampleRates[rate] : 44100;
                    samples = new short[SampleCount * channels];
                }
                if (channels != Channels || header.block_index + header.block_samples > SampleCount)
                    throw new InvalidDataException("WavPack block does not fit the stream.");

                DecodeBlock(data, pos + 32, (int)end, header);
                pos = (int)end;
            }
            while (pos < data.Length);

            samples ??= Array.Empty<short>();
        }

        /// <summary>
        /// Copies up to <paramref name="count"/> frames, from where the last call stopped, into
        /// <paramref name="dst"/> at byte <paramref name="offset"/> as interleaved 16-bit little-endian
        /// samples. Returns the frames copied, 0 once the stream is used up.
        /// </summary>
        public int GetSamples(byte[] dst, int offset, int count)
        {
            int frames = Math.Max(0, Math.Min(count, SampleCount - position));
            int first = position * Channels;
            for (int i = 0; i < frames * Channels; i++)
                BinaryPrimitives.WriteInt16LittleEndian(dst.AsSpan(offset + i * 2), samples[first + i]);
            position += frames;
            return frames;
        }

        private static WavpackHeader ReadHeader(byte[] data, int pos)
        {
            if (data.Length - pos < 32 || data[pos] != 'w' || data[pos + 1] != 'v' || data[pos + 2] != 'p' || data[pos + 3] != 'k')
                throw new InvalidDataException("Not a WavPack block.");
            ReadOnlySpan<byte> h = data.AsSpan(pos, 32);
            return new WavpackHeader
            {
                ckID = new[] { 'w', 'v', 'p', 'k' },
                ckSize = BinaryPrimitives.ReadUInt32LittleEndian(h[4..]),
                version = BinaryPrimitives.ReadInt16LittleEndian(h[8..]),
                track_no = h[10],
                index_no = h[11],
                total_samples = BinaryPrimitives.ReadUInt32LittleEndian(h[12..]),
                block_index = BinaryPrimitives.ReadUInt32LittleEndian(h[16..]),
                block_samples = BinaryPrimitives.ReadUInt32LittleEndian(h[20..]),
                flags = BinaryPrimitives.ReadUInt32LittleEndian(h[24..]),
                crc = BinaryPrimitives.ReadUInt32LittleEndian(h[28..]),
            };
        }

        /// <summary>
        /// Reads one block's metadata, decodes its words, undoes the decorrelation passes (the last
        /// coded pass first) and the mid/side step, checks the CRC and stores the samples.
        /// </summary>
        private void DecodeBlock(byte[] data, int start, int end, WavpackHeader header)
        {
            bool mono = Channels == 1;
            int count = (int)header.block_samples;
            Pass[] passes = Array.Empty<Pass>();
            WordDecoder words = new(header.flags);
            BitReader? bits = null;

            for (int p = start; p < end;)
            {
                // Sizes count 16-bit words; the odd flag marks one pad byte after the data.
                int id = data[p];
                if (p + ((id & Defines.ID_LARGE) != 0 ? 4 : 2) > end) throw new InvalidDataException("WavPack metadata runs past its block.");
                int size = data[p + 1] << 1;
                p += 2;
                if ((id & Defines.ID_LARGE) != 0)
                {
                    size += (data[p] << 9) | (data[p + 1] << 17);
                    p += 2;
                }
                int length = (id & Defines.ID_ODD_SIZE) != 0 ? size - 1 : size;
                if (p + size > end) throw new InvalidDataException("WavPack metadata runs past its block.");

                switch (id & Defines.ID_UNIQUE)
                {
                    case Defines.ID_DECORR_TERMS: passes = ReadTerms(data, p, length); break;
                    case Defines.ID_DECORR_WEIGHTS: ReadWeights(passes, data, p, length, mono); break;
                    case Defines.ID_DECORR_SAMPLES: ReadHistory(passes, data, p, length, mono); break;
                    case Defines.ID_ENTROPY_VARS: words.ReadEntropyVars(data, p, length); break;
                    case Defines.ID_HYBRID_PROFILE: words.ReadHybridProfile(data, p, length); break;
                    case Defines.ID_WV_BITSTREAM: bits = new BitReader(data, p, p + length); break;
                }
                p += size;
            }

            if (count == 0) return;
            if (bits is null) throw new InvalidDataException("WavPack block has no bitstream.");

            int ratio = mono ? 1 : 2;
            int[] buffer = new int[count * ratio];
            for (int i = 0; i < buffer.Length; i++) buffer[i] = words.GetWord(bits, i % ratio);

            for (int k = passes.Length - 1; k >= 0; k--)
            {
                passes[k].Undo(buffer, count, ratio, 0);
                if (!mono) passes[k].Undo(buffer, count, ratio, 1);
            }

            uint crc = 0xFFFFFFFF;
            bool joint = (header.flags & Defines.JOINT_STEREO) != 0;
            for (int s = 0; s < count; s++)
            {
                int a = buffer[s * ratio];
                if (mono)
                {
                    crc = crc * 3 + (uint)a;
                    continue;
                }
                int b = buffer[s * 2 + 1];
                if (joint)
                {
                    // The inverse of the encoder's side = A - B, mid = B + (side >> 1).
                    b -= a >> 1;
                    a += b;
                    buffer[s * 2] = a;
                    buffer[s * 2 + 1] = b;
                }
                crc = (crc * 3 + (uint)a) * 3 + (uint)b;
            }
            if (crc != header.crc) throw new InvalidDataException("WavPack block fails its CRC.");

            // Hybrid reconstruction can land a step past full scale; it is clipped like the format's own decoder does.
            int at = (int)header.block_index * ratio;
            for (int i = 0; i < buffer.Length; i++)
                samples[at + i] = (short)Math.Clamp(buffer[i], short.MinValue, short.MaxValue);
        }

        /// <summary>One pass per term byte, in coding order: the term in the low five bits (plus 5), the weight step above.</summary>
        private static Pass[] ReadTerms(byte[] data, int p, int length)
        {
            Pass[] passes = new Pass[length];
            for (int i = 0; i < length; i++)
            {
                int term = (data[p + i] & 0x1f) - 5;
                if (term < 1 || (term > Defines.MAX_TERM && term < 17) || term > 18)
                    throw new NotSupportedException($"WavPack decorrelation term {term} is not read.");
                passes[i] = new Pass { Term = term, Delta = (data[p + i] >> 5) & 7 };
            }
            return passes;
        }

        /// <summary>One signed byte per pass and channel, in pass order; passes past the data keep weight 0.</summary>
        private static void ReadWeights(Pass[] passes, byte[] data, int p, int length, bool mono)
        {
            int ratio = mono ? 1 : 2;
            if (length > passes.Length * ratio) throw new InvalidDataException("WavPack has more weights than terms.");
            for (int i = 0; i < length; i++)
            {
                // Stored as an eighth; a positive weight gets back about what that rounded away.
                int weight = (sbyte)data[p + i] << 3;
                if (weight > 0) weight += (weight + 64) >> 7;
                if (i % ratio == 0) passes[i / ratio].WeightA = weight;
                else passes[i / ratio].WeightB = weight;
            }
        }

        /// <summary>
        /// Starting history, in pass order while data lasts: two values per channel for the
        /// extrapolating terms, <c>term</c> values per channel for the others, each stored as a
        /// 16-bit logarithm.
        /// </summary>
        private static void ReadHistory(Pass[] passes, byte[] data, int p, int length, bool mono)
        {
            int end = p + length;
            int ratio = mono ? 1 : 2;
            foreach (Pass pass in passes)
            {
                if (p >= end) break;
                int depth = pass.Term > Defines.MAX_TERM ? 2 : pass.Term;
                if (p + depth * ratio * 2 > end) throw new InvalidDataException("WavPack history is cut short.");
                // Extrapolating terms store A[0], A[1], B[0], B[1]; the others A[0], B[0], A[1], B[1]...
                bool blocked = pass.Term > Defines.MAX_TERM;
                for (int m = 0; m < depth; m++)
                {
                    pass.HistoryA[m] = ReadLog(data, p + 2 * (blocked ? m : m * ratio));
                    if (!mono) pass.HistoryB[m] = ReadLog(data, p + 2 * (blocked ? depth + m : m * 2 + 1));
                }
                p += depth * ratio * 2;
            }
            if (p != end) throw new InvalidDataException("WavPack history does not match its terms.");
        }

        private static int ReadLog(byte[] data, int p)
            => WordsUtils.exp2s(BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(p)));

        /// <summary>One decorrelation pass as the decoder runs it: prediction added back, weight adapted.</summary>
        private sealed class Pass
        {
            public int Term;
            public int Delta;
            public int WeightA;
            public int WeightB;
            public readonly int[] HistoryA = new int[Defines.MAX_TERM];
            public readonly int[] HistoryB = new int[Defines.MAX_TERM];

            /// <summary>
            /// Turns this pass's residuals on channel <paramref name="ch"/> back into its inputs, in
            /// place, mirroring the encoder's weight update and history order.
            /// </summary>
            public void Undo(int[] buffer, int count, int ratio, int ch)
            {
                int[] history = ch == 0 ? HistoryA : HistoryB;
                int weight = ch == 0 ? WeightA : WeightB;
                int m = 0;
                for (int s = 0; s < count; s++)
                {
                    int i = s * ratio + ch;
                    int sam;
                    if (Term > Defines.MAX_TERM)
                        sam = (Term & 1) != 0 ? 2 * history[0] - history[1] : (3 * history[0] - history[1]) >> 1;
                    else
                        sam = history[m];

                    int residual = buffer[i];
                    int value = unchecked((int)(((long)weight * sam + 512) >> 10)) + residual;
                    if (sam != 0 && residual != 0) weight += (sam ^ residual) >= 0 ? Delta : -Delta;

                    if (Term > Defines.MAX_TERM)
                    {
                        history[1] = history[0];
                        history[0] = value;
                    }
                    else
                    {
                        history[(m + Term) & (Defines.MAX_TERM - 1)] = value;
                        m = (m + 1) & (Defines.MAX_TERM - 1);
                    }
                    buffer[i] = value;
                }
                if (ch == 0) WeightA = weight;
                else WeightB = weight;
            }
        }

        /// <summary>
        /// The entropy decoder: the adaptive median ranges, zero runs and merged unary counts of the
        /// encoder's word coder, with its hybrid error limits.
        /// </summary>
        private sealed class WordDecoder
        {
            private const int Sls = 8;
            private const int Slo = 128;
            private const int LimitOnes = 16;

            private readonly bool mono;
            private readonly bool hybrid;
            private readonly bool balance;

            private int holdingZero;
            private int holdingOne;
            private int zerosAcc;

            private readonly int[][] median = { new int[3], new int[3] };
            private readonly int[] slowLevel = new int[2];
            private readonly int[] errorLimit = new int[2];
            private readonly int[] bitrateAcc = new int[2];

            public WordDecoder(long flags)
            {
                mono = (flags & Defines.MONO_FLAG) != 0;
                hybrid = (flags & Defines.HYBRID_FLAG) != 0;
                balance = (flags & Defines.HYBRID_BALANCE) != 0;
                // The encoder's hybrid mode always sets its limits from the running level.
                if (hybrid && (flags & Defines.HYBRID_BITRATE) == 0)
                    throw new NotSupportedException("Hybrid WavPack without a bitrate profile is not read.");
            }

            /// <summary>Three medians per channel, each a 16-bit logarithm.</summary>
            public void ReadEntropyVars(byte[] data, int p, int length)
            {
                if (length < (mono ? 6 : 12)) throw new InvalidDataException("WavPack entropy block is short.");
                for (int ch = 0; ch < (mono ? 1 : 2); ch++)
                    for (int n = 0; n < 3; n++, p += 2)
                        median[ch][n] = WordsUtils.exp2s(data[p] | (data[p + 1] << 8));
            }

            /// <summary>The slow levels (logarithms), then the bitrate accumulators' whole parts, per channel.</summary>
            public void ReadHybridProfile(byte[] data, int p, int length)
            {
                int channels = mono ? 1 : 2;
                if (length < 4 * channels) throw new InvalidDataException("WavPack hybrid profile is short.");
                for (int ch = 0; ch < channels; ch++, p += 2)
                    slowLevel[ch] = WordsUtils.exp2s(BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(p)));
                for (int ch = 0; ch < channels; ch++, p += 2)
                    bitrateAcc[ch] = (data[p] | (data[p + 1] << 8)) << 16;
            }

            public int GetWord(BitReader bits, int chan)
            {
                // While both channels' first medians are under 2, words may come as runs of zeros.
                if ((median[0][0] & ~1) == 0 && holdingZero == 0 && holdingOne == 0 && (median[1][0] & ~1) == 0)
                {
                    if (zerosAcc != 0)
                    {
                        if (--zerosAcc != 0)
                        {
                            slowLevel[chan] -= (slowLevel[chan] + Slo) >> Sls;
                            return 0;
                        }
                    }
                    else
                    {
                        zerosAcc = ReadCount(bits);
                        if (zerosAcc != 0)
                        {
                            slowLevel[chan] -= (slowLevel[chan] + Slo) >> Sls;
                            Array.Clear(median[0]);
                            Array.Clear(median[1]);
                            return 0;
                        }
                    }
                }

                int onesCount;
                if (holdingZero != 0)
                {
                    onesCount = 0;
                    holdingZero = 0;
                }
                else
                {
                    // Each unary run carries this word's count doubled, plus one when the next
                    // word's count is not zero (that one is then taken from the next word's count).
                    onesCount = 0;
                    while (onesCount < LimitOnes + 1 && bits.Get() != 0) onesCount++;
                    if (onesCount == LimitOnes + 1) throw new InvalidDataException("WavPack unary count overruns.");
                    if (onesCount == LimitOnes) onesCount = LimitOnes + ReadCount(bits);

                    int carried = holdingOne;
                    holdingOne = onesCount & 1;
                    onesCount = (onesCount >> 1) + carried;
                    holdingZero = ~holdingOne & 1;
                }

                if (hybrid && chan == 0) UpdateErrorLimit();

                int[] med = median[chan];
                int low;
                int high;
                if (onesCount == 0)
                {
                    low = 0;
                    high = (med[0] >> 4);
                    med[0] -= ((med[0] + 126) >> 7) * 2;
                }
                else
                {
                    low = (med[0] >> 4) + 1;
                    med[0] += ((med[0] + 128) >> 7) * 5;
                    if (onesCount == 1)
                    {
                        high = low + (med[1] >> 4);
                        med[1] -= ((med[1] + 62) >> 6) * 2;
                    }
                    else
                    {
                        low += (med[1] >> 4) + 1;
                        med[1] += ((med[1] + 64) >> 6) * 5;
                        int step = (med[2] >> 4) + 1;
                        if (onesCount == 2)
                        {
                            high = low + step - 1;
                            med[2] -= ((med[2] + 30) >> 5) * 2;
                        }
                        else
                        {
                            low += (onesCount - 2) * step;
                            high = low + step - 1;
                            med[2] += ((med[2] + 32) >> 5) * 5;
                        }
                    }
                }

                int middle = (high + low + 1) >> 1;
                if (errorLimit[chan] == 0)
                {
                    middle = low + ReadCode(bits, high - low);
                }
                else
                {
                    // Halve the range one bit at a time down to the error limit; the middle stands for the value.
                    while (high - low > errorLimit[chan])
                    {
                        if (bits.Get() != 0) low = middle;
                        else high = middle - 1;
                        middle = (high + low + 1) >> 1;
                    }
                }

                int negative = bits.Get();

                if (hybrid)
                {
                    slowLevel[chan] -= (slowLevel[chan] + Slo) >> Sls;
                    slowLevel[chan] += WordsUtils.mylog2(middle);
                }

                return negative != 0 ? ~middle : middle;
            }

            /// <summary>The same limits the encoder computes before each first-channel word.</summary>
            private void UpdateErrorLimit()
            {
                int bitrate = bitrateAcc[0] >> 16;
                int level = (slowLevel[0] + Slo) >> Sls;
                if (mono)
                {
                    errorLimit[0] = level - bitrate > -256 ? WordsUtils.exp2s(level - bitrate + 256) : 0;
                    return;
                }

                int sideBitrate = bitrateAcc[1] >> 16;
                int sideLevel = (slowLevel[1] + Slo) >> Sls;
                if (balance)
                {
                    int shift = (sideLevel - level + sideBitrate + 1) >> 1;
                    if (shift > bitrate)
                    {
                        sideBitrate = bitrate * 2;
                        bitrate = 0;
                    }
                    else if (-shift > bitrate)
                    {
                        bitrate *= 2;
                        sideBitrate = 0;
                    }
                    else
                    {
                        sideBitrate = bitrate + shift;
                        bitrate -= shift;
                    }
                }

                errorLimit[0] = level - bitrate > -256 ? WordsUtils.exp2s(level - bitrate + 256) : 0;
                errorLimit[1] = sideLevel - sideBitrate > -256 ? WordsUtils.exp2s(sideLevel - sideBitrate + 256) : 0;
            }

            /// <summary>
            /// A count written as its bit length in ones, a zero, then its bits below the top one,
            /// low first: 1 1 1 0 1 0 is 5.
            /// </summary>
            private static int ReadCount(BitReader bits)
            {
                int cbits = 0;
                while (cbits < 33 && bits.Get() != 0) cbits++;
                if (cbits == 33) throw new InvalidDataException("WavPack count overruns.");
                if (cbits < 2) return cbits;

                int value = 0;
                int mask = 1;
                while (--cbits != 0)
                {
                    if (bits.Get() != 0) value |= mask;
                    mask <<= 1;
                }
                return value | mask;
            }

            /// <summary>
            /// A position in 0..<paramref name="maxCode"/> in truncated binary: the short codes take one
            /// bit fewer than the long ones.
            /// </summary>
            private static int ReadCode(BitReader bits, int maxCode)
            {
                int bitCount = 0;
                for (int v = maxCode; v != 0; v >>= 1) bitCount++;
                if (bitCount == 0) return 0;

                int extras = (1 << bitCount) - maxCode - 1;
                int code = 0;
                for (int i = 0; i < bitCount - 1; i++) code |= bits.Get() << i;
                if (code >= extras) code = (code << 1) - extras + bits.Get();
                return code;
            }
        }

        /// <summary>Reads bits low first from a byte range; running out means the block is damaged.</summary>
        private sealed class BitReader
        {
            private readonly byte[] data;
            private readonly int end;
            private int pos;
            private int current;
            private int used = 8;

            public BitReader(byte[] data, int start, int end)
            {
                this.data = data;
                pos = start;
                this.end = end;
            }

            public int Get()
            {
                if (used == 8)
                {
                    if (pos >= end) throw new InvalidDataException("WavPack bitstream ends early.");
                    current = data[pos++];
                    used = 0;
                }
                return (current >> used++) & 1;
            }
        }
    }
}
