/*
 * Encodes two 16-bit PCM channels into a complete FLAC byte stream held in memory. EncodeStereo16
 * writes the stream marker, a placeholder STREAMINFO block and a Vorbis comment block, then cuts
 * the input into 4096-sample frames. For each frame it feeds the interleaved little-endian samples
 * to the incremental Md5 and calls WriteFrame, which picks a stereo decorrelation and hands each
 * channel to WriteSubframe. WriteSubframe builds candidate codings in two reusable BitWriters held
 * by Work and swaps them so the smaller one survives, while WriteResidual turns down candidates
 * that cannot beat the current best. Once all frames are written, STREAMINFO is filled with the
 * frame sizes, sample count and digest and copied over the placeholder.
 */
namespace Selbevex.Audio;

/// <summary>
/// Lossless FLAC encoder for 16-bit stereo. For each subframe the smallest of
/// the constant, verbatim, fixed and linear-prediction codings with a
/// partitioned Rice residual is chosen by coded size.
/// </summary>
public static class FlacEncoder
{
    /// <summary>
    /// Every frame holds this many samples per channel except possibly the last; it also sizes
    /// every Work buffer and matches block-size code 12 in the frame header.
    /// </summary>
    public const int BlockSize = 4096;
    const int BitsPerSample = 16;

    // Linear prediction and residual partitioning limits
    const int MaxLpcOrder = 12;
    /// <summary>
    /// Each quantized LPC coefficient is stored as a signed value of this many bits, so it lies in
    /// -8192..8191; the subframe stores the precision minus one in 4 bits.
    /// </summary>
    const int LpcPrecision = 14;
    /// <summary>
    /// Residual partition orders go up to 8, that is at most 256 partitions; WriteResidual lowers
    /// this further for short or oddly sized blocks.
    /// </summary>
    const int MaxPartitionOrder = 8;
    /// <summary>
    /// Only these orders are tried as LPC candidates, and none may exceed MaxLpcOrder, since
    /// LevinsonDurbin computes predictors only up to that order.
    /// </summary>
    static readonly int[] LpcOrders = [4, 8, 12];

