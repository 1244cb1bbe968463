namespace Selbevex.Audio;

/// <summary>
/// Device and UI contract for fx.loudness: the BS.1770/R128 measurements, forwarded to a
/// <see cref="LoudnessMeter"/>. The state never adds anything to the signal it passes through.
/// </summary>
public sealed class LoudnessState : IMeterSource
{
    // Meter identifiers, matching Descriptor.Meters.
    public const string MeterMomentary    = "momentary";
    public const string MeterShortTerm    = "shortTerm";
    public const string MeterIntegrated   = "integrated";
    public const string MeterTruePeak     = "truePeak";
    public const string MeterRange        = "range";
    public const string MeterMaxMomentary = "maxMomentary";
    public const string MeterMaxShortTerm = "maxShortTerm";

    private readonly LoudnessMeter _meter;

    public LoudnessState(int sampleRate) => _meter = new LoudnessMeter(sampleRate);

    /// <summary>The underlying meter, for hosts that want its extra statistics directly.</summary>
    public LoudnessMeter Meter => _meter;

    public bool TryReadMeter(string meterId, out float value)
    {
        switch (meterId)
        {
            case MeterMomentary:    value = _meter.MomentaryLufs;    return true;
            case MeterShortTerm:    value = _meter.ShortTermLufs;    return true;
            case MeterIntegrated:   value = _meter.IntegratedLufs;   return true;
            case MeterTruePeak:     value = _meter.TruePeakDb;       return true;
            case MeterRange:        value = _meter.LoudnessRangeLu;  return true;
            case MeterMaxMomentary: value = _meter.MaxMomentaryLufs; return true;
            case MeterMaxShortTerm: value = _meter.MaxShortTermLufs; return true;
            default: value = 0f; return false;
        }
    }

    public void Reset() => _meter.Reset();

    /// <summary>
    /// Measures <paramref name="count"/> frames and passes the audio through untouched. When the
    /// host points the output at the input buffers no copy is made.
    /// </summary>
    public void Render(float[] inL, float[] inR, int count, float[] outL, float[] outR)
    {
        // AsSpan throws if count exceeds either input array. Measurement happens before the copy,
        // so shared in/out buffers are read before anything writes to them.
        _meter.Process(inL.AsSpan(0, count), inR.AsSpan(0, count));
        // Copying is skipped when the output is the input array itself, which is already a
        // pass-through.
        if (!ReferenceEquals(inL, outL)) Array.Copy(inL, outL, count);
        if (!ReferenceEquals(inR, outR)) Array.Copy(inR, outR, count);
    }
}
