/*
 * Estimates the tempo of a mono buffer in stages. EnvelopeBuilder turns the samples into a
 * circular spectral-flux novelty envelope, Peaks picks onset times and heights from it, and Score
 * fits whole-clip grids for each listed bar count, giving every candidate a tempered posterior.
 * TryDecideLoop reads those posteriors per meter family. Only when it finds no bar structure does
 * FreeScan probe 70–180 BPM at any phase, and DecideFree then folds the winner by octaves toward
 * the preferred tempo. Every intermediate number lives in the shared TempoAnalysis, so Decide can
 * re-run the decision without the audio. EnvelopeBuilder and FreeScan work in deadline-bounded
 * steps that SampleTempoJob drives.
 */
using System.Diagnostics;

namespace Selbevex.Core;

/// <summary>Spectral-flux detector for full loops, one-shots, and other free material.</summary>
public static class SampleTempoDetector
{
    /// <summary>
    /// Together with MaxBpm, bounds the tempi a bar-count candidate may have in Score, the range
    /// FreeScan probes, and how far DecideFree may fold an octave.
    /// </summary>
    public const double MinBpm = 70.0;

    public const double MaxBpm = 180.0;

    /// <summary>
    /// Only this many seconds from the start of the source are copied into the envelope, while
    /// TempoAnalysis.Seconds still reflects the full length.
    /// </summary>
    public const double MaxAnalysisSeconds = 64.0;

    /// <summary>Cell width of the beat grid in seconds.</summary>
    const double Sigma = 0.01;

    /// <summary>Mass of the quarter-note cells relative to everything else.</summary>
    const double WBeat = 0.40;

    /// <summary>
    /// Mass of the half-beat offbeat cells. The five weights WBeat through WBackground sum to 1.0
    /// and each bump integrates to about one, so GridDensity is close to a probability density over
    /// the clip and can be compared with the uniform 1/seconds.
    /// </summary>
    const double WEighth = 0.10;

    /// <summary>
    /// Shared by the two cells at a quarter and at three quarters of a beat.
    /// </summary>
    const double WSixteenth = 0.10;

    /// <summary>
    /// Shared by the cells at one third and two thirds of a beat; EnvelopeBuilder.Finish also uses
    /// it as the smoothing half-width in seconds.
    /// </summary>
    const double WTriplet = 0.15;

    /// <summary>Uniform mass; absorbs tempi whose cells miss the onsets.</summary>
    const double WBackground = 0.25;

    /// <summary>Sharpens the posterior enough that near-tied octaves decide.</summary>
    const double Temper = 0.35;

    /// <summary>Weak prior on awkward meters; without this the densest grids always win.</summary>
    static readonly int[] BarCounts =
    {
        1, 2, 3, 4, 6, 8, 12, 16, 32
    };

    /// <summary>
    /// Prior for the bar counts that BarPrior does not list (3, 6, 12); Peaks also uses it as the
    /// fraction of the envelope maximum below which a frame cannot be an onset.
    /// </summary>
    const double OddPrior = 0.05;

    /// <summary>
    /// Lowest per-onset log-likelihood gain over the uniform model that the winning family's best
    /// candidate needs for the material to count as bar-structured.
    /// </summary>
    const double MinFit = 0.10;

    /// <summary>
    /// The family's best HalfFit must not be negative, meaning some candidate fits each half of the
    /// clip at least as well as the uniform model does.
    /// </summary>
    const double MinHalfFit = 0.00;

    /// <summary>
    /// Minimum posterior mass the winning family needs before a loop tempo is reported; below it
    /// TryDecideLoop still claims the material but leaves the result as None.
    /// </summary>
    const double MinProbability = 0.80;

    /// <summary>
    /// Summed onset heights (each at most 1) below which the result stays None and no free pass
    /// runs.
    /// </summary>
    const double MinOnsetWeight = 4.0;

    /// <summary>
    /// Free-tempo material has no bar structure: a Poisson stream has a flat grid likelihood,
    /// and the prior on the bar lengths decides for an arbitrary beat.
    /// </summary>
    const double MinFreeFit = 0.50;

