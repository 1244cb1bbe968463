namespace Selbevex.Core;

// The tempo a loop's producer wrote into the file: beats per minute, the loop's length in
// beats, its meter, and whether it is a one shot rather than a loop.
public readonly record struct WavTempoChunk(double Bpm, int Beats, int MeterNumerator, int MeterDenominator, bool OneShot)
{
    // Whole bars only; 0 when the beats don't divide into the meter.
    public int Bars
    {
        get
        {
            // A zero numerator returns here before the modulo, which would throw. 16 beats in 4/4
            // give 4 bars; 14 beats give 0.
            if (Beats <= 0 || MeterNumerator <= 0 || Beats % MeterNumerator != 0)
            {
                return 0;
            }
            return Beats / MeterNumerator;
        }
    }
}
