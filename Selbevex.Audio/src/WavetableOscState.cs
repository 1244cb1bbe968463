using System.Diagnostics.CodeAnalysis;

namespace Selbevex.Audio;

/// <summary>
/// State for the wavetable oscillator: unison phases, hard sync, DC blocking,
/// table resolution and spectral morph.
/// </summary>
internal sealed class WavetableOscState
{
    /// <summary>
    /// The phase arrays are sized by this, so it must stay in step with
    /// WavetableModules.MaxUnisonVoices.
    /// </summary>
    private const int MaxVoices = 7;
    private readonly int _sampleRate;
    private readonly double[] _phase = new double[MaxVoices];
    private readonly double[] _phaseInit = new double[MaxVoices];
    private readonly double[] _syncPhase = new double[MaxVoices];
    private double _cachedBaseInc;
    /// <summary>
    /// NaN never compares equal to a pitch, so the first pitch seen always recomputes the cached
    /// increment. Reset restores NaN.
    /// </summary>
    private float _cachedPitch = float.NaN;
    private double _syncClock;
    private float _dcInM, _dcOutM, _dcInL, _dcOutL, _dcInR, _dcOutR; // DC blocker (primary, L, R)
    private float _centreGain = 1f;
    private float _centreDc;       // centre DC blocker state
    private bool _centrePrimed;
    private readonly WavetableExtractionCache? _extractionCache;
    private readonly GraphServices? _services;
    /// <summary>A table supplied from outside; when set it takes precedence over every
    /// other source.</summary>
    internal WavetableBank.Table? ImportedTable
    {
        get; set;
    }
    /// <summary>
    /// The bank table currently feeding the voice — kept as the fallback while a deferred build is pending.
    /// </summary>
    private WavetableBank.Table? _playing;
    private readonly SpectralMorphCache.Slots? _morphSlots;
    private readonly SpectralMorphVoice? _morphVoice;
    private const float WarpTierPitchBias = 14f; // semitones added at full warp amount or with hard sync
    private readonly float[] _pitchOne = new float[1];

    public WavetableOscState(int sampleRate, WavetableExtractionCache? extractionCache = null, GraphServices? services = null, SpectralMorphCache.Slots? morphSlots = null)
    {
        _sampleRate = sampleRate;
        _extractionCache = extractionCache;
        _services = services;
        _morphSlots = morphSlots;
        _morphVoice = morphSlots is not null ? new SpectralMorphVoice() : null;
        for (var i = 0; i < MaxVoices; i++)
        {
            // Golden-ratio offsets spread the voice start phases: voice 1 starts at 0.618, voice 2
            // at 0.236 and voice 3 at 0.854. Voice 0 stays at 0.
            _phaseInit[i] = i == 0 ? 0.0 : Frac(i * 0.6180339887498949);
        }
        // _phaseInit is kept so that Reset can restore exactly these start phases.
        Array.Copy(_phaseInit, _phase, MaxVoices);
    }

    private static double Frac(double x) => x - Math.Floor(x);

    /// <summary>Clear only the per-sample DC-blocker state.</summary>
    private void ClearDcBlocker() => _dcInM = _dcOutM = _dcInL = _dcOutL = _dcInR = _dcOutR = 0f;

    /// <summary>
    /// At 48000 Hz the pole is 1 - 31.415928/48000 ≈ 0.999346. It moves towards 1 as the sample
    /// rate rises.
    /// </summary>
    private float DcPole => 1f - 31.415928f / _sampleRate;

    public void Reset()
    {
        Array.Copy(_phaseInit, _phase, MaxVoices);
        Array.Clear(_syncPhase);
        _syncClock = 0.0;
        ClearDcBlocker();
        _centrePrimed = false;
        _cachedPitch = float.NaN;
        _morphVoice?.Reset();
    }