    /// <summary>
    /// Required lead of the free winner's per-onset fit over the best unrelated tempo, as measured
    /// in FreeScan.Finish.
    /// </summary>
    const double MinFreeMargin = 0.25;

    /// <summary>
    /// Clips shorter than this skip the free scan entirely.
    /// </summary>
    const double MinFreeSeconds = 2.0;

    /// <summary>Onset times are periodic with the beat, so subsampling keeps the phase structure.</summary>
    const int MaxFreeOnsets = 256;

    /// <summary>
    /// Runs the whole detection synchronously and discards the intermediate analysis.
    /// </summary>
    public static SampleTempoResult Detect(
        ReadOnlySpan<float> mono,
        int sampleRate,
        double? preferBpm = null,
        long totalFrames = 0)
        => Detect(mono, sampleRate, preferBpm, totalFrames, out _);

    /// <summary>
    /// An infinite budget lets a single Step finish both the envelope and any free scan; the
    /// returned analysis lets Decide re-decide later.
    /// </summary>
    public static SampleTempoResult Detect(
        ReadOnlySpan<float> mono,
        int sampleRate,
        double? preferBpm,
        long totalFrames,
        out TempoAnalysis analysis)
    {
        var job = new SampleTempoJob(mono, sampleRate, totalFrames, preferBpm);
        job.Step(double.PositiveInfinity);
        analysis = job.Analysis;
        return job.Result;
    }

    /// <summary>
    /// Re-decides from a finished analysis, for example with a different preferred tempo. Onsets
    /// and candidates are already stored, so at most the free scan has to be computed.
    /// </summary>
    public static SampleTempoResult Decide(
        TempoAnalysis analysis,
        double? preferBpm)
    {
        if (TryDecideLoop(analysis, preferBpm, out var loop))
        {
            return loop;
        }

        // A FreeBpm not above zero means no free pass has recorded a winner in analysis. One then
        // runs here with no deadline, and Finish writes its result before DecideFree reads it.
        if (analysis.FreeBpm <= 0.0)
        {
            var scan = new FreeScan(analysis.Onsets, analysis.Seconds);
            scan.Step(long.MaxValue);
            scan.Finish(analysis);
        }

        return DecideFree(analysis, preferBpm);
    }

    /// <summary>
    /// Bar-length scoring. <c>true</c> when the material is bar-structured (result may be empty).
    /// </summary>
    internal static bool TryDecideLoop(
        TempoAnalysis analysis,
        double? preferBpm,
        out SampleTempoResult result)
    {
        // None is the result on every path that returns without a confident loop tempo.
        result = SampleTempoResult.None;
        // Too little onset mass: returning true yields None and also stops callers from running
        // the free pass.
        if (analysis.OnsetWeight < MinOnsetWeight)
        {
            return true;
        }

        // Without a positive preferred tempo, 120 BPM is the target used to choose which tempo of
        // the winning family is shown.
        var target = preferBpm is > 0 ? preferBpm.Value : 120.0;

        // Posterior per family is what decides; within the winning family the tempo nearest the
        // preferred one is displayed.
        if (analysis.Candidates.Count > 0)
        {
            // family3 collects the probability of family-1 candidates (bar counts 1, 2, 4, 8, 16,
            // 32) and family4 that of family-3 candidates (3, 6, 12). Score normalizes over all
            // candidates, so the two sum to 1.
            var family3 = 0.0;
            var family4 = 0.0;
            foreach (var candidate in analysis.Candidates)
            {
                if (Family(candidate.Bars) == 1)
                {
                    family3 += candidate.Probability;
                }
                else
                {
                    family4 += candidate.Probability;
                }
            }

            // A tie goes to family 1. Example: in an 8 s clip only 3, 4 and 6 bars land in range
            // (90, 120 and 180 BPM), so 4 bars alone forms family 1 against 3 and 6 bars.
            var winningFamily = family3 >= family4 ? 1 : 3;
            var winningMass = Math.Max(family3, family4);
            TempoCandidate? shown = null;
            var bestFit = double.NegativeInfinity;
            var bestHalf = double.NegativeInfinity;
            foreach (var candidate in analysis.Candidates)
            {
                if (Family(candidate.Bars) != winningFamily)
                {
                    continue;
                }

                // bestFit, bestHalf and shown are chosen independently, so the thresholds may be
                // met by a candidate other than the one displayed.
                bestFit = Math.Max(bestFit, candidate.Fit);
                bestHalf = Math.Max(bestHalf, candidate.HalfFit);
                // A tie keeps the earlier candidate, which is the smaller bar count because
                // BarCounts is ascending.
                if (shown == null
                    || OctaveDistance(candidate.Bpm, target) < OctaveDistance(shown.Bpm, target))
                {
                    shown = candidate;
                }
            }

            // If the family's best fit is below MinFit or no candidate fits both halves, the grids
            // explain too little, and falling through to false hands the material to the free
            // pass.
            if (shown is not null && bestFit >= MinFit && bestHalf >= MinHalfFit)
            {
                if (winningMass >= MinProbability)
                {
                    result = new SampleTempoResult(
                        shown.Bpm,
                        shown.Bars,
                        SampleTempoSource.Detected,
                        winningMass);
                }

                // Leaving it unknown is truthful; a guess here would mark material to beat-match as
                // though it had been measured, and guessing cannot improve on leaving it dormant.
                return true;
            }
        }

        // Reached when no bar count gives a tempo in range or the fit was too weak; the material
        // is then treated as not bar-structured.
        return false;
    }

