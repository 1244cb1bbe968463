namespace Selbevex.Audio;

/// <summary>The algorithmic reverb: four damped feedback comb filters in parallel, followed
/// by two allpass filters in series, with slightly longer delays on the right channel
/// than on the left.</summary>
public static class Reverb2Module
{
    /// <summary>
    /// The descriptor and the catalog entry both use this id, so changing it changes both.
    /// </summary>
    public const string TypeId = "fx.reverb2";

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        Ports =
        [
            new PortDescriptor { Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "size", Name = "Size", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "damping", Name = "Damping", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "mix", Name = "Mix", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.3f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };

    public static readonly (string TypeId, string DisplayName)[] CatalogEntries =
    [
        (TypeId, "Reverb 2 (algorithmic)"),
    ];
}

/// <summary>One first-order lowpass (the reverb's damping) in a feedback comb.</summary>
internal sealed class Reverb2Comb
{
    private readonly float[] _ring;
    private int _write;
    private float _filterStore;

    public Reverb2Comb(int delaySamples)
    {
        // At least one slot, so a tiny or zero scaled delay still leaves a ring that Process can
        // index.
        _ring = new float[Math.Max(1, delaySamples)];
    }

    public void Clear()
    {
        Array.Clear(_ring);
        _filterStore = 0f;
    }

    public float Process(float input, float feedback, float damp1, float damp2)
    {
        // The slot is read before it is overwritten, so the delay equals the ring length.
        var output = _ring[_write];
        _filterStore = DenormalGuard.Flush(output * damp2 + _filterStore * damp1);
        _ring[_write] = DenormalGuard.Flush(input + _filterStore * feedback);
        _write++;
        if (_write >= _ring.Length)
        {
            _write = 0;
        }
        return output;
    }
}

/// <summary>The reverb's series allpasses: a fixed 0.5 feedback for diffusion without
/// adding colour of its own.</summary>
internal sealed class Reverb2Allpass
{
    private const float Feedback = 0.5f;
    private readonly float[] _ring;
    private int _write;

    public Reverb2Allpass(int delaySamples)
    {
        _ring = new float[Math.Max(1, delaySamples)];
    }

    public void Clear()
    {
        Array.Clear(_ring);
    }

    public float Process(float input)
    {
        var buffered = _ring[_write];
        var output = -input + buffered;
        _ring[_write] = DenormalGuard.Flush(input + buffered * Feedback);
        _write++;
        if (_write >= _ring.Length)
        {
            _write = 0;
        }
        return output;
    }
}

/// <summary>State for <see cref="Reverb2Module"/>. The reverb core runs at half the sample
/// rate: each pair of input frames is averaged and stepped once, and the resulting wet
/// output is held under both frames. <see cref="IsQuiet"/> reports when the wet output
/// has stayed below 0.0001 for 8000 consecutive samples.</summary>
internal sealed class Reverb2State
{
    // Right-channel tuning offset in samples, scaled with the sample rate like the tunings.
    private const int StereoSpread = 23;

    private static readonly int[] CombTuningL = [1116, 1188, 1277, 1356];
    private static readonly int[] AllpassTuningL = [556, 441];

    private readonly Reverb2Comb[] _combsL;
    private readonly Reverb2Comb[] _combsR;
    private readonly Reverb2Allpass[] _allpassL;
    private readonly Reverb2Allpass[] _allpassR;

    private int _quietCountdown;

    // Half-rate hold: the first frame of a pair waits here, and the wet output of the
    // last core step is replayed under each frame.
    private bool _pairPending;
    private float _pendingL;
    private float _pendingR;
    private float _heldWetL;
    private float _heldWetR;

    public Reverb2State(int sampleRate)
    {
        // Tunings are delay lengths in samples at 44100 Hz, halved because the core runs at half
        // rate. At 48000 Hz the scale is 0.5442, so the 1116 comb gets (int)607.3 = 607 samples.
        var sampleRateScale = sampleRate * 0.5f / 44100f;
        _combsL = new Reverb2Comb[CombTuningL.Length];
        _combsR = new Reverb2Comb[CombTuningL.Length];
        for (var i = 0; i < CombTuningL.Length; i++)
        {
            _combsL[i] = new Reverb2Comb((int)(CombTuningL[i] * sampleRateScale));
            // The stereo offset is scaled like the tunings. At 48000 Hz, 23 becomes about 12 extra
            // samples.
            _combsR[i] = new Reverb2Comb((int)((CombTuningL[i] + StereoSpread) * sampleRateScale));
        }

        _allpassL = new Reverb2Allpass[AllpassTuningL.Length];
        _allpassR = new Reverb2Allpass[AllpassTuningL.Length];
        for (var i = 0; i < AllpassTuningL.Length; i++)
        {
            _allpassL[i] = new Reverb2Allpass((int)(AllpassTuningL[i] * sampleRateScale));
            _allpassR[i] = new Reverb2Allpass((int)((AllpassTuningL[i] + StereoSpread) * sampleRateScale));
        }
    }

