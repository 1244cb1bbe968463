using MF = System.MathF;

namespace Selbevex.Audio;

/// <summary>
/// One delay line of the plate, read a given number of frames behind its write position
/// with linear interpolation.
/// </summary>
internal sealed class PlateLine
{
    private readonly float[] _ring;
    private int _write;

    public PlateLine(int capacity) => _ring = new float[Math.Max(4, capacity)];

    public void Clear()
    {
        Array.Clear(_ring);
        _write = 0;
    }

    /// <summary>A read <paramref name="d"/> frames behind the next write, linearly
    /// interpolated. At an integer <paramref name="d"/> this is the written sample
    /// itself.</summary>
    public float Tap(float d)
    {
        int n = _ring.Length;
        // d is meant to be no larger than the ring length. A larger d still wraps, because of the
        // loop below.
        float position = _write - d;
        while (position < 0) position += n;
        int i = (int)position;
        if (i >= n) i -= n;                 // float rounding can hand back exactly `n`
        // The neighbour wraps to index 0 at the end of the ring, so interpolation across the seam
        // reads the correct sample.
        int j = i + 1 >= n ? 0 : i + 1;
        float frac = position - MF.Floor(position);
        return _ring[i] + (_ring[j] - _ring[i]) * frac;
    }

    public void Push(float v)
    {
        _ring[_write] = v;
        if (++_write >= _ring.Length) _write = 0;
    }
}

/// <summary>Schroeder allpass over one <see cref="PlateLine"/>, with an arbitrary
/// (possibly modulated) delay for the plate's diffusers.</summary>
internal sealed class PlateAllpass
{
    private readonly PlateLine _line;
    public PlateAllpass(int capacity) => _line = new PlateLine(capacity);
    public void Clear() => _line.Clear();
    public float Tap(float d) => _line.Tap(d);
    public PlateLine Line => _line;

    /// <summary>v = x - g*d, where d is the delayed node; pushes v (flushed) and returns
    /// g*v + d.</summary>
    public float Process(float x, float g, float delay)
    {
        float delayed = _line.Tap(delay);
        float newNode = x - g * delayed;
        // The delayed node is read before the push, so a delay of 0 reads the oldest slot rather
        // than the value just written.
        _line.Push(DenormalGuard.Flush(newNode));
        return g * newNode + delayed;
    }
}

/// <summary>`fx.plate`'s one-pole low-pass: `open` 1 passes the input straight through,
/// `open` 0 holds the stored value.</summary>
internal struct PlateOnePole
{
    private float _store;

    public void Clear() => _store = 0f;

    public float Process(float x, float open)
    {
        // `open` works as 1 minus a feedback coefficient. For example, 0.5 moves half of the way
        // to x on each sample.
        _store = DenormalGuard.Flush(x + (_store - x) * (1f - open));
        return _store;
    }
}

/// <summary>
/// Runtime state of one <c>fx.plate</c>: Dattorro's tank at the module's reference geometry,
/// scaled by <c>size</c> and the sample rate. The input is pre-delayed, band limited
/// (<c>bandwidth</c>), high passed (<c>lowcut</c>) and run through four input diffusers (set by
/// <c>diffusion</c>) into a figure-eight of two modulated allpass, delay, damping, allpass, delay
/// halves that lose <see cref="PlateModule.PerPassGain"/> per stage; each side is read from
/// seven taps across both halves, then spread by <c>width</c> and blended by <c>mix</c>.
/// </summary>
internal sealed class PlateState
{
    private static readonly float[] InputDiffusers = [142f, 107f, 379f, 277f];
    private static readonly float[] InputCoefficients = [0.75f, 0.75f, 0.625f, 0.625f];
    // Per half: modulated allpass, delay, allpass, delay (reference samples).
    private static readonly float[][] Tank = [[672f, 4453f, 1800f, 3720f], [908f, 4217f, 2656f, 3163f]];
    // Output taps: (half, stage, reference offset, sign); stage 1 and 3 are delays, 2 the second allpass.
    private static readonly (int Half, int Stage, float At, float Sign)[][] Taps =
    [
        [(1, 1, 266f, 1f), (1, 1, 2974f, 1f), (1, 2, 1913f, -1f), (1, 3, 1996f, 1f), (0, 1, 1990f, -1f), (0, 2, 187f, -1f), (0, 3, 1066f, -1f)],
        [(0, 1, 353f, 1f), (0, 1, 3627f, 1f), (0, 2, 1228f, -1f), (0, 3, 2673f, 1f), (1, 1, 2111f, -1f), (1, 2, 335f, -1f), (1, 3, 121f, -1f)],
    ];
    private const float ModExcursion = 16f;

    private readonly int _sampleRate;
    private readonly float _scale;
    private readonly PlateLine _preDelay;
    private readonly PlateAllpass[] _diffusers = new PlateAllpass[4];
    private readonly PlateAllpass[] _tankAllpass = new PlateAllpass[4];
    private readonly PlateLine[] _tankDelay = new PlateLine[4];
    private PlateOnePole _bandwidth, _damp0, _damp1;
    private float _lowCutState, _feed0, _feed1;
    private double _modPhase;