    /// <summary>Beat from the strongest phase; octave around the preferred transport only.</summary>
    internal static SampleTempoResult DecideFree(
        TempoAnalysis analysis,
        double? preferBpm)
    {
        var target = preferBpm is > 0 ? preferBpm.Value : 120.0;
        // All three conditions must hold; otherwise the free winner is too weak or too close to an
        // unrelated rival, and the result is None.
        if (analysis.FreeBpm > 0.0
            && analysis.FreeFit >= MinFreeFit
            && analysis.FreeMargin >= MinFreeMargin)
        {
            var halves = analysis.FreeBpm;
            // Doubles while the doubled tempo stays within range (with a small tolerance) and is
            // nearer the target in log terms, then halves under the same rule. Example: FreeBpm 75
            // with target 120. 150 is about 0.22 from 120 in log terms against 0.47 for 75, so it
            // doubles to 150; 300 exceeds MaxBpm, and halving back is farther, so 150 is returned.
            while (halves * 2.0 <= MaxBpm + 0.018
                && OctaveDistance(halves * 2.0, target) < OctaveDistance(halves, target))
            {
                halves *= 2.0;
            }

            while (halves / 2.0 >= MinBpm - 0.007
                && OctaveDistance(halves / 2.0, target) < OctaveDistance(halves, target))
            {
                halves /= 2.0;
            }

            // Bars is 0 for free material, and the confidence is the margin capped at 1.
            return new SampleTempoResult(
                halves,
                0,
                SampleTempoSource.Detected,
                Math.Min(1.0, analysis.FreeMargin));
        }

        return SampleTempoResult.None;
    }

    /// <summary>
    /// Computes onsets and bar-grid candidates only: nothing is decided and no free pass runs.
    /// </summary>
    public static TempoAnalysis Analyze(
        ReadOnlySpan<float> mono,
        int sampleRate,
        long totalFrames = 0)
    {
        var job = SampleTempoJob.ForAnalysis(mono, sampleRate, totalFrames);
        job.Step(double.PositiveInfinity);
        return job.Analysis;
    }

    /// <summary>
    /// Stores the onset list, its total height and the bar-grid candidates in analysis; Score needs
    /// OnsetWeight set first.
    /// </summary>
    internal static void Onsets(TempoAnalysis analysis, float[] env, double frameRate, double frameOffset)
    {
        analysis.Onsets = Peaks(env, frameRate, frameOffset, analysis.Seconds);
        var weight = 0.0;
        foreach (var (_, height) in analysis.Onsets)
        {
            weight += height;
        }

        analysis.OnsetWeight = weight;
        Score(analysis);
    }

