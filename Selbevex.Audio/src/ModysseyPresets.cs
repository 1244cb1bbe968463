/*
 * Builds the factory preset bank for the Modyssey instrument. BuildAll passes each patch to Build,
 * which asks ModysseyModule for a fresh device, optionally zeroes its operator levels and matrix
 * depths, runs the patch's lambda, and captures the resulting parameter values into a Preset. The
 * lambdas write through Op, Fm, Spread and Out, and each of these converts plain numbers (ratios,
 * times, depths) into the clamped 0..1 values the device stores, then hands them to Set. Preset
 * ids come from a running counter, so the order of calls in BuildAll fixes every id, and inserting
 * or moving a patch shifts the ids of all patches after it.
 */
using System.Runtime.CompilerServices;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Factory patches for the Modyssey instrument. A set of basic algorithm
/// patches ships first, then hand crafted patches in a handful of
/// recognisable families.
/// </summary>
public static class ModysseyPresets
{
    /// <summary>
    /// Each folder string becomes the Preset's Category verbatim, so editing the text changes the
    /// category every patch in that family reports.
    /// </summary>
    private const string Algorithms = "Algorithms";
    private const string EPianos = "E.Pianos";
    private const string Bells = "Bells & Mallets";
    private const string Basses = "Bass";
    private const string BrassReeds = "Brass & Reeds";
    private const string KeysOrgans = "Keys & Organs";
    private const string PadsStrings = "Pads & Strings";
    private const string Leads = "Lead";
    private const string PercFx = "Percussion & FX";

