/*
 * Runs tempo detection in deadline-limited slices. Step builds the spectral-flux envelope, then
 * picks onsets and scores bar grids in one go, and either settles on a loop result or moves on to
 * the free-tempo scan. stage records progress, while EnvelopeBuilder and FreeScan keep their own
 * positions, so a later Step continues where the previous one stopped. Result stays None until a
 * decision is reached, and Analysis fills in as the stages finish.
 */
using System.Diagnostics;

namespace Selbevex.Core;

/// <summary>
/// The sample detector as a steppable computation: preparing the signal, finding the onsets,
/// scoring the grids, and the free-tempo pass.
/// </summary>
public sealed class SampleTempoJob
{
    readonly SampleTempoDetector.EnvelopeBuilder? envelope;

    readonly double? preferBpm;

    readonly bool analyseOnly;

    // 0 prepare, 1 free pass, 2 done.
    int stage;

    SampleTempoDetector.FreeScan? free;

    public SampleTempoJob(
        ReadOnlySpan<float> mono,
        int sampleRate,
        long totalFrames = 0,
        double? preferBpm = null)
        : this(mono, sampleRate, totalFrames, preferBpm, false)
    {
    }

    SampleTempoJob(
        ReadOnlySpan<float> mono,
        int sampleRate,
        long totalFrames,
        double? preferBpm,
        bool analyseOnly)
    {
        this.preferBpm = preferBpm;
        this.analyseOnly = analyseOnly;
        // Seconds uses the larger of totalFrames and the buffer length, although only the buffer's
        // samples are analysed.
        var frames = Math.Max(totalFrames, mono.Length);
        Analysis = new TempoAnalysis
        {
            Seconds = sampleRate > 0 ? frames / (double)sampleRate : 0.0,
        };
        // No sample rate, or under a quarter second of audio: the job is done at once, with Result
        // None and no envelope.
        if (sampleRate <= 0 || mono.Length < sampleRate / 4)
        {
            stage = 2;
            return;
        }

        envelope = new SampleTempoDetector.EnvelopeBuilder(mono, sampleRate);
    }

    internal static SampleTempoJob ForAnalysis(
        ReadOnlySpan<float> mono,
        int sampleRate,
        long totalFrames)
        => new(mono, sampleRate, totalFrames, null, true);

    public SampleTempoResult Result { get; private set; } = SampleTempoResult.None;

    /// <summary>True after <see cref="Step"/> returns true.</summary>
    public bool IsDone => stage == 2;

    public TempoAnalysis Analysis { get; }

    /// <summary>Runs until done or <paramref name="budgetMs"/> is spent; true when done.</summary>
    public bool Step(double budgetMs)
    {
        // The budget becomes an absolute Stopwatch tick deadline, and an infinite budget never
        // expires.
        var deadline = double.IsPositiveInfinity(budgetMs)
            ? long.MaxValue
            : Stopwatch.GetTimestamp() + (long)(Math.Max(0.0, budgetMs)
                * Stopwatch.Frequency / 1000.0);
        if (stage == 0)
        {
            if (!envelope!.Step(deadline))
            {
                return false;
            }

            // Onset picking and grid scoring are not sliced, so this part may run past the
            // deadline.
            var env = envelope.Finish(out var frameRate, out var frameOffset);
            SampleTempoDetector.Onsets(Analysis, env, frameRate, frameOffset);
            if (analyseOnly)
            {
                stage = 2;
                return true;
            }

            if (SampleTempoDetector.TryDecideLoop(Analysis, preferBpm, out var loop))
            {
                Result = loop;
                stage = 2;
                return true;
            }

            free = new SampleTempoDetector.FreeScan(Analysis.Onsets, Analysis.Seconds);
            stage = 1;
        }

        if (stage == 1)
        {
            // free is set whenever stage is 1, because stage 1 is entered only after creating it.
            if (!free!.Step(deadline))
            {
                return false;
            }

            free.Finish(Analysis);
            Result = SampleTempoDetector.DecideFree(Analysis, preferBpm);
            stage = 2;
        }

        return true;
    }
}