    static void Score(TempoAnalysis analysis)
    {
        // Clearing first makes a repeated scoring of the same analysis replace the candidates
        // instead of appending to them.
        analysis.Candidates.Clear();
        var seconds = analysis.Seconds;
        var onsetWeight = analysis.OnsetWeight;
        // With no onsets or no duration the candidate list stays empty.
        if (onsetWeight <= 0.0 || seconds <= 0.0)
        {
            return;
        }

        // Likelihood of a grid is scored against a uniform model of the same span.
        var baseline = -Math.Log(seconds);
        // logPosteriors runs parallel to Candidates: entry i belongs to the candidate added in the
        // same iteration.
        var logPosteriors = new List<double>();
        var maxLogPosterior = double.NegativeInfinity;
        foreach (var bars in BarCounts)
        {
            // Each bar count assumes four beats per bar spanning the whole clip. For example, 4
            // bars over 8 s gives 16 beats and 16·60/8 = 120 BPM. Counts whose tempo falls outside
            // MinBpm–MaxBpm are skipped.
            var bpm = bars * 4 * 60.0 / seconds;
            if (bpm is < MinBpm or > MaxBpm)
            {
                continue;
            }

            var beats = bars * 4;
            var beat = seconds / beats;
            var fit = 0.0;
            var firstHalfFit = 0.0;
            var firstHalfOnset = 0.0;
            foreach (var (time, height) in analysis.Onsets)
            {
                // fit sums height-weighted log ratios of grid density to uniform density. It is
                // positive when onsets sit on grid cells and near 0 when they look random.
                var density = GridDensity(time, beat, beats, seconds);
                var contribution = height * (Math.Log(density) - baseline);
                fit += contribution;
                // Onsets are split at the clip midpoint so that both halves can be checked against
                // the grid.
                if (time < seconds / 2.0)
                {
                    firstHalfFit += contribution;
                    firstHalfOnset += height;
                }
            }

            var otherOnset = onsetWeight - firstHalfOnset;
            // HalfFit is the per-weight fit of the weaker half. A half with under 1.0 of onset
            // weight is ignored, and if both are ignored the overall per-weight fit stands in.
            var halfFit = Math.Min(
                firstHalfOnset >= 1.0
                    ? firstHalfFit / firstHalfOnset
                    : double.PositiveInfinity,
                otherOnset >= 1.0
                    ? (fit - firstHalfFit) / otherOnset
                    : double.PositiveInfinity);
            var candidate = new TempoCandidate
            {
                Bars = bars,
                Bpm = bpm,
                Fit = fit / onsetWeight,
                HalfFit = double.IsPositiveInfinity(halfFit)
                    ? fit / onsetWeight
                    : halfFit,
            };
            // The tempered, unnormalized fit plus the log prior. Fit is not divided by onset
            // weight here, so denser material lets the likelihood outweigh the prior more
            // strongly.
            var logPosterior = Temper * fit + Math.Log(BarPrior(bars));
            logPosteriors.Add(logPosterior);
            maxLogPosterior = Math.Max(maxLogPosterior, logPosterior);
            analysis.Candidates.Add(candidate);
        }

        // Softmax over the candidates. The maximum is subtracted before Exp so it cannot overflow,
        // and the resulting probabilities sum to 1.
        var mass = 0.0;
        foreach (var logPosterior in logPosteriors)
        {
            mass += Math.Exp(logPosterior - maxLogPosterior);
        }

        for (var i = 0; i < logPosteriors.Count; i++)
        {
            analysis.Candidates[i].Probability =
                Math.Exp(logPosteriors[i] - maxLogPosterior) / mass;
        }
    }

    /// <summary>
    /// Density of the beat grid at <paramref name="time"/>: mass wherever a beat (quarter or
    /// fraction thereof) lands, over a uniform floor.
    /// </summary>
    static double GridDensity(double time, double beat, double beats, double seconds)
        => WBeat / beats * Bump(time, beat, 0.00)
            + WEighth / beats * Bump(time, beat, 0.50)
            + WSixteenth / (2.0 * beats) * (Bump(time, beat, 0.25) + Bump(time, beat, 0.75))
            + WTriplet / (2.0 * beats)
                * (Bump(time, beat, 1.0 / 3.0) + Bump(time, beat, 2.0 / 3.0))
            + WBackground / seconds;

