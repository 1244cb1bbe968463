namespace Selbevex.Audio;

/// <summary>
/// Melody pitch estimation: spectral peak picking with quadratic interpolation, a
/// Two-way Mismatch pitch estimate that walks the candidate set for the one whose
/// harmonic series best explains the peaks, harmonic refinement, a YIN estimator and
/// a tuning estimate over a set of frequencies.
/// </summary>
public static class MelodicPitch
{
    /// <summary>Harmonic count the TWM error sums over.</summary>
    public const int Harmonics = 12;

    /// <summary>Binding tolerance in cents.</summary>
    public const double TolCents = 55.0;

    /// <summary>Exponent of the missed-harmonic floor (1/n)^0.25.</summary>
    private const double MissExponent = 0.25;

    /// <summary>Candidate-set floor: drop F0 candidates whose own energy is negligible.</summary>
    private const double FundamentalFloor = 0.1;

    /// <summary>Radix-2 FFT, in place, decimation in time. re.Length must be a power of two.</summary>
    public static void Fft(double[] re, double[] im)
    {
        int n = re.Length;

        // j tracks the bit-reversed value of i: adding one from the top bit clears the leading
        // ones and sets the first zero. Swapping only when i < j exchanges each pair once.
        int j = 0;
        for (int i = 1; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
                j ^= bit;
            j |= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        for (int size = 2; size <= n; size <<= 1)
        {
            double ang = -2.0 * Math.PI / size;
            double wr = Math.Cos(ang), wi = Math.Sin(ang);
            for (int start = 0; start < n; start += size)
            {
                double cr = 1.0, ci = 0.0;
                for (int k = 0; k < size / 2; k++)
                {
                    int a = start + k, b = start + k + size / 2;
                    double tr = re[b] * cr - im[b] * ci;
                    double ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr; im[b] = im[a] - ti;
                    re[a] += tr; im[a] += ti;
                    // Rotate the twiddle by w instead of calling Cos/Sin per k. Rounding error
                    // accumulates over size/2 steps.
                    double ncr = cr * wr - ci * wi;
                    ci = cr * wi + ci * wr; cr = ncr;
                }
            }
        }
    }

    /// <summary>Periodic Hann window of length n, matching numpy's np.hanning(n + 1)[:-1].</summary>
    public static double[] Hann(int n)
    {
        var window = new double[n];
        for (int i = 0; i < n; i++)
            window[i] = 0.5 - 0.5 * Math.Cos(2.0 * Math.PI * i / n);
        return window;
    }

    /// <summary>
    /// The magnitude spectrum: Hann taper over x[0:nfft] zero-padded to nfft, the FFT,
    /// then the vector magnitude sqrt(re² + im²). Returns the non-negative-frequency
    /// half, nfft / 2 + 1 bins.
    /// </summary>
    public static double[] Spectrum(ReadOnlySpan<float> x, int nfft)
    {
        var re = new double[nfft];
        var im = new double[nfft];
        // Samples beyond nfft are ignored. A shorter frame is zero-padded, and the window spans
        // only its n samples.
        int n = Math.Min(x.Length, nfft);
        var window = Hann(n);
        for (int i = 0; i < n; i++)
            re[i] = x[i] * window[i];
        Fft(re, im);

        int half = nfft / 2 + 1;
        var mag = new double[half];
        for (int k = 0; k < half; k++)
            mag[k] = Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
        return mag;
    }

    /// <summary>Frequency of a magnitude-spectrum bin: bin * sampleRate / nfft.</summary>
    public static double BinHz(int bin, int nfft, int sampleRate)
        => bin * (double)sampleRate / nfft;

    public readonly record struct Peak(double Hz, double Amp);

    /// <summary>
    /// Quadratic-interpolated peak picking over a magnitude spectrum. A bin is a peak
    /// when it lies above the relative floor (relative * maxmag) and is at least as
    /// large as both neighbors — plateau-safe, so a shoulder where two equal bins meet
    /// still reports. The interpolation offset and the vertex amplitude are computed
    /// on the linear magnitudes. Keeps the strongest <paramref name="maxPeaks"/> peaks,
    /// sorted by frequency ascending.
    /// </summary>
    public static List<Peak> PeakPick(double[] mag, int nfft, int sampleRate, int maxPeaks = 40, double relative = 0.01)
    {
        var peaks = new List<Peak>();
        if (mag.Length < 3) return peaks;

        double maxMag = 0;
        foreach (double m in mag)
            if (m > maxMag) maxMag = m;
        if (maxMag <= 0) return peaks;
        double floor = relative * maxMag;

        for (int i = 1; i < mag.Length - 1; i++)
        {
            double y0 = mag[i], y1 = mag[i - 1], y2 = mag[i + 1];
            // A bin must lie strictly above the floor and not below either neighbour. Two equal
            // adjacent bins with lower outer neighbours both report.
            if (y0 <= floor || y0 < y1 || y0 < y2) continue;

            double l0 = y0, l1 = y1, l2 = y2;
            double denom = l1 - 2.0 * l0 + l2;
            // This is the vertex offset in bins, positive toward the larger neighbour. For bins 2,
            // 4, 3 it is 0.5·(2 − 3)/(−3) ≈ +0.167. A flat triple gives a zero denominator and no
            // shift.
            double offset = Math.Abs(denom) > 1e-20 ? 0.5 * (l1 - l2) / denom : 0.0;
            offset = Math.Clamp(offset, -0.5, 0.5);

            // Vertex height of the same parabola: 4 − 0.25·(2 − 3)·0.167 ≈ 4.042.
            double amp = l0 - 0.25 * (l1 - l2) * offset;
            // At 44100 Hz and nfft 2048 a bin is 21.53 Hz, so +0.167 bins adds about 3.6 Hz.
            double hz = BinHz(i, nfft, sampleRate) + offset * sampleRate / nfft;
            peaks.Add(new Peak(hz, amp));
        }

        // Trim by amplitude first, then restore frequency order. List.Sort is unstable, so among
        // peaks tied at the cut either may survive.
        if (peaks.Count > maxPeaks)
        {
            peaks.Sort((p, q) => q.Amp.CompareTo(p.Amp));
            peaks.RemoveRange(maxPeaks, peaks.Count - maxPeaks);
        }
        peaks.Sort((p, q) => p.Hz.CompareTo(q.Hz));
        return peaks;
    }

    /// <summary>
    /// Largest amplitude among peaks within tolCents of hz: harmonic presence is judged
    /// against a window in cents.
    /// </summary>
    private static double AmplitudeNear(IReadOnlyList<Peak> peaks, double hz, double tolCents = TolCents)
    {
        if (hz <= 0) return 0;
        // The upward cent width is applied on both sides: 55 cents at 440 Hz is about ±14.2 Hz,
        // and the Hz window widens with frequency.
        double tol = hz * (Math.Pow(2.0, tolCents / 1200.0) - 1.0);
        double best = 0;
        foreach (var p in peaks)
            if (Math.Abs(p.Hz - hz) <= tol && p.Amp > best)
                best = p.Amp;
        return best;
    }

    /// <summary>
    /// Two-way Mismatch error of a candidate f0 against a set of peaks. Forward: a
    /// harmonic that has a peak within TolCents contributes its distance to the nearest
    /// peak scaled by 1/sqrt(harmfreq), blended with an amplitude-weighted term
    /// (amp / maxAmp) · (1.4 · distance / sqrt(harmfreq) − 0.5); a harmonic with no
    /// peak contributes (1/n)^0.25. Reverse: every peak contributes the same blend
    /// against the nearest multiple of f0. The forward sum is averaged over Harmonics,
    /// the reverse sum over the peaks and weighted by 0.33.
    /// Returns 2.0 for any degenerate input (no peaks, no f0, all-zero amplitudes), so
    /// callers treat 2.0 as "no pitch".
    /// </summary>
    public static double TwmError(IReadOnlyList<Peak> peaks, double f0)
    {
        if (peaks.Count == 0 || f0 <= 0) return 2.0;
        double maxAmp = 0;
        foreach (var p in peaks) if (p.Amp > maxAmp) maxAmp = p.Amp;
        if (maxAmp <= 0) return 2.0;

        // Distance is measured to the nearest peak in Hz, but the amplitude comes from the
        // strongest peak inside the cent window. These need not be the same peak.
        double nearestPeakHz(IReadOnlyList<Peak> ps, double hz)
        {
            double bestHz = hz, bestD = double.MaxValue;
            foreach (var p in ps)
            {
                double d = Math.Abs(p.Hz - hz);
                if (d < bestD) { bestD = d; bestHz = p.Hz; }
            }
            return bestHz;
        }

        double forward = 0.0;
        for (int n = 1; n <= Harmonics; n++)
        {
            double harmfreq = n * f0;
            double amp = AmplitudeNear(peaks, harmfreq);
            // A missing low harmonic costs more than a missing high one: (1/1)^0.25 = 1, while
            // (1/12)^0.25 ≈ 0.537.
            if (amp <= 0)
            {
                // Missed harmonic: flat floor.
                forward += Math.Pow(1.0 / n, MissExponent);
                continue;
            }
            double dHz = Math.Abs(nearestPeakHz(peaks, harmfreq) - harmfreq);
            double distTerm = Math.Pow(harmfreq, -0.5) * dHz;
            // The blend goes negative for a strong, close peak. At f0 = 220, a full-amplitude peak
            // 5 Hz off harmonic 440 gives 0.238 + (0.334 − 0.5) ≈ 0.072, well under the miss
            // floor.
            double shapeTerm = amp / maxAmp * (1.4 * Math.Pow(harmfreq, -0.5) * dHz - 0.5);
            forward += distTerm + shapeTerm;
        }

        double reverse = 0.0;
        foreach (var p in peaks)
        {
            // Peaks below f0/2 round to multiple 0, and the clamp measures them against f0 instead
            // of 0 Hz. No tolerance applies here, so every peak adds to the reverse sum.
            double n = Math.Max(1, Math.Round(p.Hz / f0));
            double harmfreq = n * f0;
            double dHz = Math.Abs(p.Hz - harmfreq);
            double rDist = Math.Pow(p.Hz, -0.5) * dHz;
            double rShape = p.Amp / maxAmp * (1.4 * Math.Pow(p.Hz, -0.5) * dHz - 0.5);
            reverse += rDist + rShape;
        }

        // The forward sum is always divided by Harmonics, with missed harmonics included.
        return forward / Harmonics + 0.33 * reverse / peaks.Count;
    }

    /// <summary>
    /// Share of the power of the harmonics 1..Harmonics of f0 that the fundamental
    /// carries: the squared amplitude near f0 over the summed squared amplitudes near
    /// each multiple n·f0 (within TolCents). Returns 0 when none is present.
    /// </summary>
    public static double FundamentalShare(IReadOnlyList<Peak> peaks, double f0)
    {
        if (f0 <= 0) return 0.0;
        double total = 0, fundamental = 0;
        for (int n = 1; n <= Harmonics; n++)
        {
            double amp = AmplitudeNear(peaks, n * f0);
            double p2 = amp * amp;
            total += p2;
            if (n == 1) fundamental = p2;
        }
        return total > 0 ? fundamental / total : 0.0;
    }

    /// <summary>
    /// The share of the spectral energy that is explained by a harmonic series of f0:
    /// a peak counts when its rounded multiple is 1..12 and it lies within TolCents of
    /// that multiple.
    /// </summary>
    public static double HarmonicShare(IReadOnlyList<Peak> peaks, double f0)
    {
        if (f0 <= 0 || peaks.Count == 0) return 0;
        double total = 0, explained = 0;
        foreach (var p in peaks)
        {
            total += p.Amp * p.Amp;
            // A peak below f0/2 rounds to 0, so it adds to the total but never to the explained
            // part.
            double n = Math.Round(p.Hz / f0);
            if (n >= 1 && n <= 12)
            {
                double tol = n * f0 * (Math.Pow(2.0, TolCents / 1200.0) - 1.0);
                if (Math.Abs(p.Hz - n * f0) <= tol)
                    explained += p.Amp * p.Amp;
            }
        }
        return total > 0 ? explained / total : 0;
    }

    /// <summary>
    /// Candidate f0 grid from the peaks: every peak divided by n = 1..subHarmonics,
    /// bounded to [fmin, fmax], and dropped when the energy near it is under
    /// FundamentalFloor of the strongest peak. Source peaks are walked peak-major,
    /// divisor-minor, deduped by a 20 cent exclusion zone keeping the first
    /// representative. The output order is the winner-picking order: the first
    /// strictly-lowest error wins.
    /// </summary>
    public static List<double> CandidateGrid(IReadOnlyList<Peak> peaks, double fmin, double fmax, int subHarmonics = 4)
    {
        var grid = new List<double>();
        if (peaks.Count == 0) return grid;
        double maxAmp = 0;
        foreach (var p in peaks) if (p.Amp > maxAmp) maxAmp = p.Amp;

        foreach (var p in peaks)
        {
            for (int n = 1; n <= subHarmonics; n++)
            {
                double f0 = p.Hz / n;
                if (f0 < fmin || f0 > fmax) continue;
                // The floor is tested at the candidate itself. With positive peak amplitudes, a
                // subharmonic with no peak near it is dropped, so a fundamental absent from the
                // spectrum never enters the grid.
                if (AmplitudeNear(peaks, f0) < FundamentalFloor * maxAmp) continue;

                bool duplicate = false;
                foreach (double cand in grid)
                {
                    // 20 cents is a frequency ratio of about 1.0116. The first candidate kept
                    // stays the representative.
                    if (Math.Abs(1200.0 * Math.Log2(cand / f0)) < 20.0)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate) grid.Add(f0);
            }
        }
        return grid;
    }

    /// <summary>
    /// Estimate one frame exhaustively: evaluate every candidate of the grid and keep
    /// the strictly lowest TWM error. Returns 0 when the grid is empty.
    /// </summary>
    public static double Estimate(IReadOnlyList<Peak> peaks, double fmin, double fmax)
    {
        var grid = CandidateGrid(peaks, fmin, fmax);
        double best = 0, bestError = double.MaxValue;
        foreach (double f0 in grid)
        {
            double err = TwmError(peaks, f0);
            // Strict comparison means equal errors keep the earlier grid entry, so grid order
            // breaks ties.
            if (err < bestError)
            {
                bestError = err;
                best = f0;
            }
        }
        return best;
    }

    /// <summary>
    /// Harmonic refinement: each peak within ±45 cents of a harmonic n·f0 votes
    /// peakHz/n, weighted by its amplitude; the result is the amplitude-weighted mean.
    /// Returns f0 unchanged when no peak votes.
    /// </summary>
    public static double Refine(IReadOnlyList<Peak> peaks, double f0)
    {
        if (f0 <= 0) return f0;
        double weighted = 0, totalWeight = 0;
        for (int n = 1; n <= Harmonics; n++)
        {
            double harmfreq = n * f0;
            // 2^(45/1200) − 1 ≈ 0.0263, so even at n = 12 the window is ±0.316·f0, under half the
            // harmonic spacing, and a peak votes for at most one n. With f0 = 220, a peak at 445
            // votes 222.5.
            double tol = harmfreq * (Math.Pow(2.0, 45.0 / 1200.0) - 1.0); // 45 cents
            foreach (var p in peaks)
            {
                if (Math.Abs(p.Hz - harmfreq) > tol) continue;
                weighted += p.Amp * (p.Hz / n);
                totalWeight += p.Amp;
            }
        }
        return totalWeight > 0 ? weighted / totalWeight : f0;
    }

    /// <summary>
    /// YIN fundamental-frequency estimate (de Cheveigné & Kawahara 2002), simplified:
    /// the difference function over the first half of the window, its cumulative-mean
    /// normalization, the first dip under the threshold (with parabolic interpolation
    /// of the lag), and the normalized value at that lag as the error. Returns Hz 0 when
    /// no usable lag is found.
    /// </summary>
    public static (double Hz, double Error) Yin(ReadOnlySpan<float> x, int sampleRate, double fmin = 40, double fmax = 2000, double threshold = 0.15)
    {
        // Lags stay below w and i stays below w, so x[i + tau] reaches at most index 2w − 2.
        int w = x.Length / 2;
        if (w < 8) return (0, 1);
        // tauMax is exclusive. At 44100 Hz the defaults give tauMin = 22 and tauMax = 1103. A
        // tauMin of at least 2 keeps best − 1 a computed lag for the interpolation.
        int tauMax = Math.Min(w, (int)(sampleRate / fmin) + 1);
        int tauMin = Math.Max(2, (int)(sampleRate / fmax));
        if (tauMax <= tauMin + 2) return (0, 1);

        var d = new double[tauMax];
        for (int tau = 1; tau < tauMax; tau++)
        {
            double s = 0;
            for (int i = 0; i < w; i++)
            {
                double diff = x[i] - x[i + tau];
                s += diff * diff;
            }
            d[tau] = s;
        }

        var dp = new double[tauMax];
        dp[0] = 1.0;
        double run = 0.0;
        for (int tau = 1; tau < tauMax; tau++)
        {
            run += d[tau];
            // This divides d(tau) by the mean of d(1..tau). An all-zero frame keeps run at 0 and
            // every dp at 1, so no dip is found and the fallback rejects it.
            dp[tau] = run > 0 ? d[tau] * tau / run : 1.0;
        }

        // First local dip under the threshold.
        int best = -1;
        for (int tau = tauMin; tau < tauMax - 1; tau++)
        {
            // The first qualifying lag wins rather than the deepest, so multiples of the period,
            // which dip as low, do not win. The <= on the right neighbour waits until the dip
            // stops descending.
            if (dp[tau] < threshold && dp[tau] <= dp[tau + 1])
            {
                best = tau;
                break;
            }
        }
        if (best < 0)
        {
            // No dip under the threshold: fall back to the global minimum, but only
            // when it is at most 0.6; otherwise report no pitch.
            double globalMin = double.MaxValue;
            for (int tau = tauMin; tau < tauMax - 1; tau++)
                if (dp[tau] < globalMin) { globalMin = dp[tau]; best = tau; }
            if (best < 0 || globalMin > 0.6)
                return (0, 1);
        }

        double refined = best;
        if (best > 1 && best < tauMax - 1)
        {
            double a = dp[best - 1], b = dp[best], c = dp[best + 1];
            double denom = a - 2.0 * b + c;
            if (Math.Abs(denom) > 1e-12)
                refined = best + 0.5 * (a - c) / denom;
        }
        if (refined <= 0) return (0, 1);
        // The period is fractional after interpolation, e.g. 44100 / 100.25 ≈ 439.9 Hz. The error
        // reported is still the value at the integer lag.
        return (sampleRate / refined, dp[best]);
    }

    /// <summary>
    /// The tuning implied by a set of estimated frequencies. Each frequency votes its
    /// deviation from equal temperament (A4 = 440 Hz) as a cent, with strength equal to
    /// its weight; the circular mean direction is the consensus cent, and its vector
    /// magnitude is the confidence. Returns (0, 0) when fewer than three usable
    /// frequencies are given, and cent 0 when the magnitude falls under 0.25 — no
    /// consensus beats a confident lie.
    /// </summary>
    public static (double Cent, double Magnitude) EstimateTuning(IReadOnlyList<double> frequencies, IReadOnlyList<double> weights = null)
    {
        double re = 0, im = 0, total = 0;
        int usable = 0;
        for (int i = 0; i < frequencies.Count; i++)
        {
            double hz = frequencies[i];
            if (hz <= 0) continue;
            double midi = 69.0 + 12.0 * Math.Log2(hz / 440.0);
            // cent lies in [−50, 50], and Math.Round sends exact halves to the even note.
            double cent = (midi - Math.Round(midi)) * 100.0;
            // Weights past the end of the list, or no list at all, count as 1.
            double weight = weights != null && i < weights.Count ? weights[i] : 1.0;
            // One semitone maps to a full turn, so −50 and +50 cents coincide. +49 and −49 average
            // to 50, not to the 0 a plain mean would give.
            double angle = 2.0 * Math.PI * cent / 100.0;
            re += weight * Math.Cos(angle);
            im += weight * Math.Sin(angle);
            total += weight;
            usable++;
        }
        if (usable < 3 || total <= 0) return (0, 0);
        re /= total;
        im /= total;
        double magnitude = Math.Sqrt(re * re + im * im);
        // The magnitude is 1 when all cents agree and near 0 for an even spread. Atan2 puts the
        // cent in (−50, 50].
        return magnitude < 0.25
            ? (0, magnitude)
            : (Math.Atan2(im, re) / (2.0 * Math.PI) * 100.0, magnitude);
    }

    public static double HzToMidi(double hz) => 69.0 + 12.0 * Math.Log2(Math.Max(hz, 1e-9) / 440.0);

    public static double MidiToHz(double midi) => 440.0 * Math.Pow(2.0, (midi - 69.0) / 12.0);
}
