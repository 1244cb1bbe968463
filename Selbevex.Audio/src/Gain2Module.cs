namespace Selbevex.Audio;

using Selbevex.Audio.Dsp;
using Selbevex.Core;

/// <summary>
/// Stereo gain. One level, a balance control and a mono fold are shared by
/// both channels, and each channel has its own inversion. A practical way to
/// correct a stereo feed whose channels were recorded with reversed polarity.
/// </summary>
public static class Gain2Module
{
    public const string TypeId = "fx.gain2";

    public const float MinDb = -30f;
    public const float MaxDb = 30f;

    /// <summary>Gain and balance are smoothed so moving them never zips.</summary>
    public const float SmoothingMs = 8f;

    /// <summary>Floor of both level meters.</summary>
    public const float MeterFloorDb = -60f;

    /// <summary>
    /// Converts decibels to a linear factor, always within the module's gain range.
    /// </summary>
    public static float Linear(float db)
    {
        // Non-finite input falls back to 0 dB, and the range is clamped to ±30 dB, so 30 dB gives
        // about 31.6x and -30 dB about 0.0316x.
        db = float.IsFinite(db) ? Math.Clamp(db, MinDb, MaxDb) : 0f;
        // Exactly 0 dB returns 1 without calling Pow, so the state's unity check can match on an
        // exact 1.
        return db == 0f ? 1f : MathF.Pow(10f, db / 20f);
    }

    /// <summary>
    /// Linear balance: at centre both channels pass at unity, and panning
    /// towards one side lowers the other channel, down to silence at a hard
    /// pan.
    /// </summary>
    public static (float Left, float Right) Balance(float pan)
    {
        // NaN or infinite pan centres the balance, and anything else is held to -1..1.
        pan = float.IsFinite(pan) ? Math.Clamp(pan, -1f, 1f) : 0f;
        // Example: pan 0.25 gives (0.75, 1), and pan -1 gives (0, 1), so the left channel is
        // muted.
        return (
            pan > 0f ? 1f - pan : 1f,
            pan < 0f ? 1f + pan : 1f);
    }

    /// <summary>
    /// Shared labels for the three on/off switches, where value 0 is Off and 1 is On.
    /// </summary>
    private static readonly string[] OffOn = ["Off", "On"];

    /// <summary>
    /// Gain and pan are the primary controls. Meter ids must match the strings
    /// Gain2State.TryReadMeter answers to.
    /// </summary>
    public static readonly ModuleDescriptor Descriptor = new()
    {
        TypeId = TypeId,
        PrimaryPorts = ["gain", "pan"],
        Meters =
        [
            new MeterDescriptor
            {
                // The level meters read the output after gain, balance and mono, not the input.
                Id = "levelL", Name = "Left", Kind = MeterKind.LevelDb,
                FloorDb = MeterFloorDb,
            },
            new MeterDescriptor
            {
                Id = "levelR", Name = "Right", Kind = MeterKind.LevelDb,
                FloorDb = MeterFloorDb,
            },
        ],
        Ports =
        [
            new PortDescriptor
            {
                // Audio ports come first, then controls, then outputs. The gate descriptors follow
                // the same order.
                Id = "inL", Name = "In L", Direction = PortDirection.Input, Rate = PortRate.Audio,
                Min = -1f, Max = 1f,
            },
            new PortDescriptor
            {
                Id = "inR", Name = "In R", Direction = PortDirection.Input, Rate = PortRate.Audio,
                Min = -1f, Max = 1f,
            },

            new PortDescriptor
            {
                Id = "gain", Name = "Gain", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0f, Min = MinDb, Max = MaxDb, Kind = PortKind.Generic, Unit = ValueUnit.Decibels,
            },
            new PortDescriptor
            {
                Id = "pan", Name = "Pan", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0f, Min = -1f, Max = 1f, Kind = PortKind.Generic, Unit = ValueUnit.Proportion,
            },
            new PortDescriptor
            {
                Id = "invertL", Name = "Invert L", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = OffOn,
            },
            new PortDescriptor
            {
                Id = "invertR", Name = "Invert R", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = OffOn,
            },
            new PortDescriptor
            {
                Id = "mono", Name = "Mono", Direction = PortDirection.Input, Rate = PortRate.Control,
                Default = 0f, Min = 0f, Max = 1f, Kind = PortKind.Choice, Choices = OffOn,
            },

            new PortDescriptor
            {
                Id = "outL", Name = "Out L", Direction = PortDirection.Output, Rate = PortRate.Audio,
                Min = -1f, Max = 1f,
            },
            new PortDescriptor
            {
                Id = "outR", Name = "Out R", Direction = PortDirection.Output, Rate = PortRate.Audio,
                Min = -1f, Max = 1f,
            },
        ],
    };
}