    /// <summary>
    /// A Gaussian of width Sigma, normalized to unit area, around the nearest grid point at the
    /// given phase fraction of step, and zero beyond 4·Sigma. Example: step 0.5 s, phase 0, time
    /// 1.26 s gives position 2.52 and distance 0.01 s (one Sigma), so the value is
    /// exp(-0.5)/(0.01·2.5066), about 24.2.
    /// </summary>
    static double Bump(double time, double step, double phase)
    {
        var position = time / step - phase;
        // distance is a signed offset in seconds, at most half a step in size.
        var distance = (position - Math.Round(position)) * step;
        if (distance is > 4.0 * Sigma or < -4.0 * Sigma)
        {
            return 0.0;
        }

        return Math.Exp(-0.5 * distance * distance / (Sigma * Sigma)) / (Sigma * 2.506628274631);
    }

    /// <summary>
    /// Favours 4 bars, then 2 and 8. Any count not listed (3, 6 and 12 among BarCounts) gets
    /// OddPrior.
    /// </summary>
    static double BarPrior(int bars) => bars switch
    {
        1 => 0.50,
        2 => 0.80,
        4 => 1.00,
        8 => 0.80,
        16 => 0.40,
        32 => 0.20,
        _ => OddPrior,
    };

    /// <summary>3 for triplet-feel meters (and families), 1 for 1/2/4/8-bar loops.</summary>
    static int Family(int bars)
        => bars % 3 == 0 ? 3 : 1;

    /// <summary>|log ratio|: 0 at the tempo itself, growing with the distance in octaves.</summary>
    static double OctaveDistance(double bpm, double target)
        => Math.Abs(Math.Log(bpm / target));

    /// <summary>
    /// Positions are fractional seconds relative to the start of the window (negative just before it).
    /// </summary>
    static List<(double Time, double Height)> Peaks(
        float[] env,
        double frameRate,
        double frameOffset,
        double seconds)
    {
        // The envelope is treated as circular throughout, matching the wrap-around windows in
        // EnvelopeBuilder.
        var n = env.Length;
        var max = 0.0;
        foreach (var v in env)
        {
            max = Math.Max(max, v);
        }

        var peaks = new List<(double Time, double Height)>();
        // An all-zero envelope yields no onsets, which also avoids dividing by max below.
        if (max <= 0.0)
        {
            return peaks;
        }

        for (var i = 0; i < n; i++)
        {
            var v = env[i];
            // Frames weaker than OddPrior times the maximum are never onsets.
            if (v < OddPrior * max)
            {
                continue;
            }

            var isPeak = true;
            // A peak must exceed both preceding frames and at least equal both following ones
            // (indices wrap), so on a flat top only the first frame counts.
            for (var d = -2; d <= 2 && isPeak; d++)
            {
                if (d == 0)
                {
                    continue;
                }

                var o = env[((i + d) % n + n) % n];
                isPeak = d < 0 ? v > o : v >= o;
            }

            if (!isPeak)
            {
                continue;
            }

            // Parabolic interpolation of the maximum so the grid is a continuous function of the
            // tempo; rounding the onsets to whole frames gives the likelihood a jitter that hides
            // an accurate peak.
            var yl = env[(i - 1 + n) % n];
            var yc = env[i];
            var yr = env[(i + 1) % n];
            // delta is negative at a true local maximum, and the vertex shift then lies within
            // half a frame. Example: neighbours 2, 4, 3 give delta -3 and shift 0.5·(2−3)/(−3),
            // about +0.17 frames toward the larger neighbour.
            var delta = yl - 2.0 * yc + yr;
            var shift = delta < 0.0 ? 0.5 * (yl - yr) / delta : 0.0;
            // frameOffset is added in frames before the index is converted to seconds.
            var time = (i + shift + frameOffset) / frameRate;
            // Times pushed before zero wrap to the end of the envelope. Any that then land in the
            // last 30 ms move back by seconds to just before the start, so a hit at the loop point
            // lines up with the grid point at zero.
            if (time < 0.0)
            {
                time += n / frameRate;
            }

            if (time > seconds - 0.030)
            {
                time -= seconds;
            }

            // Heights are relative to the strongest frame, so the largest onset has height 1.
            peaks.Add((time, v / max));
        }

        return peaks;
    }

