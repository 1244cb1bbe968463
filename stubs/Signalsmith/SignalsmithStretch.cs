// Stand-in for the Signalsmith Stretch library (a third-party C++ time-stretch and pitch-shift
// library that no package registry serves). Only the members the Signalsmith callers use, doing
// the same job: a phase vocoder that reads its input at one rate and writes its output at another,
// transposing by moving each bin's energy and frequency up or down the spectrum.

namespace Selbevex.Core.Players;

/// <summary>
/// A phase-vocoder stretcher. <see cref="Exact"/> turns a whole input into an output of exactly the
/// asked length; <see cref="Process"/> streams blocks, its output <see cref="InputLatency"/> plus
/// <see cref="OutputLatency"/> frames behind its input.
/// </summary>
public sealed class SignalsmithStretch
{
    private int _channels, _n, _hop, _bins;
    private float _transpose = 1f;
    private float[] _window = [];
    private float[] _re = [], _im = [], _mag = [], _freq = [], _newMag = [], _newFreq = [];
    private float[][] _prevPhase = [], _synPhase = [];
    private bool[] _havePrev = [];
    private double[] _prevCentre = [];

    // Streaming state: the input and output rings, addressed by absolute frame.
    private float[][] _inRing = [], _outRing = [];
    private long _inWritten, _outRead, _nextY;
    private double _nextA;

    /// <param name="seed">The library seeds its phase randomisation with it; this stand-in takes
    /// its first phases from the first frame instead, so renders are repeatable whatever it is.</param>
    public SignalsmithStretch(uint seed) { }

    /// <summary>The default preset: a block of about 0.12 s (the largest power of two within it), a quarter-block hop.</summary>
    public void PresetDefault(int channels, int sampleRate, bool splitComputation = false) => Configure(channels, sampleRate, 0.12);

