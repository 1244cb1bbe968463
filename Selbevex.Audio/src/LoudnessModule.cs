namespace Selbevex.Audio;

/// <summary>
/// Measuring modules change nothing: they audition a programme against its delivery target.
/// Loudness is the ITU-R BS.1770 / EBU R128 program loudness of the sound passing through.
/// Streaming at -14, podcast at -16, broadcast at -23, club or festival sources at -9.
///
/// Set Target to the delivery the programme is meant for; <see cref="Verdict"/> compares the
/// integrated loudness with it.
/// </summary>
public static class LoudnessModule
{
    public const string TypeId = "fx.loudness";

    /// <summary>Floor of the momentary, short-term and integrated bars, in LUFS.</summary>
    public const float MeterFloorLufs = -40f;

    /// <summary>Delivery targets, ordered as the Target choices below.</summary>
    public static readonly float[] Targets = { -14f, -16f, -23f, -9f };

    private static readonly string[] TargetNames = { "-14 streaming", "-16 podcast", "-23 broadcast", "-9 club" };

    /// <summary>One-line reading of a loudness against its delivery target, for a caption.</summary>
    public static string Verdict(float integratedLufs, float targetLufs)
    {
        // The meter publishes -120 for silence, so that value and anything below it count as
        // nothing measured.
        if (!float.IsFinite(integratedLufs) || integratedLufs <= LoudnessMeter.Silence)
            return "Nothing loud enough to measure.";

        string target = targetLufs.ToString("0") + " LUFS";
        float delta = integratedLufs - targetLufs;
        string amount = MathF.Abs(delta).ToString("0.0");
        const float tolerance = 0.05f;
        // Below 0.05 the one-decimal amount would display as 0.0.
        if (MathF.Abs(delta) < tolerance)            return $"Exactly on {target}.";
        if (MathF.Abs(delta) <= 1f)                  return $"Within a LU of {target} ({amount} LU {(delta > 0f ? "over" : "under")}).";
        // The negated comparison also catches a NaN target or delta here, instead of the over
        // branch.
        if (!(delta > 0f))                           return $"{amount} LU under {target}: it will play quieter than music mastered to it.";
        // A player normalising to the target applies a gain equal to delta, so the LU excess is
        // reported as the same number of dB.
        return $"{amount} LU over {target}: a player normalising to it turns this down by {amount} dB.";
    }

    /// <summary>Target by choice index, clamped to the list; a non-finite choice falls back to streaming (0).</summary>
    public static float TargetLufs(float choice)
    {
        // Round snaps a control value between choices to the nearest one, and the clamp covers
        // out-of-range values.
        int index = float.IsFinite(choice) ? (int)Math.Round(choice) : 0;
        return Targets[Math.Clamp(index, 0, Targets.Length - 1)];
    }

    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = new[] { "target" },
        Meters = new[]
        {
            new MeterDescriptor { Id = LoudnessState.MeterMomentary,    Name = "Momentary",         Kind = MeterKind.LevelDb, FloorDb = MeterFloorLufs },
            new MeterDescriptor { Id = LoudnessState.MeterShortTerm,    Name = "Short-term",        Kind = MeterKind.LevelDb, FloorDb = MeterFloorLufs },
            new MeterDescriptor { Id = LoudnessState.MeterIntegrated,   Name = "Integrated",        Kind = MeterKind.LevelDb, FloorDb = MeterFloorLufs },
            new MeterDescriptor { Id = LoudnessState.MeterTruePeak,     Name = "True peak",         Kind = MeterKind.LevelDb, FloorDb = -60f },
            new MeterDescriptor { Id = LoudnessState.MeterRange,        Name = "Loudness range",    Kind = MeterKind.Readout },
            new MeterDescriptor { Id = LoudnessState.MeterMaxMomentary, Name = "Loudest momentary", Kind = MeterKind.Readout },
            new MeterDescriptor { Id = LoudnessState.MeterMaxShortTerm, Name = "Loudest short-term",Kind = MeterKind.Readout },
        },
        Ports = new[]
        {
            new PortDescriptor { Id = "inL",  Name = "In L",  Direction = PortDirection.Input,  Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "inR",  Name = "In R",  Direction = PortDirection.Input,  Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "target", Name = "Target", Direction = PortDirection.Input, Rate = PortRate.Control, Default = 0f,
                Min = 0f, Max = TargetNames.Length - 1, Kind = PortKind.Choice, Choices = TargetNames },
            new PortDescriptor { Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
            new PortDescriptor { Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio, Min = -1f, Max = 1f },
        },
    };
}
