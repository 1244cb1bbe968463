namespace Selbevex.Audio;

/// <summary>
/// Streaming EBU R128 / ITU-R BS.1770 loudness measurement for a stereo feed.
///
/// Integrated loudness is the K-weighted mean power of the block sequence passed through an
/// absolute gate at -70 LUFS and then (-10 LU) the mean power above that gate — the definition
/// that makes programme levels directly comparable to targets: -14 for a streaming service,
/// -16 for a podcast, -23 for broadcast, -9 for club and festival sources. The gated mean is a
/// running sum, and the gate is applied against a 0.1 LU histogram, so an arbitrarily long
/// programme costs no more memory or time than a short one.
///
/// Short-term loudness uses the standard 3 s window. Loudness range follows EBU Tech 3342:
/// range-gated power has its own relative gate, and the range is the span between its 10th and
/// 95th percentiles, measured on the 0.1 LU histogram. (3342 reports that span in LU, where one
/// LU is a 1 dB change of loudness, so it equals the dB span of the underlying power ratio.)
///
/// True peak is the inter-sample maximum, estimated with a 4-phase x 12-tap polyphase
/// interpolator at four times the sample rate. Detection is per channel; the reported peak is
/// the larger of the two channels' peaks.
///
/// Momentary (0.4 s) uses four 0.1 s sub-blocks — the block length BS.1770 requires — and
/// short-term (3 s) uses thirty, so every window falls exactly on a sub-block boundary and no
/// partial blocks are needed.
///
/// Silent input settles at the -120 LUFS silence floor rather than reporting -infinity.
/// </summary>
public sealed class LoudnessMeter
{
    /// <summary>The loudness filter's own silence figure, in LUFS.</summary>
    public const float Silence = -120f;
    /// <summary>BS.1770 absolute gate.</summary>
    public const double AbsoluteGateLufs = -70.0;
    /// <summary>BS.1770 relative gate offset, applied to integrated loudness.</summary>
    public const double IntegratedRelativeGateLu = -10.0;
    /// <summary>EBU Tech 3342 relative gate offset, applied to range loudness.</summary>
    public const double RangeRelativeGateLu = -20.0;
    // The histogram runs from the absolute gate up to +10 LUFS; louder blocks are clamped into
    // the top bin.
    /// <summary>Upper edge of the histogram; blocks at or above it are treated as clipped.</summary>
    private const double HistogramTopLufs = 10.0;
    /// <summary>Histogram resolution in LU. BS.1770 reports loudness to 0.1 LU.</summary>
    private const double BinWidthLu = 0.1;
    /// <summary>
    /// Bins span 80 LU at 0.1 LU each, so (10 - -70) / 0.1 gives 800 bins. Round guards against the
    /// division landing just under an integer.
    /// </summary>
    private static readonly int BinCount = (int)Math.Round((HistogramTopLufs - AbsoluteGateLufs) / BinWidthLu);

    private const int MomentaryBlocks = 4;    // 0.4 s of 0.1 s sub-blocks
    private const int ShortTermBlocks = 30;   // 3 s of 0.1 s sub-blocks

    // K-weighting. The second stage is BS.1770's high-pass, pre-warped for the actual rate.
    private readonly double _sb0, _sb1, _sb2, _sa1, _sa2;
    private readonly double _ha1, _ha2;

    // Left and right tracks, channel zero and channel one of the biquad state.
    private double _lx1, _lx2, _ly1, _ly2, _lz1, _lz2;
    private double _rx1, _rx2, _ry1, _ry2, _rz1, _rz2;

    // 0.1 s channel-summed sub-block powers, with the running sums that make each window O(1).
    private readonly int _subBlockFrames;
    private readonly double[] _subBlocks = new double[ShortTermBlocks];
    private int _subBlockHead;
    private long _subBlocksDone;
    private double _accumulator;
    private int _accumulated;

    // Integrated: absolutely-gated block powers grouped by loudness, with the running mean above it.
    private readonly double[] _blockPower = new double[BinCount];
    private readonly int[] _blockCount = new int[BinCount];
    private double _gatedPowerSum;
    private long _gatedBlocks;