    internal void Configure(int channels, int sampleRate, double blockSeconds)
    {
        _channels = channels;
        _n = 256;
        while (_n * 2 <= sampleRate * blockSeconds) _n *= 2;
        _hop = _n / 4;
        _bins = _n / 2 + 1;
        _window = new float[_n];
        for (var i = 0; i < _n; i++) _window[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / _n));
        _re = new float[_n];
        _im = new float[_n];
        _mag = new float[_bins];
        _freq = new float[_bins];
        _newMag = new float[_bins];
        _newFreq = new float[_bins];
        _prevPhase = NewPlanes(_bins);
        _synPhase = NewPlanes(_bins);
        _havePrev = new bool[channels];
        _prevCentre = new double[channels];
        _inRing = NewPlanes(4 * _n);
        _outRing = NewPlanes(4 * _n);
        _inWritten = _outRead = 0;
        _nextY = -_n / 2;
        _nextA = _nextY - _n;
    }

    /// <summary>Frequencies are multiplied by <paramref name="factor"/>; the tonality limit is not modelled.</summary>
    public void SetTransposeFactor(float factor, float tonalityLimit = 0f) => _transpose = factor;

    public int InputLatency => _n / 2;
    public int OutputLatency => _n / 2;

    /// <summary>Input frames one seek step takes: a block.</summary>
    public int SeekLength => _n;

    /// <summary>The input needed before output can start at <paramref name="playbackRate"/>.</summary>
    public int OutputSeekLength(float playbackRate) => (int)Math.Ceiling(InputLatency + playbackRate * OutputLatency);

    /// <summary>
    /// The whole input (zero outside it) to exactly <paramref name="outputLength"/> frames, output
    /// frame y taking the input around y × input / output, with no latency.
    /// </summary>
    public void Exact(StretchBuffers input, int inputLength, StretchBuffers output, int outputLength)
    {
        if (outputLength <= 0) return;
        var ratio = (double)inputLength / outputLength;
        var acc = NewPlanes(outputLength);
        Array.Fill(_havePrev, false);
        for (long y = -(_n / 2 / _hop) * (long)_hop; y - _n / 2 < outputLength; y += _hop)
        {
            var a = y * ratio;
            for (var c = 0; c < _channels; c++)
            {
                var src = input.Channels[c];
                var start = (long)Math.Round(a) - _n / 2;
                for (var i = 0; i < _n; i++)
                {
                    var at = start + i;
                    _re[i] = at >= 0 && at < inputLength ? src[input.Offset + at] * _window[i] : 0f;
                    _im[i] = 0f;
                }
                Synthesize(c, a);
                for (var i = 0; i < _n; i++)
                {
                    var o = y - _n / 2 + i;
                    if (o >= 0 && o < outputLength) acc[c][o] += _re[i];
                }
            }
        }
        for (var c = 0; c < _channels; c++) Array.Copy(acc[c], 0, output.Channels[c], output.Offset, outputLength);
    }

    /// <summary>
    /// Streams <paramref name="inputSamples"/> frames in and <paramref name="outputSamples"/> out
    /// (their ratio is the time stretch); output is the input of <see cref="InputLatency"/> plus
    /// <see cref="OutputLatency"/> frames before.
    /// </summary>
    public void Process(StretchBuffers input, int inputSamples, StretchBuffers output, int outputSamples)
    {
        if (outputSamples <= 0) return;
        EnsureRing(inputSamples);
        var mask = _inRing[0].Length - 1;
        for (var c = 0; c < _channels; c++)
            for (var i = 0; i < inputSamples; i++)
                _inRing[c][(_inWritten + i) & mask] = input.Channels[c][input.Offset + i];
        _inWritten += inputSamples;
        var ratio = (double)inputSamples / outputSamples;
        var outMask = _outRing[0].Length - 1;
        for (var i = 0; i < outputSamples; i++)
        {
            var t = _outRead + i;
            while (_nextY - _n / 2 <= t)
            {
                for (var c = 0; c < _channels; c++)
                {
                    var start = (long)Math.Round(_nextA) - _n / 2;
                    for (var k = 0; k < _n; k++)
                    {
                        var at = start + k;
                        _re[k] = at >= 0 && at < _inWritten ? _inRing[c][at & mask] * _window[k] : 0f;
                        _im[k] = 0f;
                    }
                    Synthesize(c, _nextA);
                    for (var k = 0; k < _n; k++) _outRing[c][(_nextY - _n / 2 + k) & outMask] += _re[k];
                }
                _nextY += _hop;
                _nextA += _hop * ratio;
            }
            for (var c = 0; c < _channels; c++)
            {
                output.Channels[c][output.Offset + i] = _outRing[c][t & outMask];
                _outRing[c][t & outMask] = 0f;
            }
        }
        _outRead += outputSamples;
    }

    /// <summary>
    /// One frame of channel <paramref name="c"/>: the windowed input in _re becomes the windowed
    /// output grain in _re. Each bin's frequency is measured from its phase advance since the last
    /// frame, moved to the transposed bin, and its phase advanced by a hop at that frequency.
    /// </summary>
    private void Synthesize(int c, double centre)
    {
        Fft(_re, _im, false);
        var advance = centre - _prevCentre[c];
        var fresh = !_havePrev[c] || advance <= 0;
        var prev = _prevPhase[c];
        var syn = _synPhase[c];
        for (var k = 0; k < _bins; k++)
        {
            var phase = MathF.Atan2(_im[k], _re[k]);
            _mag[k] = MathF.Sqrt(_re[k] * _re[k] + _im[k] * _im[k]);
            var expected = 2 * Math.PI * k / _n;
            _freq[k] = (float)(fresh ? expected : expected + Wrap(phase - prev[k] - expected * advance) / advance);
            prev[k] = phase;
            _newMag[k] = 0f;
        }
        for (var k = 0; k < _bins; k++)
        {
            var j = (int)Math.Round(k * _transpose);
            if (j < 0 || j >= _bins || _mag[k] <= _newMag[j]) continue;
            _newMag[j] = _mag[k];
            _newFreq[j] = _freq[k] * _transpose;
        }
        for (var k = 0; k < _bins; k++)
        {
            syn[k] = fresh ? prev[(int)Math.Min(_bins - 1, Math.Round(k / _transpose))] : (float)Wrap(syn[k] + _newFreq[k] * _hop);
            _re[k] = _newMag[k] * MathF.Cos(syn[k]);
            _im[k] = _newMag[k] * MathF.Sin(syn[k]);
            if (k > 0 && k < _n / 2)
            {
                _re[_n - k] = _re[k];
                _im[_n - k] = -_im[k];
            }
        }
        _im[0] = 0f;
        _im[_n / 2] = 0f;
        Fft(_re, _im, true);
        // Hann analysis and synthesis windows overlap-added at a quarter-block hop sum to 1.5.
        var scale = 1f / (_n * 1.5f);
        for (var i = 0; i < _n; i++) _re[i] *= _window[i] * scale;
        _prevCentre[c] = centre;
        _havePrev[c] = true;
    }

    private void EnsureRing(int block)
    {
        var size = _inRing[0].Length;
        if (size >= 4 * _n + 2 * block) return;
        while (size < 4 * _n + 2 * block) size *= 2;
        var grown = NewPlanes(size);
        var oldMask = _inRing[0].Length - 1;
        for (var c = 0; c < _channels; c++)
            for (var at = Math.Max(0, _inWritten - 2 * _n); at < _inWritten; at++)
                grown[c][at & (size - 1)] = _inRing[c][at & oldMask];
        _inRing = grown;
    }

    private float[][] NewPlanes(int length)
    {
        var planes = new float[_channels][];
        for (var c = 0; c < _channels; c++) planes[c] = new float[length];
        return planes;
    }

    private static double Wrap(double a)
    {
        a %= 2 * Math.PI;
        return a > Math.PI ? a - 2 * Math.PI : a < -Math.PI ? a + 2 * Math.PI : a;
    }

    /// <summary>In-place radix-2 complex FFT; the inverse is unscaled.</summary>
    private static void Fft(float[] re, float[] im, bool inverse)
    {
        var n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        for (var len = 2; len <= n; len <<= 1)
        {
            var angle = (inverse ? 2 : -2) * Math.PI / len;
            float wr = (float)Math.Cos(angle), wi = (float)Math.Sin(angle);
            for (var i = 0; i < n; i += len)
            {
                float cr = 1f, ci = 0f;
                for (var k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = a + len / 2;
                    var tr = re[b] * cr - im[b] * ci;
                    var ti = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                    (cr, ci) = (cr * wr - ci * wi, cr * wi + ci * wr);
                }
            }
        }
    }
}
