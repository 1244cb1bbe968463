using Selbevex.Audio.Dsp;

namespace Selbevex.Audio;

/// <summary>
/// Runtime state of one <c>fx.saturator</c>: the shaper is memoryless, but the tube's asymmetry
/// leaves a DC offset, which a blocker per side takes out.
/// </summary>
public sealed class SaturatorState
{
    private DcBlocker _dcL, _dcR;

    public SaturatorState(int sampleRate)
    {
        _dcL = DcBlocker.Create(sampleRate);
        _dcR = DcBlocker.Create(sampleRate);
    }

    public void Reset()
    {
        _dcL.Reset();
        _dcR.Reset();
    }

    /// <summary>
    /// The wet signal is the shaped input divided by the shape of a full-scale input, so a peak
    /// at 1 stays at 1 whatever the drive.
    /// </summary>
    public void Render(float drive, float character, float mix, float[] inL, float[] inR, int count, float[] outL, float[] outR)
    {
        var gain = 1f + Math.Clamp(drive, 0f, 1f) * (SaturatorModule.MaxDriveGain - 1f);
        var kind = (int)Math.Clamp(MathF.Round(character), 0, 2);
        var norm = 1f / Shape(gain, kind);
        var wet = Math.Clamp(mix, 0f, 1f);
        for (var i = 0; i < count; i++)
        {
            var l = Shape(inL[i] * gain, kind) * norm;
            var r = Shape(inR[i] * gain, kind) * norm;
            if (kind == 0)
            {
                l = _dcL.Process(l);
                r = _dcR.Process(r);
            }
            outL[i] = inL[i] + (l - inL[i]) * wet;
            outR[i] = inR[i] + (r - inR[i]) * wet;
        }
    }

    /// <summary>Tube leans (tanh with a bias, less on the negative side), tape rounds, diode bends hard.</summary>
    private static float Shape(float x, int kind) => kind switch
    {
        0 => MathF.Tanh(x + 0.2f) - MathF.Tanh(0.2f),
        1 => x / (1f + MathF.Abs(x)),
        _ => MathF.Sign(x) * (1f - MathF.Exp(-2f * MathF.Abs(x))),
    };
}