    // Range: the same, over short-term blocks.
    private readonly int[] _shortTermCount = new int[BinCount];
    private double _shortTermPowerSum;
    private long _shortTermBlocks;

    // True peak: the last TruePeakTaps frames per channel, and the fractional-phase filter bank.
    private const int TruePeakTaps = 12;
    private readonly float[] _historyL = new float[TruePeakTaps];
    private readonly float[] _historyR = new float[TruePeakTaps];
    private int _historyHead;
    private float _truePeak;

    private float _momentary = Silence;
    private float _shortTerm = Silence;
    private float _integrated = Silence;
    private float _range;
    private float _maxMomentary = Silence;
    private float _maxShortTerm = Silence;

    public LoudnessMeter(int sampleRate)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        SampleRate = sampleRate;
        // Sub-block length is a tenth of a second of frames, reusing the 0.1 constant; at 48000 Hz
        // that is 4800 frames. The floor of 1 keeps a very low rate from producing empty
        // sub-blocks.
        _subBlockFrames = Math.Max(1, (int)Math.Round(sampleRate * BinWidthLu));

        // Stage 1: shelving pre-filter. Stage 2: RLB high-pass. Both are the BS.1770 analogue
        // prototypes mapped through R128's pre-warped bilinear transform.
        const double f1 = 1681.974450955533, G1 = 3.999843853973347, Q1 = 0.7071752369554196;
        // The bilinear transform pre-warps each prototype's corner with tan(pi*f/fs), so the
        // response matches at the corner whatever the rate. Vb is derived from Vh, so the shelf's
        // two gains stay tied together.
        double k = Math.Tan(Math.PI * f1 / sampleRate), Vh = Math.Pow(10.0, G1 / 20.0), Vb = Math.Pow(Vh, 0.4996667741545416);
        double a0 = 1.0 + k / Q1 + k * k;
        _sb0 = (Vh + Vb * k / Q1 + k * k) / a0;
        _sb1 = 2.0 * (k * k - Vh) / a0;
        _sb2 = (Vh - Vb * k / Q1 + k * k) / a0;
        _sa1 = 2.0 * (k * k - 1.0) / a0;
        _sa2 = (1.0 - k / Q1 + k * k) / a0;

