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