    /// <summary>
    /// Returns a new list on every call. Only the first entry, Init, skips Clean; every patch added
    /// through X starts from zeroed levels and matrix depths.
    /// </summary>
    public static List<Preset> BuildAll()
    {
        var bank = new List<Preset>();
        var id = 0;

        // The local function shares the bank list and the id counter with BuildAll. Because id is
        // pre-incremented and Init already took index 1, the first X patch gets index 2, the next
        // gets 3, and so on in source order.
        void X(string folder, string name, Action<ChainDevice> tune) =>
            bank.Add(Build(NextId(++id), folder, name, tune, true));

        // The tune does nothing and clean is false, so Init captures whatever defaults BuildDevice
        // produces, unchanged.
        bank.Add(Build(NextId(++id), Algorithms, "Init", _ => { }, false));

        // Only op 1 gets a non-zero level. Ops 2 to 6 are written with level 0 and reach op 1
        // through the Fm chain 6→5→4→3→2→1, whose depths fall by 0.05 at each step.
        X(Algorithms, "One Stack of Six", o =>
            {
                Op(o, 1, 1, 0.90f, 3.0f, 0.70f, 0.50f);
                // Gives ops 2 to 6 a ratio of 1, so after Op's conversion each stores the same
                // normalised ratio as op 1: 0.4.
                for (var op = 2; op <= 6; op++) Op(o, op, 1, 0f, 2.0f, 0.60f, 0.40f);
                Fm(o, 2, 1, 0.40f);
                Fm(o, 3, 2, 0.35f);
                Fm(o, 4, 3, 0.30f);
                Fm(o, 5, 4, 0.25f);
                Fm(o, 6, 5, 0.20f);
                Out(o, 0.13f);
            });

        // Each odd operator has a non-zero level and is fed by the even operator just above it,
        // which is written with level 0. The three pairs use ratios 1–2, 2–3 and 4–5.
        X(Algorithms, "Three Pairs", o =>
            {
                Op(o, 1, 1, 0.60f, 3.0f, 0.60f, 0.50f);
                Op(o, 2, 2, 0.00f, 2.0f, 0.50f, 0.40f);
                Op(o, 3, 2, 0.50f, 3.0f, 0.60f, 0.50f);
                Op(o, 4, 3, 0.00f, 2.0f, 0.50f, 0.40f);
                Op(o, 5, 4, 0.40f, 3.0f, 0.60f, 0.50f);
                Op(o, 6, 5, 0.00f, 2.0f, 0.50f, 0.40f);
                Fm(o, 2, 1, 0.40f);
                Fm(o, 4, 3, 0.40f);
                Fm(o, 6, 5, 0.40f);
                Spread(o, 0.65f);
                Out(o, 0.11f);
            });

        // Ops 3, 4 and 5 are never passed to Op, so their levels stay at the zero Clean wrote and
        // their other parameters keep the device defaults.
        X(Algorithms, "Two Modulators, One Carrier", o =>
            {
                Op(o, 1, 1, 0.90f, 3.0f, 0.75f, 0.50f);
                Op(o, 2, 2, 0.00f, 2.5f, 0.60f, 0.40f);
                Op(o, 6, 5, 0.00f, 2.5f, 0.50f, 0.40f);
                Fm(o, 2, 1, 0.45f);
                Fm(o, 6, 1, 0.30f);
                Out(o, 0.14f);
            });

        X(Algorithms, "Stack of Three, Twice", o =>
            {
                // The eighth argument is attack. The first stack (ops 1–3) uses 0.004 and the
                // second stack (ops 4–6) uses 0.25, which normalise to about 0.0003 and 0.021 on
                // the 0..12 scale.
                Op(o, 1, 1, 0.70f, 4.0f, 0.80f, 0.60f, 0.004f);
                Op(o, 2, 2, 0.00f, 3.0f, 0.70f, 0.50f, 0.004f);
                Op(o, 3, 3, 0.00f, 3.0f, 0.60f, 0.50f, 0.004f);
                Op(o, 4, 2, 0.55f, 1.2f, 0.30f, 0.50f, 0.25f);
                Op(o, 5, 7, 0.00f, 0.8f, 0.20f, 0.40f, 0.25f);
                Op(o, 6, 9, 0.00f, 0.6f, 0.10f, 0.40f, 0.25f);
                Fm(o, 2, 1, 0.35f);
                Fm(o, 3, 2, 0.30f);
                Fm(o, 5, 4, 0.60f);
                Fm(o, 6, 5, 0.55f);
                Spread(o, 0.9f);
                Out(o, 0.11f);
            });

        // The ratio equals the operator number, and level is 0.90 divided by it: op 3 gets 0.30
        // and op 6 gets 0.15. With no Fm calls, every matrix depth stays at the zero Clean wrote.
        X(Algorithms, "Additive Six", o =>
            {
                // Six free partials, quietest on top.
                for (var op = 1; op <= 6; op++) Op(o, op, op, 0.90f / op, 4.0f, 1.00f, 0.40f);
                Spread(o, 0.55f);
                Out(o, 0.12f);
            });

        X(Algorithms, "Carrier and a Chain", o =>
            {
                // Op 2 is skipped, so op 3, at ratio 2, is the second audible operator. The chain
                // 5→4→3 modulates only op 3, and nothing feeds op 1.
                Op(o, 1, 1, 0.85f, 4.0f, 0.90f, 0.60f);
                Op(o, 3, 2, 0.50f, 3.0f, 0.60f, 0.50f);
                Op(o, 4, 3, 0.00f, 2.0f, 0.50f, 0.40f);
                Op(o, 5, 6, 0.00f, 2.0f, 0.40f, 0.40f);
                Fm(o, 4, 3, 0.50f);
                Fm(o, 5, 4, 0.40f);
                Out(o, 0.13f);
            });

        // Op 6 at level 0 feeds both op 1 and op 3. Op 5 is never given a level, so it stays
        // silent.
        X(Algorithms, "Wide Fan", o =>
            {
                Op(o, 1, 1, 0.60f, 3.0f, 0.70f, 0.50f);
                Op(o, 2, 2, 0.50f, 3.0f, 0.70f, 0.50f);
                Op(o, 3, 3, 0.40f, 3.0f, 0.70f, 0.50f);
                Op(o, 6, 1, 0.00f, 2.5f, 0.60f, 0.40f);
                Fm(o, 6, 1, 0.40f);
                Fm(o, 6, 3, 0.40f);
                Fm(o, 6, 5, 0.00f);
                Out(o, 0.12f);
            });

        // Both operators sit at ratio 1 with a deep 0.85 matrix depth and equal sustain, so the
        // modulation holds for the whole note rather than decaying.
        X(Algorithms, "Deep Two Operator", o =>
            {
                Op(o, 1, 1, 0.95f, 3.0f, 0.80f, 0.50f);
                Op(o, 2, 1, 0.00f, 3.0f, 0.90f, 0.50f);
                Fm(o, 2, 1, 0.85f);
                Out(o, 0.15f);
            });

        X(EPianos, "Tine EP", o =>
            {
                // Carrier sustain is 0, so the note dies out on its own decay. For op 2, ratio 14
                // gives 12·log2(14) ≈ 45.7 semitones. Norm computes (45.7+24)/60 ≈ 1.16 and clamps
                // it to 1, the same stored value a ratio of 8 gives.
                Op(o, 1, 1f, 0.90f, 3.5f, 0.00f, 0.70f, 0.001f);
                Op(o, 2, 14f, 0.00f, 0.28f, 0.00f, 0.20f, 0.001f);
                Fm(o, 2, 1, 0.6f);
                Out(o, 0.20f);
            });

        X(EPianos, "Soft Rhodes", o =>
            {
                // Only the seventh argument (attack 0.004) is given for op 1, so op 1's wave and
                // fine stay at their defaults of 0 and 0.5 once normalised.
                Op(o, 1, 1f, 0.90f, 4.5f, 0f, 0.9f, 0.004f);
                Op(o, 2, 7f, 0.00f, 0.50f, 0.00f, 0.30f);
                Fm(o, 2, 1, 0.30f);
                Out(o, 0.20f);
            });

        X(EPianos, "Hard Tines", o =>
            {
                // Two carrier/modulator pairs. Op 4's ratio of 21 also exceeds the 36-semitone
                // ceiling and is stored as 1, just like op 2's ratio of 14.
                Op(o, 1, 1f, 0.90f, 2.8f, 0f, 0.5f, 0.001f);
                Op(o, 2, 14f, 0.00f, 0.18f, 0.00f, 0.15f, 0.001f);
                Op(o, 3, 1f, 0.35f, 1.2f, 0f, 0.3f, 0.001f);
                Op(o, 4, 21f, 0.00f, 0.10f, 0.00f, 0.1f, 0.001f);
                Fm(o, 2, 1, 0.9f);
                Fm(o, 4, 3, 0.8f);
                Out(o, 0.16f);
            });

        X(EPianos, "Wurly", o =>
            {
                // The ninth argument is the wave. It is clamped to 0..1 and stored as given,
                // unlike ratio and the time values, which pass through Norm.
                Op(o, 1, 1f, 0.85f, 1.4f, 0.32f, 0.35f, 0.002f, 0.46666667f);
                Op(o, 2, 3f, 0.00f, 0.90f, 0.20f, 0.25f, 0.001f);
                Fm(o, 2, 1, 0.5f);
                Out(o, 0.18f);
            });

        X(EPianos, "Bell EP", o =>
            {
                Op(o, 1, 1f, 0.85f, 5.5f, 0f, 2.2f, 0.004f);
                // Ratio 11.7 is about 42.6 semitones, so it too clamps to a stored ratio of 1. Op
                // 3 is audible but has no matrix input.
                Op(o, 2, 11.7f, 0.00f, 0.35f, 0.00f, 0.25f, 0.001f);
                Op(o, 3, 2f, 0.30f, 4.5f, 0f, 1.8f, 0.004f);
                Fm(o, 2, 1, 0.3f);
                Out(o, 0.18f);
            });

        X(EPianos, "Dyno EP", o =>
            {
                Op(o, 1, 1f, 0.85f, 3.0f, 0f, 0.6f, 0.001f);       // carrier
                // Op 2 also gets a wave value. Op 4's ratio of 5.33 is about 29 semitones, which
                // Norm maps to (29+24)/60 ≈ 0.88. Ops 2 and 4 both feed op 1.
                Op(o, 2, 14f, 0.00f, 0.50f, 0f, 0.20f, 0.001f, 0.33333334f);
                Op(o, 4, 5.33f, 0.00f, 0.70f, 0f, 0.25f, 0.001f);
                Op(o, 5, 4f, 0.45f, 1.6f, 0f, 0.4f, 0.001f);
                Op(o, 6, 8f, 0.00f, 0.30f, 0f, 0.20f, 0.001f);    // three octaves in
                Fm(o, 2, 1, 0.95f);
                Fm(o, 4, 1, 0.35f);
                Fm(o, 6, 5, 0.6f);
                Spread(o, 0.75f);
                Out(o, 0.13f);
            });

        X(EPianos, "Warm Suitcase", o =>
            {
                // Attack 0.006 normalises to 0.006/12 = 0.0005. Op 3's ratio of 0.5 is −12
                // semitones, stored as 0.2.
                Op(o, 1, 1f, 0.95f, 5.0f, 0f, 1.2f, 0.006f);
                Op(o, 2, 5f, 0.00f, 0.7f, 0.00f, 0.4f, 0.003f);
                Op(o, 3, 0.5f, 0.30f, 4.0f, 0f, 1.0f, 0.010f);
                Fm(o, 2, 1, 0.22f);
                Out(o, 0.19f);
            });

        X(Bells, "Tubular Bell", o =>
            {
                // Ratio 3.47 is not a whole number. Because sustain is 0, the bell's length comes
                // from the 6.0 decay, which normalises to 0.5.
                Op(o, 1, 1f, 0.90f, 6.0f, 0f, 2.0f, 0.001f);
                Op(o, 2, 3.47f, 0.00f, 2.5f, 0.00f, 1.0f, 0.001f);
                Fm(o, 2, 1, 0.55f);
                Out(o, 0.19f);
            });

        X(Bells, "Glass Bell", o =>
            {
                // Decay 9.0 normalises to 0.75. Op 3 is a second audible operator at ratio 5.03
                // that receives no modulation.
                Op(o, 1, 1f, 0.85f, 9.0f, 0f, 3.0f, 0.001f);
                Op(o, 2, 7.13f, 0.00f, 3.0f, 0.00f, 1.4f, 0.001f);
                Op(o, 3, 5.03f, 0.40f, 7.0f, 0f, 2.6f, 0.001f);
                Fm(o, 2, 1, 0.40f);
                Spread(o, 0.9f);
                Out(o, 0.16f);
            });

        X(Bells, "Marimba", o =>
            {
                // Short decays (0.9 for the carrier, 0.12 for the modulator) with zero sustain
                // make both envelopes finish quickly.
                Op(o, 1, 1f, 0.90f, 0.9f, 0f, 0.35f, 0.001f);
                Op(o, 2, 4f, 0.00f, 0.12f, 0.00f, 0.10f, 0.001f);
                Fm(o, 2, 1, 0.5f);
                Out(o, 0.20f);
            });

        X(Bells, "Vibraphone", o =>
            {
                Op(o, 1, 1f, 0.90f, 7.0f, 0f, 2.5f, 0.002f);
                Op(o, 2, 4f, 0.00f, 1.2f, 0.00f, 0.5f, 0.001f);
                Op(o, 3, 4f, 0.22f, 4.0f, 0f, 1.6f, 0.001f);
                Fm(o, 2, 1, 0.28f);
                Spread(o, 0.8f);
                Out(o, 0.18f);
            });

        X(Bells, "Gamelan", o =>
            {
                // Two modulators, op 2 at ratio 2.76 and op 6 at 5.41, both feed op 1 at different
                // depths.
                Op(o, 1, 1f, 0.85f, 2.5f, 0f, 1.0f, 0.001f);
                Op(o, 2, 2.76f, 0.00f, 1.4f, 0.00f, 0.6f, 0.001f);
                Op(o, 6, 5.41f, 0.00f, 0.6f, 0.00f, 0.3f, 0.001f);
                Fm(o, 2, 1, 0.5f);
                Fm(o, 6, 1, 0.35f);
                Out(o, 0.16f);
            });

        X(Bells, "Kalimba", o =>
            {
                // Op 2's decay of 0.09 is about 0.0075 on the normalised scale, so the modulation
                // lasts only at the very start of the note.
                Op(o, 1, 1f, 0.90f, 1.4f, 0f, 0.5f, 0.001f);
                Op(o, 2, 6f, 0.00f, 0.09f, 0.00f, 0.08f, 0.001f);
                Op(o, 3, 1f, 0.25f, 0.5f, 0f, 0.2f, 0.001f);
                Fm(o, 2, 1, 0.65f);
                Out(o, 0.20f);
            });

        X(Bells, "Deep Gong", o =>
            {
                // Ratio 0.5 stores 0.2. Op 2 passes wave 1 and fine 0 explicitly, and fine 0
                // normalises to 0.5, the same as the default.
                Op(o, 1, 0.5f, 0.90f, 8.0f, 0f, 3.0f, 0.02f);
                Op(o, 2, 1.41f, 0.00f, 5.0f, 0.00f, 2.0f, 0.01f, 1f, 0f);
                Fm(o, 2, 1, 0.5f);
                Out(o, 0.14f);
            });

        X(Basses, "FM Bass", o =>
            {
                // Both operators sustain (0.55 and 0.10), so some modulation from op 2 remains
                // while the key is held.
                Op(o, 1, 1f, 0.95f, 1.2f, 0.55f, 0.2f, 0.001f);
                Op(o, 2, 2f, 0.00f, 0.25f, 0.10f, 0.15f, 0.001f);
                Fm(o, 2, 1, 0.5f);
                Out(o, 0.20f);
            });

        X(Basses, "Slap Bass", o =>
            {
                // Op 2 (ratio 3) and op 6 (ratio 11) have decays of 0.06 and 0.04 with no sustain,
                // so both modulators fade almost at once.
                Op(o, 1, 1f, 0.95f, 1.0f, 0.40f, 0.2f, 0.001f);
                Op(o, 2, 3f, 0.00f, 0.06f, 0.00f, 0.06f, 0.001f);
                Op(o, 6, 11f, 0.00f, 0.04f, 0.00f, 0.04f, 0.001f);
                Fm(o, 2, 1, 0.7f);
                Fm(o, 6, 1, 0.5f);
                Out(o, 0.19f);
            });

        X(Basses, "Sub Sine", o =>
            {
                // A single operator with no Fm. Ratio 0.5 is stored as 0.2, an octave below op 1's
                // default ratio position of 0.4.
                Op(o, 1, 0.5f, 1.0f, 2.0f, 0.9f, 0.25f, 0.004f);
                Out(o, 0.22f);
            });

        X(Basses, "Growl Bass", o =>
            {
                // No attack is given for op 1, so it takes the default 0.002. Op 2 sustains at
                // 0.85 with wave 1, so its modulation stays strong for as long as the note is
                // held.
                Op(o, 1, 1f, 0.9f, 1.5f, 0.70f, 0.2f);
                Op(o, 2, 1f, 0.00f, 1.5f, 0.85f, 0.2f, 0.002f, 1f, 0f);
                Fm(o, 2, 1, 0.42f);
                Out(o, 0.18f);
            });

        X(Basses, "Clank Bass", o =>
            {
                Op(o, 1, 1f, 0.90f, 0.9f, 0.45f, 0.18f, 0.001f);
                Op(o, 2, 5.33f, 0.00f, 0.2f, 0.00f, 0.12f, 0.001f);
                Fm(o, 2, 1, 0.6f);
                Out(o, 0.19f);
            });

        X(Basses, "Stack Bass", o =>
            {
                // A three-operator chain 3→2→1 at ratios 4, 2 and 1. Only op 1 has a non-zero
                // level.
                Op(o, 1, 1f, 0.90f, 1.4f, 0.60f, 0.2f, 0.001f);
                Op(o, 2, 2f, 0.00f, 0.8f, 0.30f, 0.2f, 0.001f);
                Op(o, 3, 4f, 0.00f, 0.3f, 0.00f, 0.15f, 0.001f);
                Fm(o, 2, 1, 0.45f);
                Fm(o, 3, 2, 0.6f);
                Out(o, 0.18f);
            });

        X(BrassReeds, "FM Brass", o =>
            {
                // The modulator's attack of 0.14 is slower than the carrier's 0.04, so it reaches
                // full level after op 1 does.
                Op(o, 1, 1f, 0.9f, 1.5f, 0.85f, 0.3f, 0.04f);
                Op(o, 2, 1f, 0.00f, 1.5f, 0.6f, 0.3f, 0.14f);
                Fm(o, 2, 1, 0.55f);
                Out(o, 0.16f);
            });

        X(BrassReeds, "Soft Horn", o =>
            {
                // Both attacks are longer, 0.09 and 0.22, and the modulator sustains at only 0.35.
                Op(o, 1, 1f, 0.9f, 2.0f, 0.9f, 0.5f, 0.09f);
                Op(o, 2, 2f, 0.00f, 2.0f, 0.35f, 0.5f, 0.22f);
                Fm(o, 2, 1, 0.3f);
                Out(o, 0.18f);
            });

        X(BrassReeds, "Trumpet Section", o =>
            {
                // Two identical carrier/modulator pairs, ops 1–2 and ops 3–4. The only differences
                // are the carriers' levels, op 3's attack, and op 3's fine.
                Op(o, 1, 1f, 0.7f, 1.2f, 0.85f, 0.25f, 0.03f);
                Op(o, 2, 1f, 0.00f, 1.2f, 0.7f, 0.25f, 0.10f);
                // Fine 0.09 normalises to (0.09+1)/2 ≈ 0.545, against 0.5 for op 1, so the second
                // pair is offset slightly in pitch.
                Op(o, 3, 1f, 0.6f, 1.2f, 0.85f, 0.25f, 0.035f, 0f, 0.09f);
                Op(o, 4, 1f, 0.00f, 1.2f, 0.7f, 0.25f, 0.11f);
                Fm(o, 2, 1, 0.5f);
                Fm(o, 4, 3, 0.5f);
                Spread(o, 0.8f);
                Out(o, 0.12f);
            });

        X(BrassReeds, "Clarinet", o =>
            {
                // Op 2 at ratio 2 modulates op 1. Both operators share the same attack, decay and
                // release.
                Op(o, 1, 1f, 0.9f, 1.0f, 0.9f, 0.2f, 0.03f);
                Op(o, 2, 2f, 0.00f, 1.0f, 0.55f, 0.2f, 0.03f);
                Fm(o, 2, 1, 0.4f);
                Out(o, 0.19f);
            });

        X(BrassReeds, "Oboe", o =>
            {
                // Op 3 is a quiet audible operator at ratio 1 that sits beside the modulated op 1
                // without any matrix link.
                Op(o, 1, 1f, 0.85f, 1.0f, 0.9f, 0.2f, 0.05f);
                Op(o, 2, 3f, 0.00f, 1.0f, 0.6f, 0.2f, 0.05f);
                Op(o, 3, 1f, 0.2f, 1.0f, 0.7f, 0.2f, 0.06f);
                Fm(o, 2, 1, 0.45f);
                Out(o, 0.18f);
            });

        X(BrassReeds, "Blast Brass", o =>
            {
                // The chain 3→2→1 is used, and op 2 also sets wave, with fine left at 0.
                Op(o, 1, 1f, 0.9f, 0.9f, 0.8f, 0.2f, 0.012f);
                Op(o, 2, 1f, 0.00f, 0.9f, 0.8f, 0.2f, 0.020f, 0.33333334f, 0f);
                Op(o, 3, 2f, 0.00f, 0.9f, 0.6f, 0.2f, 0.03f);
                Fm(o, 2, 1, 0.7f);
                Fm(o, 3, 2, 0.5f);
                Out(o, 0.14f);
            });

        X(KeysOrgans, "Drawbar Organ", o =>
            {
                // All six operators are audible with full sustain and no Fm, at ratios 1, 2, 3, 4,
                // 6 and 8. Ratio 3, for example, is ≈19 semitones, stored as (19+24)/60 ≈ 0.72.
                Op(o, 1, 1f, 0.9f, 0.2f, 1.0f, 0.04f, 0.002f);
                Op(o, 2, 2f, 0.6f, 0.2f, 1.0f, 0.04f, 0.002f);
                Op(o, 3, 3f, 0.4f, 0.2f, 1.0f, 0.04f, 0.002f);
                Op(o, 4, 4f, 0.3f, 0.2f, 1.0f, 0.04f, 0.002f);
                Op(o, 5, 6f, 0.2f, 0.2f, 1.0f, 0.04f, 0.002f);
                Op(o, 6, 8f, 0.15f, 0.2f, 1.0f, 0.04f, 0.002f);
                Spread(o, 0.45f);
                Out(o, 0.11f);
            });

        X(KeysOrgans, "Percussive Organ", o =>
            {
                // Op 1 sustains fully, while ops 2 and 3 have zero sustain and short decays, so
                // only op 1 remains while the key is held.
                Op(o, 1, 1f, 0.85f, 0.3f, 1.0f, 0.05f, 0.002f);
                Op(o, 2, 3f, 0.5f, 0.28f, 0f, 0.06f, 0.001f);
                Op(o, 3, 4f, 0.35f, 0.18f, 0f, 0.05f, 0.001f);
                Out(o, 0.15f);
            });

        X(KeysOrgans, "Clav", o =>
            {
                // Op 1's wave is set, and op 2 at ratio 2 modulates it with zero sustain.
                Op(o, 1, 1f, 0.85f, 0.9f, 0.2f, 0.12f, 0.001f, 0.6666667f);
                Op(o, 2, 2f, 0.00f, 0.25f, 0f, 0.10f, 0.001f);
                Fm(o, 2, 1, 0.5f);
                Out(o, 0.17f);
            });

        X(KeysOrgans, "Harpsichord", o =>
            {
                // Both audible operators pass wave 1. Op 3 also adds fine 0.05, stored as 0.525.
                Op(o, 1, 1f, 0.8f, 2.6f, 0.00f, 0.4f, 0.001f, 1f);
                Op(o, 2, 4f, 0.00f, 1.4f, 0.00f, 0.3f, 0.001f);
                Op(o, 3, 2f, 0.5f, 2.2f, 0.00f, 0.4f, 0.001f, 1f, 0.05f);
                Fm(o, 2, 1, 0.45f);
                Spread(o, 0.85f);
                Out(o, 0.14f);
            });

        X(KeysOrgans, "FM Piano", o =>
            {
                // Two pairs, 2→1 and 4→3, with all sustains at 0, so the tone decays fully while
                // the key is held.
                Op(o, 1, 1f, 0.9f, 4.0f, 0f, 0.5f, 0.001f);
                Op(o, 2, 2f, 0.00f, 0.9f, 0.00f, 0.3f, 0.001f);
                Op(o, 3, 1f, 0.35f, 2.0f, 0f, 0.4f, 0.001f);
                Op(o, 4, 6f, 0.00f, 0.14f, 0.00f, 0.10f, 0.001f);
                Fm(o, 2, 1, 0.45f);
                Fm(o, 4, 3, 0.6f);
                Out(o, 0.17f);
            });

        X(KeysOrgans, "Music Box", o =>
            {
                // The carrier ratio of 2 stores 0.6, one octave above the usual 0.4.
                Op(o, 1, 2f, 0.9f, 2.2f, 0f, 0.9f, 0.001f);
                Op(o, 2, 9f, 0.00f, 0.16f, 0.00f, 0.12f, 0.001f);
                // Out comes before Fm here. The order inside a tune does not matter, because each
                // helper writes a different component.
                Out(o, 0.20f);
                Fm(o, 2, 1, 0.45f);
            });

        X(PadsStrings, "FM Pad", o =>
            {
                // Attacks of 1.2 to 2.0 normalise to 0.1 to 0.167. Op 3 has fine 0.06, stored as
                // 0.53, which offsets it from op 1.
                Op(o, 1, 1f, 0.8f, 3.0f, 0.9f, 2.5f, 1.2f);
                Op(o, 2, 2f, 0.00f, 3.0f, 0.50f, 2.5f, 2.0f);
                Op(o, 3, 1f, 0.6f, 3.0f, 0.9f, 2.5f, 1.5f, 0f, 0.06f);
                Fm(o, 2, 1, 0.3f);
                Spread(o, 0.7f);
                Out(o, 0.14f);
            });

        X(PadsStrings, "Glass Pad", o =>
            {
                Op(o, 1, 1f, 0.75f, 3.0f, 0.85f, 2.2f, 0.9f);
                // Op 2's ratio of 5.02 is about 27.9 semitones, stored as ≈0.865. Op 5 is an extra
                // audible operator at ratio 3.
                Op(o, 2, 5.02f, 0.00f, 3.0f, 0.40f, 2.2f, 1.6f);
                Op(o, 5, 3f, 0.35f, 3.0f, 0.80f, 2.2f, 1.4f);
                Fm(o, 2, 1, 0.22f);
                Out(o, 0.14f);
            });

        X(PadsStrings, "FM Strings", o =>
            {
                // Op 1 sets a wave. Op 3 sets fine −0.08, which Norm maps to (−0.08+1)/2 = 0.46,
                // below op 1's 0.5.
                Op(o, 1, 1f, 0.8f, 2.0f, 0.9f, 1.4f, 0.4f, 0.33333334f);
                Op(o, 2, 1f, 0.0f, 2.0f, 0.70f, 1.4f, 0.55f);
                Op(o, 3, 1f, 0.65f, 2.0f, 0.9f, 1.4f, 0.45f, 0f, -0.08f);
                Fm(o, 2, 1, 0.42f);
                Spread(o, 0.95f);
                Out(o, 0.13f);
            });

        X(PadsStrings, "Choir", o =>
            {
                // Op 3 at ratio 2 is audible alongside op 1. Op 2 at ratio 3 modulates only op 1.
                Op(o, 1, 1f, 0.8f, 2.5f, 0.90f, 1.6f, 0.7f);
                Op(o, 2, 3f, 0.0f, 2.5f, 0.28f, 1.6f, 1.1f);
                Op(o, 3, 2f, 0.3f, 2.5f, 0.8f, 1.6f, 0.8f);
                Fm(o, 2, 1, 0.25f);
                Out(o, 0.15f);
            });

        X(PadsStrings, "Dark Drone", o =>
            {
                // Op 1 and op 3 both use ratio 0.5, and op 3 has fine 0.11. Op 2's ratio of 1.01
                // is about 0.17 semitones, stored as ≈0.403.
                Op(o, 1, 0.5f, 0.85f, 4.0f, 1.0f, 3.5f, 1.8f);
                Op(o, 2, 1.01f, 0.0f, 4.0f, 0.8f, 3.5f, 2.5f);
                Op(o, 3, 0.5f, 0.5f, 4.0f, 1.0f, 3.5f, 2.2f, 0f, 0.11f);
                Fm(o, 2, 1, 0.38f);
                Out(o, 0.14f);
            });

        X(PadsStrings, "Shimmer Pad", o =>
            {
                Op(o, 1, 1f, 0.75f, 3.0f, 0.90f, 2.4f, 1.0f);
                // Ratio 8.03 is about 36.07 semitones, just over the ceiling, so it clamps to 1.
                // Op 2's decay of 6.0 normalises to 0.5.
                Op(o, 2, 8.03f, 0f, 6.0f, 0.35f, 2.4f, 0.30f);
                Op(o, 6, 4f, 0.0f, 4.0f, 0.5f, 2.4f, 2.6f);
                Fm(o, 2, 1, 0.16f);
                Fm(o, 6, 1, 0.20f);
                Spread(o, 0.85f);
                Out(o, 0.15f);
            });

        X(Leads, "FM Lead", o =>
            {
                // A basic two-operator lead with high sustain on both operators.
                Op(o, 1, 1f, 0.90f, 1.0f, 0.90f, 0.25f, 0.008f);
                Op(o, 2, 2f, 0.00f, 1.0f, 0.70f, 0.25f, 0.008f);
                Fm(o, 2, 1, 0.45f);
                Out(o, 0.18f);
            });

        X(Leads, "Screamer", o =>
            {
                // A chain 4→3→2→1. Ops 2 and 3 set wave 1, op 4 sets wave 0, and only op 1 is
                // audible.
                Op(o, 1, 1f, 0.9f, 1.0f, 0.90f, 0.20f, 0.003f, 0.33333334f);
                Op(o, 2, 3f, 0.0f, 1.0f, 0.95f, 0.20f, 0.003f, 1f, 0f);
                Op(o, 3, 2f, 0.0f, 1.0f, 0.90f, 0.20f, 0.003f, 1f, 0f);
                Op(o, 4, 7f, 0.0f, 1.0f, 0.8f, 0.20f, 0.003f, 0f, 0f);
                Fm(o, 2, 1, 0.85f);
                Fm(o, 3, 2, 0.70f);
                Fm(o, 4, 3, 0.6f);
                Out(o, 0.17f);
            });

        X(Leads, "Whistle Lead", o =>
            {
                // A very shallow 0.10 depth leaves op 1 close to its unmodulated tone.
                Op(o, 1, 1f, 0.95f, 1.0f, 0.95f, 0.3f, 0.06f);
                Op(o, 2, 1f, 0.00f, 1.0f, 0.35f, 0.3f, 0.06f);
                Fm(o, 2, 1, 0.10f);
                Out(o, 0.20f);
            });

        X(Leads, "Metal Lead", o =>
            {
                // Ratio 4.51 is about 26.1 semitones, stored as ≈0.835. Op 5 is audible at ratio 2
                // without modulation.
                Op(o, 1, 1f, 0.90f, 1.6f, 0.80f, 0.5f, 0.09f);
                Op(o, 2, 4.51f, 0.00f, 1.6f, 0.60f, 0.5f, 0.25f);
                Op(o, 5, 2f, 0.3f, 1.6f, 0.8f, 0.5f, 0.12f);
                Fm(o, 2, 1, 0.4f);
                Spread(o, 0.6f);
                Out(o, 0.16f);
            });

        X(Leads, "Fifths Lead", o =>
            {
                Op(o, 1, 1f, 0.7f, 1.0f, 0.90f, 0.25f, 0.006f);
                // Ratio 1.5 is about 7.02 semitones, stored as (7.02+24)/60 ≈ 0.517. The operators
                // are written in the order 1, 3, 2, 4, but the order does not matter.
                Op(o, 3, 1.5f, 0.6f, 1.0f, 0.9f, 0.25f, 0.006f);
                Op(o, 2, 2f, 0.0f, 1.0f, 0.6f, 0.25f, 0.006f);
                Op(o, 4, 3f, 0.0f, 1.0f, 0.6f, 0.25f, 0.006f);
                Fm(o, 2, 1, 0.35f);
                Fm(o, 4, 3, 0.35f);
                Spread(o, 0.9f);
                Out(o, 0.14f);
            });

        X(Leads, "Soft Lead", o =>
            {
                // Op 1 sets a wave, and op 2 at a sustain of 0.4 keeps light modulation going.
                Op(o, 1, 1f, 0.9f, 1.2f, 0.9f, 0.4f, 0.08f, 0.33333334f);
                Op(o, 2, 1f, 0f, 1.2f, 0.4f, 0.4f, 0.12f);
                Fm(o, 2, 1, 0.25f);
                Out(o, 0.19f);
            });

        X(PercFx, "FM Tom", o =>
            {
                // Ratio 0.25 is exactly −24 semitones, so it is stored as 0, the bottom of the
                // range. Any smaller ratio is also stored as 0.
                Op(o, 1, 0.25f, 0.95f, 0.30f, 0.0f, 0.12f, 0.001f);
                Op(o, 2, 1.57f, 0.0f, 0.04f, 0.0f, 0.04f, 0.001f);
                Fm(o, 2, 1, 0.55f);
                Out(o, 0.22f);
            });

        X(PercFx, "Metal Hit", o =>
            {
                // Op 2 (ratio 7.31, wave 1) and op 6 (ratio 13.7, clamped to the top of the ratio
                // range) both modulate op 1.
                Op(o, 1, 1f, 0.9f, 0.7f, 0f, 0.3f, 0.001f);
                Op(o, 2, 7.31f, 0.00f, 0.4f, 0.00f, 0.2f, 0.001f, 1f);
                Op(o, 6, 13.7f, 0.0f, 0.2f, 0.0f, 0.1f, 0.001f);
                Fm(o, 2, 1, 0.6f);
                Fm(o, 6, 1, 0.4f);
                Out(o, 0.14f);
            });

        X(PercFx, "Woodblock", o =>
            {
                // Decays of 0.14 and 0.05 with no sustain give a very short envelope for both
                // operators.
                Op(o, 1, 1f, 0.95f, 0.14f, 0f, 0.06f, 0.001f);
                Op(o, 2, 6.7f, 0.00f, 0.05f, 0.00f, 0.04f, 0.001f);
                Fm(o, 2, 1, 0.8f);
                Out(o, 0.20f);
            });

        X(PercFx, "Riser", o =>
            {
                // The modulator's attack of 4.0 (stored as ≈0.333) is much longer than the
                // carrier's 0.30, so op 2 reaches full level long after op 1.
                Op(o, 1, 1f, 0.85f, 6.0f, 1f, 0.6f, 0.30f);
                Op(o, 2, 1f, 0.00f, 6.0f, 1f, 0.6f, 4.0f, 1f, 0f);
                Fm(o, 2, 1, 0.9f);
                Out(o, 0.13f);
            });

        X(PercFx, "Bell Tree", o =>
            {
                // Three audible operators sit at ratios 4, 6.29 and 9.11. Op 2 is the only
                // modulator, and it feeds op 1 alone.
                Op(o, 1, 4f, 0.6f, 1.6f, 0.0f, 0.8f, 0.001f);
                Op(o, 3, 6.29f, 0.5f, 1.2f, 0.0f, 0.7f, 0.001f);
                Op(o, 5, 9.11f, 0.4f, 0.9f, 0.0f, 0.6f, 0.001f);
                Op(o, 2, 11.0f, 0f, 0.5f, 0.00f, 0.3f, 0.001f);
                Fm(o, 2, 1, 0.4f);
                Spread(o, 0.8f);
                Out(o, 0.15f);
            });

        X(PercFx, "Machine", o =>
            {
                // Op 1's ratio of 0.25 is stored as 0. Op 2's ratio of 0.37 is about −17.2
                // semitones, stored as ≈0.113.
                Op(o, 1, 0.25f, 0.9f, 5.0f, 0.9f, 0.4f, 0.001f);
                Op(o, 2, 0.37f, 0f, 5.0f, 0.9f, 0.4f, 0.001f, 0.6666667f);
                Op(o, 6, 1.13f, 0f, 5.0f, 0.9f, 0.4f, 0.001f, 1f);
                Fm(o, 2, 1, 0.6f);
                Fm(o, 6, 1, 0.4f);
                Out(o, 0.13f);
            });

        // The list holds Init followed by every X patch, in call order.
        return bank;
    }

