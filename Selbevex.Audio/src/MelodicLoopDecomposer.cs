using System.Threading;

namespace Selbevex.Audio;

/// <summary>
/// Splits a monophonic line into a small set of notes and at most one short sample.
/// </summary>
/// <remarks>
/// Up to three readers propose notes: attacks placed against the sixteenth grid, and a held pitch
/// tracked over windows either from spectral peaks or by autocorrelation. Velocity is scaled to the
/// loudness found in the recording rather than to its single peak, so soft passages stay audible.
///
/// One sample represents the whole line and the register moves are transposition. Every proposal
/// is rebuilt on that sample and the one that reproduces the recording best wins.
///
/// The decomposition is not believed. <see cref="Trust"/> judges it against a second pitch front
/// end that shares nothing with the one that produced it, and says Suspect rather than accepting
/// numbers.
/// </remarks>
public static class MelodicLoopDecomposer
{
    private const int FftSize = 1 << 15;
    private const double TrackHopSeconds = 0.032;
    private const double TrackWindowSeconds = 0.19;
    private const int LowMidi = 24;
    private const int HighMidi = 96;

    private const PitchMode Spectral = PitchMode.Spectral;
    private const PitchMode Autocorrelation = PitchMode.Autocorrelation;

    private const double MinEnergyDb = -18.0;
    private const double MinShare = 0.2;
    private const double MaxTwm = 0.6;
    private const double SineFundamentalShare = 0.8;
    private const double MaxGridDeviation = 0.12;
    private const double SamePitchGapSeconds = 0.1;
    private const double PitchJumpCost = 1.5;
    private const double MinHoldSeconds = 0.45;
    private const double CrossoverHoldSeconds = 0.09;
    private const double MinSampleSeconds = 0.25;
    private const double SampleLeadSeconds = 0.008;
    private const double MinLoopCorrelation = 0.8;
    private const double BadCents = 50.0;
    private const double SuspectFraction = 0.35;
    private const int MinCheckable = 5;

    private sealed class Candidate
    {
        public required double Seconds { get; init; }
        public required double Hz { get; init; }
        public required int Midi { get; init; }
        public required double Share { get; init; }
        public required double Twm { get; init; }
        public required double FundamentalShare { get; init; }
        public required double Energy { get; init; }
        public float Velocity { get; set; }
    }

    /// <summary>
    /// Thresholds handed down from the caller rather than read from constants.
    /// </summary>
    public sealed record Settings
    {
        public double MinEnergyDb { get; init; } = MelodicLoopDecomposer.MinEnergyDb;
        public double MaxTwm { get; init; } = MelodicLoopDecomposer.MaxTwm;
        public double MaxGridDeviation { get; init; } = MelodicLoopDecomposer.MaxGridDeviation;
        public double MinHoldSeconds { get; init; } = MelodicLoopDecomposer.MinHoldSeconds;
        public double PitchJumpCost { get; init; } = MelodicLoopDecomposer.PitchJumpCost;
        /// <summary>
        /// The default Reader is Auto, which runs all three readers.
        /// </summary>
        public NoteReader Reader { get; init; }

        public static Settings Default { get; } = new();
    }

    public sealed class Note
    {
        public required int Midi { get; init; }
        public required double Beats { get; init; }
        public required double Seconds { get; init; }
        public required double DurationSeconds { get; init; }
        public required double Hz { get; init; }
        public required float Velocity { get; init; }
    }

    public sealed class Sample
    {
        public required short[] Left { get; init; }
        public required short[] Right { get; init; }
        public required int RootMidi { get; init; }
        public required double RootHz { get; init; }
        /// <summary>Frames of lead-in before the note's onset.</summary>
        public required int LeadFrames { get; init; }
        public (int Start, int End)? Loop { get; init; }
        public int Length => Left.Length;
    }

    public enum NoteReader
    {
        Auto,
        Attacks,
        Pitch,
        Periodicity,
    }

    public sealed class Result
    {
        public Sample? Instrument { get; init; }
        public required List<Note> Notes { get; init; }
        public required string FrontEnd { get; init; }
        public required double ResidualDb { get; init; }
        public required double TuningCents { get; init; }
        public required Trust Verdict { get; init; }
        public required string VerdictReason { get; init; }

        /// <summary>
        /// A tuning offset is reported only at 5 cents or more.
        /// </summary>
        public string Summary => Instrument is null
            ? "nothing convertible found"
            : $"{Notes.Count} note{(Notes.Count == 1 ? "" : "s")} from one sample" +
              $" ({ResidualDb:F1} dB residual" +
              (Math.Abs(TuningCents) >= 5.0 ? $", {TuningCents:+0;-0} cents" : "") +
              (Verdict == Trust.Suspect ? ", SUSPECT" : "") + ")";
    }

    public enum Trust { Ok, Suspect, Unjudged }

    private sealed class Proposal
    {
        public required string Name { get; init; }
        public required List<Note> Notes { get; init; }
    }

    private enum PitchMode
    {
        Spectral,
        Autocorrelation,
    }

