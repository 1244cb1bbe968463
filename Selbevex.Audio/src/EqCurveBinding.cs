namespace Selbevex.Audio;

using Selbevex.Core;

/// <summary>
/// The response-curve editor's view of one device's EQ or filter. Band values are read from
/// the strip faces that carry them. "Add a band", "remove this band", "move it to here" and
/// "reset it" become (component, parameter, value) writes through those same faces. Every
/// curve is evaluated at the fixed display rate.
/// </summary>
public sealed class EqCurveBinding
{
    /// <summary>
    /// Every response curve, handle position and notch search is evaluated at this rate, whatever
    /// rate the device actually runs at.
    /// </summary>
    public const int DisplayRate = 48000;            // the standard view rate

    /// <summary>
    /// One band slot's controls, keyed by its 0-based band and bare field (on/type/freq/gain/q,
    /// slope/stereo): the strip face that carries it, and the target it writes - resolved once
    /// when the editor opens.
    /// </summary>
    private readonly Dictionary<(int Band, string Field), (ModuleInstance Face, UiTarget Target)> _faces = new();

    private EqCurveBinding(string model, int bands) { Model = model; BandCount = bands; }

    public string Model { get; }
    public int BandCount { get; }
    public bool IsEq3 => Model == "eq3";
    /// <summary>Whether this model is dragged by its node rather than read from a params list.</summary>
    public bool IsPicture => Model is not ("peq" or "eq3");

    /// <summary>
    /// The EQ's strip faces, resolved through their block components. Null when the device or
    /// spec is missing, when the response model is unknown, or when none of its targets
    /// resolves to a face.
    /// </summary>
    public static EqCurveBinding? Resolve(ChainDevice device, UiElementSpec? spec)
    {
        if (device == null || spec == null) { return null; }
        int bands = spec.Response switch
        {
            "peq" => 8,
            "eq3" => 3,
            "svf" or "ladder" or "comb" => 1,
            "formant" => 3,
            _ => 0,
        };
        if (bands == 0) { return null; }
        var curve = new EqCurveBinding(spec.Response, bands);
        foreach (var t in spec.Targets)
        {
            int dot = t.Role.IndexOf('.');
            // Roles are "band.field" with a 1-based band, for example "2.freq". Anything without a
            // leading band number, or with a band outside 1..bands, is skipped rather than
            // rejected.
            if (dot <= 0 || !int.TryParse(t.Role.AsSpan(0, dot), out int band) || band < 1 || band > bands) { continue; }
            var face = ModuleUiMath.ResolveComponent(device, t.ComponentSlot);
            if (face == null) { continue; }
            // A later target with the same band and field replaces an earlier one, so the last one
            // listed wins.
            curve._faces[(band - 1, t.Role[(dot + 1)..])] = (face, t);
        }
        // A model that is known but has no resolvable face still counts as absent, so the editor
        // never opens on an empty binding.
        return curve._faces.Count == 0 ? null : curve;
    }

    /// <summary>
    /// One of the band's params as its face displays it (ControlCurves.Map over the face's
    /// display range; choice faces answer their index).
    /// Fallback when the band has no face for the field.
    /// </summary>
    public float Read(int band, string field, float fallback)
    {
        if (!_faces.TryGetValue((band, field), out var hit)) { return fallback; }
        // A face that lacks the param reads as raw 0, which is then mapped like any other value
        // rather than treated as the fallback.
        float index = hit.Face.Params.TryGetValue(hit.Target.ParamId, out float v) ? v : 0f;
        return IsChoice(hit.Face) ? index : ControlCurves.Map(index, hit.Face.DisplayMin, hit.Face.DisplayMax, hit.Face.DisplayCurve);
    }

    /// <summary>Whether the editor may offer a control for this band/field (the face exists).</summary>
    public bool Has(int band, string field) => _faces.ContainsKey((band, field));

