using System;
using System.Collections.Generic;
using System.IO;

namespace Selbevex.Audio.WavPack
{
    /// <summary>
    /// Encodes signed 16-bit PCM into WavPack. Joint stereo is chosen per block by size rather than
    /// assumed: each block takes whichever of the two encodings has the smaller residual sum.
    /// </summary>
    public static class WavPackEncoder
    {
        /// <summary>Samples per block; half a second at 44.1 kHz.</summary>
        public const int DefaultBlockSamples = 22050;

        public const int TwinBitrate = 597;

        // -- The prediction passes. Terms above MAX_TERM extrapolate from the last two values,
        // the others read the history that many samples back.
        private static readonly int[] DefaultTerms = { 18, 18, 2, 17, 3 };

        // -- Stream constants
        private const int StreamVersion = 0x405;
        private const int TermDelta = 2;

        /// <summary>
        /// A weight whose magnitude exceeds this ends the pass, and the block is coded again without passes.
        /// </summary>
        private const int WeightCeiling = 32767;

        #region public

        /// <summary>
        /// Encodes one or two channels of equal length into a complete WavPack stream.
        /// </summary>
        public static byte[] Encode(short[] left, short[] right, int sampleRate = 44100,
                                    int blockSamples = DefaultBlockSamples, int bitrate = 0)
        {
            ArgumentNullException.ThrowIfNull(left);
            // A null right channel selects mono; otherwise both channels must match in length.
            if (right != null && right.Length != left.Length) throw new ArgumentException("Channels must be the same length.", nameof(right));
            bool mono = right == null;
            int total = left.Length;

            using MemoryStream output = new();

            // The start == 0 condition forces one block even for empty input. The break below
            // stops there.
            for (int start = 0; start < total || start == 0; start += blockSamples)
            {
                // The last block is shorter. For 50000 samples with 22050 per block the counts are
                // 22050, 22050 and 5900.
                int count = Math.Min(blockSamples, total - start);
                if (count <= 0 && start > 0) break;
                output.Write(EncodeBlock(left, right, start, Math.Max(0, count), total, sampleRate, mono, bitrate));
                if (total == 0) break;
            }

            return output.ToArray();
        }

        #endregion

        #region encode

        /// <summary>
        /// One block: codes the samples through the prediction passes and, if a weight leaves its range,
        /// codes the whole block again without passes; then writes the metadata and the header.
        /// </summary>
        private static byte[] EncodeBlock(short[] left, short[] right, int start, int count, int total,
                                          int sampleRate, bool mono, int bitrate)
        {
            int ratio = mono ? 1 : 2;
            // Stereo samples are interleaved A, B, A, B, so the buffer holds two ints per frame.
            int[] samples = new int[count * ratio];
            Fill(samples, left, right, start, count, mono);

            bool joint = !mono && JointStereoPays(samples, count);

            bool hybrid = bitrate > 0;
            WordCoder coder = new(mono, hybrid, joint, bitrate);
            Pass[] passes = NewPasses();

            uint crc = 0xFFFFFFFF;
            bool completed = Code(samples, count, mono, joint, coder, passes, ref crc);

            // The first attempt's bits are left in the old coder. The rebuild needs a fresh coder,
            // a fresh CRC and a fresh buffer so nothing from the failed pass reaches the output.
            if (!completed)
            {
                // The rebuild: a fresh coder, no prediction passes, the input read again.
                Fill(samples, left, right, start, count, mono);
                coder = new WordCoder(mono, hybrid, joint, bitrate);
                crc = 0xFFFFFFFF;
                Code(samples, count, mono, joint, coder, Array.Empty<Pass>(), ref crc);
            }

            byte[] words = coder.Finish();

            long flags = 1;
            if (mono) flags |= Defines.MONO_FLAG;
            if (joint) flags |= Defines.JOINT_STEREO;
            if (hybrid) flags |= Defines.HYBRID_FLAG | Defines.HYBRID_BITRATE;
            if (hybrid && !mono) flags |= Defines.HYBRID_BALANCE;
            flags |= 15L << Defines.MAG_LSB;
            flags |= (long)RateIndex(sampleRate) << Defines.SRATE_LSB;
            flags |= Defines.INITIAL_BLOCK | Defines.FINAL_BLOCK;

            // Metadata: terms, weights and samples only when the passes completed, then the entropy
            // block, the hybrid profile and the words themselves.
            using MemoryStream meta = new();
            // Term, weight and sample blocks are written only when the passes ran. The rebuilt
            // block uses none.
            if (completed)
            {
                WriteMetadata(meta, 2, TermBytes());
                WriteMetadata(meta, 3, new byte[DefaultTerms.Length * (mono ? 1 : 2)]);
                WriteMetadata(meta, 4, new byte[mono ? 4 : 8]);
            }
            WriteMetadata(meta, 5, new byte[mono ? 6 : 12]);
            if (hybrid) WriteMetadata(meta, 6, coder.HybridProfile());
            WriteMetadata(meta, 10, words);

            // Header: id, size, version, track, index, total samples, block index, block samples,
            // flags and CRC.
            using MemoryStream block = new();
            using BinaryWriter h = new(block);
            h.Write("wvpk"u8);
            // The size excludes the 4-byte id and this 4-byte field, so a 32-byte header counts as
            // 24.
            h.Write((uint)(24 + meta.Length));
            h.Write((ushort)StreamVersion);
            h.Write((byte)0);                                 // track_no
            h.Write((byte)0);                                 // index_no
            h.Write((uint)total);
            h.Write((uint)start);
            h.Write((uint)count);
            h.Write((uint)flags);
            h.Write(crc);
            h.Write(meta.ToArray());

            return block.ToArray();
        }

