using System;
using System.Numerics;

namespace Selbevex.Audio;

/// <summary>
/// Stereo phase vocoder: windowed STFT frames of the two sources are read at the
/// analysis position, phase-locked to their spectral peaks (Laroche-Dolson), optionally
/// formant-corrected, inverted and overlap-added into a ring that is resampled at the
/// read rate.
/// </summary>
internal sealed class Mnts5Vocoder<TSource> where TSource : struct, IResampleSource
{
  private const int RingSize = 32 * 1024;                // 341 ms @96k
  private readonly TSource _left, _right;
  private readonly bool _formants;
  private readonly int _n;
  private readonly int _hop;
  private readonly int _bins;
  private readonly int _top;
  private readonly float _scale;
  private readonly int _lifter;
  private readonly Mnts5Fft _fft;
  private readonly float[] _win;
  private long _yOpen, _yFinal;                          // grains [_m·hop−N/2, …+N) summed in [_yOpen, _yFinal)
  private bool _init;
  private long _m;                                       // next synthesis frame
  private double _x;                                     // its analysis center, in source frames
  private double _y;                                     // next output position, in stretched output frames
  private readonly double _start;
  private bool _havePrev;
  private long _prevStart;                               // previous analysis frame's window start
  private readonly float[] _prevPhase, _synPhase;
  // per-frame scratch (synthesis)
  private readonly float[] _re, _im, _mag, _phase, _theta, _xlr, _xli, _xrr, _xri, _cRe, _cIm, _env;
  private readonly int[] _peaks;
  private readonly float[] _yl = new float[RingSize], _yr = new float[RingSize];

  public Mnts5Vocoder(in TSource left, in TSource right, int sampleRate, double startPosition,
      bool preserveFormants, int hopDivisor = 4, double maxHz = 0) {
    _left = left;
    _right = right;
    _formants = preserveFormants;
    _n = Mnts5Stft.SizeFor(sampleRate);
    _hop = _n / hopDivisor;
    // The sqrt-Hann window is applied at both analysis and synthesis, so the overlap-add sees a
    // Hann window, whose sum at hop N/D is D/2. With the default D = 4 that sum is 2, and 2/(N·4)
    // cancels both it and the N gain of the inverse transform.
    _scale = 2.0f / (_n * hopDivisor);
    _bins = _n / 2 + 1;
    // For example, maxHz 8000 with n 4096 at 48 kHz gives round(682.67) + 2 = 685 bins, capped at
    // _bins.
    _top = maxHz > 0 ? Math.Min(_bins, (int)Math.Round(maxHz * _n / sampleRate) + 2) : _bins;
    // For example, 48 kHz gives round(57.6) = 58 quefrency bins, never fewer than 8.
    _lifter = Math.Max(8, (int)Math.Round(0.0012 * sampleRate));
    _fft = new Mnts5Fft(_n);
    _win = Mnts5Stft.SqrtHann(_n);
    _start = startPosition;
    _prevPhase = new float[_bins];
    _synPhase = new float[_bins];
    _re = new float[_n];
    _im = new float[_n];
    _mag = new float[_bins];
    _phase = new float[_bins];
    _theta = new float[_bins];
    _xlr = new float[_bins];
    _xli = new float[_bins];
    _xrr = new float[_bins];
    _xri = new float[_bins];
    _cRe = new float[_n];
    _cIm = new float[_n];
    _env = new float[_bins];
    _peaks = new int[_bins];
  }

  /// <summary>
  /// Render the next block: the overlap-add grains in the ring buffers, sampled back
  /// at the read rate through the engine's sinc resampler.
  /// </summary>
  public void Render(Span<float> outL, Span<float> outR, double timeRate, double readRate)
  {
    timeRate = Math.Max(1e-6, timeRate);
    readRate = Math.Max(1e-6, readRate);
    double stretch = timeRate / readRate;
    if (!_init)
    {
      _init = true;
      // Synthesis starts a few frames before output position 0. The first grains then fully
      // overlap position 0, so the first output samples get the same window sum as later ones.
      _m = -(_n / 2 / _hop) - 2;
      _x = _start + _m * _hop * stretch;
      _yOpen = _m * _hop - _n / 2;
      _yFinal = _yOpen;
    }
    // Twice the sinc half-width, scaled by readRate with readRate clamped to 1…16, plus margin.
    int L = 2 * (int)Math.Ceiling(16 * Math.Min(16, Math.Max(1, readRate))) + 4; // the resampler's reach
    // Limits the span read per chunk to about 8192 ring samples, well inside RingSize, so
    // finalized samples are not overwritten before they are read.
    int chunk = Math.Max(1, (int)(8192.0 / readRate));
    for (int done = 0; done < outL.Length; done += chunk)
    {
      int count = Math.Min(chunk, outL.Length - done);
      long need = (long)Math.Floor(_y + count * readRate) + L;
      // Each call finalizes one more hop. Synthesis continues until the ring covers the read span
      // plus the resampler's reach.
      while (_yFinal <= need)
        Synthesize(stretch, readRate);
      _y = Resampler.Sinc.Render(new Ring(_yl), new Ring(_yr),
          _y, readRate, readRate, outL.Slice(done, count), outR.Slice(done, count));
    }
  }