    /// <summary>Band 0-based: its displayed values, the types' declared defaults filling in an absent control.</summary>
    public PeqBand Band(int band)
    {
        if (IsEq3)
        {
            // Only the two shelf centres are read. The mid band's frequency is always derived from
            // them and never read from a face.
            float lowCentre = Read(0, "freq", 120f);
            float highCentre = Read(2, "freq", 6000f);
            return band switch
            {
                0 => new PeqBand { On = true, Type = PeqBandType.LowShelf, Freq = lowCentre, Gain = Read(0, "gain", 0f), Q = 0.70710677f },
                2 => new PeqBand { On = true, Type = PeqBandType.HighShelf, Freq = highCentre, Gain = Read(2, "gain", 0f), Q = 0.70710677f },
                _ => new PeqBand { On = true, Type = PeqBandType.Bell, Freq = Eq3Module.MidCentre(lowCentre, highCentre), Gain = Read(1, "gain", 0f), Q = 0.9f },
            };
        }
        // Clamping keeps the defaults lookup in bounds for any band index. A band past 7 borrows
        // band 7's defaults.
        var d = PeqModule.Defaults[Math.Clamp(band, 0, 7)];
        return new PeqBand
        {
            On = Read(band, "on", d.On ? 1f : 0f) >= 0.5f,
            Type = (PeqBandType)Math.Clamp((int)MathF.Round(Read(band, "type", (int)d.Type)), 0, PeqModule.TypeNames.Length - 1),
            Freq = Read(band, "freq", d.Freq),
            Gain = Read(band, "gain", d.Gain),
            Q = Read(band, "q", d.Q),
            Slope = Math.Clamp((int)MathF.Round(Read(band, "slope", d.Slope)), 0, PeqModule.SlopeNames.Length - 1),
            Stereo = Math.Clamp((int)MathF.Round(Read(band, "stereo", d.Stereo)), 0, PeqModule.StereoNames.Length - 1),
        };
    }

    /// <summary>One band's dB at an exact frequency, at the curve's display sample rate.</summary>
    public float BandResponseDb(int band, float hz)
    {
        if (IsPicture) { return PictureDb(hz); }
        if (IsEq3)
        {
            var lo = Band(0);
            var mid = Band(1);
            var hi = Band(2);
            // Each eq3 band's own curve is the whole three-band response with the other two gains
            // zeroed, so the bands still share their centres.
            return (float)Eq3Module.ResponseDb(band == 0 ? lo.Gain : 0, lo.Freq,
                band == 1 ? mid.Gain : 0, mid.Freq, 0.9f,
                band == 2 ? hi.Gain : 0, hi.Freq, DisplayRate, hz);
        }
        var b = Band(band);
        // The 1e-9 floor keeps log10 finite at a null, which bottoms out at -180 dB.
        return (float)(20.0 * Math.Log10(Math.Max(1e-9,
            PeqModule.BandMagnitude(in b, DisplayRate, hz))));
    }

    public readonly record struct Point(float Hz, float Db, float Q, bool On, bool MovesX, bool MovesY, bool HasQ, string Description, int ShapeKey);
    /// <summary>One band, for listing and the readout.</summary>
    public Point PointOf(int band)
    {
        if (IsPicture)
        {
            var (hz, q, name) = PicturePoint(band);
            return new Point(hz, PictureDb(hz), q, true, false, true, q > 0f, name, PictureKey());
        }
        var b = Band(band);
        return new Point(b.Freq, b.Gain, b.Q, b.On, MovesFrequency(band), MovesGain(band), HasQ(band), Describe(band),
            (int)b.Type * 64 + b.Slope * 8 + b.Stereo);
    }

    // ---- filter models (svf, ladder, comb, formant) ----

    private float PictureDb(float hz)
    {
        switch (Model)
        {
            case "svf":
                // The fallbacks here match those in PicturePoint, so the handle always sits on the
                // drawn curve.
                return (float)SvfFilterModule.ResponseDb((SvfFilterModule.FilterType)Math.Clamp((int)MathF.Round(Read(0, "type", 0f)), 0, SvfFilterModule.TypeNames.Length - 1), Read(0, "freq", 1000f), Read(0, "q", 0.70710677f), Read(0, "gain", 0f), (int)MathF.Round(Read(0, "slope", 0f)), DisplayRate, hz);
            case "ladder":
                return (float)DiodeLadderModule.ResponseDb(Read(0, "freq", 800f), Read(0, "resonance", 0.4f), Read(0, "topology", 0f) >= 0.5f, DisplayRate, hz);
            case "comb":
                return (float)TunedCombModule.ResponseDb(Read(0, "freq", 440f), Read(0, "feedback", 0.7f), Read(0, "polarity", 0f) >= 0.5f, Read(0, "damping", 0.2f), DisplayRate, hz);
            case "formant":
                // Shift is read in semitones and passed divided by 24, so ±24 becomes ±1.
                return (float)FormantResponse.WetDb(Read(0, "vowel", 0f), FormantResonance(Read(0, "q", 12.45f)), Read(0, "shift", 0f) / 24f, Read(0, "lows", 0f), Read(0, "highs", 0f), DisplayRate, hz);
            default:
                return 0f;
        }
    }
    /// <summary>
    /// Maps Q from 3..24 onto 0..1. For example, the default 12.45 gives 0.45. Values outside that
    /// range clamp.
    /// </summary>
    private static float FormantResonance(float q) => Math.Clamp((q - 3f) / 21f, 0f, 1f);

