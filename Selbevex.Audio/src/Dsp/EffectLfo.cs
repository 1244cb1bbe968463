namespace Selbevex.Audio.Dsp;

/// <summary>
/// The sweep oscillator of a modulation effect, as a phase in turns (0..1). Free running it
/// accumulates a step per sample; tempo locked it takes its phase from the song position, so a
/// seek or a loop lands on the right point of the cycle.
/// </summary>
public struct EffectLfo
{
    private readonly int _sampleRate;
    private double _phase;

    public EffectLfo(int sampleRate)
    {
        _sampleRate = sampleRate;
        _phase = 0;
    }

    /// <summary>The current phase in turns, 0 inclusive to 1 exclusive.</summary>
    public readonly double Phase => _phase;

    public void Reset() => _phase = 0;

    /// <summary>Returns the phase for this sample, then advances it by <paramref name="step"/> turns.</summary>
    public double StepFree(double step)
    {
        double now = _phase;
        double next = now + step;
        // Frac keeps the phase in range for any step, including steps of a turn or more.
        _phase = next - Math.Floor(next);
        return now;
    }

    /// <summary>
    /// Returns the song's phase for this sample and leaves the phase one <paramref name="step"/>
    /// past it, as <see cref="StepFree"/> does, so a switch to free running continues without a
    /// jump.
    /// </summary>
    public double StepLocked(double step, double songPhase)
    {
        double next = songPhase + step;
        _phase = next - Math.Floor(next);
        return songPhase;
    }

    /// <summary>
    /// Frames in one cycle of a tempo division: <paramref name="division"/> is an index into
    /// <see cref="TempoDivision.Standard"/>, and a beat lasts <paramref name="framesPerBeat"/>.
    /// </summary>
    public static double CycleFrames(float division, double framesPerBeat)
        => TempoDivision.FromIndex(division).Beats * framesPerBeat;

    /// <summary>The phase in turns of a cycle <paramref name="cycleFrames"/> long at a song frame; 0 for a cycle that is not positive.</summary>
    public static double SongPhase(long frame, double cycleFrames)
    {
        if (!(cycleFrames > 0)) return 0;
        double turns = frame / cycleFrames;
        return turns - Math.Floor(turns);
    }
}