    /// <summary>Crossfades <paramref name="sample"/> towards the interpolated read of two
    /// mip tables mixed by <paramref name="mix"/>; kept out of line.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static float FadeToNextMip(float sample, float[] ga, float[] gb, double tablePhase, float mix, float fade)
    {
        var tableLen = ga.Length;
        var tpos = (float)(tablePhase * tableLen);
        // Math.Min keeps a tablePhase of 1.0, or a rounded-up position, inside the table. gb must
        // be at least as long as ga.
        var idx0 = Math.Min((int)tpos, tableLen - 1);
        // The upper index wraps to 0, so interpolation crosses the loop seam smoothly.
        var idx1 = idx0 + 1 == tableLen ? 0 : idx0 + 1;
        var frac = tpos - idx0;
        var ca0 = ga[idx0] + (ga[idx1] - ga[idx0]) * frac;
        var cb0 = gb[idx0] + (gb[idx1] - gb[idx0]) * frac;
        var candidate = ca0 + (cb0 - ca0) * mix;
        // A fade of 0 returns sample unchanged, and a fade of 1 returns the full mip mix.
        return sample + (candidate - sample) * fade;
    }

    /// <summary>Fetches the two morph frames; false when morph is unavailable or inactive.</summary>
    private bool TryMorphFrame(
        WavetableBank.Table table,
        float position,
        int morph,
        float morphAmount,
        float maxPitch,
        [NotNullWhen(true)] out float[]? from,
        [NotNullWhen(true)] out float[]? to,
        out bool fading)
    {
        from = null;
        to = null;
        fading = false;
        if (_morphSlots is null || _morphVoice is null)
        {
            return false;
        }
        if (!_morphVoice.Update(table.Frames, position, morph, morphAmount, SpectralMorph.HarmonicLimit(maxPitch, _sampleRate), _morphSlots))
        {
            return false;
        }
        from = _morphVoice.From;
        to = _morphVoice.To;
        fading = _morphVoice.Fading;
        return true;
    }

    /// <summary>The highest pitch among the first <paramref name="count"/> samples, plus the
    /// detune and a bias for warp amount and hard sync — the pitch the morph must be
    /// bandlimited for.</summary>
    private static float MorphMaxPitch(
        float[] pitchSamples, int count, float detuneCents, float warpAmt, bool hardSync)
    {
        // With no samples this falls back to 60, which is the pitch port default.
        var pitch = count > 0 ? pitchSamples[0] : 60f;
        for (var c = 1; c < count; c++)
        {
            if (pitchSamples[c] > pitch) pitch = pitchSamples[c];
        }
        // Example: pitch 60, detune 12, warpAmt 0.5 and hard sync give 60 + 0.06 + 7 + 14 = 81.06.
        return pitch + detuneCents / 200f
            + warpAmt * WarpTierPitchBias
            + (hardSync ? WarpTierPitchBias : 0f);
    }

    /// <summary>The table a voice should read: the imported table, else a cached extraction
    /// of the wave bank slot (requesting one when missing), else the built bank table
    /// (requesting a build when missing and meanwhile falling back to the playing table
    /// or table 0).</summary>
    private WavetableBank.Table? ResolveDeferred(int tableIndex, int wtSource, int wtMode)
    {
        // An imported table overrides both the wave bank slot and the factory table.
        if (ImportedTable is not null)
        {
            return ImportedTable;
        }
        if (wtSource >= 0 && _extractionCache is not null)
        {
            var resynth = _extractionCache.TryGetCached(wtSource, wtMode);
            if (resynth is not null)
            {
                return resynth;
            }
            // While the extraction is pending, execution falls through so that a bank table keeps
            // playing.
            _extractionCache.RequestExtraction(wtSource, wtMode);
        }
        if (!WavetableBank.TryAt(tableIndex, out var built))
        {
            // This returns null when nothing is playing yet and table 0 is unbuilt as well, so
            // callers must handle null.
            WavetableBank.RequestBuild(tableIndex);
            return _playing
                ?? (WavetableBank.TryAt(0, out var b) ? b : null);
        }
        return built;
    }

