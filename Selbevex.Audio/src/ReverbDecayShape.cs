/*
 * Turns plate settings into a straight-line reverb decay model with separate broadband and 8 kHz
 * RT60 values. FromFace maps face controls onto plate decay and size, and FromPlate derives both
 * decay times from the per-pass gain and the damping. LevelDb and HighLevelDb then read those
 * slopes after the predelay, never dropping below FloorDb.
 */
using Selbevex.Audio.Dsp;
using Selbevex.Core;

namespace Selbevex.Audio;

public readonly record struct ReverbDecayShape(
    float PredelaySeconds,
    float Rt60Seconds,
    float HighRt60Seconds,
    float WindowSeconds)
{
    public const float HighFrequencyHz = 8000f;
    public const float SampleRate = 48000f;
    public const float FloorDb = -66f;
    private static readonly float[] Windows = [0.25f, 0.5f, 1, 1.5f, 2, 3, 4, 6, 8, 10, 15, 20, 30];

    public static ReverbDecayShape FromPlate(float predelaySeconds, float decay, float size, float damping)
    {
        size = Math.Clamp(size, 0.05f, 3);
        float gain = PlateModule.PerPassGain(decay, size);
        float circuit = 21_589f * size / 29_761f;
        // Natural-log loss per circuit, taken as the per-pass gain applied four times; gain 0.9
        // gives about -0.421.
        float low = 4 * MathF.Log(gain);
        float open = 1 - Math.Clamp(damping, 0f, 1f) * Math.Clamp(damping, 0f, 1f);
        // The high band also loses twice the damping filter's magnitude at 8 kHz each circuit;
        // damping 0 makes open 1, so high equals low.
        float high = low + 2 * MathF.Log(OnePoleMagnitude(open, HighFrequencyHz, SampleRate));
        float low60 = Rt60(circuit, low);
        float high60 = MathF.Min(low60, Rt60(circuit, high));
        float predelay = Math.Clamp(predelaySeconds, 0f, .5f);
        return new(predelay, low60, high60, WindowFor(predelay + low60));
    }

    public static ReverbDecayShape FromFace(float predelaySeconds, float rt60Seconds, float sizeFraction, float damping) =>
        FromPlate(predelaySeconds, BuiltInEffects.PlateDecayFor(Math.Clamp(rt60Seconds, 0.2f, 18f)), BuiltInEffects.PlateSizeFor(sizeFraction), damping);

    public float LevelDb(float seconds) => Level(seconds, Rt60Seconds);
    public float HighLevelDb(float seconds) => Level(seconds, HighRt60Seconds);
    private float Level(float seconds, float rt60)
    {
        if (seconds < PredelaySeconds)
            return FloorDb;
        // Falls 60 dB per rt60 after the predelay: with rt60 2 s and predelay 0.1 s, 1.1 s gives
        // -30 dB.
        return MathF.Max(FloorDb, -60 * (seconds - PredelaySeconds) / MathF.Max(rt60, .0001f));
    }

    public static float WindowFor(float seconds)
    {
        // Takes the first window at least 15% longer than the decay; 2 s needs 2.3 and gets 3.
        float required = seconds * 1.15f;
        foreach (float each in Windows)
            if (each >= required)
                return each;
        return Windows[^1];
    }

    private static float Rt60(float circuitSeconds, float lnLossPerCircuit) =>
        lnLossPerCircuit >= 0 ? float.PositiveInfinity : MathF.Log(.001f) * circuitSeconds / lnLossPerCircuit;

    internal static float OnePoleMagnitude(float open, float hz, float sampleRate)
    {
        float a = 1 - open;
        float omega = 2 * MathF.PI * hz / sampleRate;
        return open / MathF.Sqrt(MathF.Max(1e-12f, 1 - 2 * a * MathF.Cos(omega) + a * a));
    }
}
