using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// One bar of a channel's sample clips: each clip a voice reading its lap (one pass of its region, brought to
/// the output rate and stretched and pitched to the pass's length on the timeline with the clip's or the
/// song's engine) at the clip's region position, with its gain, pan and fades, mixed into the bar's buffers
/// as far as <see cref="Ensure"/> asks.
/// </summary>
internal sealed class SampleClipBarRenderer
{
    private readonly int _sampleRate, _barFrames;
    private readonly double _framesPerTick;
    private readonly List<Voice> _voices = new();
    private SampleClipRenderContext? _context;
    private short[] _left = Array.Empty<short>(), _right = Array.Empty<short>();
    private int _barTick, _done;

    public SampleClipBarRenderer(int sampleRate, int barFrames)
    {
        _sampleRate = sampleRate;
        _barFrames = barFrames;
        _framesPerTick = barFrames / (double)LoopClip.TicksPerBar;
    }

    /// <summary>Laps are rendered on the spot, whatever the cache would do (an offline read of the bar).</summary>
    public bool OfflineReads { get; set; }

    /// <summary>True while a clip sounds in the current bar.</summary>
    public bool HasVoices => _voices.Count > 0;

    private sealed class Voice
    {
        public required LoopClip Clip;
        public required SampleClipCacheKey Key;
        public required Func<ClipLap> Render;
        public ClipLap? Lap;
        public float GainL, GainR;
    }

    /// <summary>
    /// Opens <paramref name="bar"/> for the clips, mixing into the buffers from frame 0. With
    /// <paramref name="anySolo"/> something else is soloed, so the clips stay silent. Returns whether any clip
    /// sounds in the bar.
    /// </summary>
    public bool BeginBar(IReadOnlyList<LoopClip> clips, int bar, SampleClipRenderContext context, short[] left,
        short[] right, bool anySolo)
    {
        _voices.Clear();
        _context = context;
        _left = left;
        _right = right;
        _barTick = bar * LoopClip.TicksPerBar;
        _done = 0;
        if (anySolo) return false;
        foreach (var clip in clips)
            if (Prepare(clip, context) is { } voice)
                _voices.Add(voice);
        return _voices.Count > 0;
    }

    /// <summary>Mixes the voices into the bar's buffers up to frame <paramref name="to"/>.</summary>
    public void Ensure(int to)
    {
        to = Math.Min(to, Math.Min(_barFrames, _left.Length));
        if (to <= _done) return;
        Array.Clear(_left, _done, to - _done);
        Array.Clear(_right, _done, to - _done);
        foreach (var voice in _voices)
        {
            if (voice.Lap is null && _context?.Cache is { } cache && cache.TryGet(voice.Key, out var ready)) voice.Lap = ready;
            if (voice.Lap is not { Length: > 0 } lap) continue;
            var source = voice.Clip.Sample!;
            double start = ClipPlacementMath.EffectiveStartTick(voice.Clip), length = ClipPlacementMath.EffectiveLengthTicks(voice.Clip);
            double regionTicks = SampleClipMath.RegionTicks(source);
            var (lapL, lapR) = (lap.Left, lap.Right);
            float scale = lap.Scale * 32768f;
            for (int i = _done; i < to; i++)
            {
                double into = _barTick + i / _framesPerTick - start;
                if (into < 0 || into >= length) continue;
                int at = Math.Min(lap.Length - 1, (int)(SampleClipMath.RegionTickAt(voice.Clip, into) / regionTicks * lap.Length));
                float fade = (float)SampleClipMath.FadeGainAt(source, into, length) * scale;
                _left[i] = Saturate(_left[i] + lapL[at] * fade * voice.GainL);
                _right[i] = Saturate(_right[i] + lapR[at] * fade * voice.GainR);
            }
        }
        _done = to;
    }

    /// <summary>Queues every lap the bar still lacks for the cache's background render.</summary>
    public void QueueOfflineLaps()
    {
        foreach (var voice in _voices)
            if (voice.Lap is null)
                _context?.Cache?.Queue(voice.Key, voice.Render);
    }

