using System.Runtime.CompilerServices;

namespace Selbevex.Audio.Dsp;

/// <summary>
/// A read tap on a <see cref="FractionalDelayLine"/> whose depth glides to a new target instead of
/// jumping, so moving a delay time live bends the pitch briefly rather than clicking.
/// </summary>
public struct GlidingTap
{
    /// <summary>Time constant of the glide.</summary>
    public const double GlideMs = 20.0;

    private readonly double _coefficient;
    private double _depth;
    private double _target;

    public GlidingTap(int sampleRate)
    {
        double samples = GlideMs * 0.001 * sampleRate;
        _coefficient = samples > 0 ? 1.0 - Math.Exp(-1.0 / samples) : 1.0;
    }

    /// <summary>Jumps straight to a depth in frames, with no glide.</summary>
    public void Snap(double frames)
    {
        _depth = frames;
        _target = frames;
    }

    /// <summary>Sets the depth in frames the tap glides toward.</summary>
    public void SetTarget(double frames) => _target = frames;

    /// <summary>Steps the glide by one sample and reads the line at the new depth.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public float Read(FractionalDelayLine line)
    {
        _depth += (_target - _depth) * _coefficient;
        return line.ReadHermite((float)_depth);
    }
}
