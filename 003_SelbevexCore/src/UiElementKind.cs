namespace Selbevex.Core
{
    /// <summary>
    /// No member has 14, 19 or 20. Casting one of those gives an unnamed value that Enum.IsDefined
    /// rejects. Each member's number is explicit, so it stays fixed if members are reordered.
    /// </summary>
    public enum UiElementKind
    {
        Knob = 0,
        Slider = 1,
        Toggle = 2,
        Label = 3,
        Panel = 4,
        Image = 5,
        GroupToggle = 6,
        Selector = 7,
        WavetableDisplay = 8,
        EnvelopeGraph = 9,
        XYPad = 10,
        ModMatrixList = 11,
        SamplePicker = 12,
        SampleName = 13,
        TabsRow = 14,
        Meter = 15,
        DeviceCard = 16,
        SpectrumAnalyser = 17,
        BandSplits = 18,
        Spectroscope = 19,
        DeviceTab = 20,
        DeviceChain = 21,
        ModSources = 22,
        LfoEditor = 23,
        PackPicker = 24,
        PackItemName = 25,
        TableDesigner = 26,
        DecayGraph = 27,
        DelayTaps = 28,
        TransferCurve = 29,
        EqCurve = 30,
        ChorusVoices = 31,
        SweepNotches = 32,
        LevelBars = 33,
        StereoField = 34,
        HaasLanes = 35,
        ChannelMatrix = 36,
        WavePreview = 37,
        SpectrumPreview = 38,
        GainTrace = 39,
        StepGrid = 40,
        Oscilloscope = 41,
        MotionCurve = 42,
        Loudness = 43
    }
}
