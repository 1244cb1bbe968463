namespace Selbevex.Audio;

/// <summary>
/// One oscillator voice's morphed frames: the frame under the table position (<see cref="From"/>)
/// and the next one (<see cref="To"/>), which the voice blends by the position between them.
/// </summary>
public sealed class SpectralMorphVoice
{
    public float[]? From { get; private set; }
    public float[]? To { get; private set; }

    /// <summary>The position lies between two frames, so <see cref="To"/> is to be blended in.</summary>
    public bool Fading { get; private set; }

    /// <summary>False when the morph is off or has no amount: the voice reads its plain frames.</summary>
    public bool Update(float[][] frames, float position, int morph, float amount, int limit, SpectralMorphCache.Slots slots)
    {
        if (morph <= 0 || morph >= WavetableModules.MorphModeCount || amount <= 0f || frames.Length == 0) return false;
        var at = Math.Clamp(position, 0f, 1f) * (frames.Length - 1);
        var first = Math.Min((int)at, frames.Length - 1);
        var next = Math.Min(first + 1, frames.Length - 1);
        From = slots.Get(frames[first], morph, amount, limit);
        Fading = next != first && at > first;
        To = Fading ? slots.Get(frames[next], morph, amount, limit) : From;
        return true;
    }

    public void Reset()
    {
        From = To = null;
        Fading = false;
    }
}