    /// <summary>
    /// The filter's own draggable handle: its frequency, its Q where it has one, and a name.
    /// </summary>
    private (float Hz, float Q, string Name) PicturePoint(int band)
    {
        switch (Model)
        {
            case "svf": return (Read(0, "freq", 1000f), Read(0, "q", 0.70710677f), SvfFilterModule.TypeNames[Math.Clamp((int)MathF.Round(Read(0, "type", 0f)), 0, SvfFilterModule.TypeNames.Length - 1)]);
            case "ladder":
                float freq = Read(0, "freq", 800f);
                return (freq, 0f, Read(0, "topology", 0f) >= 0.5f ? "Transistor ladder" : "Diode ladder");
            case "comb":
                float comb = Read(0, "freq", 440f);
                return (comb, 0f, Read(0, "polarity", 0f) >= 0.5f ? "Comb (minus)" : "Comb");
            case "formant": return FormantPoint(band);
            default: return (1000f, 0f, "");
        }
    }
    private (float Hz, float Q, string Name) FormantPoint(int band)
    {
        // The formants are computed at a literal 48000, which equals DisplayRate.
        var (f1, f2, f3) = FormantResponse.Formants(Read(0, "vowel", 0f), Read(0, "shift", 0f) / 24f, 48000f);
        float hz = band switch { 0 => f1, 1 => f2, _ => f3 };
        return (hz, Read(0, "q", 12.45f), $"F{band + 1}");   // Q centred on every formant
    }
    public bool HasFineDetail => Model == "comb";   // many fringes; indexing them is noise
    public (float Min, float Max) ResponseRange(float loHz, float hiHz)
    {
        // Endpoints alone can miss the extremes of curves with interior peaks. Only comb is
        // sampled further.
        float first = PictureDb(loHz);
        float min = first;
        float max = first;
        void Take(float hz)
        {
            float db = PictureDb(hz);
            min = Math.Min(min, db);
            max = Math.Max(max, db);
        }
        Take(hiHz);
        if (Model == "comb")
        {
            // also sample its notches in range, up to 64 of them
            float spacing = Read(0, "freq", 440f) / 2f;
            int first1 = (int)MathF.Ceiling(loHz / spacing);
            // The 64 cap bounds the work at low comb frequencies. For example, a 20 Hz comb over
            // 20 Hz to 20 kHz would otherwise give about 2000 samples.
            for (int k = first1; k * spacing <= hiHz && k - first1 < 64; k++) { Take(k * spacing); }
        }
        return (min, max);
    }

    private int PictureKey()
    {
        var key = new HashCode();
        foreach (var (face, target) in _faces.Values)
        {
            // Missing params add NaN, so a key changes whenever any bound param appears,
            // disappears or changes value.
            key.Add(face.Params.TryGetValue(target.ParamId, out float v) ? v : float.NaN);
        }
        return key.ToHashCode();
    }
    /// <summary>Which controls a band presents.</summary>
    public bool MovesFrequency(int band) => Has(band, "freq");
    /// <summary>
    /// Gain is offered only for band types that use it, so a cut band never receives gain writes.
    /// </summary>
    public bool MovesGain(int band) => Has(band, "gain") && PeqModule.HasGain(Band(band).Type);
    public bool HasQ(int band) => Has(band, "q");
    public string Describe(int band)
    {
        if (IsEq3)
        {
            return band switch { 0 => "Low", 1 => "Mid", _ => "High" };
        }
        var b = Band(band);
        string stereo = b.Stereo == 0 ? "" : $" ({PeqModule.StereoNames[b.Stereo].ToLowerInvariant()})";
        return $"{band + 1}  {PeqModule.TypeNames[(int)b.Type]}{stereo}";
    }

