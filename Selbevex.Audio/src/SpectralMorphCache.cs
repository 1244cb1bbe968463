namespace Selbevex.Audio;

/// <summary>
/// Morphed frames kept for reuse: a voice playing the same frame under the same morph, amount
/// (to 1/64) and harmonic limit reads the frame already made.
/// </summary>
public static class SpectralMorphCache
{
    /// <summary>One graph's store of morphed frames, shared by its voices.</summary>
    public sealed class Slots
    {
        private const int Capacity = 256;
        private readonly Dictionary<(float[] Frame, int Morph, int Amount, int Limit), float[]> _frames = new();

        /// <summary>The frame under the morph, made now when not kept.</summary>
        public float[] Get(float[] frame, int morph, float amount, int limit)
        {
            var key = (frame, morph, (int)MathF.Round(Math.Clamp(amount, 0f, 1f) * 64f), limit);
            if (_frames.TryGetValue(key, out var made)) return made;
            if (_frames.Count >= Capacity) _frames.Clear();
            return _frames[key] = SpectralMorph.Apply(frame, (SpectralMorphType)morph, key.Item3 / 64f, limit);
        }
    }
}