    /// <summary>
    /// Renders <paramref name="n"/> samples: the unison voices read the table under their pitch,
    /// warp and morph, panned across <paramref name="spread"/> into <paramref name="outL"/> and
    /// <paramref name="outR"/>, summed into <paramref name="outM"/>; <paramref name="syncOut"/> is 1
    /// on each sample the first voice's cycle starts. With <paramref name="hardSync"/> a rising
    /// <paramref name="syncIn"/> restarts every voice.
    /// </summary>
    public void Render(float pitch, float position, int tableIndex, float[]? fmIn, float fmAmount, int voices,
        float detuneCents, float spread, int warp, float warpAmount, int wtSource, int wtMode, float[]? rmIn,
        float rmAmount, float[]? syncIn, bool hardSync, int morph, float morphAmount, int n,
        float[] outM, float[] outL, float[] outR, float[] syncOut)
    {
        if (_services is not { DeferHeavyLoads: true } && tableIndex is >= 0 and < WavetableDesign.DesignedSlotBase)
            WavetableBank.At(tableIndex);
        var table = ResolveDeferred(tableIndex, wtSource, wtMode);
        if (table is null)
        {
            Array.Clear(outM, 0, n); Array.Clear(outL, 0, n); Array.Clear(outR, 0, n); Array.Clear(syncOut, 0, n);
            return;
        }
        _playing = table;
        if (pitch != _cachedPitch)
        {
            _cachedPitch = pitch;
            _cachedBaseInc = 440.0 * Math.Pow(2.0, (pitch - 69.0) / 12.0) / _sampleRate;
        }
        var count = Math.Clamp(voices, 1, MaxVoices);
        warpAmount = Math.Clamp(warpAmount, 0f, 1f);
        var frames = table.Frames;
        var at = Math.Clamp(position, 0f, 1f) * (frames.Length - 1);
        var f0 = Math.Min((int)at, frames.Length - 1);
        var f1 = Math.Min(f0 + 1, frames.Length - 1);
        var mix = at - f0;
        _pitchOne[0] = pitch;
        var morphing = TryMorphFrame(table, position, morph, morphAmount,
            MorphMaxPitch(_pitchOne, 1, detuneCents, warpAmount, hardSync), out var from, out var to, out var fading);
        // Sync and Formant warps read a faster slave cycle: the mip level follows it.
        var ratio = warp is 2 or 6 ? 1f + 7f * warpAmount : 1f;
        var targetGain = 1f / MathF.Sqrt(count);
        if (!_centrePrimed) { _centreGain = targetGain; _centrePrimed = true; }
        Span<double> inc = stackalloc double[MaxVoices];
        Span<float> gainL = stackalloc float[MaxVoices];
        Span<float> gainR = stackalloc float[MaxVoices];
        Span<int> level = stackalloc int[MaxVoices];
        Span<float> fade = stackalloc float[MaxVoices];
        var levels = table.Mips.Levels;
        var size = frames[0].Length;
        for (var v = 0; v < count; v++)
        {
            var side = count > 1 ? 2f * v / (count - 1) - 1f : 0f;
            inc[v] = _cachedBaseInc * Math.Pow(2.0, side * detuneCents * 0.5 / 1200.0);
            var pan = side * Math.Clamp(spread, 0f, 1f);
            gainL[v] = MathF.Sqrt(0.5f * (1f - pan));
            gainR[v] = MathF.Sqrt(0.5f * (1f + pan));
            var lp = (float)Math.Log2(Math.Max(1e-9, inc[v] * ratio * size));
            level[v] = table.Mips.LevelFor(inc[v] * ratio);
            fade[v] = level[v] + 1 < levels.Length ? Math.Clamp(lp - (level[v] - 1), 0f, 1f) : 0f;
        }
        var pole = DcPole;
        var fmScale = fmAmount / (2f * MathF.PI);
        for (var i = 0; i < n; i++)
        {
            // _syncClock holds the last sync input, so only a rising edge restarts the voices.
            var edge = hardSync && syncIn is not null && syncIn[i] >= 0.5f && _syncClock < 0.5;
            if (syncIn is not null) _syncClock = syncIn[i];
            if (edge)
            {
                Array.Copy(_phaseInit, _phase, MaxVoices);
                Array.Clear(_syncPhase);
            }
            var fm = fmIn is not null ? fmIn[i] * fmScale : 0f;
            _centreGain += (targetGain - _centreGain) * 0.002f;
            float sumL = 0f, sumR = 0f;
            syncOut[i] = 0f;
            for (var v = 0; v < count; v++)
            {
                var p = _phase[v] + fm;
                p -= Math.Floor(p);
                var read = warp is 2 or 6 ? _syncPhase[v] : WarpPhase(warp, warpAmount, p);
                float sample;
                if (morphing)
                    sample = ReadFrame(from!, read) * (fading ? 1f - mix : 1f) + (fading ? ReadFrame(to!, read) * mix : 0f);
                else
                {
                    var lv = levels[level[v]];
                    sample = ReadFrame(lv[f0], read) + (ReadFrame(lv[f1], read) - ReadFrame(lv[f0], read)) * mix;
                    if (fade[v] > 0f) sample = FadeToNextMip(sample, levels[level[v] + 1][f0], levels[level[v] + 1][f1], read, mix, fade[v]);
                }
                sample = WarpSample(warp, warpAmount, sample, p);
                sumL += sample * gainL[v];
                sumR += sample * gainR[v];
                _phase[v] += inc[v];
                _syncPhase[v] += inc[v] * ratio;
                if (_syncPhase[v] >= 1.0) _syncPhase[v] -= Math.Floor(_syncPhase[v]);
                if (_phase[v] >= 1.0)
                {
                    _phase[v] -= Math.Floor(_phase[v]);
                    _syncPhase[v] = 0.0;
                    if (v == 0) syncOut[i] = 1f;
                }
            }
            var ring = rmIn is not null ? 1f + (rmIn[i] - 1f) * Math.Clamp(rmAmount, 0f, 1f) : 1f;
            // Equal-power pan gains sum to sqrt(2) at the centre; the mono output is their mean.
            var l = sumL * _centreGain * MathF.Sqrt(2f) * ring;
            var r = sumR * _centreGain * MathF.Sqrt(2f) * ring;
            var m = (l + r) * 0.5f;
            outL[i] = _dcOutL = l - _dcInL + pole * _dcOutL; _dcInL = l;
            outR[i] = _dcOutR = r - _dcInR + pole * _dcOutR; _dcInR = r;
            outM[i] = _dcOutM = m - _dcInM + pole * _dcOutM; _dcInM = m;
        }
    }