        // The high-pass numerator is fixed at 1, -2, 1, which is why only its feedback
        // coefficients are stored; Process applies the numerator inline.
        const double f2 = 38.13547087602444, Q2 = 0.5003270373238773;
        k = Math.Tan(Math.PI * f2 / sampleRate);
        double b0 = 1.0 + k / Q2 + k * k;
        _ha1 = 2.0 * (k * k - 1.0) / b0;
        _ha2 = (1.0 - k / Q2 + k * k) / b0;
    }

    /// <summary>Sample rate the filters were built for. Audio at another rate must not be fed in.</summary>
    public int SampleRate { get; }

    /// <summary>Momentary loudness: the latest 0.4 s, in LUFS.</summary>
    public float MomentaryLufs => _momentary;
    /// <summary>Short-term loudness: the latest 3 s, in LUFS.</summary>
    public float ShortTermLufs => _shortTerm;
    /// <summary>Integrated loudness: the BS.1770-gated mean of everything measured so far, in LUFS.</summary>
    public float IntegratedLufs => _integrated;
    /// <summary>Loudness range in LU, per EBU Tech 3342. Zero until a range can be formed.</summary>
    public float LoudnessRangeLu => _range;
    /// <summary>Loudest momentary value seen so far, in LUFS.</summary>
    public float MaxMomentaryLufs => _maxMomentary;
    /// <summary>Loudest short-term value seen so far, in LUFS.</summary>
    public float MaxShortTermLufs => _maxShortTerm;

    /// <summary>Loudest inter-sample peak seen so far, in dBFS; <see cref="Silence"/> until a sample passes.</summary>
    public float TruePeakDb => _truePeak > 1e-6f ? 20f * MathF.Log10(_truePeak) : Silence;

    /// <summary>Forgets all measurement state and returns to the silence floor.</summary>
    public void Reset()
    {
        _lx1 = _lx2 = _ly1 = _ly2 = _lz1 = _lz2 = 0.0;
        _rx1 = _rx2 = _ry1 = _ry2 = _rz1 = _rz2 = 0.0;
        Array.Clear(_subBlocks);
        _subBlockHead = 0;
        _subBlocksDone = 0;
        _accumulator = 0.0;
        _accumulated = 0;
        Array.Clear(_blockPower);
        Array.Clear(_blockCount);
        Array.Clear(_shortTermCount);
        _gatedPowerSum = 0.0;
        _gatedBlocks = 0;
        _shortTermPowerSum = 0.0;
        _shortTermBlocks = 0;
        Array.Clear(_historyL);
        Array.Clear(_historyR);
        _historyHead = 0;
        _truePeak = 0f;
        _momentary = _shortTerm = _integrated = Silence;
        _range = 0f;
        _maxMomentary = _maxShortTerm = Silence;
    }

    /// <summary>Measures a block of planar stereo audio at the meter's rate.</summary>
    public void Process(ReadOnlySpan<float> left, ReadOnlySpan<float> right)
    {
        int n = Math.Min(left.Length, right.Length);
        for (int i = 0; i < n; i++)
        {
            float l = left[i], r = right[i];
            TrackTruePeak(l, r);

            // Direct form I, one shared shape per branch.
            double ly = _sb0 * l + _sb1 * _lx1 + _sb2 * _lx2 - _sa1 * _ly1 - _sa2 * _ly2;
            // The high-pass stage takes the shelf output ly, so the two biquads are cascaded in
            // series. Its numerator (1, -2, 1) is written out here rather than stored.
            double lz = ly - 2.0 * _ly1 + _ly2 - _ha1 * _lz1 - _ha2 * _lz2;
            _lx2 = _lx1; _lx1 = l; _ly2 = _ly1; _ly1 = ly; _lz2 = _lz1; _lz1 = lz;

            double ry = _sb0 * r + _sb1 * _rx1 + _sb2 * _rx2 - _sa1 * _ry1 - _sa2 * _ry2;
            double rz = ry - 2.0 * _ry1 + _ry2 - _ha1 * _rz1 - _ha2 * _rz2;
            _rx2 = _rx1; _rx1 = r; _ry2 = _ry1; _ry1 = ry; _rz2 = _rz1; _rz1 = rz;

            // Left and right powers are summed with equal weight, so a sub-block holds the channel
            // sum of squares, not its mean. WindowPower divides by frames afterwards.
            _accumulator += lz * lz + rz * rz;
            // A sub-block completes only on an exact frame count, so a partial sub-block carries
            // over between Process calls and is never measured early.
            if (++_accumulated == _subBlockFrames) CompleteSubBlock();
        }

        // Flush the high-pass state of both channels once it has decayed far below audibility,
        // so the filter outputs never go denormal.
        if (Math.Abs(_lz1) < 1e-30 && Math.Abs(_rz1) < 1e-30) _lz1 = _lz2 = _rz1 = _rz2 = 0.0;
    }

    /// <summary>Measures planar 16-bit audio, converting on the fly.</summary>
    public void Process(short[] left, short[] right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        Span<float> l = stackalloc float[1024], r = stackalloc float[1024];
        int n = Math.Min(left.Length, right.Length);
        for (int offset = 0; offset < n;)
        {
            int chunk = Math.Min(l.Length, n - offset);
            // Dividing by 32768 maps -32768 to exactly -1.0, and 32767 to just below +1.0.
            for (int i = 0; i < chunk; i++) { l[i] = left[offset + i] / 32768f; r[i] = right[offset + i] / 32768f; }
            Process(l[..chunk], r[..chunk]);
            // The offset advances by the full buffer length even on the last, shorter chunk. The
            // loop then ends because the offset passes n.
            offset += l.Length;
        }
    }

    /// <summary>Mean-square power to BS.1770 loudness: -0.691 + 10*log10(power).</summary>
    public static double LoudnessOf(double power) => power <= 0.0
        ? double.NegativeInfinity
        : -0.691 + HistogramTopLufs * Math.Log10(power);

    /// <summary>Publishes a loudness, folding non-finite values and anything below the floor to the silence floor.</summary>
    private static float Publish(double lufs) => double.IsFinite(lufs) ? (float)Math.Max(lufs, Silence) : Silence;

    private void CompleteSubBlock()
    {
        _subBlocks[_subBlockHead] = _accumulator;
        _subBlockHead = (_subBlockHead + 1) % ShortTermBlocks;
        _subBlocksDone++;
        _accumulator = 0.0;
        _accumulated = 0;

        // Before four (or thirty) sub-blocks exist, the window still divides by the full length,
        // with unfilled slots holding zero. Early readings therefore read low.
        double mean4 = WindowPower(MomentaryBlocks);
        double mean30 = WindowPower(ShortTermBlocks);
        double m = LoudnessOf(mean4), s = LoudnessOf(mean30);
        _momentary = Publish(m);
        _shortTerm = Publish(s);

        // Integrated and max statistics wait for a full window, so the zero-padded startup
        // readings above never reach the histograms.
        if (_subBlocksDone >= MomentaryBlocks)
        {
            _maxMomentary = Math.Max(_maxMomentary, _momentary);

            // A strictly greater comparison means a block exactly at -70 LUFS is excluded. The
            // block power, not its loudness, is summed, because gating means are taken in the
            // power domain.
            if (m > AbsoluteGateLufs)
            {
                int bin = BinOf(m);
                _blockPower[bin] += mean4;
                _blockCount[bin]++;
                _gatedPowerSum += mean4;
                _gatedBlocks++;
                // Integrated loudness is recomputed on every gated block. The cost is fixed by
                // BinCount, not by programme length.
                _integrated = Publish(IntegratedFromHistogram());
            }
        }

        if (_subBlocksDone >= ShortTermBlocks)
        {
            _maxShortTerm = Math.Max(_maxShortTerm, _shortTerm);

            if (s > AbsoluteGateLufs)
            {
                _shortTermCount[BinOf(s)]++;
                _shortTermPowerSum += mean30;
                _shortTermBlocks++;
                // Range depends only on short-term blocks, so it is re-evaluated here.
                _range = (float)RangeFromHistogram();
            }
        }
    }

    /// <summary>Mean power of the most recent <paramref name="blocks"/> sub-blocks.</summary>
    private double WindowPower(int blocks)
    {
        double sum = 0.0;
        int index = _subBlockHead;
        for (int i = 0; i < blocks; i++)
        {
            // Walks backwards from the newest slot. With 30 blocks this covers the whole ring.
            index = index == 0 ? ShortTermBlocks - 1 : index - 1;
            sum += _subBlocks[index];
        }
        return sum / ((double)blocks * _subBlockFrames);
    }

    /// <summary>Histogram bin for a loudness; anything past the top bin is clipping, and counts top.</summary>
    private static int BinOf(double lufs) => Math.Clamp(
        (int)((lufs - AbsoluteGateLufs) / BinWidthLu), 0, BinCount - 1);

    /// <summary>Loudness of a bin's lower edge.</summary>
    private static double LufsAtBin(int bin) => AbsoluteGateLufs + bin * BinWidthLu;

    private double IntegratedFromHistogram()
    {
        if (_gatedBlocks == 0) return double.NegativeInfinity;
        // The relative gate is the mean of all absolutely gated blocks, minus 10 LU. Only blocks
        // in bins whose lower edge is at or above it are then averaged.
        int first = FirstBinAbove(LoudnessOf(_gatedPowerSum / _gatedBlocks) + IntegratedRelativeGateLu);

        double sum = 0.0;
        long total = 0;
        for (int bin = first; bin < BinCount; bin++) { sum += _blockPower[bin]; total += _blockCount[bin]; }
        return total == 0 ? double.NegativeInfinity : LoudnessOf(sum / total);
    }

    private double RangeFromHistogram()
    {
        if (_shortTermBlocks == 0) return 0.0;
        // Uses a gate 20 LU below the mean short-term power. Loudness range has its own gate
        // separate from the integrated one.
        int first = FirstBinAbove(LoudnessOf(_shortTermPowerSum / _shortTermBlocks) + RangeRelativeGateLu);

        long total = 0;
        for (int bin = first; bin < BinCount; bin++) total += _shortTermCount[bin];
        if (total == 0) return 0.0;

        // EBU Tech 3342: the range is the span between the 10th and 95th percentiles of the
        // gated short-term loudnesses, reported in LU.
        double low = Percentile(first, total, BinWidthLu);
        double high = Percentile(first, total, 0.95);
        return Math.Max(0.0, high - low);
    }

    /// <summary>
    /// Loudness at the given fraction of the blocks at or above <paramref name="first"/>,
    /// reported at the middle of the bin that holds it.
    /// </summary>
    private double Percentile(int first, long count, double fraction)
    {
        // target is a zero-based rank. For example, 21 blocks at 0.95 gives round(19.0) = 19, the
        // 20th block.
        long target = (long)Math.Round((count - 1) * fraction);
        long seen = 0;
        for (int bin = first; bin < BinCount; bin++)
        {
            seen += _shortTermCount[bin];
            // The reported value is the bin midpoint, so a percentile is quantised to 0.1 LU, with
            // an offset of 0.05.
            if (seen > target) return LufsAtBin(bin) + BinWidthLu / 2;
        }
        // Reached only if the counts sum to less than count; it returns the top bin's lower edge.
        return LufsAtBin(BinCount - 1);
    }

    /// <summary>
    /// First bin whose lower edge is at or above the given loudness.
    /// </summary>
    private static int FirstBinAbove(double lufs)
    {
        if (lufs <= AbsoluteGateLufs) return 0;
        // Allow for rounding so a threshold that lands on a bin edge does not skip that bin.
        return Math.Clamp((int)Math.Ceiling((lufs - AbsoluteGateLufs) / BinWidthLu - 1e-9), 0, BinCount);
    }

    private void TrackTruePeak(float l, float r)
    {
        _historyL[_historyHead] = l;
        _historyR[_historyHead] = r;
        _historyHead = (_historyHead + 1) % TruePeakTaps;

        // The raw sample magnitudes seed the peak, so true peak is never below sample peak.
        float peak = Math.Max(Math.Abs(l), Math.Abs(r));
        for (int p = 0; p < TruePeakPhases.Length; p++)
        {
            var phase = TruePeakPhases[p];
            float accL = 0f, accR = 0f;
            // After the write, _historyHead points to the oldest sample. Tap 11 therefore meets
            // the oldest sample and tap 0 the newest.
            int index = _historyHead;
            for (int t = TruePeakTaps - 1; t >= 0; t--)
            {
                accL += phase[t] * _historyL[index];
                accR += phase[t] * _historyR[index];
                index = index + 1 == TruePeakTaps ? 0 : index + 1;
            }
            peak = Math.Max(peak, Math.Max(Math.Abs(accL), Math.Abs(accR)));
        }
        if (peak > _truePeak) _truePeak = peak;
    }

    /// <summary>
    /// Polyphase taps for the four phases of the interpolator at four times the sample rate,
    /// twelve taps each.
    /// </summary>
    private static readonly float[][] TruePeakPhases =
    {
        new[] { 0.0017089844f, 0.0109863281f, -0.0196533203f, 0.033203125f, -0.0594482422f, 0.1373291016f, 0.97216796875f, -0.1022949219f, 0.04760742188f, -0.0266113281f, 0.01489257813f, -0.008300781f },
        new[] { -0.029174805f, 0.029296875f, -0.0517578125f, 0.08911132813f, -0.16650390625f, 0.46508789063f, 0.77978515625f, -0.20031738281f, 0.1015625f, -0.05822753906f, 0.03308105469f, -0.018920898f },
        new[] { -0.018920898f, 0.0330810547f, -0.0582275391f, 0.1015625f, -0.2003173828f, 0.7797851563f, 0.4650878906f, -0.16650390625f, 0.08911132813f, -0.0517578125f, 0.0292968750f, -0.029174805f },
        new[] { -0.008300781f, 0.01489257813f, -0.0266113281f, 0.04760742188f, -0.1022949219f, 0.97216796875f, 0.1373291016f, -0.05944824219f, 0.033203125f, -0.0196533203f, 0.01098632813f, 0.0017089844f },
    };
}
