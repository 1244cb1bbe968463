using System;

using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The graph's own vocabulary as <see cref="ModuleDescriptor"/>s the graph processes with: <c>gen.wave</c>
/// (oscillator), <c>env.adsr</c>, <c>util.glide</c>, <c>util.buffer</c> (clocked delay), the modulation tier
/// (<c>math.mul</c>, <c>math.select3</c>, <c>math.quantize</c>, <c>math.const</c>) and the controls:
/// <c>ctl.toggle</c> (binary switch), <c>ctl.dial</c> (fader), <c>ctl.slider</c> (slim fader),
/// <c>ctl.selector</c> (step selector), <c>ctl.macro</c> (one control driving many targets), <c>ctl.xy</c>
/// (two-axis pad), <c>ctl.tfxgate</c> (timeframe gate) — control modules have no audio output, only the
/// committed control value — plus <c>math.equalpower</c> (equal-power crossfader), <c>math.harmonic</c>
/// (per-partial pitch, see <see cref="GraphPrimitives.PartialPitch"/>) and <c>math.taper</c> (any control
/// value through a shaped response).
/// </summary>
public static class GraphPrimitives
{
    /// <summary>Oscillator/source primitive.</summary>
    public const string WaveGenTypeId = "gen.wave";

    /// <summary>Multiplicative merge primitive (amp-envelope VCAs, LFO depth, AM).</summary>
    public const string MultiplierTypeId = "math.mul";

    /// <summary>Control-rate scalar constant, for driving waveform/merge parameters.</summary>
    public const string ConstantTypeId = "math.const";

    /// <summary>Audio-rate three-way switch: <c>out = in{index}</c> per sample.</summary>
    public const string Select3TypeId = "math.select3";

    /// <summary>Control-rate quantize: snap <c>in</c> (0..1) to one of <c>steps</c> evenly spaced levels.</summary>
    public const string QuantizeTypeId = "math.quantize";

    /// <summary>Gate/trigger envelope generator: <c>gate</c> held high sustains, low releases.</summary>
    public const string AdsrTypeId = "env.adsr";

    /// <summary>Clocked circular buffer: <c>out = in</c> delayed by <c>time</c> seconds, fed back with <c>feedback</c>.</summary>
    public const string BufferTypeId = "util.buffer";

    /// <summary>Pitch glide: a control-rate value eased toward its target, <c>time</c> setting the approach speed.</summary>
    public const string GlideTypeId = "util.glide";

    /// <summary>Equal-power crossfader: one 0..1 position to an A/B gain pair.</summary>
    public const string EqualPowerTypeId = "math.equalpower";

    /// <summary>Control primitive: binary on/off latch (<c>ctl.toggle</c>).</summary>
    public const string ToggleTypeId = "ctl.toggle";

    /// <summary>Control primitive: fader/slider value (<c>ctl.dial</c>).</summary>
    public const string DialTypeId = "ctl.dial";

    /// <summary>Control primitive: slim fader/slider value (<c>ctl.slider</c>) — same committed value as <c>ctl.dial</c>, a narrow slot-friendly shape.</summary>
    public const string SliderTypeId = "ctl.slider";

    /// <summary>Control primitive: step selector across a range (<c>ctl.selector</c>).</summary>
    public const string SelectorTypeId = "ctl.selector";

    /// <summary>Control primitive: single control fanned into many targets (<c>ctl.macro</c>).</summary>
    public const string MacroTypeId = "ctl.macro";

    /// <summary>Control primitive: two-axis pad (<c>ctl.xy</c>).</summary>
    public const string XyTypeId = "ctl.xy";

    /// <summary>The declared pitch span (0..127) that pitch ports and <c>ctl.selector</c> range over. See <see cref="SelectorStep"/>.</summary>
    public const float SelectorDeclaredSpan = 127f;

    /// <summary>The port name every control's committed value is carried under.</summary>
    public const string ControlValuePort = "value";

    /// <summary>The declared length ceiling of <c>util.buffer</c>.</summary>
    public const float MaxBufferSeconds = 4f;

    /// <summary>The three oscillator shapes, in their <c>wave</c> choice indices.</summary>
    private static readonly string[] WaveChoices = ["Sin", "Saw", "Sqr"];

