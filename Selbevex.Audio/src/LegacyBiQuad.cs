namespace Selbevex.Audio;

/// <summary>
/// The legacy channel strip's resonant low or high pass: a second-order (RBJ cookbook) biquad in
/// direct form I, in double precision. Setting <see cref="Frequency"/> or <see cref="Q"/>
/// recomputes the coefficients and keeps the state, so a moving cutoff does not click.
/// </summary>
public sealed class LegacyBiQuad
{
    public enum Kind { Lowpass, Highpass }

    private readonly Kind _kind;
    private readonly int _sampleRate;
    private double _frequency;
    private double _q = 0.7071067811865476;
    private double _b0, _b1, _b2, _a1, _a2;
    private double _x1, _x2, _y1, _y2;

    public LegacyBiQuad(Kind kind, int sampleRate, double hz)
    {
        _kind = kind;
        _sampleRate = sampleRate;
        _frequency = hz;
        Design();
    }

    /// <summary>The cutoff in Hz. Designs keep it between 1 Hz and just under Nyquist.</summary>
    public double Frequency
    {
        get => _frequency;
        set { _frequency = value; Design(); }
    }

    /// <summary>The resonance; 1/√2 (no peak) until set.</summary>
    public double Q
    {
        get => _q;
        set { _q = value; Design(); }
    }

    public float Process(float input)
    {
        double x = input;
        double y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
        _x2 = _x1; _x1 = x;
        _y2 = _y1; _y1 = y;
        return (float)y;
    }

    /// <summary>Clears the state and sets the cutoff to <paramref name="hz"/>.</summary>
    public void Reset(double hz)
    {
        _x1 = _x2 = _y1 = _y2 = 0;
        Frequency = hz;
    }

    private void Design()
    {
        double hz = Math.Clamp(_frequency, 1.0, _sampleRate * 0.499);
        double w = 2.0 * Math.PI * hz / _sampleRate;
        double cos = Math.Cos(w);
        double alpha = Math.Sin(w) / (2.0 * Math.Max(_q, 0.01));
        double a0 = 1.0 + alpha;
        // Low pass: b = (1 - cos)/2, 1 - cos, (1 - cos)/2; high pass: (1 + cos)/2, -(1 + cos), (1 + cos)/2.
        double b1 = _kind == Kind.Lowpass ? 1.0 - cos : -(1.0 + cos);
        _b0 = Math.Abs(b1) / 2.0 / a0;
        _b1 = b1 / a0;
        _b2 = _b0;
        _a1 = -2.0 * cos / a0;
        _a2 = (1.0 - alpha) / a0;
    }
}
