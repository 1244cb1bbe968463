/*
 * Applies one stereo gain stage per block. The controls become a linear level, a balance gain for
 * each channel, ±1 inversion signs and a 0-or-1 mono amount, and these set the targets of five
 * smoothers. The first block after construction or Reset snaps the smoothers to those targets, and
 * later blocks only retarget them, so changes ramp sample by sample. Rendering then copies the
 * input when everything has settled at unity, runs a loop with fixed factors when everything has
 * settled, or steps every smoother per sample.
 */
namespace Selbevex.Audio;

using Selbevex.Audio.Dsp;

/// <summary>
/// Realtime state for a stereo gain. Gain, balance, mono and the inversion
/// switches ramp over a few milliseconds instead of stepping, so changing
/// them does not click.
/// </summary>
public sealed class Gain2State : IMeterSource
{
    /// <summary>
    /// Signs ramp between 1 and -1, so an inversion passes through silence instead of flipping the
    /// waveform within one sample.
    /// </summary>
    private OnePoleSmoother _signL;
    private OnePoleSmoother _signR;
    private OnePoleSmoother _mono;
    /// <summary>
    /// Each holds the level times that channel's balance, so gain and pan share one ramp; for
    /// example, 6 dB with pan 0.5 gives about 1.0 on the left and 2.0 on the right.
    /// </summary>
    private OnePoleSmoother _gainL;
    private OnePoleSmoother _gainR;
    private LevelFollower _levelL, _levelR;
    private bool _primed;

    public Gain2State(int sampleRate)
    {
        _signL = new(Gain2Module.SmoothingMs, sampleRate, 1f);
        _signR = new(Gain2Module.SmoothingMs, sampleRate, 1f);
        _mono = new(Gain2Module.SmoothingMs, sampleRate, 0f);
        _gainL = new(Gain2Module.SmoothingMs, sampleRate, 1f);
        _gainR = new(Gain2Module.SmoothingMs, sampleRate, 1f);
    }

    public float LevelLeftDb => _levelL.Db;
    public float LevelRightDb => _levelR.Db;

    public bool TryReadMeter(string meterId, out float value)
    {
        switch (meterId)
        {
            case "levelL": value = _levelL.Db; return true;
            case "levelR": value = _levelR.Db; return true;
            default: value = 0f; return false;
        }
    }

    /// <summary>
    /// Only clears priming and the meters; the smoothers keep their values until the next Render
    /// snaps them to fresh targets.
    /// </summary>
    public void Reset()
    {
        _primed = false;
        _levelL.Reset();
        _levelR.Reset();
    }

    public void Render(
        float gainDb, float pan, float invertL, float invertR, float mono,
        float[] inL, float[] inR, int count, float[] outL, float[] outR)
    {
        var level = Gain2Module.Linear(gainDb);
        var (balanceL, balanceR) = Gain2Module.Balance(pan);

        var signL = invertL >= 0.5f ? -1f : 1f;
        var signR = invertR >= 0.5f ? -1f : 1f;
        var monoAmount = mono >= 0.5f ? 1f : 0f;

        var targetL = level * balanceL;
        var targetR = level * balanceR;

        if (!_primed)
        {
            // Snap on the first block so the patch starts at the right level.
            _primed = true;
            _signL.Snap(signL);
            _signR.Snap(signR);
            _mono.Snap(monoAmount);
            _gainL.Snap(targetL);
            _gainR.Snap(targetR);
        }
        else
        {
            _signL.SetTarget(signL);
            _signR.SetTarget(signR);
            _mono.SetTarget(monoAmount);
            _gainL.SetTarget(targetL);
            _gainR.SetTarget(targetR);
        }

        var steady = _signL.IsSettled && _signR.IsSettled && _mono.IsSettled
                  && _gainL.IsSettled && _gainR.IsSettled;

        // The comparison is exact, so the copy path is taken only when every smoother has settled
        // at exactly its unity value.
        if (steady && _signL.Current == 1f && _signR.Current == 1f
            && _mono.Current == 0f && _gainL.Current == 1f && _gainR.Current == 1f)
        {
            // Unity: move the block without arithmetic.
            Array.Copy(inL, outL, count);
            Array.Copy(inR, outR, count);
        }
        else if (steady)
        {
            // The common case: nothing moving, so keep the values in registers.
            var m = _mono.Current;
            var sl = _signL.Current;
            var sr = _signR.Current;
            var cl = _gainL.Current;
            var cr = _gainR.Current;

            for (var i = 0; i < count; i++)
            {
                var l = inL[i] * sl;
                var r = inR[i] * sr;
                var sum = (l + r) * 0.5f;

                // m blends each channel towards the average of both: with m = 1, l = 0.8 and r =
                // 0.2, both sides become 0.5 before gain, and with m = 0 they pass unchanged.
                outL[i] = (l + (sum - l) * m) * cl;
                outR[i] = (r + (sum - r) * m) * cr;
            }
        }
        else
        {
            for (var i = 0; i < count; i++)
            {
                var l = inL[i] * _signL.Next();
                var r = inR[i] * _signR.Next();
                var m = _mono.Next();
                var sum = (l + r) * 0.5f;

                outL[i] = (l + (sum - l) * m) * _gainL.Next();
                outR[i] = (r + (sum - r) * m) * _gainR.Next();
            }
        }

        // The meters read the output after gain, balance and mono, over the first count samples
        // only.
        _levelL.Observe(outL.AsSpan(0, count));
        _levelR.Observe(outR.AsSpan(0, count));
    }
}