    /// <summary>
    /// Static readonly fields are initialised in textual order, so WaveChoices must stay declared
    /// above this descriptor or the wave port would be built with null choices. The same holds for
    /// ToggleChoices and TaperCurveNames further down. Pitch is a note number 0..127 with 60 as
    /// default. The fmAmount literal 8 must match MaxFmAmount. The 0..2 wave indices must match the
    /// shape switch in WaveGenState.Render, which sends any other index to Sin.
    /// </summary>
    public static readonly ModuleDescriptor WaveGenDescriptor = new()
    {
        TypeId = WaveGenTypeId,
        Ports =
        [
            new PortDescriptor { Id = "pitch", Name = "Pitch", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 60f, Min = 0f, Max = SelectorDeclaredSpan, Kind = PortKind.Pitch },
            // A choice port: the index 0..2 is Sin/Saw/Sqr.
            new PortDescriptor { Id = "wave", Name = "Waveform", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 2f, Kind = PortKind.Choice, Choices = WaveChoices },
            // The FM pair: fmIn is the audio-rate modulation source, scaled by fmAmount where 1 is
            // full-scale modulation.
            new PortDescriptor { Id = "fmIn", Name = "FM in", Direction = PortDirection.Input, Rate = PortRate.Audio, Default = 0f, Min = -1f, Max = 1f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "fmAmount", Name = "FM amount", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 8f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };

    /// <summary>The fmAmount ceiling.</summary>
    public const float MaxFmAmount = 8f;

    /// <summary>
    /// With b at its default of 1, out equals a, so a single connection to a passes through
    /// unchanged. a defaults to 0. Both inputs and out share -1..1, and the product of two values
    /// in that range stays inside it.
    /// </summary>
    public static readonly ModuleDescriptor MultiplierDescriptor = new()
    {
        TypeId = MultiplierTypeId,
        Ports =
        [
            new PortDescriptor { Id = "a", Name = "A", Direction = PortDirection.Input, Rate = PortRate.Audio, Default = 0f, Min = -1f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "b", Name = "B", Direction = PortDirection.Input, Rate = PortRate.Audio, Default = 1f, Min = -1f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };

    /// <summary>The <c>ctl.tfxgate</c> identifier.</summary>
    public const string TfxGateTypeId = "ctl.tfxgate";

    /// <summary>The <c>ctl.tfxgate</c> <c>schedule</c> ceiling.</summary>
    public const int MaxTfxSchedules = 1024;

    /// <summary>Timeframe gate: a <c>schedule</c> input and a single control output.</summary>
    public static readonly ModuleDescriptor TfxGateDescriptor = new()
    {
        TypeId = TfxGateTypeId,
        Ports =
        [
            new PortDescriptor { Id = "schedule", Name = "Schedule", Direction = PortDirection.Input, Rate = PortRate.Control, Min = 0f, Max = MaxTfxSchedules },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Control },
        ],
    };

    /// <summary>
    /// The in0..in2 ports must stay in step with the index range 0..2; adding an input would need
    /// Max raised as well. index is a Generic control rather than a Choice port, so it carries no
    /// option labels.
    /// </summary>
    public static readonly ModuleDescriptor Select3Descriptor = new()
    {
        TypeId = Select3TypeId,
        Ports =
        [
            // The index 0..2 picks which input reaches out.
            new PortDescriptor { Id = "index", Name = "Index", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 2f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "in0", Name = "In 0", Direction = PortDirection.Input, Rate = PortRate.Audio, Default = 0f, Min = -1f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "in1", Name = "In 1", Direction = PortDirection.Input, Rate = PortRate.Audio, Default = 0f, Min = -1f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "in2", Name = "In 2", Direction = PortDirection.Input, Rate = PortRate.Audio, Default = 0f, Min = -1f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };

    /// <summary>
    /// in and out are both 0..1 levels, so a quantized value fits back into any Level port. steps
    /// spans 0..128 and defaults to 0.
    /// </summary>
    public static readonly ModuleDescriptor QuantizeDescriptor = new()
    {
        TypeId = QuantizeTypeId,
        Ports =
        [
            new PortDescriptor { Id = "in", Name = "In", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "steps", Name = "Steps", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 128f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = 1f },
        ],
    };

    /// <summary>The largest magnitude the <c>math.const</c> value ranges declare.</summary>
    public const float ConstantLimit = 1_000_000f;

    /// <summary>
    /// The value input and out share ±ConstantLimit, so any stored value fits the output range. It
    /// uses the ControlValuePort id like the ctl.* controls, yet IsControlType is false for
    /// math.const.
    /// </summary>
    public static readonly ModuleDescriptor ConstantDescriptor = new()
    {
        TypeId = ConstantTypeId,
        Ports =
        [
            new PortDescriptor { Id = ControlValuePort, Name = "Value", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = -ConstantLimit, Max = ConstantLimit, Kind = PortKind.Generic },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = -ConstantLimit, Max = ConstantLimit },
        ],
    };

    /// <summary>
    /// attack accepts 0, but AdsrState still ramps over at least 1 ms, which is 48 samples at 48
    /// kHz. The curve range -1..1 matches the clamp in AdsrState. At curve 0 the attack is linear,
    /// and decay and release cover 99.9% of their travel within their set time.
    /// </summary>
    public static readonly ModuleDescriptor AdsrDescriptor = new()
    {
        TypeId = AdsrTypeId,
        EditorKind = UiElementKind.Adsr,
        Ports =
        [
            new PortDescriptor { Id = "gate", Name = "Gate", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Gate },
            new PortDescriptor { Id = "trigger", Name = "Trigger", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Gate },
            new PortDescriptor { Id = "attack", Name = "Attack", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.005f, Min = 0f, Max = 10f, Kind = PortKind.Seconds },
            new PortDescriptor { Id = "decay", Name = "Decay", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.05f, Min = 0f, Max = 10f, Kind = PortKind.Seconds },
            new PortDescriptor { Id = "sustain", Name = "Sustain", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.8f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "release", Name = "Release", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.1f, Min = 0f, Max = 10f, Kind = PortKind.Seconds },
            new PortDescriptor { Id = "curve", Name = "Curve", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = -1f, Max = 1f, Kind = PortKind.Generic },
            // Extended form: held-low warm-up and held-high plateau around the classic shape — both
            // default 0s (a both-zero instance renders like plain attack/decay/sustain/release).
            new PortDescriptor { Id = "delay", Name = "Delay", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 10f, Kind = PortKind.Seconds },
            new PortDescriptor { Id = "hold", Name = "Hold", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 10f, Kind = PortKind.Seconds },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = 1f },
        ],
    };

    /// <summary>
    /// The time literal 4 must match MaxBufferSeconds. The defaults are a 0.25 s delay with no
    /// feedback, so a freshly added buffer repeats its input once.
    /// </summary>
    public static readonly ModuleDescriptor BufferDescriptor = new()
    {
        TypeId = BufferTypeId,
        Ports =
        [
            new PortDescriptor { Id = "in", Name = "In", Direction = PortDirection.Input, Rate = PortRate.Audio, Default = 0f, Min = -1f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "time", Name = "Time", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.25f, Min = 0f, Max = 4f, Kind = PortKind.Seconds },
            // 0.99 — not 1: unity feedback is a constant-amplitude drone, not a delay.
            new PortDescriptor { Id = "feedback", Name = "Feedback", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 0.99f, Kind = PortKind.Level },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        ],
    };

    /// <summary>The <c>util.glide</c> <c>time</c> port's ceiling.</summary>
    public const float MaxGlideSeconds = 2f;

    /// <summary>
    /// in is listed in PrimaryPorts and defaults to 0.5, the centre position. Both gains share the
    /// 0..1 range.
    /// </summary>
    public static readonly ModuleDescriptor EqualPowerDescriptor = new()
    {
        TypeId = EqualPowerTypeId,
        PrimaryPorts = ["in"],
        Ports =
        [
            new PortDescriptor { Id = "in", Name = "Position", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outA", Name = "A gain", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = 1f },
            new PortDescriptor { Id = "outB", Name = "B gain", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = 1f },
        ],
    };

    /// <summary>
    /// in and out share the 0..127 pitch range, so gliding never leaves it. GlideState uses a third
    /// of time as its time constant, so the default 0.1 s closes about 95% of a pitch jump within
    /// 0.1 s.
    /// </summary>
    public static readonly ModuleDescriptor GlideDescriptor = new()
    {
        TypeId = GlideTypeId,
        Ports =
        [
            new PortDescriptor { Id = "in", Name = "Pitch in", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 60f, Min = 0f, Max = SelectorDeclaredSpan, Kind = PortKind.Pitch },
            new PortDescriptor { Id = "time", Name = "Time", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.1f, Min = 0f, Max = MaxGlideSeconds, Kind = PortKind.Seconds },
            new PortDescriptor { Id = "out", Name = "Pitch out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = SelectorDeclaredSpan },
        ],
    };

    /// <summary>Two channels (Off/On).</summary>
    private static readonly string[] ToggleChoices = ["Off", "On"];

    /// <summary>
    /// The Choice port's Max of 1 must match the two ToggleChoices entries, so every valid index
    /// has a label.
    /// </summary>
    public static readonly ModuleDescriptor ToggleDescriptor = new()
    {
        TypeId = ToggleTypeId,
        Ports =
        [
            // A choice port: the index is the channel (0 Off / 1 On); out is the 0/1 flag.
            new PortDescriptor { Id = ControlValuePort, Name = "Value", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = ToggleChoices },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = 1f },
        ],
    };

    /// <summary><c>ctl.dial</c>: its <c>value</c> port and normalised <c>out</c>.</summary>
    public static readonly ModuleDescriptor DialDescriptor = new()
    {
        TypeId = DialTypeId,
        Ports =
        [
            new PortDescriptor { Id = ControlValuePort, Name = "Value", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = 1f },
        ],
    };

    /// <summary><c>ctl.xy</c>: the <c>x</c>/<c>y</c> pad as its <see cref="ModuleDescriptor.PrimaryPorts"/>, edited as one 2D handle, with a normalised output per axis.</summary>
    public static readonly ModuleDescriptor XyDescriptor = new()
    {
        TypeId = XyTypeId,
        PrimaryPorts = ["x", "y"],
        EditorKind = UiElementKind.Xy,
        Ports =
        [
            new PortDescriptor { Id = "x", Name = "X", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "y", Name = "Y", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "outX", Name = "X out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = 1f },
            new PortDescriptor { Id = "outY", Name = "Y out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = 1f },
        ],
    };

    /// <summary><c>ctl.macro</c>: its fanned-from <c>value</c> port and normalised <c>out</c>.</summary>
    public static readonly ModuleDescriptor MacroDescriptor = new()
    {
        TypeId = MacroTypeId,
        Ports =
        [
            new PortDescriptor { Id = ControlValuePort, Name = "Value", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = 1f },
        ],
    };

    /// <summary><c>ctl.slider</c>: the same committed value and ports as <see cref="DialDescriptor"/>.</summary>
    public static readonly ModuleDescriptor SliderDescriptor = new()
    {
        TypeId = SliderTypeId,
        Ports =
        [
            new PortDescriptor { Id = ControlValuePort, Name = "Value", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0.5f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = 1f },
        ],
    };

    /// <summary><c>ctl.selector</c>: a value over the declared pitch span and a step <c>count</c> of 2..128.</summary>
    public static readonly ModuleDescriptor SelectorDescriptor = new()
    {
        TypeId = SelectorTypeId,
        Ports =
        [
            new PortDescriptor { Id = ControlValuePort, Name = "Value", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = SelectorDeclaredSpan, Kind = PortKind.Generic },
            new PortDescriptor { Id = "count", Name = "Steps", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 3f, Min = 2f, Max = 128f, Kind = PortKind.Generic },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = SelectorDeclaredSpan },
        ],
    };

    /// <summary>The <c>math.harmonic</c> harmonic ceiling.</summary>
    public const int MaxHarmonic = 32;

    /// <summary>The <c>math.harmonic</c> identifier.</summary>
    public const string HarmonicTypeId = "math.harmonic";

    /// <summary>Partial/harmonic selection: a control module mapping <c>pitch</c>+<c>harmonic</c> to the committed <c>out</c> pitch (see <see cref="PartialPitch"/>).</summary>
    public static readonly ModuleDescriptor HarmonicDescriptor = new()
    {
        TypeId = HarmonicTypeId,
        Ports =
        [
            new PortDescriptor { Id = "pitch", Name = "Pitch", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 60f, Min = 0f, Max = SelectorDeclaredSpan, Kind = PortKind.Pitch },
            // Kind Generic: a raw harmonic index, never a bounded 0..1 level - see PartialPitch below.
            new PortDescriptor { Id = "harmonic", Name = "Harmonic", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = 1f, Max = MaxHarmonic, Kind = PortKind.Generic },
            new PortDescriptor { Id = "out", Name = "Pitch", Direction = PortDirection.Output, Rate = PortRate.Control, Min = 0f, Max = SelectorDeclaredSpan },
        ],
    };

    /// <summary>The <c>math.taper</c> identifier.</summary>
    public const string TaperTypeId = "math.taper";

    /// <summary>The <c>math.taper</c> <c>min</c>/<c>max</c> value ceiling — mirrors <see cref="ConstantLimit"/>.</summary>
    public const float TaperLimit = 1_000_000f;

    /// <summary><c>math.taper</c>'s shaped-response channels, in their <c>curve</c> choice indices (see <see cref="ControlCurves"/>).</summary>
    private static readonly string[] TaperCurveNames = ["Linear", "Exponential", "Squared", "Cubed", "Sixth at centre"];

    /// <summary>Shaped mapping: <c>in</c> (0..1) through a <c>curve</c> response, then expanded over <c>min</c>..<c>max</c> (see <see cref="Taper"/>) — any control value, shaped and linearly scaled, so any control can use a nonlinear response without dedicated curve ports.</summary>
    public static readonly ModuleDescriptor TaperDescriptor = new()
    {
        TypeId = TaperTypeId,
        PrimaryPorts = ["in"],
        Ports =
        [
            new PortDescriptor { Id = "in", Name = "Position", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Level },
            // min/max: the output range the shaped position is scaled over.
            new PortDescriptor { Id = "min", Name = "Min", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = -TaperLimit, Max = TaperLimit, Kind = PortKind.Generic },
            new PortDescriptor { Id = "max", Name = "Max", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 1f, Min = -TaperLimit, Max = TaperLimit, Kind = PortKind.Generic },
            new PortDescriptor { Id = "curve", Name = "Curve", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f, Min = 0f, Max = TaperCurveNames.Length - 1, Kind = PortKind.Choice, Choices = TaperCurveNames },
            new PortDescriptor { Id = "out", Name = "Out", Direction = PortDirection.Output, Rate = PortRate.Control, Min = -TaperLimit, Max = TaperLimit },
        ],
    };

    /// <summary>The committed value a <c>ctl.selector</c> resolves for a per-step fraction: that share of the 0..<see cref="SelectorDeclaredSpan"/> declared range.</summary>
    public static float SelectorStep(float perStep) => SelectorDeclaredSpan * perStep;

    /// <summary>True for a <c>ctl.*</c> type.</summary>
    public static bool IsControlType(string typeId) => typeId.StartsWith("ctl.", StringComparison.Ordinal);

    /// <summary><c>math.harmonic</c>'s pitch mapping: the harmonic index (rounded, at least 1) raises the pitch by <c>12 × log₂(harmonic)</c> semitones, clamped to the 0..<see cref="SelectorDeclaredSpan"/> range. Harmonic 1 is the unmodified fundamental.</summary>
    public static float PartialPitch(float pitch, float harmonic)
    {
        // MathF.Round rounds halves to even, so a harmonic of 2.5 gives 2 and 3.5 gives 4.
        int h = (int)MathF.Round(harmonic);
        // Zero and negative harmonics fall back to the fundamental. Nothing here caps the top:
        // MaxHarmonic bounds only the port, and the final clamp limits the resulting pitch.
        if (h < 1) h = 1;
        // This gives the same result as the general case, since log₂ of 1 is 0, but skips the log
        // call.
        if (h == 1) return Math.Clamp(pitch, 0f, SelectorDeclaredSpan);
        // Harmonic 2 adds 12 semitones, 3 adds about 19.02 and 4 adds 24. Pitch 60 with harmonic
        // 32 gives 120. Pitch 100 with harmonic 8 would be 136 and is clamped to 127.
        return Math.Clamp(pitch + 12f * MathF.Log2(h), 0f, SelectorDeclaredSpan);
    }

    /// <summary><c>math.taper</c>'s response: shape a caller-supplied 0..1 control position (<c>in</c>) through <c>curve</c> and expand it over <c>min</c>..<c>max</c> — see <see cref="ControlCurves"/> for each shape's exact formula.</summary>
    public static float Taper(float position, float min, float max, float curve)
        => ControlCurves.Map(position, min, max, ControlCurves.FromValue(curve));
}