    /// <summary>
    /// Returns the finished file bytes. The sample rate must lie in 1..1048575, the range of
    /// STREAMINFO's 20-bit field. Cancellation is checked before each frame, and progress reports
    /// the fraction of samples encoded after each frame and 1 at the end.
    /// </summary>
    public static byte[] EncodeStereo16(
        short[] left, short[] right, int sampleRate,
        string? title = null, string? artist = null,
        IProgress<float>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        if (left.Length != right.Length)
            throw new ArgumentException("The two channels must be the same length.", nameof(right));
        if (sampleRate is <= 0 or >= 1 << 20)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));

        int total = left.Length;
        var w = new BitWriter(64 + total * 3);
        // The four-byte marker puts the STREAMINFO header at byte 4, so metadataHeader below is 4
        // and the 34-byte body starts at byte 8.
        w.WriteBytes("fLaC"u8);

        // STREAMINFO - first metadata block, not the last as the comments follow
        int metadataHeader = w.ByteLength;
        w.WriteBits(0, 1);      // last-metadata-block flag
        w.WriteBits(0, 7);      // STREAMINFO type
        w.WriteBits(34, 24);    // fixed length
        w.WriteBytes(new byte[34]); // rewritten at the end, once sizes are known

        // The comment block always follows and always carries the last-metadata-block flag, so
        // audio frames start right after it even when title and artist are both absent.
        WriteComments(w, title, artist);

        var md5 = new Md5();
        // Holds one frame of interleaved samples, four bytes per stereo sample in little-endian
        // order, which is the byte layout the digest is taken over.
        var pcm = new byte[BlockSize * 4];
        var work = new Work();
        // With no input the loop never runs and minFrame stays int.MaxValue, which is why
        // STREAMINFO writes zero for both frame sizes when total is zero.
        int minFrame = int.MaxValue, maxFrame = 0;
        long frame = 0;

        for (int start = 0; start < total; start += BlockSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the last frame can be shorter: 10000 samples give frames of 4096, 4096 and
            // 1808.
            int n = Math.Min(BlockSize, total - start);
            for (int i = 0; i < n; i++)
            {
                short l = left[start + i], r = right[start + i];
                pcm[4 * i] = (byte)l; pcm[4 * i + 1] = (byte)(l >> 8);
                pcm[4 * i + 2] = (byte)r; pcm[4 * i + 3] = (byte)(r >> 8);
            }
            md5.Append(pcm, 0, n * 4);

            // Frame sizes are measured in whole bytes; WriteFrame ends byte-aligned after its
            // CRC-16, so nothing is pending at either measurement.
            int before = w.ByteLength;
            WriteFrame(w, work, left, right, start, n, sampleRate, frame++);
            int frameBytes = w.ByteLength - before;
            minFrame = Math.Min(minFrame, frameBytes);
            maxFrame = Math.Max(maxFrame, frameBytes);
            progress?.Report((float)(start + n) / total);
        }

        // Field order is minimum and maximum block size, minimum and maximum frame size, sample
        // rate, channel count minus one, bits per sample minus one, the 36-bit sample count as 4
        // high and 32 low bits, then the 16-byte digest: 144 bits plus 16 bytes make exactly 34
        // bytes.
        var streamInfo = new BitWriter(34);
        streamInfo.WriteBits(BlockSize, 16);
        streamInfo.WriteBits(BlockSize, 16);
        streamInfo.WriteBits(total == 0 ? 0 : (uint)minFrame, 24);
        streamInfo.WriteBits(total == 0 ? 0 : (uint)maxFrame, 24);
        streamInfo.WriteBits((uint)sampleRate, 20);
        streamInfo.WriteBits(2 - 1, 3);
        streamInfo.WriteBits(BitsPerSample - 1, 5);
        streamInfo.WriteBits((uint)((long)total >>> 32), 4);
        streamInfo.WriteBits((uint)total, 32);
        streamInfo.WriteBytes(md5.Finish());

        var result = w.ToArray();
        // Offset 4 skips the block's own flag, type and length bytes, so only the zero-filled body
        // is replaced.
        Array.Copy(streamInfo.ToArray(), 0, result, metadataHeader + 4, 34);
        progress?.Report(1f);
        return result;
    }

    /// <summary>Writes the VORBIS_COMMENT block with the optional title and
    /// artist, marked as the last metadata block.</summary>
    static void WriteComments(BitWriter output, string? title, string? artist)
    {
        // Null or whitespace-only tags are left out, and the others are trimmed before encoding.
        var comments = new List<byte[]>();
        if (!string.IsNullOrWhiteSpace(title))
            comments.Add(System.Text.Encoding.UTF8.GetBytes("TITLE=" + title.Trim()));
        if (!string.IsNullOrWhiteSpace(artist))
            comments.Add(System.Text.Encoding.UTF8.GetBytes("ARTIST=" + artist.Trim()));

        var vendor = "selbevex studio"u8.ToArray();
        // Vorbis comment lengths and counts are little-endian 32-bit values, unlike the big-endian
        // FLAC block header written through the BitWriter.
        var body = new List<byte>();
        AddLittle32(body, vendor.Length);
        body.AddRange(vendor);
        AddLittle32(body, comments.Count);
        foreach (var comment in comments)
        {
            AddLittle32(body, comment.Length);
            body.AddRange(comment);
        }

        // Flag 1 marks the last metadata block and type 4 is VORBIS_COMMENT; the 24-bit length is
        // the body size in bytes.
        output.WriteBits(1, 1);
        output.WriteBits(4, 7);
        output.WriteBits((uint)body.Count, 24);
        output.WriteBytes(body.ToArray());
    }

    /// <summary>
    /// Appends value as four bytes, least significant first.
    /// </summary>
    static void AddLittle32(List<byte> bytes, int value)
    {
        bytes.Add((byte)value);
        bytes.Add((byte)(value >> 8));
        bytes.Add((byte)(value >> 16));
        bytes.Add((byte)(value >> 24));
    }

    /// <summary>Per-frame scratch buffers, reused from frame to frame.</summary>
    sealed class Work
    {
        /// <summary>
        /// The frame is copied to ints so Mid and Side, which needs 17 bits, can be computed
        /// without overflow; only the first n entries of each buffer are valid.
        /// </summary>
        public readonly int[] Left = new int[BlockSize];
        public readonly int[] Right = new int[BlockSize];
        public readonly int[] Mid = new int[BlockSize];
        public readonly int[] Side = new int[BlockSize];
        /// <summary>
        /// Overwritten by each candidate predictor; entries below the predictor order are neither
        /// written nor read for that candidate.
        /// </summary>
        public readonly int[] Residual = new int[BlockSize];
        public readonly int[] BestResidual = new int[BlockSize];
        public readonly double[] Windowed = new double[BlockSize];
        public readonly double[] Window = new double[BlockSize];
        /// <summary>
        /// -1 forces Autocorrelation to build the window on first use; afterwards it records the
        /// length the cached Window was built for.
        /// </summary>
        public int WindowLength = -1;
        /// <summary>
        /// Scratch and Best are the two writers WriteSubframe swaps between; both grow on demand
        /// past their 32 KiB starting size.
        /// </summary>
        public readonly BitWriter Scratch = new(1 << 15);
        public readonly BitWriter Best = new(1 << 15);
    }

    /// <summary>
    /// Writes one frame: the header with its CRC-8, two subframes, then a CRC-16 over the whole
    /// frame. The output must be byte-aligned on entry, because both CRC ranges are taken in whole
    /// bytes from headerStart.
    /// </summary>
    static void WriteFrame(BitWriter output, Work work, short[] left, short[] right,
                           int start, int n, int sampleRate, long frameNumber)
    {
        for (int i = 0; i < n; i++)
        {
            int l = left[start + i], r = right[start + i];
            // Mid floors the average and Side keeps the full difference; e.g. l = 5, r = 2 give
            // Mid 3 and Side 3, and a decoder restores the dropped half from Side's low bit.
            work.Left[i] = l; work.Right[i] = r; work.Mid[i] = (l + r) >> 1; work.Side[i] = l - r;
        }

        // These are rough sizes, not coded sizes; the pairing with the smallest sum wins, and
        // since each test is strict a tie keeps the earlier choice.
        double costLeft = Estimate(work.Left, n), costRight = Estimate(work.Right, n);
        double costMid = Estimate(work.Mid, n), costSide = Estimate(work.Side, n);
        // Channel assignment codes: 1 means two independent channels, 8 left/side, 9 side/right,
        // 10 mid/side.
        int channels = 1;
        double best = costLeft + costRight;
        if (costLeft + costSide < best) { best = costLeft + costSide; channels = 8; }
        if (costSide + costRight < best) { best = costSide + costRight; channels = 9; }
        if (costMid + costSide < best) { channels = 10; }

        int headerStart = output.ByteLength;
        output.WriteBits(0b11111111111110, 14);
        output.WriteBits(0, 1);
        output.WriteBits(0, 1);     // fixed block size: the header carries the frame number

        int blockCode = n == BlockSize ? 12 : 7; // 12 = 4096, 7 = explicit 16-bit length
        output.WriteBits((uint)blockCode, 4);
        // Rates without a code of their own use 0, which tells a decoder to take the rate from
        // STREAMINFO.
        int rateCode = sampleRate switch
        {
            88200 => 1, 176400 => 2, 192000 => 3, 8000 => 4, 16000 => 5,
            22050 => 6, 24000 => 7, 32000 => 8, 44100 => 9, 48000 => 10,
            96000 => 11, _ => 0
        };
        output.WriteBits((uint)rateCode, 4);
        output.WriteBits((uint)channels, 4);
        output.WriteBits(4, 3);     // 16-bit
        output.WriteBits(0, 1);
        // The header so far is exactly 32 bits and the frame number adds whole bytes, so the
        // header stays byte-aligned for the CRC.
        WriteUtf8(output, frameNumber);

        // The explicit length is stored minus one, so a 1808-sample tail writes 1807.
        if (blockCode == 7) output.WriteBits((uint)(n - 1), 16);

        var header = output.Buffer;
        // Covers every header byte from the sync code up to here.
        uint crc = Crc8(header, headerStart, output.ByteLength);
        output.WriteBits(crc, 8);

        switch (channels)
        {
            case 8:
                WriteSubframe(output, work, work.Left, n, BitsPerSample);
                // Side gets one extra bit because the difference of two 16-bit samples spans
                // -65535..65535.
                WriteSubframe(output, work, work.Side, n, BitsPerSample + 1);
                break;
            case 9:
                // Code 9 stores side first and right second, as the FLAC layout for that code
                // requires.
                WriteSubframe(output, work, work.Side, n, BitsPerSample + 1);
                WriteSubframe(output, work, work.Right, n, BitsPerSample);
                break;
            case 10:
                WriteSubframe(output, work, work.Mid, n, BitsPerSample);
                WriteSubframe(output, work, work.Side, n, BitsPerSample + 1);
                break;
            default:
                WriteSubframe(output, work, work.Left, n, BitsPerSample);
                WriteSubframe(output, work, work.Right, n, BitsPerSample);
                break;
        }

        // Pads the last subframe to a byte boundary so the CRC-16 covers whole bytes and the next
        // frame starts aligned.
        output.AlignToByte();
        var frame = output.Buffer;
        output.WriteBits(Crc16(frame, headerStart, output.ByteLength), 16);
    }

    /// <summary>
    /// Sums absolute second differences, the order-2 fixed residual, as a cheap measure of how well
    /// a channel would compress; returns 0 when n is below 3.
    /// </summary>
    static double Estimate(int[] signal, int n)
    {
        double sum = 0;
        for (int i = 2; i < n; i++)
            sum += Math.Abs(signal[i] - 2 * signal[i - 1] + signal[i - 2]);
        return sum;
    }

    /// <summary>Writes whichever subframe codes the signal smallest: CONSTANT,
    /// VERBATIM, the five FIXED predictors, or an LPC subframe of order 4, 8
    /// or 12 from the Levinson-Durbin recursion.</summary>
    static void WriteSubframe(BitWriter output, Work work, int[] s, int n, int bits)
    {
        bool constant = true;
        // A one-sample block counts as constant, since the loop never runs.
        for (int i = 1; i < n && constant; i++) constant = s[i] == s[0];
        if (constant)
        {
            // Subframe header is a zero padding bit, a 6-bit type (0 is CONSTANT) and a zero
            // wasted-bits flag; the value is then written once.
            output.WriteBits(0, 1); output.WriteBits(0, 6); output.WriteBits(0, 1);
            output.WriteSigned(s[0], bits);
            return;
        }

        var best = work.Best;
        best.Reset();
        // VERBATIM is built first so every other candidate has a size to beat.
        best.WriteBits(0, 1); best.WriteBits(1, 6); best.WriteBits(0, 1); // VERBATIM
        for (int i = 0; i < n; i++) best.WriteSigned(s[i], bits);

        var candidate = work.Scratch;
        // A FIXED order needs that many warm-up samples, so orders not below n are skipped; type
        // codes run from 8 to 12.
        for (int order = 0; order <= 4 && order < n; order++)
        {
            FixedResidual(s, n, order, work.Residual);
            candidate.Reset();
            candidate.WriteBits(0, 1); candidate.WriteBits((uint)(8 + order), 6); candidate.WriteBits(0, 1);
            for (int i = 0; i < order; i++) candidate.WriteSigned(s[i], bits);
            // The budget is the bits left before the candidate would match best; WriteResidual
            // refuses when its estimate does not fit under it, and the written length is checked
            // again before swapping.
            if (WriteResidual(candidate, work.Residual, n, order, best.BitLength - candidate.BitLength)
                && candidate.BitLength < best.BitLength)
                (candidate, best) = (best, candidate);
        }

        // LPC is only tried above 24 samples, which also keeps the window's fade length at least
        // 6, so Autocorrelation never divides by zero.
        if (n > 24)
        {
            var autoc = Autocorrelation(work, s, n, MaxLpcOrder);
            // A zero first autocorrelation means the windowed signal has no energy, and
            // LevinsonDurbin divides by it.
            if (autoc[0] > 0)
            {
                var lpc = LevinsonDurbin(autoc, MaxLpcOrder);
                var quantized = new int[MaxLpcOrder];
                foreach (int order in LpcOrders)
                {
                    // Skips orders needing at least as many warm-up samples as the block has, and
                    // orders LevinsonDurbin stopped before reaching.
                    if (order >= n || lpc[order - 1] is null) continue;
                    int shift = Quantize(lpc[order - 1], order, quantized);
                    if (!LpcResidual(s, n, order, quantized, shift, work.Residual)) continue;
                    candidate.Reset();
                    // LPC type codes are 32 plus order minus one, so order 12 is 43; after the
                    // warm-up samples come the precision minus one, the signed shift and the
                    // coefficients.
                    candidate.WriteBits(0, 1); candidate.WriteBits((uint)(32 + order - 1), 6); candidate.WriteBits(0, 1);
                    for (int i = 0; i < order; i++) candidate.WriteSigned(s[i], bits);
                    candidate.WriteBits(LpcPrecision - 1, 4);
                    candidate.WriteSigned(shift, 5);
                    for (int i = 0; i < order; i++) candidate.WriteSigned(quantized[i], LpcPrecision);
                    if (WriteResidual(candidate, work.Residual, n, order, best.BitLength - candidate.BitLength)
                        && candidate.BitLength < best.BitLength)
                        (candidate, best) = (best, candidate);
                }
            }
        }

        // Both writers are reset afterwards, whichever ended up as best, so the next subframe
        // starts empty.
        output.Append(best);
        work.Scratch.Reset();
        work.Best.Reset();
    }

    /// <summary>
    /// Computes the FIXED residual by repeated differences; e.g. order 2 on samples 1, 3, 6 gives 6
    /// - 6 + 1 = 1. Only entries from index order upward are written.
    /// </summary>
    static void FixedResidual(int[] s, int n, int order, int[] residual)
    {
        for (int i = order; i < n; i++)
            residual[i] = order switch
            {
                0 => s[i],
                1 => s[i] - s[i - 1],
                2 => s[i] - 2 * s[i - 1] + s[i - 2],
                3 => s[i] - 3 * s[i - 1] + 3 * s[i - 2] - s[i - 3],
                _ => s[i] - 4 * s[i - 1] + 6 * s[i - 2] - 4 * s[i - 3] + s[i - 4]
            };
    }

    /// <summary>The prediction is summed in 64-bit arithmetic and shifted back
    /// down; the predictor is rejected when a residual would not fit in 32 bits.</summary>
    static bool LpcResidual(int[] s, int n, int order, int[] coefficients, int shift, int[] residual)
    {
        for (int i = order; i < n; i++)
        {
            long sum = 0;
            // coefficients[0] weights the most recent sample, matching the order the coefficients
            // are written in the subframe.
            for (int j = 0; j < order; j++) sum += (long)coefficients[j] * s[i - j - 1];
            long value = s[i] - (sum >> shift);
            // int.MinValue is turned down too, keeping each residual within ±int.MaxValue.
            if (value is > int.MaxValue or < -int.MaxValue) return false;
            residual[i] = (int)value;
        }
        return true;
    }

    /// <summary>The window fades in over the first and out over the last 25%
    /// of the frame. It is rebuilt only when the frame length changes.</summary>
    static double[] Autocorrelation(Work work, int[] s, int n, int maxLag)
    {
        if (work.WindowLength != n)
        {
            // For n = 4096 the fade spans 1024 samples; the weight rises from 0 at the first
            // sample along a raised cosine, mirrors down to 0 at the last, and is 1 in between.
            int fade = (int)(0.25 * n);
            for (int i = 0; i < n; i++)
            {
                double weight = 1.0;
                if (i < fade) weight = 0.5 - 0.5 * Math.Cos(Math.PI * i / fade);
                else if (i >= n - fade) weight = 0.5 - 0.5 * Math.Cos(Math.PI * (n - 1 - i) / fade);
                work.Window[i] = weight;
            }
            work.WindowLength = n;
        }
        var windowed = work.Windowed;
        for (int i = 0; i < n; i++) windowed[i] = s[i] * work.Window[i];

        var autoc = new double[maxLag + 1];
        // autoc[lag] correlates the windowed signal with itself shifted by lag; lag 0 is its
        // energy.
        for (int lag = 0; lag <= maxLag; lag++)
        {
            double sum = 0;
            for (int i = lag; i < n; i++) sum += windowed[i] * windowed[i - lag];
            autoc[lag] = sum;
        }
        return autoc;
    }

    /// <summary>Returns the predictor of every order up to maxOrder; orders
    /// reached after the error stops being positive stay null.</summary>
    static double[][] LevinsonDurbin(double[] autoc, int maxOrder)
    {
        // lpc[k] holds the predictor of order k + 1.
        var lpc = new double[maxOrder][];
        var coefficients = new double[maxOrder];
        double error = autoc[0];

        for (int i = 0; i < maxOrder; i++)
        {
            if (error <= 0) break;
            // The next order's reflection coefficient is the new lag's correlation minus what the
            // current predictor already explains, divided by the remaining error.
            double reflection = -autoc[i + 1];
            for (int j = 0; j < i; j++)
                reflection -= coefficients[j] * autoc[i - j];
            reflection /= error;
            coefficients[i] = reflection;
            // Updates the lower coefficients in place in pairs from both ends; for odd i the
            // middle coefficient has no partner and is updated alone.
            for (int j = 0; j < i / 2; j++)
            {
                double old = coefficients[j];
                coefficients[j] += reflection * coefficients[i - 1 - j];
                coefficients[i - 1 - j] += reflection * old;
            }
            if ((i & 1) != 0) coefficients[i / 2] += coefficients[i / 2] * reflection;
            // Each order shrinks the error by the factor 1 - reflection squared.
            error *= 1 - reflection * reflection;

            var prediction = new double[i + 1];
            // Signs are flipped so the prediction is the plain sum of coefficient times past
            // sample, as LpcResidual uses it.
            for (int j = 0; j <= i; j++) prediction[j] = -coefficients[j];
            lpc[i] = prediction;
        }
        return lpc;
    }

    /// <summary>Quantizes the coefficients to LpcPrecision bits with a shared
    /// shift of at most 15, carrying the rounding error forward.</summary>
    static int Quantize(double[] lpc, int order, int[] quantized)
    {
        double max = 0;
        for (int i = 0; i < order; i++) max = Math.Max(max, Math.Abs(lpc[i]));
        // 8191, the largest value a signed 14-bit coefficient holds.
        int precisionMax = (1 << (LpcPrecision - 1)) - 1;
        int shift = 15;
        if (max > 0)
        {
            // Picks the largest shift that keeps the biggest coefficient within 13 magnitude bits;
            // e.g. max 1.9 gives needed 1 and shift 12, and 1.9 × 4096 ≈ 7782 stays below 8191.
            // All-zero coefficients keep shift 15.
            int needed = (int)Math.Floor(Math.Log2(max)) + 1;
            shift = Math.Clamp((LpcPrecision - 1) - needed, 0, 15);
        }

        double error = 0;
        for (int i = 0; i < order; i++)
        {
            // Each coefficient's rounding error is added to the next before rounding, so the
            // errors do not pile up across the predictor.
            error += lpc[i] * (1 << shift);
            long rounded = (long)Math.Round(error);
            // Clamping covers the case where carried error pushes a value past the 14-bit range.
            rounded = Math.Clamp(rounded, -precisionMax - 1, precisionMax);
            quantized[i] = (int)rounded;
            error -= rounded;
        }
        return shift;
    }

    /// <summary>Tries every legal partition order, summing the finest partitions
    /// into coarser ones, and writes the cheapest. Orders whose partitions are not
    /// longer than the predictor order are excluded, as the spec requires. Returns
    /// false when the residual cannot beat the budget.</summary>
    static bool WriteResidual(BitWriter w, int[] residual, int n, int order, long budget)
    {
        // maxBits is the finest partition order allowed: n must split evenly and each partition
        // must be longer than the predictor order. E.g. n = 1000 stops at 3, partitions of 125,
        // because 1000 is not divisible by 16; n = 4096 reaches the cap of 8.
        int maxBits = 0;
        while (maxBits < MaxPartitionOrder && n % (2 << maxBits) == 0 && n >> (maxBits + 1) > order) maxBits++;

        int leaves = 1 << maxBits;
        var folded = new long[leaves];
        int subSize = n >> maxBits;
        bool wide = false;
        // Sums the zigzagged residual of each finest partition once; the first partition starts
        // after the warm-up samples.
        for (int p = 0; p < leaves; p++)
        {
            int first = p == 0 ? order : p * subSize, last = (p + 1) * subSize;
            long sum = 0;
            for (int i = first; i < last; i++) sum += Zigzag(residual[i]);
            folded[p] = sum;
        }

        long bestCost = long.MaxValue;
        int bestBits = 0;
        var bestParameters = Array.Empty<int>();
        // Coarser orders add groups of share neighbouring leaf sums, so the residual is scanned
        // only once for all orders.
        for (int bits = maxBits; bits >= 0; bits--)
        {
            int count = 1 << bits, share = 1 << (maxBits - bits);
            var parameters = new int[count];
            long total = 0;
            for (int p = 0; p < count; p++)
            {
                long sum = 0;
                for (int q = 0; q < share; q++) sum += folded[p * share + q];
                // The first partition is shorter by the warm-up samples, which carry no residual.
                int size = (n >> bits) - (p == 0 ? order : 0);
                var (parameter, cost) = BestParameter(sum, size);
                parameters[p] = parameter;
                total += cost;
            }
            if (total < bestCost) { bestCost = total; bestBits = bits; bestParameters = parameters; }
        }

        // A 4-bit parameter of 15 is the escape code, so any parameter above 14 switches the whole
        // residual to 5-bit parameters, signalled by 1 in the 2-bit method field.
        foreach (int parameter in bestParameters) if (parameter > 14) wide = true;
        int parameterBits = wide ? 5 : 4;
        // Six bits of method and partition order, the parameters and the estimated Rice bits must
        // fit strictly under the budget.
        if (6 + (long)bestParameters.Length * parameterBits + bestCost >= budget) return false;

        w.WriteBits(wide ? 1u : 0u, 2);
        w.WriteBits((uint)bestBits, 4);
        int partition = n >> bestBits;
        for (int p = 0; p < bestParameters.Length; p++)
        {
            int expMax = bestParameters[p];
            w.WriteBits((uint)expMax, parameterBits);
            int first = p == 0 ? order : p * partition, last = (p + 1) * partition;
            for (int i = first; i < last; i++) w.WriteRice(Zigzag(residual[i]), expMax);
        }
        return true;
    }

    /// <summary>Picks the Rice parameter with the smallest estimated cost for a partition.</summary>
    static (int parameter, long cost) BestParameter(long sum, int count)
    {
        // An empty partition costs nothing.
        if (count <= 0) return (0, 0);
        int best = 0;
        long bestCost = long.MaxValue;
        for (int parameter = 0; parameter <= 30; parameter++)
        {
            // Each value costs its parameter bits plus a stop bit, and the unary quotients add
            // about sum >> parameter; e.g. count 100 and sum 1000 cost 1100, 700, 550, 525, 562
            // for parameters 0 to 4, so 3 wins.
            long cost = (long)count * (parameter + 1) + (sum >> parameter);
            if (cost < bestCost) { bestCost = cost; best = parameter; }
            // Once the quotient term is zero, larger parameters only add bits, so the search
            // stops.
            if (sum >> parameter == 0) break;
        }
        return (best, bestCost);
    }

    /// <summary>
    /// Maps signed to unsigned by interleaving: 0, -1, 1, -2 become 0, 1, 2, 3.
    /// </summary>
    static uint Zigzag(int v) => (uint)((v << 1) ^ (v >> 31));

    /// <summary>Writes the frame number in FLAC's extended UTF-8 coding.</summary>
    static void WriteUtf8(BitWriter w, long value)
    {
        // Values below 128 take a single byte.
        if (value < 0x80) { w.WriteBits((uint)value, 8); return; }
        // Number of continuation bytes, each carrying 6 bits.
        int extra = value < 1 << 11 ? 1 : value < 1 << 16 ? 2 : value < 1 << 21 ? 3 : value < 1 << 26 ? 4 : 5;
        int shift = extra * 6;
        // The lead byte has extra + 1 leading ones, a zero, then the top bits; e.g. 200 needs one
        // continuation, giving lead 0xC3 and continuation 0x88.
        uint lead = (uint)((0xFF00 >> (extra + 1)) & 0xFF) | (uint)(value >> shift);
        w.WriteBits(lead, 8);
        for (shift -= 6; shift >= 0; shift -= 6)
            w.WriteBits(0x80u | (uint)((value >> shift) & 0x3F), 8);
    }

    /// <summary>
    /// CRC-8 with polynomial x^8 + x^2 + x + 1, zero initial value, most significant bit first,
    /// over data[from..to).
    /// </summary>
    internal static uint Crc8(byte[] data, int from, int to)
    {
        uint crc = 0;
        for (int i = from; i < to; i++)
        {
            crc ^= data[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0x07) & 0xFF : (crc << 1) & 0xFF;
        }
        return crc;
    }

    /// <summary>
    /// CRC-16 with polynomial 0x8005, zero initial value, most significant bit first, over
    /// data[from..to).
    /// </summary>
    internal static uint Crc16(byte[] data, int from, int to)
    {
        uint crc = 0;
        for (int i = from; i < to; i++)
        {
            crc ^= (uint)data[i] << 8;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x8005) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        return crc;
    }

    /// <summary>
    /// Big-endian bit packer: bits gather in accumulator and each byte moves to buffer as soon as
    /// it completes.
    /// </summary>
    internal sealed class BitWriter
    {
        byte[] buffer;
        int bytes;
        ulong accumulator;
        /// <summary>
        /// Bits in accumulator not yet written out, 0 to 7 between calls; they sit in its low bits.
        /// </summary>
        int pending;

        public BitWriter(int capacity) => buffer = new byte[Math.Max(16, capacity)];

        /// <summary>The underlying buffer; only the first ByteLength bytes
        /// are valid, and it may be replaced by later writes.</summary>
        public byte[] Buffer { get { Flush(); return buffer; } }
        /// <summary>
        /// Counts complete bytes only; bits still pending are not included.
        /// </summary>
        public int ByteLength { get { Flush(); return bytes; } }
        public long BitLength => bytes * 8L + pending;

        /// <summary>
        /// Keeps the buffer; later writes overwrite the old bytes.
        /// </summary>
        public void Reset() { bytes = 0; accumulator = 0; pending = 0; }

        /// <summary>Writes the low count bits of value, most significant first,
        /// growing the buffer as needed.</summary>
        public void WriteBits(uint value, int count)
        {
            if (count == 0) return;
            // Masking drops bits above count, which lets a negative two's-complement value be
            // written by its low bits; a count of 32 passes the value whole.
            if (count < 32) value &= (1u << count) - 1;
            accumulator = (accumulator << count) | value;
            pending += count;
            while (pending >= 8)
            {
                pending -= 8;
                // Emits the 8 bits just above those still pending; bits shifted past the
                // accumulator's top were already written.
                Put((byte)(accumulator >> pending));
            }
        }

        public void WriteBits(int value, int count) => WriteBits((uint)value, count);

        /// <summary>
        /// Writes value in two's complement cut to count bits; e.g. -3 in 5 bits is 11101.
        /// </summary>
        public void WriteSigned(int value, int count) => WriteBits((uint)value, count);

        /// <summary>The unary quotient is written as runs of 32 zero bits
        /// followed by the remaining zeros and a single one.</summary>
        public void WriteRice(uint value, int parameter)
        {
            uint high = value >> parameter;
            // Runs of 32 keep each call within WriteBits' 32-bit limit.
            while (high >= 32) { WriteBits(0, 32); high -= 32; }
            // Writes high zeros then a one in a single call; e.g. value 13 with parameter 2 gives
            // 0001 then 01.
            WriteBits(1, (int)high + 1);
            if (parameter > 0) WriteBits(value, parameter);
        }

        public void WriteBytes(ReadOnlySpan<byte> data)
        {
            foreach (byte b in data) WriteBits(b, 8);
        }

        public void AlignToByte()
        {
            if (pending > 0) WriteBits(0, 8 - pending);
        }

        public void Append(BitWriter other)
        {
            // Copies other's complete bytes, then its pending low bits, so the result is bit-exact
            // even when other is not byte-aligned.
            for (int i = 0; i < other.bytes; i++) WriteBits(other.buffer[i], 8);
            if (other.pending > 0) WriteBits((uint)(other.accumulator & ((1u << other.pending) - 1)), other.pending);
        }

        public byte[] ToArray()
        {
            Flush();
            var result = new byte[bytes];
            Array.Copy(buffer, result, bytes);
            return result;
        }

        /// <summary>Bytes flush as the accumulator fills; after byte alignment
        /// there is nothing left pending.</summary>
        void Flush() { }

        void Put(byte b)
        {
            // Doubles the buffer when full, which may replace the array returned earlier by
            // Buffer.
            if (bytes == buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
            buffer[bytes++] = b;
        }
    }

    /// <summary>Incremental MD5 over the interleaved PCM; the digest finishes only
    /// after the last frame, which is why STREAMINFO is rewritten.</summary>
    public sealed class Md5
    {
        /// <summary>
        /// Left-rotation amount for each of the 64 steps.
        /// </summary>
        static readonly int[] S =
        [
            7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
            5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
            4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
            6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
        ];
        /// <summary>
        /// Per-step additive constants, each the floor of |sin(i + 1)| × 2^32.
        /// </summary>
        static readonly uint[] K = BuildK();

        static uint[] BuildK()
        {
            var k = new uint[64];
            for (int i = 0; i < 64; i++)
                k[i] = (uint)(long)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
            return k;
        }

        /// <summary>
        /// Gathers input until 64 bytes are ready for Transform; filled counts how many are there.
        /// </summary>
        readonly byte[] block = new byte[64];
        int filled;
        /// <summary>
        /// Total message bytes, used for the length field in the padding.
        /// </summary>
        long length;
        readonly uint[] m = new uint[16];
        uint a0 = 0x67452301, b0 = 0xEFCDAB89, c0 = 0x98BADCFE, d0 = 0x10325476;

        public void Append(byte[] data, int offset, int count)
        {
            length += count;
            for (int i = 0; i < count; i++)
            {
                block[filled++] = data[offset + i];
                if (filled == 64) { Transform(); filled = 0; }
            }
        }

        public byte[] Finish()
        {
            long bits = length * 8L;
            // Pads with 0x80 and zeros up to 56 bytes mod 64, then the 8-byte little-endian bit
            // count; e.g. filled 10 gives 54 pad bytes and filled 60 gives 68, both ending exactly
            // on a block boundary.
            var pad = new byte[(filled < 56 ? 56 : 120) - filled + 8];
            pad[0] = 0x80;
            for (int i = 0; i < 8; i++) pad[pad.Length - 8 + i] = (byte)(bits >> (8 * i));
            // Appending the padding raises length, so it is restored.
            long keep = length;
            Append(pad, 0, pad.Length);
            length = keep;

            var digest = new byte[16];
            // The digest is the four state words, each written little-endian.
            uint[] parts = [a0, b0, c0, d0];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    digest[i * 4 + j] = (byte)(parts[i] >> (8 * j));
            return digest;
        }

        void Transform()
        {
            // Loads the block as 16 little-endian words.
            for (int i = 0; i < 16; i++)
                m[i] = (uint)block[i * 4] | ((uint)block[i * 4 + 1] << 8)
                     | ((uint)block[i * 4 + 2] << 16) | ((uint)block[i * 4 + 3] << 24);

            uint a = a0, b = b0, c = c0, d = d0;
            for (int i = 0; i < 64; i++)
            {
                uint f;
                int g;
                // Each group of 16 steps uses its own mixing function and word order.
                if (i < 16) { f = (b & c) | (~b & d); g = i; }
                else if (i < 32) { f = (d & b) | (~d & c); g = (5 * i + 1) & 15; }
                else if (i < 48) { f = b ^ c ^ d; g = (3 * i + 5) & 15; }
                else { f = c ^ (b | ~d); g = (7 * i) & 15; }
                f = f + a + K[i] + m[g];
                a = d; d = c; c = b;
                // Rotates left by S[i] and adds the result to b while the registers shift round.
                b += (f << S[i]) | (f >> (32 - S[i]));
            }
            // Adds this block's result to the running state.
            a0 += a; b0 += b; c0 += c; d0 += d;
        }
    }
}
