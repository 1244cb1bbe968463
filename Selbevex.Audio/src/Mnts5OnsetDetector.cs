namespace Selbevex.Audio;

/// <summary>
/// Detects percussive attacks on the center channel, in place, as the track streams.
///
/// An onset needs both a peak in the spectral flux and a rise in the energy of
/// the differenced signal, so soft synth and pad swells that only show one of
/// them are left alone.
/// </summary>
internal sealed class Mnts5OnsetDetector
{
    /// <summary>
    /// Divides the threshold margins, so 1.5 gives a relative factor of 1.4 and halves nothing
    /// further; a larger value calls more onsets.
    /// </summary>
    public const double V5Sensitivity = 1.5;

    private const int MeanFrames = 64;

    private const int EnergyHops = 16;

    /// <summary>
    /// The running-mean multiple at a sensitivity of one; the constructor shrinks the margin above
    /// one by the sensitivity.
    /// </summary>
    private const double RelativeThreshold = 1.6;

    private readonly int _w;

    private readonly int _hop;

    private readonly int _bins;

    private readonly int _firstBin;

    private readonly int _snapW;

    private readonly int _gap;

    private readonly double _absolute;

    // Scales the threshold around what this sensitivity calls the default.
    private readonly double _relative;

    // How many times the raised energy has to be before it counts.
    private readonly double _minRise;

    private readonly float[] _hann;

    private readonly float[] _re;

    private readonly float[]
        _im;

    private readonly float[]
        _prevLog; // log-magnitude of the previous frame, the flux is against this

    private readonly float[]
        _hist; // ring buffer of the recent samples, for the frames and the snap

    /// <summary>
    /// The history length is a power of two, so a position masked with this is its slot in the ring
    /// buffer.
    /// </summary>
    private readonly int _histMask;

    private readonly float _magScale;

    private readonly double[]
        _hopEnergy = new double[EnergyHops]; // energy of the differenced signal, per hop

    private long
        _fed; // samples fed so far

    private long _frames; // frames analysed so far

    private readonly double[] _fluxRing = new double[MeanFrames]; // the recent frame fluxes, for the running mean

    /// <summary>
    /// Far enough below zero that the first onset always clears the gap test without the
    /// subtraction overflowing.
    /// </summary>
    private long _last = long.MinValue / 2;
    private double _fluxSum;
    private double _flux1;
    private double _flux2; // the two frames the latest one may be compared against

    public readonly List<long> Onsets = [];

    public Mnts5OnsetDetector(int sampleRate, double sensitivity = V5Sensitivity)
    {
        // 1.4 times the running mean at the default sensitivity; a higher one
        // calls more onsets.
        _relative = 1.0 + (RelativeThreshold - 1.0) / sensitivity;

        _minRise = 1.8;

        // The largest power of two from 256 within ~14.5 ms, so the window grows
        // with the rate and keeps its length in time.
        var w = 256;

        while (w * 2 <= sampleRate * 0.0145) w *= 2;

        _w = w;
        // A quarter-window hop, so each sample sits in four frames.
        _hop = w / 4;
        _bins = w / 2;
        // Bins below about 60 Hz are left out of the flux; at least bin 1, so the DC bin never
        // counts.
        _firstBin = Math.Max(1, (int)Math.Round(60.0 * w / sampleRate));
        _hann = new float[w];

        for (var c = 0; c < w; c++)
            _hann[c] = (float)(0.5 - 0.5 * Math.Cos(2.0 * Math.PI * c / w));

        _re = new float[w];
        _im = new float[w];
        _prevLog = new float[_bins];

        var n = 1; // 2 * _w plus the last hops of history the snap search reaches
        while (n < 2 * w + 4 * _hop) n *= 2;

        _hist = new float[n];
        _histMask = n - 1;

        // The snap compares about a millisecond of level either side of a point,
        // and onsets closer than 30 ms to the last one are dropped.
        _snapW = Math.Max(8, (int)(0.001 * sampleRate));
        _gap = (int)(0.030 * sampleRate);

        // Brings a full-scale sine under the Hann window to a magnitude near one, so the log
        // compression behaves the same at every window size.
        _magScale = 4f / w;
        // Grows with the number of bins summed, so the floor stays comparable across rates.
        _absolute = 0.08 * (_bins - _firstBin) / sensitivity;
    }

    public int Hop => _hop;

    public int Window => _w;

    public long HorizonAfter(long fed)
    {
        // The first window-aligned frame that's in _fed, minus its window: every
        // frame that contained the samples now held back.
        return ((fed / _hop - 1 + 1) * _hop) - _w;
    }

    /// <summary>
    /// How far behind the fed position the calls can come: a window for the frame and a hop for the
    /// one-frame delay of the peak test.
    /// </summary>
    public int Lag => _w + _hop;

    public void Feed(float mid)
    {
        _hist[_fed & _histMask] = mid;

        var d = mid - _lastSample;
        _lastSample = mid;

        // Differencing weights the high frequencies, so a click raises this more than a bass swell
        // of the same level.
        _hopEnergy[(_fed / _hop) % EnergyHops] += d * d;

        _fed++;

        // A frame ends on every hop boundary; frame f covers the window that ends at sample (f +
        // 1) * hop.
        if (_fed % _hop == 0)
            Frame(_fed / _hop - 1);
    }