    /// <summary>
    /// (component, parameter, value) writes moving a band. Null arguments leave that control
    /// as it is; controls the band doesn't present are skipped.
    /// </summary>
    public List<(string Comp, string Id, float V)> Move(int band, float? hz, float? db, float? q)
    {
        var writes = new List<(string Comp, string Id, float V)>();
        if (IsPicture) { return writes; }       // filter models have no band writes
        // Each control is written only when given and presented, so partial drags touch nothing
        // else.
        if (hz is { } f && MovesFrequency(band)) { Write(writes, band, "freq", f); }
        if (db is { } g && MovesGain(band)) { Write(writes, band, "gain", g); }
        if (q is { } r && HasQ(band)) { Write(writes, band, "q", r); }
        return writes;
    }
    /// <summary>Resets a band's movable controls to its current type's own starting shape:
    /// Gain back to flat and Q to its type's default.</summary>
    public List<(string Comp, string Id, float V)> Reset(int band)
    {
        var writes = new List<(string Comp, string Id, float V)>();
        if (IsPicture) { return writes; }       // filter models have no band writes
        if (Has(band, "gain")) { Write(writes, band, "gain", 0f); }
        // eq3 keeps its Q fixed, so only gain is reset there.
        if (!IsEq3 && HasQ(band))
        {
            var type = Band(band).Type;
            Write(writes, band, "q", type is PeqBandType.LowCut or PeqBandType.HighCut ||
                type is PeqBandType.LowShelf or PeqBandType.HighShelf ? 0.70710677f : 1f);
        }
        return writes;
    }
    /// <summary>Adds a band at a spot on the response - the first free one, switched
    /// on there. -1 when none is free.</summary>
    public int Add(float hz, float db, out List<(string Comp, string Id, float V)> writes)
    {
        writes = [];
        if (IsEq3 || IsPicture) { return -1; }
        for (int b = 0; b < BandCount; b++)
        {
            // Only a band that can be switched on counts as free. A band that is off but has no
            // "on" face is passed over.
            if (!Band(b).On && Has(b, "on"))
            {
                // Clicks below 30 Hz add a low shelf and clicks above 15 kHz add a high shelf,
                // both at flat gain.
                var type = hz < 30 ? PeqBandType.LowShelf : hz > 15000 ? PeqBandType.HighShelf : PeqBandType.Bell;
                Write(writes, b, "on", 1f);
                Write(writes, b, "type", (int)type);
                Write(writes, b, "freq", hz);
                Write(writes, b, "gain", type == PeqBandType.Bell ? db : 0f);
                Write(writes, b, "q", type == PeqBandType.Bell ? 1f : 0.70710677f);
                return b;
            }
        }
        return -1;
    }
    public List<(string Comp, string Id, float V)> Remove(int band)
    {
        var writes = new List<(string Comp, string Id, float V)>();
        // The band is only switched off, and its other settings stay as they were. A band with no
        // "on" face yields no writes.
        if (!IsEq3 && !IsPicture) { Write(writes, band, "on", 0f); }    // the band's off-switch
        return writes;
    }

    /// <summary>
    /// Adds the write setting a band's field to a displayed value, converted to the param's
    /// own scale: choices keep their index; everything else goes back through the face's
    /// curve (ControlCurves.Unmap, the reverse of ControlCurves.Map).
    /// </summary>
    private void Write(List<(string Comp, string Id, float V)> writes, int band, string field, float value)
    {
        if (!_faces.TryGetValue((band, field), out var hit)) { return; }
        var face = hit.Face;
        // This mirrors Read: choices pass through as an index, and everything else is unmapped
        // back to the param's raw scale.
        float raw = IsChoice(face) ? value : ControlCurves.Unmap(value, face.DisplayMin, face.DisplayMax, face.DisplayCurve);
        writes.Add((hit.Target.ComponentSlot, hit.Target.ParamId, raw));
    }

    /// <summary>Whether a face is a choice: a toggle, a selector, or one without a display range.</summary>
    private static bool IsChoice(ModuleInstance face) =>
        face.ModuleTypeId is "ctl.toggle" or "ctl.selector" || face.DisplayMax <= face.DisplayMin;

    /// <summary>Every band field a face may carry.</summary>
    public static readonly string[] Fields = ["on", "type", "freq", "gain", "q", "slope", "stereo"];
}