    /// <summary>True once the wet output has been all-quiet for <c>≥8000</c> consecutive
    /// samples.</summary>
    public bool IsQuiet => _quietCountdown <= 0;

    /// <summary>Reset the comb/allpass rings and the quiet counter. The hold starts over
    /// too.</summary>
    public void Reset()
    {
        foreach (var comb in _combsL) comb.Clear();
        foreach (var comb in _combsR) comb.Clear();
        foreach (var allpass in _allpassL) allpass.Clear();
        foreach (var allpass in _allpassR) allpass.Clear();
        // Zero means IsQuiet is true right after a reset, matching the cleared rings.
        _quietCountdown = 0;
        _pairPending = false;
        _pendingL = _pendingR = 0f;
        _heldWetL = _heldWetR = 0f;
    }

    /// <summary>Render <c>to - from</c> frames, reading the inputs and writing the outputs
    /// from index 0.</summary>
    public void Render(float size, float damping, float mix, float[] inL, float[] inR, int from, int to, float[] outL, float[] outR)
    {
        // Feedback spans 0.28 to 0.98 and stays below 1, so the comb tails decay. Size 0.5 gives
        // 0.63.
        var feedback = 0.28f + Math.Clamp(size, 0f, 1f) * 0.70f;
        // Damping is a one-pole lowpass inside the comb; its ceiling is 0.4.
        var damp1 = Math.Clamp(damping, 0f, 1f) * 0.40f;
        // damp1 + damp2 = 1, so the comb lowpass passes a constant signal at unity gain.
        var damp2 = 1f - damp1;
        mix = Math.Clamp(mix, 0f, 1f);
        var dryAmount = 1f - mix;

        for (var i = from; i < to; i++)
        {
            // Average each pair of frames, run one core step, and hold its output.
            var frameL = inL[i - from];
            var frameR = inR[i - from];
            // The pending frame survives across Render calls. With an odd block length, the next
            // block starts by completing the pair.
            if (!_pairPending)
            {
                _pendingL = frameL;
                _pendingR = frameR;
                _pairPending = true;
            }
            else
            {
                // The core steps only on the second frame of each pair. The first frame of a pair
                // still outputs the previous step's wet value.
                var sideL = (_pendingL + frameL) * 0.5f;
                var sideR = (_pendingR + frameR) * 0.5f;
                var wet = StepCore(sideL, sideR, feedback, damp1, damp2);
                _heldWetL = wet.L;
                _heldWetR = wet.R;
                _pairPending = false;
            }

            outL[i - from] = frameL * dryAmount + _heldWetL * mix;
            outR[i - from] = frameR * dryAmount + _heldWetR * mix;

            // Any held wet sample above 0.0001 on either channel restarts the countdown.
            if (Math.Abs(_heldWetL) > 0.0001f || Math.Abs(_heldWetR) > 0.0001f)
            {
                // The 8000 counts output frames, not core steps. It is about 4000 core steps.
                _quietCountdown = 8000;
            }
            else if (_quietCountdown > 0)
            {
                _quietCountdown--;
            }
        }
    }

    private (float L, float R) StepCore(float xl, float xr, float feedback, float damp1, float damp2)
    {
        var sumL = 0f;
        // The four comb outputs are summed without scaling, so the wet signal can exceed the input
        // range.
        foreach (var comb in _combsL) sumL += comb.Process(xl, feedback, damp1, damp2);
        var sumR = 0f;
        foreach (var comb in _combsR) sumR += comb.Process(xr, feedback, damp1, damp2);
        foreach (var allpass in _allpassL) sumL = allpass.Process(sumL);
        foreach (var allpass in _allpassR) sumR = allpass.Process(sumR);
        return (sumL, sumR);
    }
}
