/*
 * Builds the fixed list of Hall 9000 presets once, on the first read of All, and keeps it. Each
 * category helper turns one call into a Spec row and fills in the fields that category holds
 * fixed. Build then makes one device and, for each row, writes all sixteen settings into its named
 * controls as 0 to 1 dial values. It captures the device's values into a Preset after each row,
 * giving each preset an id derived from its name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Selbevex.Audio;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Preset banks for Hall 9000, grouped by what they are for.
///
/// <para>
/// Each folder holds only the spaces it was built with, so choosing a folder
/// shows a short list rather than the whole set.
/// </para>
///
/// <para>
/// Values are in dial terms, 0 to 1 for everything, so a space means the same
/// however its unit is drawn.
/// </para>
/// </summary>
public static class HallPresets
{
    /// <summary>
    /// Each helper stores one of these as its rows' Category. Presets keep the order of the calls
    /// in Build, so the list comes out grouped by folder.
    /// </summary>
    public const string Rooms = "Rooms";
    public const string Plates = "Plates";
    public const string Halls = "Halls";
    public const string Chambers = "Chambers";
    public const string Ambiences = "Ambiences";
    public const string DrumSpaces = "Drum spaces";
    public const string VocalSpaces = "Vocal spaces";
    public const string Unusual = "Unusual effects";

    /// <summary>
    /// Stays null until All is first read; after that, Build's list is returned on every later
    /// read.
    /// </summary>
    private static List<Preset>? all;

    public static IReadOnlyList<Preset> All => all ??= Build();

    /// <summary>
    /// Size, pre-delay, low cut, tone, mod rate and gate time are written in their control's own
    /// units and only become dial values in the loop below. The remaining fields are already dial
    /// values.
    /// </summary>
    private static List<Preset> Build()
    {
        var rows = new List<Spec>();

        // Rooms are small and dry: a smaller space and a shorter decay than a hall.
        //
        // name, size, decay(dial), damp, mix, diffusion, preMs, lowCut, tone
        Room(rows, "Broom Cupboard",    0.10f, 0.18f, 0.80f, 0.18f, preMs: 4, lowCut: 90,  tone: 0.82f);
        // A lowCut of 180 lands at (180 - 20) / 980, about 0.16 on the Low cut dial, against about
        // 0.07 for the usual 90.
        Room(rows, "Vocal Booth",       0.16f, 0.24f, 0.72f, 0.20f, preMs: 4, lowCut: 180, tone: 0.82f, diffusion: 0.8f);
        Room(rows, "Small Room",        0.26f, 0.34f, 0.62f, 0.24f, preMs: 4, lowCut: 90,  tone: 0.82f, diffusion: 0.8f);
        Room(rows, "Live Room",         0.40f, 0.46f, 0.42f, 0.28f, preMs: 4, lowCut: 90,  tone: 0.95f, diffusion: 0.8f);
        Room(rows, "Wood Floor",        0.34f, 0.42f, 0.34f, 0.26f, preMs: 4, lowCut: 90,  tone: 0.82f, diffusion: 0.55f);
        // A tone of 1.00 maps to (1 - 0.05) / 0.95 = 1, the top of the Tone dial; damping of 0.12
        // is the lowest among the rooms.
        Room(rows, "Tiled Bathroom",    0.22f, 0.55f, 0.12f, 0.30f, preMs: 4, lowCut: 90,  tone: 1.00f, diffusion: 0.45f);
        Room(rows, "Rehearsal Space",   0.52f, 0.50f, 0.55f, 0.26f, preMs: 4, lowCut: 90,  tone: 0.82f, diffusion: 0.8f);

        // Plates are bright and dense, with full diffusion and width.
        Plate(rows, "Classic Plate",    0.62f, 0.70f, 0.28f, 0.34f);
        Plate(rows, "Bright Plate",     0.48f, 0.56f, 0.08f, 0.34f, tone: 1.00f);
        Plate(rows, "Dark Plate",       0.66f, 0.72f, 0.62f, 0.32f, tone: 0.55f);
        Plate(rows, "Short Plate",      0.44f, 0.52f, 0.34f, 0.30f);
        Plate(rows, "Long Plate",       0.78f, 0.86f, 0.30f, 0.36f);
        // Overrides the plate defaults of 2 ms pre-delay and a 120 low cut.
        Plate(rows, "Snare Plate",      0.50f, 0.62f, 0.22f, 0.40f, preMs: 12, lowCut: 220);
        // A mod of 0.7 replaces the plate default of 0.5.
        Plate(rows, "Plate & Air",      0.70f, 0.78f, 0.08f, 0.30f, tone: 1.00f, mod: 0.7f);

        // Halls are long tails with pre-delay.
        Hall(rows, "Concert Hall",  1.30f, 0.84f, damp: 0.40f, preMs: 45, mix: 0.36f);
        Hall(rows, "Recital Hall",  0.95f, 0.76f, damp: 0.45f, preMs: 32, mix: 0.32f, diffusion: 0.9f);
        Hall(rows, "Opera House",   1.65f, 0.88f, damp: 0.36f, preMs: 60, mix: 0.38f);
        // A size of 2.40 gives (2.40 - 0.05) / 2.95, about 0.80 on the Space dial.
        Hall(rows, "Cathedral",     2.40f, 0.93f, damp: 0.52f, preMs: 80, mix: 0.44f, lowCut: 140);
        Hall(rows, "Stone Church",  2.00f, 0.90f, damp: 0.30f, preMs: 70, mix: 0.42f, diffusion: 0.72f);
        // A width of 1 overrides the hall default of 0.95.
        Hall(rows, "Scoring Stage", 1.55f, 0.86f, damp: 0.50f, preMs: 62, mix: 0.34f, tone: 0.78f, width: 1f);
        Hall(rows, "Warm Hall",     1.20f, 0.80f, damp: 0.66f, preMs: 50, mix: 0.34f, tone: 0.6f);

        // Chambers sit between a room and a hall, with a fixed 15 ms pre-delay.
        Chamber(rows, "Echo Chamber",   0.80f, 0.72f, 0.30f, 0.40f, 0.32f);
        // Chamber takes diffusion fourth and mix fifth, unlike Room and Plate, where mix comes
        // fourth.
        Chamber(rows, "Plaster Chamber",0.68f, 0.66f, 0.20f, 0.50f, 0.30f);
        Chamber(rows, "Dark Chamber",   0.86f, 0.74f, 0.70f, 0.60f, 0.32f, tone: 0.50f);
        Chamber(rows, "Tight Chamber",  0.55f, 0.58f, 0.44f, 0.35f, 0.28f);
        Chamber(rows, "Cellar",         0.72f, 0.68f, 0.78f, 0.66f, 0.34f, lowCut: 60, tone: 0.45f);
        Chamber(rows, "Stairwell",      0.92f, 0.80f, 0.22f, 0.30f, 0.36f);

        // Ambiences: very long tails with the modulation brought forward. They are
        // for texture under a track rather than a sound heard on its own.
        Ambience(rows, "Infinite Bloom", 2.70f, 0.96f, 0.44f, 0.62f);
        // A size of 2.90 sits near the top of the 0.05 to 3.00 range: about 0.97 on the dial.
        Ambience(rows, "Glacier",        2.90f, 0.97f, 0.18f, 0.66f, tone: 1.00f, mod: 1f);
        Ambience(rows, "Deep Space",     2.55f, 0.95f, 0.62f, 0.70f, lowCut: 120);
        Ambience(rows, "Slow Wash",      2.10f, 0.92f, 0.50f, 0.58f, modRate: 0.2f);
        Ambience(rows, "Cloud Bank",     2.35f, 0.94f, 0.36f, 0.60f, mod: 0.9f, modRate: 0.35f);
        // A lowCut of 40 gives (40 - 20) / 980, about 0.02, nearly off.
        Ambience(rows, "Underwater",     1.90f, 0.90f, 0.88f, 0.64f, tone: 0.35f, lowCut: 40);

        // Drum spaces: a short tail, some of them with a gate on it.
        Drums(rows, "Gated Eighties",   0.60f, 0.82f, 0.25f, 0.52f, gate: 1.0f, gateMs: 140);
        Drums(rows, "Gated Tight",      0.45f, 0.78f, 0.35f, 0.48f, gate: 1.0f, gateMs: 80);
        // With gate at 0, the gate time is still written, about 0.073 for 150 ms.
        Drums(rows, "Room Mics",        0.34f, 0.40f, 0.45f, 0.30f, gate: 0f,   gateMs: 150, preMs: 8);
        Drums(rows, "Big Drum Room",    0.72f, 0.60f, 0.38f, 0.34f, gate: 0f,   gateMs: 150, preMs: 18, lowCut: 200);
        Drums(rows, "Snare Only",       0.50f, 0.64f, 0.20f, 0.38f, gate: 0f,   gateMs: 150, preMs: 10, lowCut: 400);
        // Among the drum rows, only this one passes a non-zero duck.
        Drums(rows, "Ducked Kit",       0.48f, 0.72f, 0.22f, 0.50f, gate: 0.35f, gateMs: 260,
              duck: 0.9f, preMs: 10, lowCut: 260);

        // Vocal spaces: drier mixes and pre-delay so the words stay in front.
        // Every one of them drops the send while the dry is singing and lets it back
        // once the singer stops.
        Vocal(rows, "Lead Vocal Plate",  0.58f, 0.66f, 0.30f, 30, duck: 0.7f, mix: 0.30f);
        Vocal(rows, "Vocal Hall",        1.10f, 0.80f, 0.42f, 55, duck: 0.8f, mix: 0.32f);
        Vocal(rows, "Intimate Vocal",    0.30f, 0.44f, 0.66f,  8, duck: 0.5f, mix: 0.24f);
        Vocal(rows, "Wide Backing",      0.85f, 0.74f, 0.34f, 40, duck: 0.6f, mix: 0.40f, width: 1f);
        // A pre-delay of 110 ms is 0.11 s of a 0.5 s range, so 0.22 on the dial.
        Vocal(rows, "Rap Slap",          0.14f, 0.26f, 0.18f, 110, duck: 0.6f, mix: 0.34f);
        Vocal(rows, "Choir Space",       1.70f, 0.88f, 0.38f, 50, duck: 0.4f, mix: 0.44f);

        // Odd ones. These earn their place by being stupid on purpose.
        Odd(rows, "Shimmer",          1.00f, 0.82f, 0.18f, 0.46f, diffusion: 0.95f, shimmer: 0.55f);
        Odd(rows, "Cathedral Shimmer",2.30f, 0.92f, 0.25f, 0.56f, diffusion: 0.95f, shimmer: 0.70f);
        // A pre-delay of 400 ms fills 0.8 of the Pre-delay dial.
        Odd(rows, "Slow Riser",       1.80f, 0.90f, 0.35f, 0.60f, preMs: 400);
        Odd(rows, "Seasick",          0.90f, 0.86f, 0.30f, 0.50f, diffusion: 0.95f, mod: 1.0f, modRate: 3.2f);
        // A size of 0.08 maps to about 0.01, close to the bottom of the Space range.
        Odd(rows, "Metal Box",        0.08f, 0.92f, 0.05f, 0.55f, diffusion: 0.15f);
        // Among the Odd rows, only this one sets a gate.
        Odd(rows, "Inside Out",       1.55f, 0.90f, 0.60f, 0.62f, shimmer: 0.45f, gate: 0.6f, gateMs: 400);

        // One device is reused for every row. Each pass overwrites all sixteen controls before
        // capturing, so no row's settings for those controls carry into the next preset.
        var tool = HallModule.BuildDevice();
        // Resolved once and shared by every preset built below.
        var typeId = PresetMath.ResolveTargetTypeId(tool);
        // ToDictionary throws on duplicate component names, and Set throws KeyNotFoundException if
        // a control named below is absent.
        var byName = tool.Components.ToDictionary(c => c.Name, c => c);
        var built = new List<Preset>(rows.Count);

        // Deconstruction is positional, so these names must stay in Spec's parameter order;
        // swapping two of them silently swaps those settings.
        foreach (var (folder, name, size, decay, damp, diffusion, preMs, lowCut,
                      tone, width, mod, modRate, gate, gateMs, duck, shimmer, mix, freeze) in rows)
        {
            // For example, Concert Hall's size of 1.30 gives (1.30 - 0.05) / 2.95, about 0.42.
            Set(byName, "Space", Dial(size, 0.05f, 3.00f));
            // These raw dial values go in unchanged apart from Set's clamp to 0 to 1.
            Set(byName, "Decay", decay);
            Set(byName, "Diffusion", diffusion);
            Set(byName, "Damping", damp);
            Set(byName, "Mod", mod);
            Set(byName, "Shimmer", shimmer);
            Set(byName, "Duck", duck);
            Set(byName, "Mix", mix);
            // Every helper passes Freeze as false, so every preset saves Freeze at 0.
            Set(byName, "Freeze", freeze ? 1f : 0f);
            // Milliseconds become seconds first: 45 ms gives 0.045 / 0.5 = 0.09.
            Set(byName, "Pre-delay", Dial(preMs / 1000f, 0f, 0.5f));
            // The usual 90 gives (90 - 20) / 980, about 0.071.
            Set(byName, "Low cut", Dial(lowCut, 20f, 1000f));
            Set(byName, "Tone", Dial(tone, 0.05f, 1f));
            Set(byName, "Width", width);
            Set(byName, "Mod rate", Dial(modRate, 0.05f, 4f));
            Set(byName, "Gate", gate);
            Set(byName, "Gate time", Dial(gateMs / 1000f, 0.005f, 2f));

            // CaptureValues runs only after all sixteen Sets, so it reads this row's settings.
            built.Add(new Preset
            {
                Id = IdFor(name),
                Name = name,
                Category = folder,
                TargetTypeId = typeId,
                Values = PresetMath.CaptureValues(tool)
            });
        }

        return built;
    }

    /// <summary>Maps a value in its control's range onto the 0 to 1 dial.</summary>
    private static float Dial(float value, float min, float max)
        => Math.Clamp(max > min ? (value - min) / (max - min) : 0f, 0f, 1f);

    /// <summary>
    /// Writes the "value" entry of the control's Params. The clamp also keeps raw dial fields, such
    /// as decay or mix, inside 0 to 1.
    /// </summary>
    private static void Set(Dictionary<string, ModuleInstance> byName,
                            string control, float value)
        => byName[control].Params["value"] = Math.Clamp(value, 0f, 1f);

    /// <summary>
    /// MD5 yields 16 bytes, exactly one Guid, so the same name gives the same id on every run. Two
    /// presets with the same name would share an id.
    /// </summary>
    private static Guid IdFor(string name)
        => new(MD5.HashData(Encoding.UTF8.GetBytes("hall9000:" + name)));

    /// <summary>
    /// Fixes width at 0.85, mod at 0.35 and mod rate at 1.1, with no gate, duck or shimmer.
    /// </summary>
    private static void Room(List<Spec> into, string name, float size, float decay, float damp, float mix,
                             float diffusion = 0.8f, float preMs = 4f, float lowCut = 90, float tone = 0.82f)
        => into.Add(new Spec(Rooms, name, size, decay, damp, diffusion, preMs, lowCut, tone, 0.85f,
                             Mod: 0.35f, ModRate: 1.1f, Gate: 0f, GateMs: 0.2f, Duck: 0f, Shimmer: 0f,
                             Mix: mix, Freeze: false));

    /// <summary>
    /// Diffusion and width are both fixed at 1.
    /// </summary>
    private static void Plate(List<Spec> into, string name, float size, float decay, float damp, float mix,
                              float preMs = 2f, float lowCut = 120, float tone = 0.95f, float mod = 0.5f)
        => into.Add(new Spec(Plates, name, size, decay, damp, 1f, preMs, lowCut, tone, 1f,
                             Mod: mod, ModRate: 0.9f, Gate: 0f, GateMs: 0.2f, Duck: 0f, Shimmer: 0f,
                             Mix: mix, Freeze: false));

    /// <summary>
    /// Pre-delay and mix have no defaults here, so every hall call must give them.
    /// </summary>
    private static void Hall(List<Spec> into, string name, float size, float decay, float damp,
                             float preMs, float mix, float diffusion = 0.9f, float lowCut = 110,
                             float tone = 0.85f, float width = 0.95f)
        => into.Add(new Spec(Halls, name, size, decay, damp, diffusion, preMs, lowCut, tone, width,
                             Mod: 0.6f, ModRate: 0.6f, Gate: 0f, GateMs: 0.2f, Duck: 0f, Shimmer: 0f,
                             Mix: mix, Freeze: false));

    /// <summary>
    /// The fixed 15 ms pre-delay becomes 0.03 on the Pre-delay dial.
    /// </summary>
    private static void Chamber(List<Spec> into, string name, float size, float decay, float damp,
                                float diffusion, float mix, float lowCut = 100, float tone = 0.75f)
        => into.Add(new Spec(Chambers, name, size, decay, damp, diffusion, 15, lowCut, tone, 0.9f,
                             Mod: 0.4f, ModRate: 0.8f, Gate: 0f, GateMs: 0.2f, Duck: 0f, Shimmer: 0f,
                             Mix: mix, Freeze: false));

    /// <summary>
    /// Diffusion and width are fixed at 1 and pre-delay at 60 ms, which is 0.12 on the dial.
    /// </summary>
    private static void Ambience(List<Spec> into, string name, float size, float decay, float damp,
                                 float mix, float tone = 0.8f, float lowCut = 80, float mod = 0.75f,
                                 float modRate = 0.5f)
        => into.Add(new Spec(Ambiences, name, size, decay, damp, 1f, 60, lowCut, tone, 1f,
                             Mod: mod, ModRate: modRate, Gate: 0f, GateMs: 0.2f, Duck: 0f, Shimmer: 0f,
                             Mix: mix, Freeze: false));

    /// <summary>
    /// Tone, diffusion and width are all fixed at 0.9; gate and duck default to off.
    /// </summary>
    private static void Drums(List<Spec> into, string name, float size, float decay, float damp,
                              float mix, float gate = 0f, float gateMs = 150, float duck = 0f,
                              float preMs = 10, float lowCut = 150)
        => into.Add(new Spec(DrumSpaces, name, size, decay, damp, 0.9f, preMs, lowCut, 0.9f, 0.9f,
                             Mod: 0.3f, ModRate: 1.2f, Gate: gate, GateMs: gateMs, Duck: duck,
                             Shimmer: 0f, Mix: mix, Freeze: false));

    /// <summary>
    /// The low cut is fixed at 220, about 0.20 on the dial. Unlike the other helpers, this one
    /// takes pre-delay and duck as required arguments.
    /// </summary>
    private static void Vocal(List<Spec> into, string name, float size, float decay, float damp,
                              float preMs, float duck, float mix, float width = 0.9f)
        => into.Add(new Spec(VocalSpaces, name, size, decay, damp, 0.95f, preMs, 220, 0.9f, width,
                             Mod: 0.5f, ModRate: 0.8f, Gate: 0f, GateMs: 0.2f, Duck: duck, Shimmer: 0f,
                             Mix: mix, Freeze: false));

    /// <summary>
    /// This is the only helper that passes shimmer on; the low cut is fixed at 100.
    /// </summary>
    private static void Odd(List<Spec> into, string name, float size, float decay, float damp, float mix,
                            float diffusion = 0.95f, float shimmer = 0f, float mod = 0.5f,
                            float modRate = 1f, float gate = 0f, float gateMs = 200, float preMs = 20)
        => into.Add(new Spec(Unusual, name, size, decay, damp, diffusion, preMs, 100, 0.9f, 1f,
                             Mod: mod, ModRate: modRate, Gate: gate, GateMs: gateMs, Duck: 0f,
                             Shimmer: shimmer, Mix: mix, Freeze: false));

    /// <summary>
    /// The foreach in Build deconstructs rows by position, so this parameter order and that list
    /// must change together.
    /// </summary>
    private readonly record struct Spec(string Folder, string Name,
                                        float Size, float Decay, float Damping, float Diffusion,
                                        float PreMs, float LowCut, float Tone, float Width,
                                        float Mod, float ModRate, float Gate, float GateMs, float Duck,
                                        float Shimmer, float Mix, bool Freeze);
}
