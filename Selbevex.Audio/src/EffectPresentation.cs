namespace Selbevex.Audio;

// How an effect's control is presented on its panel.
public enum EffectControlRole { Main, Secondary, Mode, Hidden }

// The visualisation an effect panel draws.
public enum EffectDisplay
{
    /// <summary>
    /// Placeholder is the default value, so an unset display reads as it.
    /// </summary>
    Placeholder,
    ReverbDecay,
    DelayTaps,
    TransferCurve,
    EqCurve,
    ChorusVoices,
    SweepNotches,
    LevelBars,
    StereoField,
    HaasLanes,
    ChannelMatrix,
    WavePreview,
    SpectrumPreview,
    GainTrace,
    StepGrid,
    MotionCurve,
    Loudness
}

public enum EffectPanelKind { Standard, Dynamics, Equaliser }

public enum SpectralMorphType
{
    Off,
    LowPass,
    HighPass,
    HarmonicStretch,
    InharmonicStretch,
    FormantShift,
    Smear,
    RandomAmp,
    PhaseDisperse,
    Shepard
}

// One band of the parametric EQ.
public struct PeqBand
{
    public bool On;
    public PeqBandType Type;
    public float Freq;
    public float Gain;
    /// <summary>
    /// Freq, Gain, Q, Slope and Stereo are stored as given; nothing here clamps them.
    /// </summary>
    public float Q;
    public int Slope;
    public int Stereo;
}

public enum PeqBandType { Bell, LowShelf, HighShelf, LowCut, HighCut, Notch }