    public PlateState(int sampleRate)
    {
        _sampleRate = sampleRate;
        _scale = sampleRate / PlateModule.ReferenceRate;
        int Capacity(float reference) => (int)(reference * PlateModule.MaxSize * _scale) + (int)(ModExcursion * PlateModule.MaxSize * _scale) + 8;
        _preDelay = new PlateLine((int)(0.5f * sampleRate) + 8);
        for (var i = 0; i < 4; i++) _diffusers[i] = new PlateAllpass(Capacity(InputDiffusers[i]));
        for (var half = 0; half < 2; half++)
        {
            _tankAllpass[half * 2] = new PlateAllpass(Capacity(Tank[half][0]));
            _tankDelay[half * 2] = new PlateLine(Capacity(Tank[half][1]));
            _tankAllpass[half * 2 + 1] = new PlateAllpass(Capacity(Tank[half][2]));
            _tankDelay[half * 2 + 1] = new PlateLine(Capacity(Tank[half][3]));
        }
    }

    public void Reset()
    {
        _preDelay.Clear();
        foreach (var a in _diffusers) a.Clear();
        foreach (var a in _tankAllpass) a.Clear();
        foreach (var d in _tankDelay) d.Clear();
        _bandwidth.Clear(); _damp0.Clear(); _damp1.Clear();
        _lowCutState = _feed0 = _feed1 = 0f;
        _modPhase = 0;
    }

    public void Render(float predelay, float bandwidth, float lowCut, float diffusion, float size, float decay, float damping,
        float modDepth, float modRate, float width, float mix, float[] inL, float[] inR, int n, float[] outL, float[] outR)
    {
        size = Math.Clamp(size, 0.05f, PlateModule.MaxSize);
        var stretch = size * _scale;
        var gain = PlateModule.PerPassGain(decay, size);
        var open = 1f - Math.Clamp(damping, 0f, 1f) * Math.Clamp(damping, 0f, 1f);
        var band = Math.Clamp(bandwidth, 0.05f, 1f);
        var lowCutCoefficient = 1f - MathF.Exp(-2f * MathF.PI * Math.Clamp(lowCut, 20f, 1000f) / _sampleRate);
        var diffuse = Math.Clamp(diffusion, 0f, 1f);
        var delay = Math.Clamp(predelay, 0f, 0.5f) * _sampleRate;
        var excursion = Math.Clamp(modDepth, 0f, 1f) * ModExcursion * stretch;
        var step = Math.Clamp(modRate, 0.05f, 4f) / _sampleRate;
        var wet = Math.Clamp(mix, 0f, 1f);
        var spread = Math.Clamp(width, 0f, 1f);
        for (var i = 0; i < n; i++)
        {
            _preDelay.Push((inL[i] + inR[i]) * 0.5f);
            var x = _preDelay.Tap(Math.Max(1f, delay));
            x = _bandwidth.Process(x, band);
            _lowCutState += (x - _lowCutState) * lowCutCoefficient;
            x -= _lowCutState;
            for (var d = 0; d < 4; d++) x = _diffusers[d].Process(x, InputCoefficients[d] * diffuse, InputDiffusers[d] * stretch);
            var swing = (float)Math.Sin(2.0 * Math.PI * _modPhase) * excursion;
            _modPhase += step;
            if (_modPhase >= 1.0) _modPhase -= 1.0;
            // Each half takes the diffused input plus the other half's last output.
            var a = _tankAllpass[0].Process(x + _feed1, -0.7f * diffuse, Tank[0][0] * stretch + swing);
            _tankDelay[0].Push(a);
            var b = _damp0.Process(_tankDelay[0].Tap(Tank[0][1] * stretch), open) * gain;
            b = _tankAllpass[1].Process(b, 0.5f * diffuse, Tank[0][2] * stretch);
            _tankDelay[1].Push(b);
            var c = _tankAllpass[2].Process(x + _feed0, -0.7f * diffuse, Tank[1][0] * stretch - swing);
            _tankDelay[2].Push(c);
            var e = _damp1.Process(_tankDelay[2].Tap(Tank[1][1] * stretch), open) * gain;
            e = _tankAllpass[3].Process(e, 0.5f * diffuse, Tank[1][2] * stretch);
            _tankDelay[3].Push(e);
            _feed0 = DenormalGuard.Flush(_tankDelay[1].Tap(Tank[0][3] * stretch) * gain);
            _feed1 = DenormalGuard.Flush(_tankDelay[3].Tap(Tank[1][3] * stretch) * gain);
            var left = Read(Taps[0], stretch) * PlateModule.OutputTrim;
            var right = Read(Taps[1], stretch) * PlateModule.OutputTrim;
            var mid = (left + right) * 0.5f;
            var side = (left - right) * 0.5f * spread;
            outL[i] = inL[i] + (mid + side - inL[i]) * wet;
            outR[i] = inR[i] + (mid - side - inR[i]) * wet;
        }
    }

    private float Read((int Half, int Stage, float At, float Sign)[] taps, float stretch)
    {
        float sum = 0f;
        foreach (var (half, stage, at, sign) in taps)
        {
            var reading = stage switch
            {
                1 => _tankDelay[half * 2].Tap(at * stretch),
                3 => _tankDelay[half * 2 + 1].Tap(at * stretch),
                _ => _tankAllpass[half * 2 + 1].Tap(at * stretch),
            };
            sum += sign * reading;
        }
        return sum;
    }
}