        /// <summary>Interleaves <paramref name="left"/>/<paramref name="right"/> into the coder's sample buffer.</summary>
        private static void Fill(int[] samples, short[] left, short[] right, int start, int count, bool mono)
        {
            int ratio = mono ? 1 : 2;
            for (int i = 0; i < count; i++)
            {
                samples[i * ratio] = left[start + i];
                if (!mono) samples[i * ratio + 1] = right[start + i];
            }
        }

        /// <summary>One pass per term, all with zero initial weights.</summary>
        private static Pass[] NewPasses()
        {
            Pass[] passes = new Pass[DefaultTerms.Length];
            for (int i = 0; i < passes.Length; i++) passes[i] = new Pass { Term = DefaultTerms[i] };
            return passes;
        }

        /// <summary>
        /// Whether mid/side coding is the smaller representation of this block, judged by the sum of
        /// the absolute sample values either way.
        /// </summary>
        private static bool JointStereoPays(int[] samples, int count)
        {
            long direct = 0;
            long joint = 0;
            for (int i = 0; i < count; i++)
            {
                int a = samples[i * 2];
                int b = samples[i * 2 + 1];
                int side = a - b;
                direct += Math.Abs((long)a) + Math.Abs((long)b);
                // Uses the same side/mid transform as the coder. For a = 100, b = 96: direct is
                // 196, joint is 4 + 98 = 102, so joint is chosen.
                joint += Math.Abs((long)side) + Math.Abs((long)(b + (side >> 1)));
            }
            return joint < direct;
        }

        /// <summary>Current tracking state of one prediction pass.</summary>
        private sealed class Pass
        {
            public int Term;
            public int WeightA;
            public int WeightB;
            public readonly int[] HistoryA = new int[Defines.MAX_TERM];
            public readonly int[] HistoryB = new int[Defines.MAX_TERM];

            /// <summary>The prediction this pass subtracted, per channel.</summary>
            public int AppliedA;
            public int AppliedB;
            public int SamA;
            public int SamB;
        }

