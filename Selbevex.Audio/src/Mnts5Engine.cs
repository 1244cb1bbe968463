using System;

namespace Selbevex.Audio;

/// <summary>
/// MNTS 5.0, the onset engine: a time-domain splicer (WSOLA) that copies windowed grains of the source at the
/// stretched rate, each one placed where it best continues the last, into a ring that is read back at the read
/// rate through the engine's sinc resampler. At an onset the grain is snapped so the hit lands exactly on its
/// stretched time and then plays on unstretched through the hold, so transients are neither smeared nor doubled.
/// </summary>
internal sealed class Mnts5Engine<TSource> where TSource : struct, IResampleSource
{
    private const int RingSize = 32 * 1024;
    private readonly TSource _left, _right;
    private readonly IMnts5Onsets _onsets;
    private readonly int _grain, _hop, _search, _corr, _hold, _attack, _release, _preRoll;
    private readonly float[] _win, _gl, _gr, _w, _natural, _candidate;
    private readonly float[] _yl = new float[RingSize], _yr = new float[RingSize], _yw = new float[RingSize];
    private readonly double _start;
    private bool _init;
    private long _m;                                  // next grain; it starts at _m·hop in the ring
    private double _x;                                // its ideal source position
    private double _a = double.NaN;                   // the last grain's source start
    private double _snapped = double.NegativeInfinity; // the last onset snapped to
    private long _yOpen, _yFinal;
    private double _y;                                // next output position, in ring frames

    /// <param name="formantCompensation">Asked by no caller (every one passes false); a pitch moved by the read
    /// rate moves the formants with it.</param>
    public Mnts5Engine(in TSource left, in TSource right, bool formantCompensation, IMnts5Onsets onsets,
        Mnts5Params settings, double startPosition)
    {
        _left = left;
        _right = right;
        _onsets = onsets;
        _grain = Math.Max(16, settings.Frames(settings.GrainMs) & ~1);
        _hop = _grain / 2;
        _search = settings.Frames(settings.SearchMs);
        _corr = Math.Clamp(settings.Frames(settings.CorrelationMs), 8, _grain);
        _hold = settings.Frames(settings.HoldMs);
        _attack = Math.Max(1, settings.Frames(settings.AttackMs));
        _release = Math.Max(1, settings.Frames(settings.ReleaseMs));
        _preRoll = settings.Frames(settings.PreRollMs);
        _start = startPosition;
        _win = new float[_grain];
        for (int i = 0; i < _grain; i++) _win[i] = 0.5f - 0.5f * MathF.Cos(2 * MathF.PI * i / _grain);
        _gl = new float[_grain];
        _gr = new float[_grain];
        _w = new float[_grain];
        _natural = new float[_corr];
        _candidate = new float[_corr + 2 * _search + 1];
    }

    /// <summary>The lowest source position a splice may search down to; grains still read below it as the source gives.</summary>
    public double LowerBound { get; init; } = double.NegativeInfinity;

    /// <summary>Given the furthest source frame read, the position up to which the onsets are final (a live
    /// detector still calls later ones); onsets at or past it are not snapped to.</summary>
    public Func<long, long>? Horizon { get; init; }

    /// <summary>Renders the next block: the spliced grains in the ring, read back at the read rate.</summary>
    public void Render(Span<float> outL, Span<float> outR, double timeRate, double readRate)
    {
        timeRate = Math.Max(1e-6, timeRate);
        readRate = Math.Max(1e-6, readRate);
        double stretch = timeRate / readRate;
        if (!_init)
        {
            // Two grains start before output 0, so its first frames are covered like every later one.
            _init = true;
            _m = -2;
            _x = _start + _m * _hop * stretch;
            _yOpen = _yFinal = _m * _hop;
        }
        int reach = 2 * (int)Math.Ceiling(16 * Math.Min(16, Math.Max(1, readRate))) + 4;
        int chunk = Math.Max(1, (int)(8192.0 / readRate));
        for (int done = 0; done < outL.Length; done += chunk)
        {
            int count = Math.Min(chunk, outL.Length - done);
            long need = (long)Math.Floor(_y + count * readRate) + reach;
            while (_yFinal <= need) Splice(stretch);
            _y = Resampler.Sinc.Render(new Ring(_yl), new Ring(_yr), _y, readRate, readRate,
                outL.Slice(done, count), outR.Slice(done, count));
        }
    }