    /// <summary>
    /// The index is written as 12 lowercase hex digits in the last group, so index 1 ends in
    /// …000000000001. Only this group changes between presets, so the same call order always gives
    /// the same ids.
    /// </summary>
    private static Guid NextId(int index) =>
        Guid.Parse($"0d155e70-3000-4000-8000-{index:x12}");

    /// <summary>
    /// The order of steps matters. Clean runs before tune so the tune's writes replace the zeros,
    /// and the values are captured only after tune has run.
    /// </summary>
    private static Preset Build(Guid id, string folder, string name, Action<ChainDevice> tune, bool clean)
    {
        // A new device per preset means no settings from one patch carry over into the next.
        var device = ModysseyModule.BuildDevice();
        if (clean) Clean(device);
        tune(device);

        return new Preset
        {
            Id = id,
            Name = name,
            Category = folder,
            TargetTypeId = PresetMath.ResolveTargetTypeId(device),
            Values = PresetMath.CaptureValues(device)
        };
    }

    /// <summary>
    /// Zeroes every operator level and every matrix depth so each patch
    /// starts from silence and switches on only what it uses.
    /// </summary>
    private static void Clean(ChainDevice device)
    {
        // Clean only clears levels and matrix depths. Ratios, envelopes, wave, fine, Spread and
        // Output Level keep the defaults from BuildDevice until a tune writes them.
        for (var op = 1; op <= 6; op++) Set(device, $"Op {op} Level", 0f);
        foreach (var (from, to) in ModysseyModule.Matrix) Set(device, ModysseyModule.MatrixName(from, to), 0f);
    }