        /// <summary>
        /// Codes the samples of one block through the prediction passes into the word coder, adapting
        /// the weights and histories after each sample and accumulating the CRC.
        /// </summary>
        /// <returns>False if a weight left the safe range, in which case the caller rebuilds the block.</returns>
        private static bool Code(int[] samples, int count, bool mono, bool joint,
                                 WordCoder coder, Pass[] passes, ref uint crc)
        {
            int idx = 0;                                  // the history slot this sample's terms read from

            for (int s = 0; s < count; s++)
            {
                int sampleA = mono ? samples[s] : samples[s * 2];
                int sampleB = mono ? 0 : samples[s * 2 + 1];

                if (joint)
                {
                    // Mid/side, forward direction
                    sampleA -= sampleB;
                    // Side = A - B and mid = B + side/2. The shift rounds toward minus infinity,
                    // and the inverse below undoes it exactly. For A = 5, B = 2: side 3, mid 3,
                    // and the inverse gives back B = 2, A = 5.
                    sampleB += sampleA >> 1;
                }

                foreach (Pass pass in passes)
                {
                    if (pass.Term > Defines.MAX_TERM)
                    {
                        // Terms above MAX_TERM extrapolate from the last two values
                        pass.SamA = (pass.Term & 1) != 0
                            ? 2 * pass.HistoryA[0] - pass.HistoryA[1]
                            : (3 * pass.HistoryA[0] - pass.HistoryA[1]) >> 1;
                        pass.SamB = (pass.Term & 1) != 0
                            ? 2 * pass.HistoryB[0] - pass.HistoryB[1]
                            : (3 * pass.HistoryB[0] - pass.HistoryB[1]) >> 1;
                    }
                    else
                    {
                        pass.SamA = pass.HistoryA[idx];
                        pass.SamB = pass.HistoryB[idx];
                    }

                    pass.AppliedA = ApplyWeight(pass.WeightA, pass.SamA);
                    sampleA -= pass.AppliedA;

                    if (!mono)
                    {
                        pass.AppliedB = ApplyWeight(pass.WeightB, pass.SamB);
                        sampleB -= pass.AppliedB;
                    }
                }

                sampleA = coder.SendWord(sampleA, 0);
                if (!mono) sampleB = coder.SendWord(sampleB, 1);

                // Weight adaptation against the coded sample, from the last pass down to the first.
                for (int which = passes.Length - 1; which >= 0; --which)
                {
                    Pass pass = passes[which];

                    pass.WeightA = UpdateWeight(pass.WeightA, pass.SamA, sampleA);
                    // A weight beyond the ceiling abandons the whole block. The caller then codes
                    // it again from the start with no passes.
                    if (Math.Abs(pass.WeightA) > WeightCeiling)
                    {
                        return false;
                    }
                    sampleA += pass.AppliedA;

                    if (!mono)
                    {
                        pass.WeightB = UpdateWeight(pass.WeightB, pass.SamB, sampleB);
                        if (Math.Abs(pass.WeightB) > WeightCeiling) return false;
                        sampleB += pass.AppliedB;
                    }

                    // Update the history pointers
                    if (pass.Term > Defines.MAX_TERM)
                    {
                        pass.HistoryA[1] = pass.HistoryA[0];
                        pass.HistoryA[0] = sampleA;
                        pass.HistoryB[1] = pass.HistoryB[0];
                        pass.HistoryB[0] = sampleB;
                    }
                    else
                    {
                        // Straightforward forward term
                        int slot = (idx + pass.Term) & (Defines.MAX_TERM - 1);
                        pass.HistoryA[slot] = sampleA;
                        pass.HistoryB[slot] = sampleB;
                    }
                }

                // Advances the ring index. The mask only works while MAX_TERM is a power of two.
                idx = (idx + 1) & (Defines.MAX_TERM - 1);

                if (joint)
                {
                    // Mid/side, inverse direction
                    sampleB -= sampleA >> 1;
                    sampleA += sampleB;
                }

                // Folds each sample into the block checksum after the inverse mid/side step, so it
                // covers left/right values as the coder rebuilt them. Mono is crc*3 + A; stereo is
                // (crc*3 + A)*3 + B. The int arithmetic is expected to wrap without throwing.
                crc = (uint)(mono ? (((int)crc) * 3) + sampleA : ((((int)crc) * 3) + sampleA) * 3 + sampleB);
            }

            coder.Flush();
            return true;
        }

        #endregion

        #region predict

        /// <summary>
        /// weight-by-sample product with the round-to-nearest that keeps the predictor unbiased.
        /// </summary>
        private static int ApplyWeight(int weight, int sample)
        {
            // The weight is fixed point with 1024 as unity, and the product is taken in long to
            // avoid overflow. For weight 512 and sample 1000: (512000 + 512) >> 10 = 500.
            return unchecked((int)(((long)weight * sample + 512) >> 10));
        }

        /// <summary>Sign-sign weight adaptation in steps of two.</summary>
        private static int UpdateWeight(int weight, int source, int result)
        {
            if (source == 0 || result == 0) return weight;
            // Moves the weight up by 2 when source and result have the same sign and down by 2
            // otherwise. A zero on either side leaves it unchanged.
            return (source ^ result) >= 0 ? weight + 2 : weight - 2;
        }

        #endregion

        #region container

        /// <summary>
        /// Number of bits up to and including the highest set bit.
        /// </summary>
        private static int CountBits(long value)
        {
            int n = 0;
            for (; value != 0; value >>= 1) n++;
            return n;
        }