    /// <summary>
    /// Reads notes at their attacks: onsets are found from spectral flux, each is measured for
    /// pitch, and those loud enough, harmonic enough and close enough to the sixteenth grid stay.
    /// </summary>
    private static Proposal? OnsetFrontEnd(float[] mono, int sampleRate, double bpm, Settings settings)
    {
        double beat = 60.0 / bpm;
        double sixteenth = beat / 4.0;
        List<int> onsets = FindOnsets(mono, sampleRate, sixteenth);
        if (onsets.Count == 0)
        {
            return null;
        }

        List<Candidate> candidates = [];
        foreach (int onset in onsets)
        {
            Candidate? measured = Measure(mono, sampleRate, onset);
            if (measured is not null)
            {
                candidates.Add(measured);
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // Energy is measured against the 98th percentile rather than the peak, so one loud attack
        // does not push every other note below the floor.
        List<double> energies = candidates.ConvertAll(c => c.Energy);
        energies.Sort();
        // The index for the 98th percentile is clamped to the last element. With 10 energies it is
        // min(9, 9.8) = 9, the loudest; with 100 it is 98.
        double reference = energies[(int)Math.Min(energies.Count - 1, energies.Count * 0.98)];
        if (reference <= 0)
        {
            return null;
        }

        double phase = GridPhase(candidates, sixteenth);
        List<Candidate> kept = [];
        foreach (Candidate candidate in candidates)
        {
            // -18 dB keeps a note at about 12.6% or more of the reference energy.
            if (20.0 * Math.Log10(candidate.Energy / reference + 1e-12) < settings.MinEnergyDb || candidate.Share < MinShare)
            {
                continue;
            }

            // A poor harmonic fit is forgiven for a tone whose fundamental carries nearly everything.
            if (candidate.Twm > settings.MaxTwm && candidate.FundamentalShare < SineFundamentalShare)
            {
                continue;
            }

            // The double modulo keeps the offset in [0, sixteenth) even when Seconds is before the
            // phase.
            double offset = ((candidate.Seconds - phase) % sixteenth + sixteenth) % sixteenth;
            // The deviation is a fraction of a sixteenth; at 120 bpm 0.12 allows 15 ms. Notes in
            // the first 0.1 s are exempt, which keeps the onset inserted at zero.
            if (Math.Min(offset, sixteenth - offset) / sixteenth > settings.MaxGridDeviation && candidate.Seconds > 0.1)
            {
                continue;
            }

            // The square root lifts soft notes. A quarter of the reference energy gives velocity
            // 0.5, and 0.05 is the floor.
            candidate.Velocity = (float)Math.Clamp(Math.Sqrt(candidate.Energy / reference), 0.05, 1.0);
            kept.Add(candidate);
        }

        if (kept.Count == 0)
        {
            return null;
        }

        kept.Sort((a, b) => a.Seconds.CompareTo(b.Seconds));

        List<Note> notes = [];
        Dictionary<int, double> lastStart = new();
        for (int k = 0; k < kept.Count; k++)
        {
            Candidate candidate = kept[k];

            // A second attack on the same pitch this soon is the same note read twice.
            if (lastStart.TryGetValue(candidate.Midi, out double previous) && candidate.Seconds - previous < SamePitchGapSeconds)
            {
                continue;
            }

            lastStart[candidate.Midi] = candidate.Seconds;
            // A note runs to the next kept candidate, or to the end of the recording, with 50 ms
            // as the minimum duration.
            double next = k + 1 < kept.Count ? kept[k + 1].Seconds : mono.Length / (double)sampleRate;
            notes.Add(new Note
            {
                Midi = candidate.Midi,
                Beats = candidate.Seconds / beat,
                Seconds = candidate.Seconds,
                DurationSeconds = Math.Max(0.05, next - candidate.Seconds),
                Hz = candidate.Hz,
                Velocity = candidate.Velocity,
            });
        }

        return notes.Count == 0 ? null : new Proposal { Name = "onset", Notes = notes };
    }

    /// <summary>
    /// Pitch and strength of an attack, read from what the spectrum gained over the window before
    /// it, so a note still ringing underneath does not take the pitch.
    /// </summary>
    private static Candidate? Measure(float[] mono, int sampleRate, int at)
    {
        int window = (int)(TrackWindowSeconds * sampleRate);
        if (at + window > mono.Length)
        {
            return null;
        }

        double[] spectrum = MelodicPitch.Spectrum(mono.AsSpan(at, window), FftSize);
        double[] before = new double[spectrum.Length];
        // With less than one window before the attack, the before spectrum stays zero and the
        // whole spectrum counts as added.
        if (at - window >= 0)
        {
            before = MelodicPitch.Spectrum(mono.AsSpan(at - window, window), FftSize);
        }

        double[] added = new double[spectrum.Length];
        double energy = 0;
        for (int k = 0; k < spectrum.Length; k++)
        {
            added[k] = Math.Max(0, spectrum[k] - before[k]);
            energy += added[k] * added[k];
        }

        energy = Math.Sqrt(energy);
        if (energy <= 0)
        {
            return null;
        }

        List<MelodicPitch.Peak> peaks = MelodicPitch.PeakPick(added, FftSize, sampleRate, 40, 0.01);
        if (peaks.Count == 0)
        {
            return null;
        }

        double hz = MelodicPitch.Estimate(peaks, MelodicPitch.MidiToHz(LowMidi), MelodicPitch.MidiToHz(HighMidi));
        if (hz <= 0)
        {
            return null;
        }

        hz = MelodicPitch.Refine(peaks, hz);
        return new Candidate
        {
            Seconds = at / (double)sampleRate,
            Hz = hz,
            Midi = (int)Math.Round(MelodicPitch.HzToMidi(hz)),
            Share = MelodicPitch.HarmonicShare(peaks, hz),
            Twm = MelodicPitch.TwmError(peaks, hz),
            FundamentalShare = MelodicPitch.FundamentalShare(peaks, hz),
            Energy = energy,
        };
    }

    /// <summary>
    /// Peaks of positive spectral flux, at least half a sixteenth apart. A line already sounding at
    /// the first frame gets an onset at zero, since it has no attack to find.
    /// </summary>
    private static List<int> FindOnsets(float[] mono, int sampleRate, double sixteenth)
    {
        const int frame = 2048;
        const int hop = 256;
        const int fft = 4096;

        List<int> onsets = [];
        // 4096 samples guarantees at least eight flux frames.
        if (mono.Length < 4096)
        {
            return onsets;
        }

        int frames = (mono.Length - frame) / hop;
        double[] flux = new double[frames];
        double[] previous = MelodicPitch.Spectrum(mono.AsSpan(0, frame), fft);
        // flux[0] stays zero, since the first frame has nothing to rise from.
        for (int f = 1; f < frames; f++)
        {
            double[] current = MelodicPitch.Spectrum(mono.AsSpan(f * hop, frame), fft);
            double rise = 0;
            for (int k = 0; k < current.Length; k++)
            {
                double difference = current[k] - previous[k];
                if (difference > 0)
                {
                    rise += difference;
                }
            }

            flux[f] = rise;
            previous = current;
        }

        double peak = 0;
        foreach (double value in flux)
        {
            if (value > peak)
            {
                peak = value;
            }
        }

        if (peak <= 0)
        {
            return onsets;
        }

        // At 120 bpm and 44100 Hz, half a sixteenth is 0.0625 s, which is 10 hops of 256.
        int minGap = (int)(sixteenth * 0.5 * sampleRate / hop);
        // Starting two gaps back lets the very first qualifying peak through.
        int last = -minGap * 2;
        for (int f = 1; f < frames - 1; f++)
        {
            // A peak must reach 14% of the loudest flux and be a local maximum.
            if (flux[f] < 0.14 * peak || flux[f] < flux[f - 1] || flux[f] < flux[f + 1] || f - last < minGap)
            {
                continue;
            }

            last = f;
            // An onset is placed at the centre of its analysis frame, hop index plus 1024 samples.
            onsets.Add(f * hop + frame / 2);
        }

        double leadRms = 0;
        int lead = Math.Min(mono.Length, (int)(0.03 * sampleRate));
        for (int i = 0; i < lead; i++)
        {
            leadRms += (double)mono[i] * mono[i];
        }

        leadRms = lead > 0 ? Math.Sqrt(leadRms / lead) : 0;

        double max = 0;
        for (int i = 0; i < mono.Length; i++)
        {
            max = Math.Max(max, Math.Abs(mono[i]));
        }

        // Inserted only when the first 30 ms already carry over 5% of the peak level, and no onset
        // has been found within the first sixteenth.
        if (leadRms > 0.05 * max && (onsets.Count == 0 || onsets[0] > sixteenth * sampleRate))
        {
            onsets.Insert(0, 0);
        }

        return onsets;
    }

    /// <summary>Where the sixteenth grid sits: the circular mean of the strongest attacks' offsets.</summary>
    private static double GridPhase(List<Candidate> candidates, double sixteenth)
    {
        List<Candidate> sorted = new(candidates);
        sorted.Sort((a, b) => b.Energy.CompareTo(a.Energy));

        // Uses at least eight attacks, or the loudest quarter when there are more, but never more
        // than exist.
        int count = Math.Max(8, sorted.Count / 4);
        double x = 0;
        double y = 0;
        for (int i = 0; i < Math.Min(count, sorted.Count); i++)
        {
            double angle = 2 * Math.PI * (sorted[i].Seconds % sixteenth) / sixteenth;
            x += Math.Cos(angle);
            y += Math.Sin(angle);
        }

        if (x == 0 && y == 0)
        {
            return 0;
        }

        // Returns the phase in [-sixteenth/2, sixteenth/2), so a grid that sits slightly early
        // comes out as a small negative shift.
        return (Math.Atan2(y, x) / (2 * Math.PI) * sixteenth + sixteenth / 2) % sixteenth - sixteenth / 2;
    }

    /// <summary>
    /// A line whose pitch is held rather than struck: the pitch is read per window, either from
    /// spectral peaks or by autocorrelation, a Viterbi path keeps it steady, and a note is each
    /// stretch where it holds long enough.
    /// </summary>
    private static Proposal? HeldPitchFrontEnd(float[] mono, int sampleRate, PitchMode mode, Settings settings)
    {
        int hop = (int)(sampleRate * TrackHopSeconds);
        int window = (int)(sampleRate * TrackWindowSeconds);
        // Needs at least two analysis windows of audio and a hop of one sample or more. At 44100
        // Hz a window is 8379 samples and a hop 1411.
        if (mono.Length < window * 2 || hop <= 0)
        {
            return null;
        }

        int frames = (mono.Length - window) / hop;
        if (frames < 4)
        {
            return null;
        }

        double sourceMax = 0;
        for (int i = 0; i < mono.Length; i++)
        {
            sourceMax = Math.Max(sourceMax, Math.Abs(mono[i]));
        }

        // Below 1e-4 of full scale, about -80 dBFS, the recording is treated as silent.
        if (sourceMax < 1e-4)
        {
            return null;
        }

        int pitches = HighMidi - LowMidi + 1; // one state per semitone from LowMidi to HighMidi
        double[][] costs = new double[frames][];
        for (int f = 0; f < frames; f++)
        {
            costs[f] = FrameCost(mono.AsSpan(f * hop, window), sampleRate, mode, pitches);
        }

        int lowMidi = 24;
        int[] path = Viterbi(costs, settings.PitchJumpCost, maxJump: lowMidi);
        List<(double Seconds, double Duration, int Midi)> segments = Plateaus(path, frames, TrackHopSeconds, settings.MinHoldSeconds);
        if (segments.Count == 0)
        {
            return null;
        }

        // Each start is moved to where the new tone is actually sounding.
        RefineStarts(mono, sampleRate, segments);

        List<Note> notes = [];
        foreach ((double seconds, double duration, int midi) in segments)
        {
            // A segment that starts in near silence carries no note.
            if (Rms(mono, sampleRate, seconds, Math.Min(SamePitchGapSeconds, duration)) < 0.02 * sourceMax)
            {
                continue;
            }

            double hz = MeasureHeldPitch(mono, sampleRate, seconds, duration, midi, mode);
            notes.Add(new Note
            {
                Midi = midi,
                Beats = 0,
                Seconds = seconds,
                DurationSeconds = duration,
                Hz = hz > 0 ? hz : MelodicPitch.MidiToHz(midi),
                Velocity = (float)Math.Clamp(Rms(mono, sampleRate, seconds, SamePitchGapSeconds) * 8.0, 0.05, 1.0),
            });
        }

        string name = mode == PitchMode.Spectral ? "sustain" : "autocorrelation";
        return notes.Count == 0 ? null : new Proposal { Name = name, Notes = notes };
    }

    private static double[] FrameCost(ReadOnlySpan<float> frame, int sampleRate, PitchMode mode, int pitches)
    {
        double[] cost = new double[pitches];
        switch (mode)
        {
            case PitchMode.Autocorrelation:
                {
                    // One YIN estimate per frame; the cost of each pitch is its distance in
                    // semitones from that estimate, capped at six. An unreliable estimate costs
                    // every pitch the same.
                    var (hz, error) = MelodicPitch.Yin(frame, sampleRate, MelodicPitch.MidiToHz(24), MelodicPitch.MidiToHz(96), 0.15);
                    // An unreliable estimate leaves every pitch equally cheap, so the Viterbi path
                    // keeps whatever it held before.
                    if (hz <= 0 || error > MaxTwm)
                    {
                        Array.Fill(cost, 1.0);
                        break;
                    }
                    double midi = MelodicPitch.HzToMidi(hz);
                    for (int p = 0; p < pitches; p++)
                    {
                        // Costs are normalised to 0..1. A pitch three semitones off the estimate
                        // costs 0.5, and six or more costs 1.
                        cost[p] = Math.Min(Math.Abs(24 + p - midi), 6.0) / 6.0;
                    }
                    break;
                }
            default:
                {
                    var peaks = MelodicPitch.PeakPick(MelodicPitch.Spectrum(frame, FftSize), FftSize, sampleRate, 40, 0.01);
                    if (peaks.Count == 0)
                    {
                        // With no peaks every pitch costs the same 2.0, which is higher than a
                        // typical fit, so the frame does not move the path.
                        Array.Fill(cost, 2.0);
                        break;
                    }
                    for (int p = 0; p < pitches; p++)
                    {
                        // Spectral cost is the two-way-mismatch error of the peaks against each
                        // semitone's nominal frequency.
                        cost[p] = MelodicPitch.TwmError(peaks, MelodicPitch.MidiToHz(24 + p));
                    }
                    break;
                }
        }
        return cost;
    }

    /// <summary>
    /// Viterbi over the cost matrix, with switching charged by how far the pitch moves. Frame
    /// independent choices are what give an octave error on a tone; persistence is what keeps a
    /// held pitch as one note instead of a string of wrong-but-close frames.
    /// </summary>
    /// <remarks>
    /// The move cost is capped at <paramref name="maxJump"/> semitones, so a long leap is not
    /// charged more than a moderate one.
    /// </remarks>
    private static int[] Viterbi(double[][] costs, double jump, int maxJump = 24)
    {
        int frames = costs.Length;
        int states = costs[0].Length;
        double[] next = (double[])costs[0].Clone();
        var back = new int[frames][];
        var row = new double[states];

        for (int f = 1; f < frames; f++)
        {
            back[f] = new int[states];
            for (int s = 0; s < states; s++)
            {
                double best = double.MaxValue;
                int from = 0;
                // The search tries every predecessor state, costing states squared per frame; with
                // 73 states that is 5329 comparisons per frame.
                for (int p = 0; p < states; p++)
                {
                    // The move cost grows linearly with the semitone distance until the cap. With
                    // jump 1.5, an octave costs 18, well above the at-most-1 per-frame cost of the
                    // autocorrelation mode, so only a sustained change pays for itself.
                    double move = jump * Math.Min(Math.Abs(p - s), maxJump);
                    if (next[p] + move < best)
                    {
                        best = next[p] + move;
                        from = p;
                    }
                }
                row[s] = best + costs[f][s];
                back[f][s] = from;
            }
            Array.Copy(row, next, states);
        }

        var path = new int[frames];
        double end = double.MaxValue;
        for (int s = 0; s < states; s++)
        {
            if (next[s] < end) { end = next[s]; path[frames - 1] = s; }
        }
        // back[0] is never read, because the trace stops at frame 1.
        for (int f = frames - 1; f > 0; f--)
        {
            path[f - 1] = back[f][path[f]];
        }
        return path;
    }

    /// <summary>
    /// Segments where the pitch holds. A pitch change hands straight across, because a sustained
    /// line does not release between notes; the minimum hold only drops slides and the final
    /// frames where a note is ending.
    /// </summary>
    private static List<(double Seconds, double Duration, int Midi)> Plateaus(int[] path, int frames, double hopSeconds, double minHold)
    {
        var segments = new List<(double, double, int)>();
        int start = 0;
        // Runs to f == frames so the final run is closed and measured like the others.
        for (int f = 1; f <= frames; f++)
        {
            if (f < frames && path[f] == path[start])
            {
                continue;
            }
            double duration = (f - start) * hopSeconds;
            if (duration >= minHold)
            {
                // State index s maps to MIDI 24 + s, matching the pitch layout in FrameCost.
                segments.Add((start * hopSeconds, duration, 24 + path[start]));
            }
            start = f;
        }
        return segments;
    }

    /// <summary>
    /// Moves each start to where the new pitch's harmonics first outweigh the previous note's, so a
    /// note does not begin while the previous one is still the louder tone.
    /// </summary>
    /// <remarks>
    /// The onset has to be supported by a run: the new pitch must outweigh the old one for
    /// <see cref="CrossoverHoldSeconds"/> of consecutive 8 ms steps, searched from up to 1.2 s
    /// before the path's boundary to a quarter second after it. A noise burst produces a steep
    /// ratio for a moment before either tone is actually there, and accepting the first step over
    /// it would place the note early. Afterwards the starts are kept at least 50 ms apart and each
    /// note runs to the next one.
    /// </remarks>
    private static void RefineStarts(float[] mono, int sampleRate, List<(double Seconds, double Duration, int Midi)> segments)
    {
        const double step = 0.008;
        // Eleven consecutive 8 ms steps, since 0.09 / 0.008 = 11.25 rounds to 11.
        int persist = Math.Max(1, (int)Math.Round(CrossoverHoldSeconds / step));

        for (int i = 1; i < segments.Count; i++)
        {
            (double seconds, double duration, int midi) = segments[i];
            (double previousSeconds, double previousDuration, int previousMidi) = segments[i - 1];

            // The search never starts within 50 ms of the previous start, and never more than 1.2
            // s before the boundary.
            double earliest = Math.Max(previousSeconds + 0.05, seconds - 1.2);
            double latest = Math.Min(seconds + 0.25, previousSeconds + previousDuration + duration);
            // A window shorter than 0.36 s leaves the start unrefined.
            if (latest - earliest < 0.36)
            {
                continue;
            }

            double higher = MelodicPitch.MidiToHz(midi);
            double lower = MelodicPitch.MidiToHz(previousMidi);
            int steps = (int)((latest - earliest) / step);
            if (steps < persist + 2)
            {
                continue;
            }

            int run = 0, runStart = -1;
            for (int k = 0; k < steps; k++)
            {
                double t = earliest + k * step;
                // The window length here is MaxGridDeviation read as seconds, 0.12 s.
                double a = HarmonicEnergy(mono, sampleRate, t, MaxGridDeviation, higher);
                double b = HarmonicEnergy(mono, sampleRate, t, MaxGridDeviation, lower);
                if (a > b)
                {
                    if (run == 0)
                    {
                        runStart = k;
                    }
                    if (++run >= persist)
                    {
                        double onset = earliest + runStart * step;
                        // Moving the start earlier lengthens the segment by the same amount, so
                        // its end stays where the path put it.
                        segments[i] = (onset, duration + (seconds - onset), midi);
                        break;
                    }
                }
                else
                {
                    run = 0;
                }
            }
        }

        // Keep the starts ordered even when two refinements disagreed over a short segment.
        for (int i = 1; i < segments.Count; i++)
        {
            // The second pass runs after every start has moved. It pushes a start that lands
            // within 50 ms of the one before it to exactly 50 ms after, then makes the previous
            // segment run up to it. The last segment keeps its own duration.
            if (segments[i].Seconds <= segments[i - 1].Seconds + 0.05)
            {
                segments[i] = (segments[i - 1].Seconds + 0.05, segments[i].Duration, segments[i].Midi);
            }
            segments[i - 1] = (
                segments[i - 1].Seconds,
                segments[i].Seconds - segments[i - 1].Seconds,
                segments[i - 1].Midi);
        }
    }

    private static double HarmonicEnergy(float[] mono, int sampleRate, double at, double winSeconds, double f0)
    {
        int start = (int)(at * sampleRate);
        int length = (int)(winSeconds * sampleRate);
        if (start < 0 || start + length > mono.Length || f0 <= 0)
        {
            return 0;
        }
        double[] spectrum = MelodicPitch.Spectrum(mono.AsSpan(start, length), 1 << 14);
        double binHz = sampleRate / (double)(1 << 14);
        double energy = 0;
        for (int k = 1; k <= 8; k++)
        {
            // Sums eight harmonics, two bins either side of each. With a 16384-point FFT at 44100
            // Hz a bin is about 2.7 Hz, so each harmonic takes about ±5.4 Hz.
            int center = (int)Math.Round(k * f0 / binHz);
            for (int b = Math.Max(0, center - 2); b <= Math.Min(spectrum.Length - 1, center + 2); b++)
            {
                energy += spectrum[b] * spectrum[b];
            }
        }
        return Math.Sqrt(energy);
    }

    private static double MeasureHeldPitch(float[] mono, int sampleRate, double start, double duration, int midi, PitchMode mode)
    {
        // Skips 50 ms, or a quarter of a short note, past the start, then reads up to 0.57 s or
        // 80% of the note. Less than 1024 samples gives 0, and the caller then uses the nominal
        // MIDI frequency.
        int offset = (int)((start + Math.Min(0.05, duration / 4)) * sampleRate);
        int count = (int)(Math.Min(0.57, duration * 0.8) * sampleRate);
        if (offset < 0 || count < 1024 || offset + count > mono.Length)
        {
            return 0;
        }
        if (mode == PitchMode.Autocorrelation)
        {
            return MelodicPitch.Yin(mono.AsSpan(offset, count), sampleRate, 40.0, 2000.0, 0.15).Item1;
        }
        var peaks = MelodicPitch.PeakPick(MelodicPitch.Spectrum(mono.AsSpan(offset, count), FftSize), FftSize, sampleRate, 40, 0.01);
        if (peaks.Count == 0)
        {
            return 0;
        }
        double midiHz = MelodicPitch.MidiToHz(midi);
        // Refines around the path's nominal pitch rather than re-estimating, so the semitone stays
        // the one Viterbi chose.
        return MelodicPitch.Refine(peaks, midiHz);
    }

    private static double Rms(float[] mono, int sampleRate, double at, double seconds)
    {
        int start = (int)(at * sampleRate);
        int count = (int)(seconds * sampleRate);
        if (start < 0 || start + count > mono.Length || count <= 0)
        {
            return 0;
        }

        double sum = 0;
        for (int i = start; i < start + count; i++)
        {
            sum += (double)mono[i] * mono[i];
        }

        return Math.Sqrt(sum / count);
    }

    /// <summary>Decompose with the default settings.</summary>
    public static Result Decompose(short[] left, short[] right, int sampleRate, double bpm)
        => Decompose(left, right, sampleRate, bpm, Settings.Default);

    public static Result Decompose(
        short[] left,
        short[] right,
        int sampleRate,
        double bpm,
        Settings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(right);

        if (left.Length == 0 || sampleRate <= 0 || bpm <= 0)
        {
            return Empty();
        }

        int frames = left.Length;
        float[] mono = new float[frames];
        for (int i = 0; i < frames; i++)
        {
            // A right channel shorter than the left is padded with the left. Dividing by 32768
            // scales to [-1, 1).
            mono[i] = ((left[i] + (i < right.Length ? right[i] : left[i])) / 2f) / 32768f;
        }

        List<Proposal> proposals = [];
        NoteReader reader = settings.Reader;

        if (reader is NoteReader.Auto or NoteReader.Attacks)
        {
            Proposal? onsets = OnsetFrontEnd(mono, sampleRate, bpm, settings);
            if (onsets is not null)
            {
                proposals.Add(onsets);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        if (reader is NoteReader.Auto or NoteReader.Pitch)
        {
            Proposal? track = HeldPitchFrontEnd(mono, sampleRate, PitchMode.Spectral, settings);
            if (track is not null)
            {
                proposals.Add(track);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        if (reader is NoteReader.Auto or NoteReader.Periodicity)
        {
            Proposal? second = HeldPitchFrontEnd(mono, sampleRate, PitchMode.Autocorrelation, settings);
            if (second is not null)
            {
                proposals.Add(second);
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        if (proposals.Count == 0)
        {
            return Empty();
        }

        // Notes without beats get them from their seconds at the given tempo.
        double beatForSeconds = 60.0 / bpm;
        foreach (Proposal p in proposals)
        {
            SetBeats(p.Notes, beatForSeconds);
        }

        // One shared tuning. Each proposal's notes give an estimate; the strongest one is applied
        // to every note, so two readers do not land on different root notes for the same line.
        double tuningCents = 0, tuningStrength = 0;
        foreach (Proposal p in proposals)
        {
            (double offset, double strength) = MelodicPitch.EstimateTuning(
                p.Notes.ConvertAll(q => q.Hz),
                p.Notes.ConvertAll(q => (double)q.Velocity));

            if (strength > tuningStrength)
            {
                tuningStrength = strength;
                tuningCents = offset;
            }
        }

        if (Math.Abs(tuningCents) > 1e-6)
        {
            foreach (Proposal p in proposals)
            {
                ApplyTuning(p.Notes, tuningCents);
            }
        }

        // One instrument for the whole line, picked from the notes of the proposal that found the
        // most of them.
        Proposal best = proposals[0];
        foreach (Proposal p in proposals)
        {
            if (p.Notes.Count > best.Notes.Count)
            {
                best = p;
            }
        }

        // The sample is chosen once, before scoring, so every proposal is measured against the
        // same sound.
        Sample? soundSource = PickSample(mono, left, right, sampleRate, best.Notes);
        if (soundSource is null)
        {
            return Empty();
        }

        // Every proposal is rebuilt on the same instrument and the one that reproduces the line
        // best wins.
        Proposal winner = proposals[0];
        double bestResidualDb = double.MaxValue;
        foreach (Proposal p in proposals)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double db = RebuildResidualDb(mono, sampleRate, p.Notes, soundSource);
            if (db < bestResidualDb)
            {
                bestResidualDb = db;
                winner = p;
            }
        }

        (Trust verdict, string reason) = Verify(mono, sampleRate, winner.Notes, winner.Name);

        return new Result
        {
            Instrument = soundSource,
            Notes = winner.Notes,
            FrontEnd = winner.Name,
            ResidualDb = bestResidualDb,
            TuningCents = tuningCents,
            Verdict = verdict,
            VerdictReason = reason,
        };
    }

    /// <summary>Picks the instrument sample for notes the caller already has.</summary>
    public static Sample? PickInstrument(short[] left, short[] right, int sampleRate, IReadOnlyList<Note> notes)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        ArgumentNullException.ThrowIfNull(notes);

        if (left.Length == 0 || sampleRate <= 0 || notes.Count == 0)
        {
            return null;
        }

        return PickSample(Mono(left, right), left, right, sampleRate, notes.ToList());
    }

    /// <summary>The MIDI pitch sounding just after <paramref name="frame"/>, or null where none is clear.</summary>
    public static int? PitchAt(short[] left, short[] right, int sampleRate, long frame)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);

        int length = (int)(0.12 * sampleRate);
        long start = Math.Max(0L, frame + (long)(0.02 * sampleRate));
        // The 120 ms window starts 20 ms after the frame. A length under 256 samples, meaning a
        // sample rate below about 2134 Hz, returns null.
        if (sampleRate <= 0 || length < 256 || start + length > left.Length)
        {
            return null;
        }

        float[] window = new float[length];
        for (int i = 0; i < length; i++)
        {
            long at = start + i;
            window[i] = ((left[at] + (at < right.Length ? right[at] : left[at])) / 2f) / 32768f;
        }

        var (hz, error) = MelodicPitch.Yin(window, sampleRate, MelodicPitch.MidiToHz(LowMidi), MelodicPitch.MidiToHz(HighMidi), 0.15);
        if (hz <= 0 || error > MaxTwm)
        {
            return null;
        }

        return (int)Math.Round(MelodicPitch.HzToMidi(hz));
    }

    /// <summary>
    /// Writes the notes against an instrument, which is how the decomposition is heard rather than
    /// believed. Repitching is moving the sample by the semitone difference; the loop is where the
    /// sample runs out seamless.
    /// </summary>
    public static (short[] Left, short[] Right) Render(IReadOnlyList<Note> notes, Sample sample, int frames, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(notes);
        ArgumentNullException.ThrowIfNull(sample);

        var left = new float[Math.Max(0, frames)];
        var right = new float[left.Length];

        foreach (Note note in notes)
        {
            // The sample's lead-in plays before the onset, shortened by the repitch.
            double ratio = Math.Pow(2.0, (note.Midi - sample.RootMidi) / 12.0);
            // The lead-in is played in source frames, so it sounds shorter when pitched up. With a
            // 352-frame lead an octave up (ratio 2), the sample starts 176 frames before the
            // onset.
            int start = (int)(note.Seconds * sampleRate) - (int)(sample.LeadFrames / ratio);
            int length = (int)(note.DurationSeconds * sampleRate);
            double position = 0;
            for (int k = 0; k < length; k++)
            {
                int at = start + k;
                if (at >= left.Length)
                {
                    break;
                }

                int index = (int)position;
                if (index >= sample.Length)
                {
                    if (sample.Loop is not { } loop || loop.End <= loop.Start)
                    {
                        break;
                    }

                    // Wraps a read past the end back into the loop body. With a loop of
                    // 1000..1500, index 1700 reads 1000 + 700 % 500 = 1200. The index is at least
                    // Length, which is at least loop.End, so the remainder is never negative.
                    index = loop.Start + (index - loop.Start) % (loop.End - loop.Start);
                }

                position += ratio;
                if (at >= 0)
                {
                    left[at] += sample.Left[index] * note.Velocity;
                    right[at] += (index < sample.Right.Length ? sample.Right[index] : sample.Left[index]) * note.Velocity;
                }
            }
        }

        var outLeft = new short[left.Length];
        var outRight = new short[left.Length];
        for (int i = 0; i < outLeft.Length; i++)
        {
            outLeft[i] = (short)Math.Clamp(left[i], short.MinValue, short.MaxValue);
            outRight[i] = (short)Math.Clamp(right[i], short.MinValue, short.MaxValue);
        }
        return (outLeft, outRight);
    }

    private static float[] Mono(short[] left, short[] right)
    {
        float[] mono = new float[left.Length];
        for (int i = 0; i < mono.Length; i++)
        {
            mono[i] = ((left[i] + (i < right.Length ? right[i] : left[i])) / 2f) / 32768f;
        }

        return mono;
    }

    private static Result Empty() => new()
    {
        Instrument = null,
        Notes = [],
        FrontEnd = "none",
        ResidualDb = 0,
        TuningCents = 0,
        Verdict = Trust.Unjudged,
        VerdictReason = "no notes found",
    };

    private static void SetBeats(List<Note> notes, double beat)
    {
        for (int i = 0; i < notes.Count; i++)
        {
            Note note = notes[i];
            if (note.Beats > 0)
            {
                continue;
            }

            notes[i] = new Note
            {
                Midi = note.Midi,
                Beats = note.Seconds / beat,
                Seconds = note.Seconds,
                DurationSeconds = note.DurationSeconds,
                Hz = note.Hz,
                Velocity = note.Velocity,
            };
        }
    }

    private static void ApplyTuning(List<Note> notes, double cents)
    {
        // Removes the detected offset. At +20 cents every frequency is multiplied by about 0.9885.
        // MIDI is recomputed afterwards, so a note near a semitone boundary can change number.
        double factor = Math.Pow(2.0, -cents / 1200.0);
        for (int i = 0; i < notes.Count; i++)
        {
            Note note = notes[i];
            double hz = note.Hz * factor;
            notes[i] = new Note
            {
                Midi = (int)Math.Round(MelodicPitch.HzToMidi(hz)),
                Beats = note.Beats,
                Seconds = note.Seconds,
                DurationSeconds = note.DurationSeconds,
                Hz = hz,
                Velocity = note.Velocity,
            };
        }
    }

    /// <summary>
    /// Chooses the one note whose recording serves best as the instrument: pure, cleanly started,
    /// long, loud enough and steady. It is cut from the channels with a short lead-in and a loop
    /// where one is found.
    /// </summary>
    private static Sample? PickSample(float[] mono, short[] left, short[] right, int sampleRate, List<Note> notes)
    {
        if (notes.Count == 0)
        {
            return null;
        }

        List<double> starts = [];
        foreach (Note note in notes)
        {
            starts.Add(note.Seconds);
        }

        starts.Sort();
        double total = mono.Length / (double)sampleRate;

        Note? best = null;
        double bestScore = double.MinValue;
        double bestRoom = 0;
        foreach (Note note in notes)
        {
            // The room runs to the next start, so the sample holds one note only.
            double room = total - note.Seconds;
            foreach (double start in starts)
            {
                // Starts within 20 ms of this note are treated as the same note, so a double read
                // does not shrink the room.
                if (start > note.Seconds + 0.02)
                {
                    room = Math.Min(room, start - note.Seconds);
                    break;
                }
            }

            // The room is capped at 6 s, and anything below MinSampleSeconds is skipped.
            room = Math.Min(room, 6.0);
            if (room < MinSampleSeconds)
            {
                continue;
            }

            int from = (int)(note.Seconds * sampleRate);
            int length = (int)(room * sampleRate);
            if (from < 0 || from + length > mono.Length || length < 512)
            {
                continue;
            }

            double purity = Purity(mono, sampleRate, note.Seconds, room, note.Hz);
            double steadiness = Steadiness(mono, sampleRate, note.Seconds, room, note.Hz);
            double level = Rms(mono, sampleRate, note.Seconds, Math.Min(0.2, room));
            double before = note.Seconds > 0.1 ? Rms(mono, sampleRate, note.Seconds - 0.1, 0.1) : 0;
            // Clean is 1 when the 100 ms before the note is silent, and 0 when it is as loud as
            // the note itself.
            double clean = level > 0 ? Math.Clamp(1.0 - before / level, 0.0, 1.0) : 0;
            // The score runs to at most 8. Purity, clean start and length count double; length
            // reaches full at 2 s of room and level at an RMS of 0.125.
            double score = 2 * purity + 2 * clean + 2 * Math.Min(1.0, room / 2) + Math.Min(1.0, level * 8) + steadiness;
            if (score > bestScore)
            {
                bestScore = score;
                best = note;
                bestRoom = room;
            }
        }

        if (best is null)
        {
            return null;
        }

        int lead = (int)(SampleLeadSeconds * sampleRate);
        int first = Math.Max(0, (int)(best.Seconds * sampleRate) - lead);
        // The lead is shorter than SampleLeadSeconds when the note starts within 8 ms of the
        // recording's start.
        int leadFrames = (int)(best.Seconds * sampleRate) - first;
        // The cut holds the room plus the lead-in, limited by what remains of the left channel.
        int count = Math.Min((int)(bestRoom * sampleRate) + lead, left.Length - first);
        if (count < 512)
        {
            return null;
        }

        short[] sampleLeft = new short[count];
        short[] sampleRight = new short[count];
        for (int i = 0; i < count; i++)
        {
            sampleLeft[i] = left[first + i];
            sampleRight[i] = first + i < right.Length ? right[first + i] : left[first + i];
        }

        return new Sample
        {
            Left = sampleLeft,
            Right = sampleRight,
            RootMidi = best.Midi,
            RootHz = best.Hz,
            LeadFrames = leadFrames,
            Loop = FindLoop(sampleLeft, sampleRate, best.Hz),
        };
    }

    /// <summary>Share of the spectral energy that lies on the first sixteen harmonics of f0.</summary>
    private static double Purity(float[] mono, int sampleRate, double at, double room, double f0)
    {
        int start = (int)(at * sampleRate);
        int length = (int)(Math.Min(MinSampleSeconds, room) * sampleRate);
        if (start < 0 || length < 512 || start + length > mono.Length || f0 <= 0)
        {
            return 0;
        }

        double[] spectrum = MelodicPitch.Spectrum(mono.AsSpan(start, length), 1 << 14);
        double binHz = sampleRate / (double)(1 << 14);
        double harmonic = 0;
        double total = 0;
        for (int k = 0; k < spectrum.Length; k++)
        {
            double power = spectrum[k] * spectrum[k];
            total += power;
            double hz = k * binHz;
            if (hz <= 0)
            {
                continue;
            }

            double n = Math.Round(hz / f0);
            // A bin counts as harmonic within 3.2% of the harmonic frequency, about ±55 cents, up
            // to the sixteenth harmonic.
            if (n >= 1 && n <= 16 && Math.Abs(hz - n * f0) <= n * f0 * 0.032)
            {
                harmonic += power;
            }
        }

        return total > 0 ? harmonic / total : 0;
    }

    /// <summary>How little the pitch wanders over the note: 1 when steady, 0 at a semitone of spread.</summary>
    private static double Steadiness(float[] mono, int sampleRate, double at, double room, double f0)
    {
        if (f0 <= 0)
        {
            return 0;
        }

        // Up to eight 60 ms windows, 80 ms apart. Windows where YIN finds nothing are skipped, and
        // fewer than two readings gives 0.
        int windows = (int)Math.Min(8.0, room / 0.08);
        if (windows < 2)
        {
            return 0;
        }

        double sum = 0;
        double sumSquares = 0;
        int count = 0;
        for (int w = 0; w < windows; w++)
        {
            int start = (int)((at + w * 0.08) * sampleRate);
            int length = (int)(0.06 * sampleRate);
            if (start + length > mono.Length)
            {
                break;
            }

            double hz = MelodicPitch.Yin(mono.AsSpan(start, length), sampleRate, 40.0, 2000.0, 0.15).Item1;
            if (hz <= 0)
            {
                continue;
            }

            double cents = 1200.0 * Math.Log2(hz / f0);
            sum += cents;
            sumSquares += cents * cents;
            count++;
        }

        if (count < 2)
        {
            return 0;
        }

        double mean = sum / count;
        double spread = Math.Sqrt(Math.Max(0.0, sumSquares / count - mean * mean));
        // A spread of 50 cents gives 0.5.
        return Math.Clamp(1.0 - spread / 100.0, 0.0, 1.0);
    }

    /// <summary>
    /// A loop a whole number of periods long, starting after the attack, kept only where its body
    /// correlates with the stretch that follows it well enough to repeat seamlessly.
    /// </summary>
    private static (int Start, int End)? FindLoop(short[] sample, int sampleRate, double f0)
    {
        if (f0 <= 0 || sample.Length < sampleRate / 4)
        {
            return null;
        }

        double period = sampleRate / f0;
        // Under eight samples per period, above sampleRate / 8, no loop is tried.
        if (period < 8)
        {
            return null;
        }

        // The loop starts at 150 ms, or at 35% of a short sample, which keeps the attack out of
        // the repeating body.
        int start = (int)Math.Min(sample.Length * 0.35, 0.15 * sampleRate);
        int end = -1;
        double bestCorrelation = MinLoopCorrelation;
        // Tries 40 down to 6 periods. The body and the stretch after it must both fit. A strictly
        // greater correlation is needed to replace the best, so among equals the longer loop wins,
        // and nothing below 0.8 is kept.
        for (int periods = 40; periods >= 6; periods--)
        {
            int length = (int)Math.Round(periods * period);
            if (length < 256 || start + 2 * length > sample.Length)
            {
                continue;
            }

            double cross = 0;
            double firstPower = 0;
            double secondPower = 0;
            for (int i = 0; i < length; i++)
            {
                double a = sample[start + i];
                double b = sample[start + length + i];
                cross += a * b;
                firstPower += a * a;
                secondPower += b * b;
            }

            double correlation = firstPower > 0 && secondPower > 0 ? cross / Math.Sqrt(firstPower * secondPower) : 0;
            if (correlation > bestCorrelation)
            {
                bestCorrelation = correlation;
                end = start + length;
            }
        }

        if (end <= start)
        {
            return null;
        }

        return (start, end);
    }

    /// <summary>
    /// How far the notes rendered on the sample fall from the recording, in dB, at the best small
    /// time shift: a coarse search over ±60 ms, then a millisecond search around the best shift.
    /// </summary>
    private static double RebuildResidualDb(float[] mono, int sampleRate, List<Note> notes, Sample sample)
    {
        double best = double.MaxValue;
        for (double shift = -0.06; shift <= 0.06; shift += 0.008)
        {
            best = Math.Min(best, RebuildAt(mono, sampleRate, notes, sample, shift));
        }

        double bestShift = 0;
        // Recomputes the coarse grid to find which shift produced the minimum. The first match
        // wins when several shifts tie.
        for (double shift = -0.06; shift <= 0.06; shift += 0.008)
        {
            if (Math.Abs(RebuildAt(mono, sampleRate, notes, sample, shift) - best) < 1e-9)
            {
                bestShift = shift;
                break;
            }
        }

        // Refines to 1 ms steps within ±8 ms of the coarse best, which is one coarse step either
        // side.
        for (double shift = bestShift - 0.008; shift <= bestShift + 0.008; shift += 0.001)
        {
            best = Math.Min(best, RebuildAt(mono, sampleRate, notes, sample, shift));
        }

        return best;
    }

    private static double RebuildAt(float[] mono, int sampleRate, List<Note> notes, Sample sample, double shiftSeconds)
    {
        float[] rebuilt = new float[mono.Length];
        int shift = (int)(shiftSeconds * sampleRate);
        foreach (Note note in notes)
        {
            double ratio = Math.Pow(2.0, (note.Midi - sample.RootMidi) / 12.0);
            // Must place notes exactly as Render does, including the repitched lead-in, or the
            // residual would not describe what Render produces.
            int start = (int)(note.Seconds * sampleRate) - (int)(sample.LeadFrames / ratio) + shift;
            int length = (int)(note.DurationSeconds * sampleRate);
            double position = 0;
            for (int k = 0; k < length; k++)
            {
                int at = start + k;
                if (at >= rebuilt.Length)
                {
                    break;
                }

                int index = (int)position;
                if (index >= sample.Length)
                {
                    if (sample.Loop is not { } loop || loop.End <= loop.Start)
                    {
                        break;
                    }

                    index = loop.Start + (index - loop.Start) % (loop.End - loop.Start);
                }

                if (at >= 0)
                {
                    // Only the left channel is compared, scaled to the same ±1 range as mono.
                    rebuilt[at] += sample.Left[index] / 32768f * note.Velocity;
                }

                position += ratio;
            }
        }

        return SpectralDistanceDb(mono, rebuilt);
    }

    private static double SpectralDistanceDb(float[] original, float[] rebuilt)
    {
        // Too short or silent input scores 0 dB, which is no better than rebuilding nothing.
        if (original.Length < 2048)
        {
            return 0;
        }

        double signal = 0;
        double residual = 0;
        for (int start = 0; start + 1024 <= original.Length; start += 512)
        {
            double[] a = MelodicPitch.Spectrum(original.AsSpan(start, 1024), 2048);
            double[] b = MelodicPitch.Spectrum(rebuilt.AsSpan(start, 1024), 2048);
            for (int k = 0; k < a.Length; k++)
            {
                signal += a[k] * a[k];
                double difference = a[k] - b[k];
                residual += difference * difference;
            }
        }

        if (signal <= 0)
        {
            return 0;
        }

        // Residual energy relative to the recording across 1024-sample frames at a 512 hop. 0 dB
        // means the error is as large as the signal, and a perfect rebuild bottoms out at -120 dB
        // from the 1e-12 floor.
        return 10.0 * Math.Log10(residual / signal + 1e-12);
    }

    /// <summary>
    /// Checks each note that sounds alone against the other pitch front end: the spectral estimate
    /// where autocorrelation won, YIN otherwise. Octave differences are folded out, and the result is
    /// Suspect when too many notes disagree by more than <see cref="BadCents"/>.
    /// </summary>
    private static (Trust Verdict, string Reason) Verify(float[] mono, int sampleRate, List<Note> notes, string winner)
    {
        // The check must differ from the reader that won, and this string comparison is the only
        // link to it. The name "autocorrelation" is set in HeldPitchFrontEnd, so renaming that
        // proposal silently switches the check for the autocorrelation reader from spectral to
        // YIN.
        bool spectralCheck = winner == "autocorrelation";
        List<double> errors = [];
        foreach (Note note in notes)
        {
            bool overlapped = false;
            foreach (Note other in notes)
            {
                // A note counts as alone unless another note overlaps it by more than 50 ms at
                // both ends. Ringing tails and crossfades therefore do not exclude it.
                if (!ReferenceEquals(other, note)
                    && other.Seconds < note.Seconds + note.DurationSeconds - 0.05
                    && other.Seconds + other.DurationSeconds > note.Seconds + 0.05)
                {
                    overlapped = true;
                    break;
                }
            }

            if (overlapped || note.Hz <= 0)
            {
                continue;
            }

            // Skips the first 30 ms of attack and reads between 0.25 s and 0.9 s of the note.
            // Anything shorter than 2048 samples is left unchecked.
            int start = (int)((note.Seconds + 0.03) * sampleRate);
            int length = (int)(Math.Clamp(note.DurationSeconds, MinSampleSeconds, 0.9) * sampleRate);
            if (start < 0 || length < 2048 || start + length > mono.Length)
            {
                continue;
            }

            double hz;
            if (spectralCheck)
            {
                List<MelodicPitch.Peak> peaks = MelodicPitch.PeakPick(MelodicPitch.Spectrum(mono.AsSpan(start, length), FftSize), FftSize, sampleRate, 40, 0.01);
                hz = peaks.Count > 0 ? MelodicPitch.Estimate(peaks, MelodicPitch.MidiToHz(LowMidi), MelodicPitch.MidiToHz(HighMidi)) : 0;
            }
            else
            {
                hz = MelodicPitch.Yin(mono.AsSpan(start, length), sampleRate, 40.0, 2000.0, 0.15).Item1;
            }

            if (hz <= 0)
            {
                continue;
            }

            double cents = 1200.0 * Math.Log2(hz / note.Hz);
            // Folds the difference to within half an octave of zero, so octave errors do not count
            // as disagreement. 1190 cents becomes -10, and 650 becomes -550.
            cents -= 1200.0 * Math.Round(cents / 1200.0);
            errors.Add(Math.Abs(cents));
        }

        if (errors.Count < MinCheckable)
        {
            return (Trust.Unjudged, "too few notes stand alone for an independent check (polyphonic or too dense)");
        }

        int bad = 0;
        foreach (double error in errors)
        {
            if (error > BadCents)
            {
                bad++;
            }
        }

        double fraction = bad / (double)errors.Count;
        string against = spectralCheck ? "spectral" : "autocorrelation";
        string reason = $"{errors.Count} notes checked against {against}, {fraction * 100.0:F0}% disagree by more than {BadCents:F0} cents";
        // Needs at least MinCheckable isolated notes. Suspect only when more than 35% of them miss
        // by over 50 cents, so 2 bad out of 5 (40%) is Suspect and 1 out of 5 is Ok.
        return (fraction > SuspectFraction ? Trust.Suspect : Trust.Ok, reason);
    }
}