    private static float ReadFrame(float[] frame, double phase)
    {
        var pos = (float)(phase * frame.Length);
        var i0 = Math.Min((int)pos, frame.Length - 1);
        var i1 = i0 + 1 == frame.Length ? 0 : i0 + 1;
        return frame[i0] + (frame[i1] - frame[i0]) * (pos - i0);
    }

    /// <summary>Where in the cycle a warp mode reads (Off, Bend, Mirror, Squeeze, Pulse and Asym move the phase).</summary>
    private static double WarpPhase(int warp, float amount, double p) => warp switch
    {
        1 => Math.Pow(p, 1.0 + 3.0 * amount),
        4 => p + ((p < 0.5 ? 2.0 * p : 2.0 * (1.0 - p)) - p) * amount,
        5 => Math.Min(p / (1.0 - 0.9 * amount), 0.999999),
        8 => p < 1.0 - 0.9 * amount ? p * 0.5 / (1.0 - 0.9 * amount) : 0.5 + (p - (1.0 - 0.9 * amount)) * 0.5 / (0.9 * amount),
        9 => p < 0.5 + 0.45 * amount ? p * 0.5 / (0.5 + 0.45 * amount) : 0.5 + (p - 0.5 - 0.45 * amount) * 0.5 / (0.5 - 0.45 * amount),
        _ => p,
    };

    /// <summary>What a warp mode does to the sample read (Fold, Formant, Quantize and Flip).</summary>
    private static float WarpSample(int warp, float amount, float sample, double p) => warp switch
    {
        3 => TriangleFold(sample * (1f + 4f * amount)),
        6 => sample * (0.5f - 0.5f * MathF.Cos(2f * MathF.PI * (float)p)),
        7 => MathF.Round(sample * (2f + (1f - amount) * 30f)) / (2f + (1f - amount) * 30f),
        10 => p >= 0.5 ? sample * (1f - 2f * amount) : sample,
        _ => sample,
    };

    /// <summary>Folds a signal back on itself instead of clipping it once it
    /// passes unity: a sine becomes a triangle on its way out.</summary>
    internal static float TriangleFold(float x)
    {
        // Worked values: x = 0 gives 0, x = 1 gives 1, x = 2 folds back to 0 and x = 3 gives -1.
        // The output repeats every 4 and stays within [-1, 1].
        var u = (x + 1f) * 0.25f;
        return 4f * MathF.Abs(u - MathF.Floor(u + 0.5f)) - 1f;
    }
}