        /// <summary>
        /// Writes one metadata sub-block: the id byte (plus the odd-size and large flags), the word count,
        /// the data, and a pad byte when the data is odd-length.
        /// </summary>
        private static void WriteMetadata(Stream into, short id, byte[] data)
        {
            // Sizes are counted in 16-bit words. Five data bytes give 3 words, the odd-size flag
            // and one pad byte. More than 255 words switches to a three-byte count.
            int words = (data.Length + 1) / 2;
            bool odd = (data.Length & 1) != 0;
            bool large = words > 255;
            int idByte = id;
            if (odd) idByte |= Defines.ID_ODD_SIZE;
            if (large) idByte |= Defines.ID_LARGE;

            into.WriteByte((byte)idByte);
            into.WriteByte((byte)(words & 0xFF));
            if (large)
            {
                into.WriteByte((byte)((words >> 8) & 0xFF));
                into.WriteByte((byte)((words >> 16) & 0xFF));
            }

            into.Write(data, 0, data.Length);
            if (odd) into.WriteByte(0);
        }

        /// <summary>The sample-rate table, indexed by the four flag bits.</summary>
        private static readonly long[] SampleRates =
        {
            6000, 8000, 9600, 11025, 12000, 16000, 22050, 24000,
            32000, 44100, 48000, 64000, 88200, 96000, 192000
        };

        /// <summary>Exact match in the sample-rate table; unknown rates map to 15.</summary>
        private static int RateIndex(int sampleRate)
        {
            for (int i = 0; i < SampleRates.Length; i++)
                if (SampleRates[i] == sampleRate) return i;
            // The table has 15 entries, so 15 is the index past its end.
            return 15;
        }

        /// <summary>Packs the term list into its wire form.</summary>
        private static byte[] TermBytes()
        {
            byte[] terms = new byte[DefaultTerms.Length];
            // For example, term 18 becomes (18 + 5) & 0x1F = 23, or 0x57 with the 0x40 bit set.
            for (int i = 0; i < DefaultTerms.Length; i++) terms[i] = (byte)((DefaultTerms[i] + 5) & 0x1F | 0x40);
            return terms;
        }

        #endregion

        /// <summary>
        /// Entropy coder for the residuals: adaptive unary/median codes with zero runs, and the optional
        /// hybrid (bitrate-limited) error-limit arithmetic, written through a <see cref="BitWriter"/>.
        /// </summary>
        private sealed class WordCoder
        {
            private const int Sls = 8;
            private const int Slo = 128;
            private const int LimitOnes = 16;

            private readonly bool mono;
            private readonly bool hybrid;

            private int holdingZero;
            private int holdingOne;
            private int zerosAcc;
            private long pendData;
            private int pendCount;

            private readonly BitWriter bits = new();

            /* adaptive Rice-style k model */
            private readonly int[][] median = new int[2][] { new int[3], new int[3] };

            /* hybrid (lossy) state */
            private readonly int[] slowLevel = new int[2];
            private readonly int[] errorLimit = new int[2];
            private readonly int[] bitrateAcc = new int[2];

            public WordCoder(bool mono, bool hybrid, bool joint, int bitrate)
            {
                this.mono = mono;
                this.hybrid = hybrid;

                if (!hybrid) return;

                // Bitrates below 568 clamp to zero. The shift keeps the accumulator in fixed point
                // with 16 fractional bits.
                int midBw = bitrate < 568 ? 0 : bitrate - 568;
                int sideBw = (!mono && joint) ? 256 : 0;

                bitrateAcc[0] = midBw << LimitOnes;
                bitrateAcc[1] = sideBw << LimitOnes;
            }

            /// <summary>
            /// The hybrid profile metadata block, carrying the bitrate accumulators.
            /// </summary>
            public byte[] HybridProfile()
            {
                byte[] blob = new byte[mono ? 4 : 8];

                int offset = mono ? 2 : 4;
                // Stores bits 16-23 and 24-31 of each accumulator as two bytes after the leading
                // bytes, which stay zero.
                blob[offset + 0] = (byte)(bitrateAcc[0] >> LimitOnes);
                blob[offset + 1] = (byte)(bitrateAcc[0] >> 24);

                if (!mono)
                {
                    blob[offset + 2] = (byte)(bitrateAcc[1] >> LimitOnes);
                    blob[offset + 3] = (byte)(bitrateAcc[1] >> 24);
                }

                return blob;
            }