    /// <summary>
    /// First throws if no component has exactly this name, so a misspelled name or an operator
    /// number the device lacks stops BuildAll with an exception.
    /// </summary>
    private static void Set(ChainDevice device, string component, float value) =>
        device.Components.First(c => c.Name == component).Params["value"] = value;

    /// <summary>Maps a value in [min, max] onto 0..1, clamped.</summary>
    private static float Norm(float value, float min, float max) =>
        Math.Clamp((value - min) / (max - min), 0f, 1f);

    /// <summary>
    /// dec, a and r are times mapped over 0..12, and s and level are already in 0..1. Values past
    /// either end are clamped, so a decay of 15 stores the same 1 as a decay of 12. With the
    /// defaults, attack is 0.002 (stored ≈0.00017), wave is 0, and fine is 0 (stored 0.5).
    /// </summary>
    private static void Op(ChainDevice device, int op, float ratio, float level, float dec,
        float s, float r,
        float a = 0.002f, float wave = 0f, float fine = 0f)
    {
        // Ratio is stored as semitones over a -24..36 range.
        var semis = 12f * MathF.Log2(Math.Max(0.01f, ratio));
        // The 0.01 floor keeps Log2 finite for a zero or negative ratio. Such a ratio gives about
        // −80 semitones, which clamps to 0. Ratio 1 is stored as 0.4, and ratio 2 as 0.6.
        Set(device, $"Op {op} Ratio", Norm(semis, -24f, 36f));
        // Fine is mapped over −1..1, so 0 lands at 0.5.
        Set(device, $"Op {op} Fine", Norm(fine, -1f, 1f));
        Set(device, $"Op {op} Wave", Math.Clamp(wave, 0f, 1f));
        Set(device, $"Op {op} Level", Math.Clamp(level, 0f, 1f));
        Set(device, $"Op {op} Attack", Norm(a, 0f, 12f));
        Set(device, $"Op {op} Decay", Norm(dec, 0f, 12f));
        Set(device, $"Op {op} Sustain", Math.Clamp(s, 0f, 1f));
        Set(device, $"Op {op} Release", Norm(r, 0f, 12f));
    }

    /// <summary>Sets the modulation depth from one operator into another.</summary>
    private static void Fm(ChainDevice device, int from, int to, float depth) =>
        Set(device, ModysseyModule.MatrixName(from, to), Math.Clamp(depth, 0f, 1f));

    /// <summary>
    /// Writes the device's single Spread component, clamped to 0..1.
    /// </summary>
    private static void Spread(ChainDevice device, float amount) =>
        Set(device, "Spread", Math.Clamp(amount, 0f, 1f));

    /// <summary>
    /// Writes the device's single Output Level component. Every patch calls this once, with values
    /// between 0.11 and 0.22.
    /// </summary>
    private static void Out(ChainDevice device, float level) =>
        Set(device, "Output Level", Math.Clamp(level, 0f, 1f));
}
