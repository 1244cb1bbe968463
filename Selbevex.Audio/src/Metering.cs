namespace Selbevex.Audio;

public enum MeterKind { GainReductionDb, Balance, LevelDb, ThresholdDb, GateState, Correlation, Phase, Readout }
public enum MeterSource { Module, Output }

// Live read access to a module's published meter values, for the DAW side to draw meters.
public interface IMeterSource
{
    /// <summary>
    /// On false the value is not to be used.
    /// </summary>
    bool TryReadMeter(string meterId, out float value);
}