            public int SendWord(int value, int chan)
            {
                // Rectify to zero/sign
                int negative = value < 0 ? 1 : 0;

                // One zero has to end any zero-only run before the sign bit is written
                if ((median[0][0] & ~1) == 0 && holdingZero == 0 && (median[1][0] & ~1) == 0)
                {
                    if (zerosAcc != 0)
                    {
                        if (value != 0)
                            Flush();
                        else
                        {
                            // Each zero still decays the slow level so the hybrid limit tracks the
                            // silence.
                            slowLevel[chan] -= (slowLevel[chan] + Slo) >> 8;
                            zerosAcc++;
                            return 0;
                        }
                    }
                    else if (value == 0)
                    {
                        slowLevel[chan] -= (slowLevel[chan] + Slo) >> 8;
                        median[0][0] = median[0][1] = median[0][2] = 0;
                        median[1][0] = median[1][1] = median[1][2] = 0;
                        zerosAcc = 1;
                        return 0;
                    }
                    else bits.Put(0);
                }

                if (negative != 0) value = ~value;

                if (hybrid && chan == 0) UpdateErrorLimit();

                int[] med = median[chan];

                // Symbol ranges for the unary code — the decoder computes the same limits
                int step = (med[0] >> 4) + 1;
                int low;
                int high;
                int code;

                if (value < step)
                {
                    code = 0;
                    low = 0;
                    high = step - 1;
                    // A hit shrinks the median and a miss grows it by 5/2 as much. The medians
                    // settle where about half the values fall below them.
                    med[0] -= ((med[0] + 126) >> 7) * 2;
                }
                else
                {
                    low = step;
                    med[0] += ((med[0] + 128) >> 7) * 5;

                    step = (med[1] >> 4) + 1;
                    if (value - low < step)
                    {
                        code = 1;
                        high = low + step - 1;
                        med[1] -= ((med[1] + 62) >> 6) * 2;
                    }
                    else
                    {
                        low += step;
                        med[1] += ((med[1] + 64) >> 6) * 5;

                        step = (med[2] >> 4) + 1;
                        if (value - low < step)
                        {
                            code = 2;
                            high = low + step - 1;
                            med[2] -= ((med[2] + 30) >> 5) * 2;
                        }
                        else
                        {
                            // Past the third range every further range has the same width, so the
                            // code is found by division.
                            code = 2 + (value - low) / step;
                            low += (code - 2) * step;
                            high = low + step - 1;
                            med[2] += ((med[2] + 32) >> 5) * 5;
                        }
                    }
                }

                // The middle bits the error limit allows are written raw; the rest narrows the range
                int middle = (high + low + 1) >> 1;

                if (holdingZero != 0)
                {
                    if (code != 0) holdingOne++;
                    Flush();
                    if (code != 0)
                    {
                        holdingZero = 1;
                        code--;
                    }
                    else holdingZero = 0;
                }
                else holdingZero = 1;

                holdingOne = code << 1;

                // With no error limit the value within its range is written exactly
                if (errorLimit[chan] == 0)
                {
                    if (high != low)
                    {
                        // Codes the position in a range of high - low + 1 values in truncated
                        // binary. For high - low = 5: cBits = 3 and min becomes 2, so positions
                        // 0-1 take 2 bits and 2-5 take 3.
                        int min = high - low;
                        int num = value - low;
                        int cBits = CountBits(min);

                        min = (1 << cBits) - min - 1;
                        if (num < min)
                        {
                            pendData |= (long)num << pendCount;
                            pendCount += cBits - 1;
                        }
                        else
                        {
                            pendData |= (long)((num + min) >> 1) << pendCount;
                            pendCount += cBits - 1;
                            pendData |= (long)((num + min) & 1) << pendCount++;
                        }
                    }

                    middle = value;
                }
                else while (high - low > errorLimit[chan])
                {
                    if (value < middle)
                    {
                        high = middle - 1;
                        middle = (high + low + 1) >> 1;
                        pendCount++;
                    }
                    else
                    {
                        low = middle;
                        middle = (high + low + 1) >> 1;
                        pendData |= 1L << pendCount;
                        pendCount++;
                    }
                }

                // The sign goes last, directly into pending
                pendData |= (long)negative << pendCount++;

                if (holdingZero == 0) Flush();

                /* hybrid levels */
                if (hybrid)
                {
                    slowLevel[chan] -= (slowLevel[chan] + Slo) >> 8;
                    slowLevel[chan] += WordsUtils.mylog2(middle);
                }

                // Returns the value the decoder will reconstruct. In lossless mode that is the
                // value itself; under an error limit it is the middle of the narrowed range.
                // Prediction and CRC then follow the decoder's samples rather than the input.
                return negative != 0 ? ~middle : middle;
            }