    /// <summary>Places the next grain: snapped to an onset its ideal span reaches, followed on through a hold,
    /// or else at the best-matching splice near its ideal position.</summary>
    private void Splice(double stretch)
    {
        long y0 = _m * _hop;
        double ideal = _x, span = _hop * stretch, a;
        int fadeFrom = -1;
        double horizon = Horizon is { } h ? h((long)Math.Ceiling(ideal + span + _grain)) : double.PositiveInfinity;
        double onset = _onsets.NextAfter(ideal + _preRoll - 1e-9);
        bool held = !double.IsNaN(_a) && _a + _hop < _snapped + _hold;
        if (!held && onset - _preRoll < ideal + span && onset < horizon && onset - _snapped >= _hold)
        {
            // The hit's pre-roll point plays at its stretched time, so the grain starts that far before it.
            double lead = (onset - _preRoll - ideal) / stretch;
            a = onset - _preRoll - lead;
            fadeFrom = (int)Math.Round(lead);
            _snapped = onset;
        }
        else if (held) a = _a + _hop;
        else if (double.IsNaN(_a)) a = ideal;
        else a = BestSplice(ideal);

        _left.Read((long)Math.Round(a), _gl);
        _right.Read((long)Math.Round(a), _gr);
        Array.Copy(_win, _w, _grain);
        for (long q = _yOpen; q < y0 + _grain; q++)
        {
            int s = (int)(q & RingSize - 1);
            _yl[s] = _yr[s] = _yw[s] = 0;
        }
        _yOpen = Math.Max(_yOpen, y0 + _grain);
        if (fadeFrom >= 0)
        {
            // The earlier grains release into the hit and this one's attack rises to it, so only the
            // snapped grain sounds from the hit on.
            for (int i = Math.Max(0, fadeFrom - _release); i < _grain; i++)
            {
                float k = i >= fadeFrom ? 0 : 0.5f + 0.5f * MathF.Cos(MathF.PI * (i - fadeFrom + _release) / _release);
                int s = (int)(y0 + i & RingSize - 1);
                _yl[s] *= k; _yr[s] *= k; _yw[s] *= k;
            }
            for (int i = 0; i < _grain / 2; i++)
                _w[i] = i < fadeFrom - _attack ? 0 : i >= fadeFrom ? 1 : 0.5f - 0.5f * MathF.Cos(MathF.PI * (i - fadeFrom + _attack) / _attack);
        }
        for (int i = 0; i < _grain; i++)
        {
            int s = (int)(y0 + i & RingSize - 1);
            _yl[s] += _gl[i] * _w[i];
            _yr[s] += _gr[i] * _w[i];
            _yw[s] += _w[i];
        }
        // The next grain may still release up to its attack's length before its start.
        long final = (_m + 1) * _hop - _release;
        for (long q = _yFinal; q < final; q++)
        {
            int s = (int)(q & RingSize - 1);
            float w = _yw[s];
            _yl[s] = w > 1e-3f ? _yl[s] / w : 0;
            _yr[s] = w > 1e-3f ? _yr[s] / w : 0;
        }
        _yFinal = Math.Max(_yFinal, final);
        _a = a;
        _m++;
        _x += span;
    }

    /// <summary>The source start within the search range around <paramref name="ideal"/> whose audio best
    /// correlates with the natural continuation of the last grain.</summary>
    private double BestSplice(double ideal)
    {
        long centre = (long)Math.Round(ideal);
        long lo = centre - _search, hi = centre + _search;
        if (lo < LowerBound) lo = (long)Math.Ceiling(Math.Min(LowerBound, hi));
        if (hi <= lo) return Math.Max(ideal, LowerBound);
        Mid((long)Math.Round(_a) + _hop, _natural);
        var candidate = _candidate.AsSpan(0, (int)(hi - lo) + _corr);
        Mid(lo, candidate);
        double best = double.NegativeInfinity;
        long bestAt = centre;
        for (long at = lo; at <= hi; at++)
        {
            double dot = 0, energy = 1e-9;
            int off = (int)(at - lo);
            for (int i = 0; i < _corr; i += 2)
            {
                float c = candidate[off + i];
                dot += c * _natural[i];
                energy += c * c;
            }
            double score = dot / Math.Sqrt(energy);
            if (score > best) { best = score; bestAt = at; }
        }
        return bestAt;
    }

    private void Mid(long start, Span<float> destination)
    {
        Span<float> right = destination.Length <= 8192 ? stackalloc float[destination.Length] : new float[destination.Length];
        _left.Read(start, destination);
        _right.Read(start, right);
        for (int i = 0; i < destination.Length; i++) destination[i] = 0.5f * (destination[i] + right[i]);
    }

    /// <summary>An IResampleSource over a RingSize ring, addressed by absolute ring position.</summary>
    private readonly struct Ring(float[] data) : IResampleSource
    {
        public void Read(long start, Span<float> destination)
        {
            for (int i = 0; i < destination.Length; i++)
                destination[i] = data[(int)(start + i & RingSize - 1)];
        }
    }
}