    /// <summary>
    /// In-place iterative radix-2 forward FFT without scaling. The length must be a power of two,
    /// which holds because the window is four power-of-two hops. A bit-reversal permutation runs
    /// first, then butterflies of doubling size whose twiddle factor advances by complex
    /// multiplication.
    /// </summary>
    static void Fft(double[] re, double[] im)
    {
        var n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1)
            {
            }

            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        for (var len = 2; len <= n; len <<= 1)
        {
            var angle = -6.283185307179586 / len;
            var wr = Math.Cos(angle);
            var wi = Math.Sin(angle);
            for (var start = 0; start < n; start += len)
            {
                double cr = 1, ci = 0;
                for (var k = 0; k < len / 2; k++)
                {
                    var a = start + k;
                    var b = a + len / 2;
                    var tr = re[b] * cr - im[b] * ci;
                    var ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                    var ncr = cr * wr - ci * wi;
                    ci = cr * wi + ci * wr;
                    cr = ncr;
                }
            }
        }
    }

    /// <summary>
    /// Every free-tempo quantity measured from the onset list: not just the winner.
    /// </summary>
    internal sealed class FreeScan
    {
        /// <summary>
        /// Number of trial phase offsets per beat in FitAt; only the best one is kept.
        /// </summary>
        const int Phases = 16;

        readonly List<(double Time, double Height)> events;

        /// <summary>
        /// One entry per probed tempo, kept across Step calls.
        /// </summary>
        readonly List<(double Bpm, double Likelihood)> tempos = new();

        readonly double seconds;

        readonly double total;

        readonly double uniform;

        /// <summary>
        /// Next tempo to probe. It carries the scan position between Step calls and is infinity
        /// when there is nothing to scan.
        /// </summary>
        double next = MinBpm;

        public FreeScan(List<(double Time, double Height)> onsets, double seconds)
        {
            this.seconds = seconds;
            events = onsets;
            // Too short or no onsets: next is pushed past MaxBpm so Step finishes at once, and
            // total stays 0 so Finish writes nothing.
            if (seconds < MinFreeSeconds || onsets.Count == 0)
            {
                next = double.PositiveInfinity;
                events = new List<(double Time, double Height)>();
            }
            else if (events.Count > MaxFreeOnsets)
            {
                // Keeps the 256 highest onsets in a new list, leaving the order of the passed list
                // unchanged.
                events = new List<(double Time, double Height)>(onsets);
                events.Sort((a, b) => b.Height.CompareTo(a.Height));
                events.RemoveRange(MaxFreeOnsets, events.Count - MaxFreeOnsets);
            }

            foreach (var (_, height) in events)
            {
                total += height;
            }

            // The same uniform log-density as Score's baseline.
            uniform = seconds > 0.0 ? -Math.Log(seconds) : 0.0;
        }

        /// <summary>False when the deadline passes before the scan is complete; calling again
        /// continues from the tempo it stopped on, so the pass need not begin over on every call.</summary>
        public bool Step(long deadline)
        {
            // Probes 70 to 180 BPM in 0.25 BPM steps, 441 tempi in all. The deadline is checked
            // after each probe, so every call does at least one.
            while (next <= MaxBpm + 1e-9)
            {
                tempos.Add((next, FitAt(next)));
                next += 0.25;
                if (Stopwatch.GetTimestamp() > deadline)
                {
                    // True only if the probe just taken was the last one.
                    return next > MaxBpm + 1e-9;
                }
            }

            return true;
        }

        /// <summary>What the pass learned, whether it ran to completion or only as far as it got.</summary>
        public void Finish(TempoAnalysis analysis)
        {
            // No probes or no onset weight: analysis keeps whatever free values it already had.
            if (tempos.Count == 0 || total <= 0.0)
            {
                return;
            }

            // On equal likelihood the first probe, the slowest tempo, wins.
            var best = tempos[0];
            foreach (var probe in tempos)
            {
                if (probe.Likelihood > best.Likelihood)
                {
                    best = probe;
                }
            }

            // Margin is taken against the strongest probe outside best's octaves, so a close
            // neighbour or an octave of best cannot pose as an independent alternative.
            var alternative = double.NegativeInfinity;
            // Probes within 3% of best, of twice best or of half best are excluded. Example: best
            // 80 excludes 77.6–82.4 and 155.2–164.8, while its half lies below MinBpm anyway.
            foreach (var probe in tempos)
            {
                var ratio = probe.Bpm / best.Bpm;
                if (Math.Abs(ratio - 1.0) < 0.03
                    || Math.Abs(ratio - 2.0) < 0.06
                    || Math.Abs(ratio - 0.5) < 0.015)
                {
                    continue;
                }

                alternative = Math.Max(alternative, probe.Likelihood);
            }

            analysis.FreeBpm = best.Bpm;
            analysis.FreeFit = best.Likelihood;
            // Without any unrelated probe, the margin is the best fit itself.
            analysis.FreeMargin = double.IsNegativeInfinity(alternative)
                ? best.Likelihood
                : best.Likelihood - alternative;
        }

        /// <summary>
        /// Best per-onset fit over Phases offsets within one beat. Score instead fixes its grid at
        /// time zero. beats may be fractional because the clip need not hold a whole number of
        /// beats.
        /// </summary>
        double FitAt(double bpm)
        {
            var beat = 60.0 / bpm;
            var beats = seconds / beat;
            var best = double.NegativeInfinity;
            for (var phase = 0; phase < Phases; phase++)
            {
                var offset = beat * phase / Phases;
                var fit = 0.0;
                foreach (var (time, height) in events)
                {
                    // Moving the onsets back by offset is the same as moving the grid forward.
                    fit += height * (Math.Log(GridDensity(time - offset, beat, beats, seconds))
                        - uniform);
                }

                best = Math.Max(best, fit / total);
            }

            return best;
        }
    }

    /// <summary>
    /// The spectral flux envelope in resumable slices, so the pass shares one frame grid.
    /// </summary>
    internal sealed class EnvelopeBuilder
    {
        /// <summary>
        /// Decimated copy of the input, so the builder holds no reference to the caller's span.
        /// </summary>
        readonly float[] x;

        readonly int n;

        readonly double rate;

        readonly int hop;

        readonly int window;

        readonly int bins;

        readonly int frames;

        readonly double[] hann;

        readonly double[] re;

        readonly double[] im;

        /// <summary>
        /// Log magnitudes of the previous frame, needed to take the positive difference.
        /// </summary>
        readonly double[] prev;

        /// <summary>
        /// Novelty per frame, indexed in circular frame order.
        /// </summary>
        readonly float[] flux;

        /// <summary>
        /// Normalizes FFT magnitudes by the window length before log compression.
        /// </summary>
        readonly double scale;

        /// <summary>
        /// Index of the next frame to compute; together with prev it lets Step resume where a
        /// deadline stopped it.
        /// </summary>
        int f;

        public EnvelopeBuilder(ReadOnlySpan<float> mono, int sampleRate)
        {
            // Decimate so the analysis rate stays near 22 kHz regardless of source rate;
            // onset timing does not need more resolution than that.
            var decimate = Math.Max(1, (int)Math.Round(sampleRate / 22050.0));
            // Example: both 48 kHz and 44.1 kHz round to a factor of 2 (rates 24 kHz and 22.05
            // kHz), and 22.05 kHz or lower gives a factor of 1.
            rate = sampleRate / (double)decimate;
            // Only the first MaxAnalysisSeconds are used. Each kept sample is the mean of decimate
            // consecutive inputs, and a tail shorter than decimate is dropped.
            long keep = Math.Min(mono.Length, (long)(MaxAnalysisSeconds * sampleRate));
            n = (int)keep / decimate;
            x = new float[n];
            for (var i = 0; i < n; i++)
            {
                float acc = 0;
                var baseIndex = i * decimate;
                for (var d = 0; d < decimate; d++)
                {
                    acc += mono[baseIndex + d];
                }

                x[i] = acc / decimate;
            }

            // Largest power-of-two hop not above about 16 ms; the window spans four hops.
            hop = 1;
            // Example: at 22.05 kHz the bound is about 362 samples, giving a hop of 256 and a
            // window of 1024.
            while (hop * 2 <= rate * 0.0116 * 1.414)
            {
                hop *= 2;
            }

            window = hop * 4;
            bins = window / 2;
            // The hop count is rounded up so the frames cover the whole signal, with at least one
            // frame.
            frames = Math.Max(1, (n + hop - 1) / hop);
            hann = new double[window];
            for (var i = 0; i < window; i++)
            {
                // Hann window over the FFT length.
                hann[i] = 0.5 - 0.5 * Math.Cos(6.283185307179586 * i / window);
            }

            re = new double[window];
            im = new double[window];
            prev = new double[bins];
            flux = new float[frames];
            scale = 4.0 / window;
        }

        public bool Step(long deadline)
        {
            if (n == 0)
            {
                return true;
            }

            // Runs frames+1 iterations. The first computes frame 0 only to seed prev; the last
            // recomputes frame 0 against the final frame, so the flux wraps around the loop and
            // every frame gets a value.
            while (f <= frames)
            {
                var frame = f % frames;
                // Frames are centred on frame·hop, and samples beyond either end wrap around,
                // treating the clip as a loop.
                var start = frame * hop - window / 2;
                for (var i = 0; i < window; i++)
                {
                    var idx = start + i;
                    idx %= n;
                    if (idx < 0)
                    {
                        idx += n;
                    }

                    re[i] = x[idx] * hann[i];
                    im[i] = 0;
                }

                Fft(re, im);
                var novelty = 0.0;
                // Bin 0 is skipped, and only increases in log magnitude count toward the novelty.
                for (var k = 1; k < bins; k++)
                {
                    var magnitude = Math.Log(1.0 + 1000.0 * scale * Math.Sqrt(
                        re[k] * re[k] + im[k] * im[k]));
                    if (f > 0 && magnitude > prev[k])
                    {
                        novelty += magnitude - prev[k];
                    }

                    prev[k] = magnitude;
                }

                if (f > 0)
                {
                    flux[frame] = (float)novelty;
                }

                f++;
                // The clock is read once per 16 frames. When the budget runs out, progress remains
                // in f and prev for the next call.
                if ((f & 0x0F) == 0 && Stopwatch.GetTimestamp() > deadline)
                {
                    return f > frames;
                }
            }

            return true;
        }

        /// <summary>
        /// Subtracts a centred circular moving average from the flux and clips at zero, keeping
        /// only what stands above its surroundings. The half-width is WTriplet seconds in frames:
        /// at 22.05 kHz with hop 256 that is int(0.15·86.1) = 12, a 25-frame mean.
        /// </summary>
        public float[] Finish(out double frameRate, out double frameOffset)
        {
            var smooth = Math.Max(1, (int)(WTriplet * rate / hop));
            var env = new float[frames];
            var acc = 0.0;
            for (var i = -smooth; i <= smooth; i++)
            {
                acc += flux[((i % frames) + frames) % frames];
            }

            for (var i = 0; i < frames; i++)
            {
                var local = acc / (2 * smooth + 1);
                env[i] = (float)Math.Max(0.0, flux[i] - local);
                // Slides the circular window sum by one frame, adding the frame that enters on the
                // right and dropping the one that leaves on the left.
                acc += flux[(i + smooth + 1) % frames]
                    - flux[(((i - smooth) % frames) + frames) % frames];
            }

            frameRate = rate / hop;
            // frameRate is in frames per second; frameOffset is an offset in frames that Peaks
            // adds to every peak index.
            frameOffset = -0.5 + 0.0098 * frameRate;
            return env;
        }
    }
}