            private void UpdateErrorLimit()
            {
                int bitrate = bitrateAcc[0] >> LimitOnes;

                if (mono)
                {
                    int level = (slowLevel[0] + Slo) >> 8;
                    // A zero limit means exact coding. It applies while the level stays at or more
                    // than 256 below the bitrate.
                    errorLimit[0] = level - bitrate > -256 ? WordsUtils.exp2s(level - bitrate + 256) : 0;
                    return;
                }

                int sideBitrate = bitrateAcc[1] >> LimitOnes;
                int midLevel = (slowLevel[0] + Slo) >> 8;
                int sideLevel = (slowLevel[1] + Slo) >> 8;
                // Shifts bitrate between mid and side by half the level difference, clamped so
                // neither goes negative. With bitrate 100 and balance 30, mid gets 70 and side
                // 130.
                int balance = (sideLevel - midLevel + sideBitrate + 1) >> 1;

                if (balance > bitrate)
                {
                    sideBitrate = bitrate * 2;
                    bitrate = 0;
                }
                else if (-balance > bitrate)
                {
                    bitrate *= 2;
                    sideBitrate = 0;
                }
                else
                {
                    sideBitrate = bitrate + balance;
                    bitrate = bitrate - balance;
                }

                errorLimit[0] = midLevel - bitrate > -256 ? WordsUtils.exp2s(midLevel - bitrate + 256) : 0;
                errorLimit[1] = sideLevel - sideBitrate > -256 ? WordsUtils.exp2s(sideLevel - sideBitrate + 256) : 0;
            }

            public void Flush()
            {
                if (zerosAcc != 0)
                {
                    // A run of n zeros is written as CountBits(n) ones, a zero, then n's bits
                    // below the top one, low first. For n = 5 that is 1 1 1 0 1 0.
                    int count = CountBits(zerosAcc);
                    for (int i = 0; i < count; i++) bits.Put(1);
                    bits.Put(0);
                    for (; zerosAcc > 1; zerosAcc >>= 1) bits.Put(zerosAcc & 1);
                    zerosAcc = 0;
                }

                if (holdingOne != 0)
                {
                    if (holdingOne >= LimitOnes)
                    {
                        // 0xFFFF in 17 bits is sixteen ones and a zero. It escapes a unary count
                        // of LimitOnes or more, and the remainder follows in the run format.
                        bits.PutBits(0xFFFF, 17);
                        holdingOne -= LimitOnes;

                        int count = CountBits(holdingOne);
                        for (int i = 0; i < count; i++) bits.Put(1);
                        bits.Put(0);
                        for (; holdingOne > 1; holdingOne >>= 1) bits.Put(holdingOne & 1);

                        holdingZero = 0;
                    }
                    else bits.PutBits((1L << holdingOne) - 1, holdingOne);

                    holdingOne = 0;
                }

                if (holdingZero != 0)
                {
                    bits.Put(0);
                    holdingZero = 0;
                }

                if (pendCount != 0)
                {
                    bits.PutBits(pendData, pendCount);
                    pendData = 0;
                    pendCount = 0;
                }
            }

            public byte[] Finish()
            {
                return bits.Finish();
            }
        }

        /// <summary>
        /// LSB-first bit writer; a partial last byte is completed with ones and the output is padded
        /// to an even number of bytes.
        /// </summary>
        private sealed class BitWriter
        {
            private readonly List<byte> bytes = new();
            private int current;
            private int used;

            public void Put(int bit)
            {
                if (bit != 0) current |= 1 << used;
                if (++used == 8)
                {
                    bytes.Add((byte)current);
                    current = 0;
                    used = 0;
                }
            }

            public void PutBits(long value, int count)
            {
                for (int i = 0; i < count; i++) Put((int)((value >> i) & 1));
            }

            public byte[] Finish()
            {
                while (used != 0) Put(1);
                if ((bytes.Count & 1) != 0) bytes.Add(0xFF);
                return bytes.ToArray();
            }
        }
    }

    /// <summary>
    /// The fields of a WavPack block header.
    /// </summary>
    internal class WavpackHeader
    {
        internal char[] ckID = new char[4];   // always "wvpk"
        internal long ckSize;                  // recorded block size, i.e. block size not including ckID and ckSize
        internal short version;
        internal short track_no;
        internal short index_no;
        internal long total_samples;
        internal long block_index;
        internal long block_samples;
        internal long flags;
        internal long crc;
        internal int status;
    }
}
