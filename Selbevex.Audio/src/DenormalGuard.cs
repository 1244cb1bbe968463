using System.Runtime.CompilerServices;

namespace Selbevex.Audio;

/// <summary>
/// Keeps filter and feedback state out of denormal range: a value too small to hear is replaced by
/// zero before it is stored, so decaying state never drops into slow subnormal arithmetic.
/// </summary>
public static class DenormalGuard
{
    /// <summary>
    /// Magnitudes below this are flushed; it lies far under the 16-bit floor (about 3e-5) and far
    /// above float's smallest normal (about 1.2e-38).
    /// </summary>
    public const float Threshold = 1e-15f;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Flush(float x) => x > -Threshold && x < Threshold ? 0f : x;
}