  /// <summary>One output frame: read both sources at the analysis time, phase-lock to
  /// the frame's spectral peaks, preserve formants, inverse transform, accumulate.</summary>
  private void Synthesize(double stretch, double readRate)
  {
    int n = _n;
    long win = (long)Math.Round(_x) - n / 2;             // the window start (read domain)
    Span<float> cRe = _cRe, cIm = _cIm;
    // Two real signals share one complex FFT: the left channel goes in the real part and the right
    // channel in the imaginary part. Unpack separates them per bin.
    _left.Read(win, cRe);
    _right.Read(win, cIm);
    for (int i = 0; i < n; i++)
    {
      _re[i] = cRe[i] * _win[i];
      _im[i] = cIm[i] * _win[i];
    }
    _fft.Transform(_re, _im);
    float peak = 0;
    for (int k = 0; k < _top; k++)
    {
      var (lr, li, rr, ri) = Mnts5Hpss.Unpack(_re, _im, k, n);
      _xlr[k] = lr;
      _xli[k] = li;
      _xrr[k] = rr;
      _xri[k] = ri;
      float mr = 0.5f * (lr + rr), mi = 0.5f * (li + ri);
      _mag[k] = MathF.Sqrt(mr * mr + mi * mi);
      _phase[k] = MathF.Atan2(mi, mr);
      peak = MathF.Max(peak, _mag[k]);
    }
    // Laroche-Dolson rigid vertical locking. Each peak advances at its analyzed rate
    // (expected bin advance + the wrapped phase deviation), and every non-peak bin
    // inherits its region's peak phase rotation.
    long gap = win - _prevStart;
    // A repeated or backward window, as with a near-zero stretch, or a silent frame, gives no
    // usable phase difference, so the analysed phase is used as is.
    if (!_havePrev || gap <= 0 || peak <= 0)
      Array.Copy(_phase, _theta, _top);
    else
      PropagateLocked(gap, peak);
    Array.Copy(_phase, _prevPhase, _top);
    Array.Copy(_theta, _synPhase, _top);
    _havePrev = true;
    _prevStart = win;
    if (_formants && Math.Abs(readRate - 1) > 1e-6)
      Envelope();
    // The spectrum above _top is zeroed through synthesis.
    for (int k = _top; k <= n / 2; k++)
    {
      _re[k] = 0;
      _im[k] = 0;
      if (k > 0 && k < n / 2)
      {
        _re[n - k] = 0;
        _im[n - k] = 0;
      }
    }
    // Apply the complex phase offset e^{j(θ−φ)} and the formant ratio to the used bins,
    // then repack both channels with their conjugate mirrors.
    for (int k = 0; k < _top; k++)
    {
      float ar = 1, ai = 0;
      // DC and Nyquist are real bins, so their phase is left unrotated.
      if (k > 0 && k < n / 2)
      {
        float off = _theta[k] - _phase[k];
        ar = MathF.Cos(off);
        ai = MathF.Sin(off);
      }
      
      float r = 1;
      if (_formants && Math.Abs(readRate - 1) > 1e-6)
      {
        double frac = k * readRate;                       // read domain: source bin = stretched bin × read
        // Source bins past the last one reuse the top envelope value instead of reading out of
        // range.
        float env = frac >= _bins - 1 ? _env[_bins - 1] : Lerp(_env, frac);
        // env is a log magnitude, so the exponent of the difference is a gain ratio. The ratio is
        // clamped to 1/16…16 so that deep envelope valleys cannot blow up.
        r = Math.Clamp(MathF.Exp(env - _env[k]), 0.0625f, 16f);
      }
      float tlr = (_xlr[k] * ar - _xli[k] * ai) * r;
      float tli = (_xlr[k] * ai + _xli[k] * ar) * r;
      float trr = (_xrr[k] * ar - _xri[k] * ai) * r;
      float tri = (_xrr[k] * ai + _xri[k] * ar) * r;
      // Repacks as Z = L + jR. Bin n−k gets conj(L) + j·conj(R), so the inverse gives the left
      // channel in _re and the right channel in _im.
      _re[k] = tlr - tri;
      _im[k] = tli + trr;
      if (k > 0 && k < n / 2)
      {
        _re[n - k] = tlr + tri;
        _im[n - k] = -tli + trr;
      }
    }
    _fft.Transform(_re, _im, inverse: true);
    // Left channel grains accumulate to the left ring, right to the right ring. Stale ring
    // slots are cleared before accumulating. The new grain covers [fwd, bwd).
    long fwd = _m * _hop - n / 2;
    long bwd = fwd + n;
    for (long q = _yOpen; q < bwd; q++)
    {
      // RingSize must be a power of two: `&` binds looser than `-`, so this is `q & (RingSize -
      // 1)`. Because this is two's complement, the negative positions of the first grains still
      // map into the ring.
      int s = (int)(q & RingSize - 1);
      _yl[s] = 0;
      _yr[s] = 0;
    }
    // Slots that are already open hold partial sums, so only the newly reached tail gets cleared.
    _yOpen = Math.Max(_yOpen, bwd);
    float scale = _scale;
    for (int j = 0; j < n; j++)
    {
      int s = (int)(fwd + j & RingSize - 1);
      _yl[s] += _re[j] * _win[j] * scale;
      _yr[s] += _im[j] * _win[j] * scale;
    }
    // Every later grain starts at or after this position, so the ring below it is final and can be
    // resampled.
    _yFinal = (_m + 1) * _hop - n / 2;
    _m++;
    _x += _hop * stretch;
  }