    private float
        _lastSample; // the previous sample, for the differenced hop energy

    private void Frame(long f)
    {
        // The flux of this window, measured against the previous one.
        var start = (f + 1) * _hop - _w;

        for (var k = 0; k < _w; k++)
        {
            var p = start + k;
            // Frames before the start of the track read zeros instead of wrapping into the
            // unwritten ring buffer.
            var x = p >= 0 ? _hist[p & _histMask] : 0f;
            _re[k] = x * _hann[k];
            _im[k] = 0;
        }

        SpectrumMath.Fft(_re, _im);

        var frameFlux = 0.0;

        for (var k = _firstBin; k < _bins; k++)
        {
            var mag = MathF.Sqrt(_re[k] * _re[k] + _im[k] * _im[k]) * _magScale;
            var lg = MathF.Log(1f + 100f * mag);
            var d = lg - _prevLog[k];
            if (d > 0) frameFlux += d;
            _prevLog[k] = lg;
        }

        // Frame c is the one under test, with _flux1 its flux, _flux2 the one before and frameFlux
        // the one after.
        var c = f - 1;

        if (c >= 0)
        {
            // The mean only counts the frames seen so far, so the opening onsets already
            // stand out instead of needing the full history.
            var n = (int)Math.Min(MeanFrames, _frames - 1);
            var mean = n > 0 ? _fluxSum / n : 0.0;

            // The call is a frame back: that frame's flux has to be a peak between
            // its neighbours and clear the threshold.
            var threshold = Math.Max(_absolute, _relative * mean + 0.5 * _absolute);

            // Strictly above the earlier neighbour but only at least the later one, so a flat top
            // of two equal frames is called once, on its first frame.
            if (_flux1 > threshold && _flux1 > _flux2 && _flux1 >= frameFlux && Rises(c))
            {
                var p = Snap(c);

                // Onsets within 30 ms of the last accepted one are dropped, not merged, so the
                // earlier one stands.
                if (p - _last >= _gap)
                {
                    Onsets.Add(p);
                    _last = p;
                }
            }

            var slot = (int)(c % MeanFrames);

            // Once the ring has wrapped, the flux being overwritten leaves the sum before the new
            // one enters.
            if (c >= MeanFrames)
                _fluxSum -= _fluxRing[slot];

            _fluxRing[slot] = _flux1;
            _fluxSum += _flux1;
        }

        _flux2 = _flux1;
        _flux1 = frameFlux;
        _frames = f + 1;
        // Clears the slot the next frame's hops write into; the ring of 16 hops has to reach back
        // the ten hops Rises reads.
        _hopEnergy[(int)((f + 2) % EnergyHops)] = 0;
    }

    private bool Rises(long p)
    {
        // The average power of the hops before the window and the loudest pair inside it.
        double before = 0;
        var n = 0;

        // The hops 10 to 5 back, well before the window, and clear of
        // the build-up right under it.
        for (var h = p - 10; h <= p - 5; h++)
            if (h >= 0)
            {
                before += _hopEnergy[h % EnergyHops];
                n++;
            }

        before = n > 0 ? before / n : 0;

        double after = 0;

        for (var h = p - 3; h <= p; h++)
            if (h >= 0)
                after = Math.Max(after, 0.5 * (_hopEnergy[h % EnergyHops] + _hopEnergy[(h + 1) % EnergyHops]));

        // The tiny constant keeps an all-silent track from counting as a rise when both sides are
        // zero.
        return after > _minRise * before + 1e-9;
    }

    private long Snap(long f)
    {
        var origin = (f + 1) * _hop;

        // The point in the frame's window where the level after it rises most
        // over the level before it.
        var lo = Math.Max(0, origin - _w);
        // Stops a snap window short of the newest samples, so the later sum only reads what's
        // already fed.
        var hi = origin + _hop - _snapW;

        var best = -1.0;
        var pos = Math.Max(0, origin - _w / 4);
        // A floor on the level before, so a rise out of digital silence doesn't divide by zero; it
        // also favours points with real level after them.
        var noise = _snapW * 1e-5;

        for (var p = lo; p <= hi; p++)
        {
            var later = 0.0;
            var before = noise;

            for (var k = 0; k < _snapW; k++)
            {
                later += Math.Abs(_hist[(p + k) & _histMask]);

                var q = p - _snapW + k;
                if (q >= 0) before += Math.Abs(_hist[q & _histMask]);
            }

            var ratio = later / before;

            if (ratio > best)
            {
                best = ratio;
                pos = p;
            }
        }

        return pos;
    }

    /// <summary>
    ///     Finds the sounding attacks of a channel, in source frames, ascending.
    /// </summary>
    public static long[] Detect(float[] mid, int sampleRate, double sensitivity = V5Sensitivity)
    {
        var detector = new Mnts5OnsetDetector(sampleRate, sensitivity);

        foreach (var m in mid) detector.Feed(m);

        // Silence after the end, so the last frames get called too.
        for (var t = 0; t < detector._w + 2 * detector._hop; t++) detector.Feed(0);

        // Snaps into the padding can land past the end, so only onsets inside the channel are
        // kept.
        return detector.Onsets.Where(o => o < mid.Length).ToArray();
    }
}
