/*
 * Builds the fixed list of factory patches for the Rhodine instrument. BuildAll makes one call to
 * a local helper per patch. Each call gets a device from RhodineModule.BuildDevice, lets a lambda
 * set named panel controls on it, and snapshots the result with PresetMath into a Preset whose
 * category is a folder name. The lambdas use native units such as hertz, seconds and decibels. The
 * helpers at the bottom either clamp 0–1 amounts or pass native values with a min and max to
 * RhodineModule.Norm, then write the control's "value" parameter. Preset Ids come from a running
 * counter, so they depend only on call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The curated built-in preset library for the Rhodine. Every patch is captured
/// through <see cref="PresetMath"/>, so applying one restores the exact authored values.
/// </summary>
public static class RhodinePresets
{
    /// <summary>
    /// Folder names are stored verbatim as each preset's Category, so presets that share a string
    /// share a folder, and the returned list keeps their call order within it.
    /// </summary>
    const string Basics = "Basics";
    const string RhodesFolder = "Rhodes";
    const string WurlyFolder = "Wurly";
    const string DxFolder = "DX";
    const string BellFolder = "Bell & Chime";
    const string MellowFolder = "Soft & Mellow";
    const string DrivenFolder = "Driven";
    const string MotionFolder = "Tremolo & Phase";
    const string OddFolder = "Odd";

    /// <summary>
    /// Trem writes these to the "LFO Wave" control unnormalized. Every other control goes through
    /// Clamp or Norm. Sine is used whenever a preset omits the wave argument.
    /// </summary>
    const float LfoSine = 0f, LfoTriangle = 1f, LfoSquare = 3f;

    /// <summary>Presets grouped by folder, reading top-down in the browser.</summary>
    public static List<Preset> BuildAll()
    {
        // Presets are appended in call order, and that is also the order BuildAll returns.
        var bank = new List<Preset>();
        // Shared counter for the local helper. The pre-increment gives the first preset, Init,
        // index 1 rather than 0.
        var id = 0;
        // Captures bank and id, so each call both numbers and stores one preset. The Id depends
        // only on position: inserting or removing a call shifts the Id of every later preset,
        // while renaming or retuning one leaves all Ids unchanged.
        void P(string folder, string name, Action<ChainDevice> tune) =>
            bank.Add(Build(NextId(++id), folder, name, tune));

        // ── Basics ──────────────────────────────────────────────────────────
        P(Basics, "Init", _ => { });
        // Controls a lambda does not set keep whatever BuildDevice gave them, and Init sets none,
        // so it captures those values as they are. Bare Tine zeroes the bell amount, the three
        // shelves, chorus and drive explicitly. It leaves envelope, tremolo, phaser, click and
        // volume untouched.
        P(Basics, "Bare Tine", d =>
        {
            Tine(d, ratio: 14, depth: .55f, decay: .5f, velocity: .7f, keyScale: .5f);
            Bell(d, 0);
            Tone(d, bass: 0, bark: 0, air: 0, tone: 12000);
            Chorus(d, 0); Drive(d, 0);
        });
        // Calls every helper except Env, Knock and Out, so attack, decay, sustain, release, click
        // and volume come from the built device.
        P(Basics, "Full Rig", d =>
        {
            Tine(d, 14, .6f, .6f, .75f, .5f);
            Bell(d, 0.14f, 36f, .13f);
            Tone(d, 2f, 2.5f, 1.5f, 9000);
            Trem(d, 4.6f, .4f, 1f);
            Phaser(d, .3f, .5f);
            Chorus(d, .25f);
            Drive(d, .2f);
        });

        // ── Rhodes ──────────────────────────────────────────────────────────
        P(RhodesFolder, "Classic EP", d =>
        {
            Tine(d, 14, .62f, .75f, .8f, .55f);
            Bell(d, .2f, 34f, .16f);
            Env(d, .004f, 2.8f, .34f, .6f);
            Tone(d, 3f, 4f, 2f, 8500);
            Chorus(d, .32f);
            // Click level is clamped to 0–1 while the 900 Hz tone goes to Norm with the 200–6000
            // range used by Knock.
            Knock(d, .063f, 900);
        });
        P(RhodesFolder, "Bright EP", d =>
        {
            Tine(d, 19, .72f, .7f, .8f, .45f);                // metallic tine
            Bell(d, .2f, 40f, .16f);
            Env(d, .003f, 2.2f, .3f, .45f);
            Tone(d, 0, 4f, 3.5f, 12000);
            Chorus(d, .22f);
            Knock(d, .063f, 1400);
        });
        P(RhodesFolder, "Dark EP", d =>
        {
            Tine(d, 6, .3f, .55f, .45f, .85f);                // barky mid-warmth
            Bell(d, .02f, 26f, .08f);
            Env(d, .008f, 3.4f, .42f, .85f);
            Tone(d, 7, -5, -9, 1900);
            Chorus(d, .12f);
            Trem(d, 2.6f, .15f, .4f);
        });
        P(RhodesFolder, "Suitcase", d =>
        {
            Tine(d, 14, .6f, .6f, .75f, .5f);
            Bell(d, .12f, 36f, .13f);
            Env(d, .004f, 2.6f, .35f, .55f);
            Tone(d, 3f, 2f, 2f, 9500);
            Trem(d, 5.2f, .75f, 1f);
            Chorus(d, .2f);
        });
        P(RhodesFolder, "Stage", d =>
        {
            Tine(d, 14, .62f, .55f, .8f, .5f);
            Bell(d, .1f, 34f, .12f);
            Env(d, .004f, 2.2f, .3f, .5f);
            Tone(d, 2f, 3f, 0, 7000);
            Trem(d, 5.5f, .6f, 0f);
            Drive(d, .28f);                                   // amp edge
            Chorus(d, .1f);
        });
        P(RhodesFolder, "Hard Hit", d =>
        {
            Tine(d, 19, .85f, .5f, 1f, .5f);                  // hit it hard
            // With only two arguments, Bell falls back to its default decay of .14, so Bell Decay
            // is still written rather than left alone.
            Bell(d, .22f, 38f);
            Env(d, .002f, 1.8f, .25f, .4f);
            Tone(d, 1f, 4.5f, 2f, 11000);
            Knock(d, .087f, 1200);
            Drive(d, .25f);
        });
        P(RhodesFolder, "Ballad", d =>
        {
            Tine(d, 12, .45f, .9f, .6f, .6f);                 // round and long
            Bell(d, .06f, 32f, .2f);
            Env(d, .008f, 3.4f, .4f, .9f);
            Tone(d, 3.5f, 0, 1f, 6500);
            Chorus(d, .3f);
            Trem(d, 3.2f, .25f, 1f);
        });
        P(RhodesFolder, "Long Tine", d =>
        {
            // A tine decay of 2.2 sits near the top of the 0–3 range Tine passes to Norm.
            Tine(d, 14, .6f, 2.2f, .7f, .4f);                 // bass rings out
            Bell(d, .08f, 36f, .15f);
            Env(d, .004f, 4f, .45f, 1.2f);
            Tone(d, 1f, 2f, 2f, 9000);
            Chorus(d, .2f);
        });
        P(RhodesFolder, "Short Tine", d =>
        {
            Tine(d, 17, .65f, .14f, .85f, .5f);
            Bell(d, .15f, 38f, .08f);
            Env(d, .002f, 1.2f, .2f, .3f);
            Tone(d, 2f, 3f, 1f, 9000);
            Knock(d, .07f, 1100);
        });

        // ── Wurlitzer ───────────────────────────────────────────────────────
        P(WurlyFolder, "Wurly", d =>
        {
            // Wurly sets the bell amount to 0 explicitly. Wurly Hard, Wurly Soft and the later
            // Wurly patches skip Bell, so their bell controls keep the device's values instead.
            Tine(d, 12, .8f, 1.4f, .85f, .3f);                // reed
            Bell(d, 0);
            Env(d, .003f, 2f, .3f, .4f);
            Tone(d, 1f, 6f, 0, 6000);
            Drive(d, .35f);
            Trem(d, 5.8f, .5f, 0f);
        });
        P(WurlyFolder, "Wurly Hard", d =>
        {
            // Depth and velocity of 1 are the top of their clamped ranges and pass unchanged.
            Tine(d, 12, 1f, 1.6f, 1f, .25f);                  // cranked reed
            Env(d, .002f, 1.8f, .28f, .35f);
            Tone(d, 0, 8, 1f, 7000);
            Drive(d, .6f);
            Trem(d, 6.2f, .55f, 0f);
            Out(d, .088f);
        });
        P(WurlyFolder, "Wurly Soft", d =>
        {
            Tine(d, 12, .5f, 1.2f, .7f, .4f);
            Env(d, .006f, 2.4f, .35f, .5f);
            Tone(d, 3f, 2, -2, 4200);
            Drive(d, .12f);
            Trem(d, 4.4f, .35f, 0f);
        });
        P(WurlyFolder, "Reed Bass", d =>
        {
            Tine(d, 5, .92f, .35f, .85f, .15f);
            Bell(d, .3f, 26f, .08f);
            Env(d, .001f, .85f, .12f, .22f);
            Tone(d, 9, 6, -8, 2100);
            Drive(d, .62f);
            Chorus(d, 0);
            Knock(d, .05f, 1800);
            Out(d, .10f);
        });
        P(WurlyFolder, "Wurly Tremolo", d =>
        {
            Tine(d, 12, .75f, 1.5f, .85f, .3f);
            Env(d, .003f, 2.2f, .32f, .45f);
            Tone(d, 1f, 5, 0, 6500);
            // LfoTriangle is written raw as 1. The Wurly patches that don't pass a wave get
            // LfoSine from Trem's default.
            Trem(d, 7.5f, .9f, 0f, LfoTriangle);              // wave tremolo
            Drive(d, .25f);
        });
        P(WurlyFolder, "Chopped", d =>
        {
            Tine(d, 12, .7f, 1.2f, .8f, .3f);
            Env(d, .003f, 2.4f, .4f, .4f);
            Tone(d, 0, 4, 2, 8000);
            // Square wave at depth 1, the top of the Tremolo clamp.
            Trem(d, 8f, 1f, 0f, LfoSquare);                   // hard gate
            Drive(d, .2f);
        });

        // ── DX family ───────────────────────────────────────────────────────
        P(DxFolder, "DX Piano", d =>
        {
            Tine(d, 7, .28f, .7f, .7f, .75f);
            Bell(d, .62f, 43f, .22f);                         // bell-like FM bottom
            Env(d, .003f, 3.2f, .34f, .7f);
            Tone(d, 3, -2, 2, 9500);
            Chorus(d, .5f);
            Trem(d, 4.2f, .22f, .85f);                        // DX tremolo
        });
        P(DxFolder, "DX Bright", d =>
        {
            Tine(d, 19, .6f, .45f, .95f, .35f);
            Bell(d, .7f, 48f, .3f);
            Env(d, .001f, 2.2f, .25f, .45f);
            // A negative bass value is valid here because Tone passes a symmetric −9 to 9 range to
            // Norm.
            Tone(d, -1, 0, 7, 14000);
            Chorus(d, .4f);
            Out(d, .104f);
        });
        P(DxFolder, "Full Tines", d =>
        {
            Tine(d, 24, .8f, .4f, .9f, .5f);                  // extreme overtones
            Bell(d, .45f, 45f, .2f);
            Env(d, .002f, 2f, .22f, .4f);
            Tone(d, 0, 2, 4, 12000);
            Chorus(d, .3f);
            Out(d, .104f);
        });
        P(DxFolder, "Glassy", d =>
        {
            // Any ratio from 0 to 31 can be requested; 26 is passed to Norm unchanged.
            Tine(d, 26, .4f, 1.6f, .7f, .6f);
            Bell(d, .35f, 50f, .6f);
            Env(d, .004f, 3.2f, .4f, 1.2f);
            Tone(d, -3, -2, 6, 14000);
            Chorus(d, .45f);
        });
        P(DxFolder, "DX Bass", d =>
        {
            Tine(d, 12, .65f, .35f, .8f, .2f);
            Bell(d, .2f, 36f, .08f);
            Env(d, .001f, 1.2f, .1f, .25f);
            Tone(d, 8, 1, -3, 4000);
            Chorus(d, 0);
            Out(d, .12f);
        });
        P(DxFolder, "Lately", d =>
        {
            Tine(d, 17, .55f, .9f, .85f, .45f);
            Bell(d, .4f, 41f, .35f);
            Env(d, .003f, 3f, .35f, .8f);
            Tone(d, 2, 1, 3, 11000);
            Chorus(d, .5f);
            Trem(d, 3.6f, .2f, 1f);
        });
        P(DxFolder, "Metal Tine", d =>
        {
            Tine(d, 29, .9f, .3f, .9f, .55f);                 // inharmonic clang
            Bell(d, .6f, 53f, .18f);
            Env(d, .001f, 1.6f, .18f, .35f);
            Tone(d, -2, 3, 5, 14000);
            Out(d, .096f);
        });

        // ── Bells & chimes ──────────────────────────────────────────────────
        P(BellFolder, "Celeste", d =>
        {
            Tine(d, 24, .3f, 1.2f, .5f, .5f);
            Bell(d, .8f, 48f, .9f);
            // Sustain 0 is the bottom of the clamp and passes through as-is.
            Env(d, .002f, 2.6f, 0, 1.4f);
            Tone(d, -4, -3, 6, 14000);
            Chorus(d, .4f);
            Out(d, .104f);
        });
        P(BellFolder, "Tubular", d =>
        {
            Tine(d, 19, .5f, 2.6f, .6f, .3f);                 // sustained chime
            // A bell decay of 1.1 is just under the 1.2 upper bound Bell passes to Norm.
            Bell(d, .6f, 40f, 1.1f);
            // Decay 5 and release 2.5 both fall inside the shared 0–8 range Env uses.
            Env(d, .003f, 5f, .1f, 2.5f);
            Tone(d, 2, 0, 3, 10000);
            Chorus(d, .25f);
        });
        P(BellFolder, "Music Box", d =>
        {
            // Tine ratio 31 equals the top of the Tine Ratio range. Bell ratio 55 equals the top
            // of the Bell Ratio range.
            Tine(d, 31, .35f, .6f, .4f, .7f);                 // very inharmonic & airy
            Bell(d, .5f, 55f, .5f);
            Env(d, .001f, 1.6f, 0, .7f);
            Tone(d, -6, -2, 5, 14000);
            Knock(d, .042f, 3000);
            Out(d, .112f);
        });
        P(BellFolder, "Glockenspiel", d =>
        {
            Tine(d, 28, .45f, .35f, .6f, .6f);
            Bell(d, .75f, 52f, .3f);
            Env(d, .001f, 1.1f, 0, .5f);
            Tone(d, -8, 0, 7, 14000);
            Out(d, .104f);
        });
        P(BellFolder, "Soft Bell", d =>
        {
            Tine(d, 21, .25f, 1.4f, .45f, .55f);
            Bell(d, .4f, 44f, .8f);
            Env(d, .02f, 3f, .15f, 1.6f);                     // slow-ish strike
            Tone(d, 0, -4, 2, 8000);
            Chorus(d, .5f);
        });
        P(BellFolder, "Kalimba", d =>
        {
            Tine(d, 24, .55f, .22f, .7f, .5f);
            Bell(d, .3f, 46f, .12f);
            Env(d, .001f, .8f, 0, .35f);
            Tone(d, 3, 2, 1, 8000);
            Knock(d, .077f, 1800);
            Out(d, .12f);
        });

        // ── Soft & mellow ───────────────────────────────────────────────────
        P(MellowFolder, "Soft EP", d =>
        {
            Tine(d, 12, .3f, .7f, .5f, .65f);
            Bell(d, .03f, 30f, .1f);
            Env(d, .010f, 3f, .4f, .8f);
            Tone(d, 3, -3, -1, 5000);
            Chorus(d, .3f);
        });
        P(MellowFolder, "Pillow", d =>
        {
            Tine(d, 12, .2f, 1f, .4f, .7f);
            Env(d, .05f, 3.6f, .5f, 1.4f);
            Tone(d, 4, -5, -3, 3000);
            Chorus(d, .4f);
        });
        P(MellowFolder, "Warm Keys", d =>
        {
            Tine(d, 14, .35f, .8f, .55f, .6f);
            Bell(d, .05f, 32f, .14f);
            Env(d, .010f, 2.8f, .45f, .9f);
            Tone(d, 5, 0, -1, 6000);
            Chorus(d, .35f);
            Trem(d, 3f, .2f, 1f);
        });
        P(MellowFolder, "Whisper", d =>
        {
            Tine(d, 19, .18f, 1.6f, .35f, .8f);
            Env(d, .08f, 4f, .5f, 1.8f);
            Tone(d, 0, -6, 2, 9000);
            Chorus(d, .5f);
            Out(d, .136f);
        });
        P(MellowFolder, "Pad EP", d =>
        {
            Tine(d, 12, .3f, 2.4f, .4f, .6f);
            Bell(d, .05f, 34f, .5f);
            // Attack is given in the same 0–8 units as decay and release, so .6 sits low in that
            // range.
            Env(d, .6f, 4f, .7f, 2.4f);                       // slow fade-in
            Tone(d, 2, -3, 1, 7000);
            Chorus(d, .6f);
            Trem(d, 1.2f, .3f, 1f);
        });
        P(MellowFolder, "Sine Keys", d =>
        {
            // Depth, velocity and key scale of 0 pass through Clamp unchanged, and the ratio is
            // still written.
            Tine(d, 12, 0, .5f, 0, 0);                        // pure fundamental
            Bell(d, 0);
            Env(d, .010f, 3f, .4f, .8f);
            Tone(d, 4, 0, 0, 8000);
            Chorus(d, .25f);
            Out(d, .152f);
        });

        // ── Driven ──────────────────────────────────────────────────────────
        P(DrivenFolder, "Amp EP", d =>
        {
            Tine(d, 14, .65f, .6f, .8f, .45f);
            Bell(d, .12f, 36f, .13f);
            Env(d, .003f, 2.2f, .3f, .45f);
            Tone(d, 2, 5, 0, 6000);
            Drive(d, .55f);
            Trem(d, 5f, .3f, 0f);
            Out(d, .096f);
        });
        P(DrivenFolder, "Dirty Rhodes", d =>
        {
            Tine(d, 17, .8f, .7f, .9f, .4f);
            Bell(d, .2f, 38f, .15f);
            Env(d, .002f, 2f, .32f, .4f);
            Tone(d, 1f, 7, 1, 7000);
            Drive(d, .8f);
            Out(d, .080f);
        });
        P(DrivenFolder, "Overdriven", d =>
        {
            Tine(d, 12, .9f, 1.2f, 1f, .3f);                  // huge sustained swell
            Env(d, .002f, 1.8f, .35f, .35f);
            Tone(d, 0, 8, 2, 8000);
            // Drive 1 is the top of the clamp, and this is the highest Drive any preset uses.
            Drive(d, 1f);                                     // full saturation
            Out(d, .072f);
        });
        P(DrivenFolder, "Crunch Keys", d =>
        {
            Tine(d, 19, .7f, .4f, .85f, .5f);
            Bell(d, .25f, 42f, .12f);
            Env(d, .002f, 1.6f, .25f, .3f);
            Tone(d, -1, 6, 3, 10000);
            Drive(d, .65f);
            Knock(d, .07f, 1500);
            Out(d, .088f);
        });
        P(DrivenFolder, "Bass Amp", d =>
        {
            Tine(d, 12, .6f, .5f, .75f, .2f);
            Env(d, .002f, 1.4f, .2f, .3f);
            Tone(d, 9, 2, -8, 2200);
            Drive(d, .5f);
            Chorus(d, 0);
            Out(d, .112f);
        });
        P(DrivenFolder, "Phased Drive", d =>
        {
            Tine(d, 14, .7f, .8f, .85f, .45f);
            // Bell decay again comes from the .14 default.
            Bell(d, .15f, 37f);
            Env(d, .003f, 2.4f, .35f, .5f);
            Tone(d, 1f, 4, 2, 9000);
            Drive(d, .45f);
            Phaser(d, .5f, .9f);                              // plus motion
            Out(d, .096f);
        });

        // ── Tremolo & phase ─────────────────────────────────────────────────
        P(MotionFolder, "Slow Phase", d =>
        {
            Tine(d, 14, .55f, .7f, .7f, .5f);
            Bell(d, .1f, 35f, .13f);
            Env(d, .005f, 2.8f, .4f, .7f);
            Tone(d, 2, 1, 2, 9000);
            Phaser(d, .12f, .95f);
            Chorus(d, .2f);
        });
        P(MotionFolder, "Fast Phase", d =>
        {
            Tine(d, 17, .6f, .6f, .75f, .5f);
            Bell(d, .15f, 38f, .14f);
            Env(d, .004f, 2.2f, .35f, .5f);
            Tone(d, 1, 2, 3, 10000);
            Phaser(d, 2.2f, .8f);
        });
        P(MotionFolder, "Deep Tremolo", d =>
        {
            Tine(d, 14, .6f, .7f, .75f, .5f);
            Bell(d, .1f, 36f, .13f);
            Env(d, .004f, 3f, .45f, .6f);
            Tone(d, 3, 1, 1, 8000);
            // Tremolo depth 1, the top of its clamp.
            Trem(d, 6.5f, 1f, 1f);                            // near-gating tremolo
        });
        P(MotionFolder, "Slow Swirl", d =>
        {
            Tine(d, 12, .45f, 1.1f, .6f, .55f);
            Env(d, .020f, 3.4f, .5f, 1.2f);
            Tone(d, 2, -1, 2, 8500);
            Trem(d, .8f, .6f, 1f);
            Phaser(d, .08f, .7f);
            Chorus(d, .4f);
        });
        P(MotionFolder, "Helicopter", d =>
        {
            Tine(d, 14, .55f, .6f, .7f, .5f);
            Env(d, .004f, 2.6f, .5f, .5f);
            Tone(d, 1, 3, 1, 9000);
            // LfoSquare is written raw as 3.
            Trem(d, 9f, 1f, 1f, LfoSquare);                   // fast gated wobble
        });
        P(MotionFolder, "Wide Chorus", d =>
        {
            Tine(d, 14, .5f, .9f, .65f, .5f);
            Bell(d, .12f, 39f, .2f);
            Env(d, .006f, 3f, .42f, .9f);
            Tone(d, 0, 0, 4, 11000);
            // Chorus .85 is the widest mix given to Chorus in the list.
            Chorus(d, .85f);                                  // extra-wide shimmer
        });
        P(MotionFolder, "Vibe", d =>
        {
            Tine(d, 24, .4f, .5f, .6f, .6f);
            Bell(d, .25f, 46f, .25f);
            Env(d, .002f, 2.2f, .1f, .9f);
            Tone(d, -1, -2, 4, 12000);
            Trem(d, 6f, .8f, 1f, LfoTriangle);
            Out(d, .112f);
        });

        // ── Odd ─────────────────────────────────────────────────────────────
        P(OddFolder, "Detuned Rig", d =>
        {
            // Ratios need not be whole numbers: 15.5 here and 37.5 for the bell are handed to Norm
            // as they are.
            Tine(d, 15.5f, .7f, 1.4f, .7f, .3f);              // between ratio steps
            Bell(d, .3f, 37.5f, .4f);
            Env(d, .004f, 3f, .35f, .8f);
            Tone(d, 0, 2, 3, 11000);
            Chorus(d, .4f);
        });
        P(OddFolder, "Gamelan", d =>
        {
            Tine(d, 22.5f, .8f, .8f, .8f, .4f);
            Bell(d, .5f, 49.5f, .5f);
            Env(d, .001f, 2.4f, .05f, 1.2f);
            Tone(d, 1, 4, 3, 12000);
            Knock(d, .087f, 2200);
            Out(d, .096f);
        });
        P(OddFolder, "Clav Tine", d =>
        {
            Tine(d, 26, .75f, .12f, .9f, .5f);
            Bell(d, .2f, 44f, .06f);
            Env(d, .001f, .5f, .05f, .2f);
            Tone(d, -2, 6, 4, 12000);
            Knock(d, .105f, 2600);
            Drive(d, .3f);
            Out(d, .104f);
        });
        P(OddFolder, "Growl", d =>
        {
            Tine(d, 7, 1f, 2.4f, .9f, .15f);                  // overblown, huge decay
            Env(d, .010f, 3f, .5f, .7f);
            Tone(d, 6, 5, -4, 3400);
            Drive(d, .5f);
            Out(d, .088f);
        });
        P(OddFolder, "Knock Only", d =>
        {
            // Tine depth 0 is written; the ratio of 12 and decay of .1 are stored anyway.
            Tine(d, 12, 0, .1f, 0, 0);                        // no tines at all
            Bell(d, 0);
            Env(d, .001f, .12f, 0, .1f);
            Tone(d, 2, 4, 2, 6000);
            // A click level of .193 is the highest Knock level in the list.
            Knock(d, .193f, 1400);                            // hammer click alone
            Out(d, .12f);
        });
        P(OddFolder, "Ghost", d =>
        {
            // Tine decay 3 and bell decay 1.2 are the upper bounds of their Norm ranges, and
            // ratios 31 and 55 are the tops of theirs.
            Tine(d, 31, .22f, 3f, .3f, .9f);
            Bell(d, .18f, 55f, 1.2f);
            // Attack 1.2 is the slowest attack in the list, still well inside the 0–8 range.
            Env(d, 1.2f, 5f, .6f, 3f);                        // blooms in slowly
            Tone(d, -5, -5, 5, 13000);
            Phaser(d, .1f, .8f);
            Chorus(d, .7f);
            Out(d, .12f);
        });

        // Callers get the list in call order; folder grouping is only as tidy as the order of the
        // calls above.
        return bank;
    }

    /// <summary>
    /// Writes the index into the last group as 12 lowercase, zero-padded hex digits. For example, 1
    /// gives ...-000000000001, 10 gives ...-00000000000a, and 16 gives ...-000000000010. A
    /// non-negative int never exceeds eight hex digits, so it always fits.
    /// </summary>
    static Guid NextId(int index) =>
        Guid.Parse($"70171000-3000-4000-8000-{index:x12}");

    /// <summary>Build a preset from its exact authored values.</summary>
    static Preset Build(Guid id, string folder, string name, Action<ChainDevice> tune)
    {
        // Each preset starts from whatever BuildDevice returns, so any control the tune leaves
        // alone is captured with that device's value.
        var device = RhodineModule.BuildDevice();
        // Tuning must finish before capture: the target type id and the values are both read from
        // the device after all Set calls.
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

    // ── tune helpers: set parameters by panel‑control name ─────────────────
    // Each sets the underlying 0–1 parameter, converting native values
    // through the parameter's range.

    static ModuleInstance C(ChainDevice device, string name) =>
        device.Components.First(c => c.Name == name);

    /// <summary>
    /// Looks up the first component whose Name matches exactly, using case-sensitive string
    /// equality. First throws InvalidOperationException when no name matches, so a misspelled
    /// control name makes BuildAll fail instead of silently skipping. A later Set on the same name
    /// overwrites an earlier one.
    /// </summary>
    static void Set(ChainDevice device, string name, float value) =>
        C(device, name).Params["value"] = value;

    /// <summary>
    /// Only forwards to RhodineModule.Norm. Helpers pass each native-unit control's range here,
    /// while 0–1 controls skip it and use Math.Clamp instead.
    /// </summary>
    static float Norm(float value, float min, float max) =>
        RhodineModule.Norm(value, min, max);

    /// <summary>Tine layer.</summary>
    static void Tine(ChainDevice d, float ratio, float depth,
        float decay, float velocity, float keyScale)
    {
        // Ratio and decay go through Norm with ranges 0–31 and 0–3. Depth, velocity and key scale
        // are already 0–1 and are only clamped, so a velocity of 1.2 would be stored as 1.
        Set(d, "Tine Ratio", Norm(ratio, 0, 31));
        Set(d, "Tine", Math.Clamp(depth, 0, 1));
        Set(d, "Tine Decay", Norm(decay, 0, 3));
        Set(d, "Tine Velocity", Math.Clamp(velocity, 0, 1));
        Set(d, "Key Scale", Math.Clamp(keyScale, 0, 1));
    }

    /// <summary>Metal cap layer; ratio + decay shape DX‑piano bottoms.</summary>
    static void Bell(ChainDevice d, float amount, float ratio = 36, float decay = .14f)
    {
        // The defaults of 36 for ratio and .14 for decay apply whenever a preset passes only an
        // amount. That includes Bell(d, 0), which still overwrites both controls.
        Set(d, "Bell", Math.Clamp(amount, 0, 1));
        Set(d, "Bell Ratio", Norm(ratio, 24, 55));
        Set(d, "Bell Decay", Norm(decay, 0, 1.2f));
    }

    static void Env(ChainDevice d, float attack, float decay, float sustain, float release)
    {
        // Attack, decay and release share the 0–8 range. Sustain is a 0–1 level and is only
        // clamped.
        Set(d, "Attack", Norm(attack, 0, 8));
        Set(d, "Decay", Norm(decay, 0, 8));
        Set(d, "Sustain", Math.Clamp(sustain, 0, 1));
        Set(d, "Release", Norm(release, 0, 8));
    }

    /// <summary>Tone stack: ±9 dB bass, ±10 dB bark, ±9 dB air, tone in Hz.</summary>
    static void Tone(ChainDevice d, float bass, float bark, float air, float tone)
    {
        // The shelf ranges are symmetric, so 0 dB sits exactly midway between each min and max.
        // The tone frequency uses 700–14000, which makes 14000 the top of the range.
        Set(d, "Bass", Norm(bass, -9, 9));
        Set(d, "Bark", Norm(bark, -10, 10));
        Set(d, "Air", Norm(air, -9, 9));
        Set(d, "Tone", Norm(tone, 700, 14000));
    }

    /// <summary>Tremolo with its LFO wave.</summary>
    static void Trem(ChainDevice d, float hz, float depth, float stereo, float wave = LfoSine)
    {
        // Rate goes through Norm over .3–10 Hz. Depth and stereo width are clamped to 0–1.
        Set(d, "Tremolo Rate", Norm(hz, .3f, 10));
        Set(d, "Tremolo", Math.Clamp(depth, 0, 1));
        Set(d, "Tremolo Stereo", Math.Clamp(stereo, 0, 1));
        // No clamp or Norm here: the LfoSine, LfoTriangle or LfoSquare constant is stored exactly
        // as given.
        Set(d, "LFO Wave", wave);
    }

    static void Phaser(ChainDevice d, float hz, float depth)
    {
        // Rate uses a .05–4 Hz range, so presets span from a .08 Hz swirl to a 2.2 Hz fast phase.
        Set(d, "Phaser Rate", Norm(hz, .05f, 4));
        Set(d, "Phaser", Math.Clamp(depth, 0, 1));
    }

    static void Chorus(ChainDevice d, float mix)
    {
        // Chorus is a single mix amount; presets that pass 0 write it explicitly rather than
        // relying on the device's value.
        Set(d, "Chorus", Math.Clamp(mix, 0, 1));
    }

    static void Drive(ChainDevice d, float amount)
    {
        // Drive is clamped to 0–1, and presets range from .12 to the full 1.
        Set(d, "Drive", Math.Clamp(amount, 0, 1));
    }

    static void Knock(ChainDevice d, float level, float toneHz)
    {
        // Click level is clamped to 0–1, while the click tone in hertz is normalized over
        // 200–6000.
        Set(d, "Click Level", Math.Clamp(level, 0, 1));
        Set(d, "Click Tone", Norm(toneHz, 200, 6000));
    }

    static void Out(ChainDevice d, float level)
    {
        // Volume is clamped to 0–1. Presets pass levels from .072 for Overdriven up to .152 for
        // Sine Keys, and those that skip Out keep the device's volume.
        Set(d, "Volume", Math.Clamp(level, 0, 1));
    }

}