    /// <summary>Drops the voices (a seek or a restart).</summary>
    public void Reset()
    {
        _voices.Clear();
        _done = 0;
    }

    private Voice? Prepare(LoopClip clip, SampleClipRenderContext context)
    {
        var source = clip.Sample;
        if (source is null || !context.Lookup(source.EntryId, out var left, out var right, out var entryRate) || left.Length == 0)
            return null;
        long start = SampleClipMath.ResolvedRegionStart(source, left.Length), end = SampleClipMath.ResolvedRegionEnd(source, left.Length);
        if (end <= start) return null;
        int lapFrames = Math.Max(1, (int)Math.Round(SampleClipMath.RegionTicks(source) / ClipPlacementMath.TempoRatio(clip) * _framesPerTick));
        bool stretch = source.PitchCorrection ?? context.SongPitchCorrection;
        float cents = source.PitchCents + (context.PitchLaneCentsAt?.Invoke(_barTick) ?? 0f);
        double pitch = Resampler.RateForCents(cents);
        var algorithm = StretchAlgorithms.Resolve(source.Algorithm ?? context.SongAlgorithm);
        var key = new SampleClipCacheKey(source.EntryId, left.Length, start, end, source.Reverse, lapFrames, pitch, stretch,
            algorithm.Id, algorithm.Version, _sampleRate, source.PreserveFormants);
        int rate = entryRate > 0 ? entryRate : _sampleRate;
        ClipLap Render()
        {
            int count = (int)(end - start);
            var (l, r) = (left.AsSpan((int)start, count).ToArray(), right.AsSpan((int)start, count).ToArray());
            if (source.Reverse) { Array.Reverse(l); Array.Reverse(r); }
            if (stretch)
            {
                // At the output rate first, so the engine keeps the pitch the listener hears.
                (l, r) = ToRate(l, r, (double)rate / _sampleRate, (int)Math.Round((double)count * _sampleRate / rate));
                (l, r) = algorithm.StretchStereo(l, r, lapFrames);
            }
            else
                (l, r) = ToRate(l, r, (double)count / lapFrames, lapFrames);
            if (pitch != 1.0)
            {
                var engine = algorithm.CreateOffline();
                (l, r) = (engine.PitchShift(l, (float)pitch), engine.PitchShift(r, (float)pitch));
            }
            return new ClipLap(l, r, 1f / 32768f);
        }
        var gain = MathF.Pow(10f, source.GainDb / 20f);
        var voice = new Voice
        {
            Clip = clip, Key = key, Render = Render,
            GainL = gain * (source.Pan > 0 ? 1f - source.Pan : 1f),
            GainR = gain * (source.Pan < 0 ? 1f + source.Pan : 1f),
        };
        if (context.Cache is not { } cache) voice.Lap = Render();
        else if (cache.TryGet(key, out var held)) voice.Lap = held;
        else if (OfflineReads || context.CacheSynchronous) voice.Lap = cache.GetOrRender(key, Render);
        else cache.Queue(key, Render);
        return voice;
    }

    /// <summary>A stereo pair read at <paramref name="rate"/> source frames per output frame (band-limited) into
    /// <paramref name="frames"/> frames.</summary>
    internal static (short[] Left, short[] Right) ToRate(short[] left, short[] right, double rate, int frames)
    {
        if (frames == left.Length && rate == 1.0) return (left, right);
        var (fl, fr) = (new float[frames], new float[frames]);
        Resampler.Sinc.Render(new PcmSource(left), new PcmSource(right), 0, rate, rate, fl, fr);
        var (l, r) = (new short[frames], new short[frames]);
        for (int i = 0; i < frames; i++)
        {
            l[i] = Saturate(fl[i] * 32768f);
            r[i] = Saturate(fr[i] * 32768f);
        }
        return (l, r);
    }

    private static short Saturate(float v) => (short)Math.Clamp((int)MathF.Round(v), short.MinValue, short.MaxValue);
}