  /// <summary>Laroche-Dolson rigid vertical identity locking: each detected spectral
  /// peak gets its own advanced phase and carries its region — up to the valley before
  /// the next peak or the band top — with the same rotation. Peak advance = the bin's
  /// expected advance (2π·k/N per sample) plus the wrapped deviation, resumed at the
  /// previous synthesized phase and wrapped.</summary>
  private void PropagateLocked(long hopA, float peakMag)
  {
    int n = _n;
    float gate = peakMag * 1e-4f;                        // peaks: the spectrum's strongly-live bins
    var peaks = _peaks;
    int np = 0;
    for (int k = 1; k < _top - 1; k++)
    {
      float m = _mag[k];
      // The test is >= on the left and > on the right, so on a flat pair only the right bin counts
      // as the peak.
      if (m > gate && m >= _mag[k - 1] && m > _mag[k + 1])
        peaks[np++] = k;
    }
    if (np == 0)
    {
      Array.Copy(_phase, _theta, _top);                  // nothing live to lock to: the naive read
      return;
    }
    double dta = 2 * Math.PI / n;
    for (int p = 0; p < np; p++)
    {
      int k = peaks[p];
      double expect = dta * k * hopA;                     // expected advance over the analysis gap
      double dev = Wrap(_phase[k] - _prevPhase[k] - expect);
      double omg = dta * k + dev / hopA;                  // instantaneous per-sample rate
      // The analysis gap may vary, but synthesis always advances by exactly _hop.
      _theta[k] = (float)Wrap(_synPhase[k] + omg * _hop); // resume the peak's own history on grid
    }
    // Bins below the first peak follow the first peak, and bins after the last peak up to _top − 1
    // follow the last peak.
    int lo = 0;
    for (int p = 0; p < np; p++)
    {
      int k = peaks[p];
      int hi = _top - 1;
      if (p + 1 < np)
      {
        int nk = peaks[p + 1];
        hi = k;
        for (int j = k + 1; j < nk; j++)
          if (_mag[j] < _mag[hi])
            hi = j;                                      // the valley between peaks; ties keep the first
      }
      float rot = _theta[k] - _phase[k];
      for (int j = lo; j <= hi; j++)
        if (j != k)
          _theta[j] = _phase[j] + rot;
      lo = hi + 1;
    }
  }

  /// <summary>Real cepstral spectral envelope of the analysed magnitude, keeping the
  /// lifter's low quefrency bins. The log input is regularized, |x| + 1e-9.</summary>
  private void Envelope()
  {
    int n = _n;
    for (int k = 0; k <= n / 2; k++)
    {
      // Bins at or above _top hold no magnitude, so they get the log floor.
      float lg = k < _top ? MathF.Log(_mag[k] + 1e-9f) : MathF.Log(1e-9f);
      _cRe[k] = lg;
      _cIm[k] = 0;
      if (k > 0 && k < n / 2)
      {
        _cRe[n - k] = lg;
        _cIm[n - k] = 0;
      }
    }
    _fft.Transform(_cRe, _cIm, inverse: true);
    float knorm = 1f / n;
    for (int q = 0; q < n; q++)
    {
      // The cepstrum is symmetric, so the same number of low quefrencies is kept from each end.
      bool keep = q <= _lifter || q >= n - _lifter;       // q0 + the first L from each end
      _cRe[q] = keep ? _cRe[q] * knorm : 0;
      _cIm[q] = 0;
    }
    _fft.Transform(_cRe, _cIm);
    for (int k = 0; k < _bins; k++)
      _env[k] = _cRe[k];
  }

  private static float Lerp(float[] v, double at)
  {
    int f = (int)at;
    float w = (float)(at - f);
    return v[f] + (v[f + 1] - v[f]) * w;
  }

  /// <summary>Wrap a phase to [−π, π] by at most one 2π in each direction.</summary>
  private static double Wrap(double a)
  {
    // The C# % keeps the sign of a, so the result lies in (−2π, 2π) before the single correction.
    a %= 2 * Math.PI;
    if (a > Math.PI)
      a -= 2 * Math.PI;
    else if (a < -Math.PI)
      a += 2 * Math.PI;
    return a;
  }

  /// <summary>An IResampleSource over a RingSize ring, addressed by absolute output position.</summary>
  private readonly struct Ring(float[] data) : IResampleSource
  {
    public void Read(long start, Span<float> destination)
    {
      for (int i = 0; i < destination.Length; i++)
        destination[i] = data[(int)(start + i & RingSize - 1)];
    }
  }
}
