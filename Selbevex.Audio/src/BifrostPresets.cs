/*
 * Builds the main Bifrost factory bank. A local P passes each named tuning lambda to Build, which
 * runs it on a freshly built device, adds the default macro assignments and captures the result
 * under NextId of a running counter. Each lambda sets only the components it touches through the
 * shared helpers, and everything else keeps the new device's values. The constants below are the
 * raw selector values those helpers write without normalising. Folders appear more than once in
 * the call order, so one folder's presets are not contiguous in the returned list, and the ids
 * depend only on position.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

// The factory bank for the Bifrost synth: one preset list, grouped into folders by category.
public static partial class BifrostPresets
{
    /// <summary>
    /// Folder names that Build stores as each preset's Category. Presets that share a string share
    /// a folder, wherever their calls sit in BuildAll.
    /// </summary>
    private const string Basics = "Basics", Bass = "Bass", Lead = "Lead", Pad = "Pad", Pluck = "Pluck";
    private const string Keys = "Keys", Texture = "Texture & Drone", Rhythmic = "Rhythmic";
    private const string BrassStrings = "Brass & Strings", Motion = "FX & Risers";

    /// <summary>
    /// Wavetable selectors that Osc writes into "Osc A/B/C Table" as is, without Norm. The value
    /// must be whatever index the device expects for that table.
    /// </summary>
    private const float TBasic = 0f, TPulse = 1f, TFormant = 2f, TBuzz = 3f, TSaw = 4f;
    private const float TGrowl = 5f, TVowel = 6f, TMetallic = 7f, TSubTri = 8f, TFmBell = 9f;
    private const float THollow = 10f, TDarkPad = 11f, THyperSaw = 12f, TPwm = 13f, TAdditive = 14f;
    private const float TMetalBar = 15f, TVox = 16f;
    /// <summary>
    /// Warp selectors that Osc writes into "Osc X Warp" unscaled; only the warp amount is clamped
    /// to 0..1.
    /// </summary>
    private const float WOff = 0f, WBend = 1f, WSync = 2f, WFold = 3f, WMirror = 4f;
    /// <summary>
    /// Filter kinds that Filt and Filt2 write into "Filter Kind" and "Filter 2 Kind" unscaled.
    /// </summary>
    private const float LowPass = 0f, HighPass = 1f, BandPass = 2f, Notch = 3f;
    /// <summary>
    /// Filter slopes that go unscaled into "Filter Slope" and "Filter 2 Slope".
    /// </summary>
    private const float TwoPole = 0f, FourPole = 1f;

    /// <summary>
    /// Returns a new list each call, building every preset's device from scratch.
    /// </summary>
    public static List<Preset> BuildAll()
    {
        var bank = new List<Preset>();
        int id = 0;
        // The pre-increment gives "Init" index 1. Because ids follow call order, new presets are
        // appended at the end here so that earlier ids keep their values.
        void P(string folder, string name, Action<ChainDevice> tune) => bank.Add(Build(NextId(++id), folder, name, tune));

        // The shipped default: nothing is changed.
        P(Basics, "Init", _ => { });

        // B's 9 cents are stored as Norm(0.09, -0.5, 0.5) = 0.59. The 4000 Hz cutoff becomes 3980
        // / 11980 ≈ 0.332.
        P(Basics, "Two Tables", d =>
        { A(d, TSaw, position: .2f, level: 0.8f); B(d, THyperSaw, position: .3f, cents: 9); Filt(d, LowPass, FourPole, 4000, 0.8f, 0, 0, .4f); Amp(d, .004f, .4f, .9f, .35f); });
        // Two warp modes at once: fold on A at 0.55 and sync on B at 0.45, with B pulled 7 cents
        // flat (Fine 0.43).
        P(Basics, "Warped Pair", d =>
        { A(d, TSaw, position: .3f, warp: WFold, warpAmt: .55f, level: 0.75f); B(d, TBuzz, position: .4f, warp: WSync, warpAmt: .45f, cents: -7); Filt(d, LowPass, FourPole, 3200, 1.0f, 0, 0, .4f); Amp(d, .004f, .4f, .9f, .35f); });

        // Sub writes octave 1 unscaled at level 0.6. The 320 Hz cutoff becomes 300 / 11980 ≈
        // 0.025.
        P(Bass, "Deep Sub", d =>
        { A(d, TSubTri, position: .33f, level: 0.9f); Sub(d, 1, .6f); Filt(d, LowPass, FourPole, 320, .7f, .2f, 0, .1f); Amp(d, .006f, .6f, .9f, .2f); Out(d, .22f); });
        P(Bass, "Reese", d =>
        { A(d, TGrowl, position: .5f, level: 0.85f); B(d, TGrowl, position: .55f, cents: 22, level: 0.85f);
          Filt(d, LowPass, FourPole, 700, 1.3f, .4f, 0, .15f); Amp(d, .008f, .9f, .95f, .3f); Out(d, .13f); });
        // Unlike the Grrowl bank, LFO rates here are given straight in Hz: 1.6 Hz is written into
        // LFO 2's rate parameter unchanged.
        P(Bass, "Growl Bass", d =>
        { A(d, TGrowl, position: .3f, warp: WFold, warpAmt: .4f, level: 0.9f);
          Filt(d, LowPass, FourPole, 600, 2.5f, .5f, .35f, .2f); ModEnv(d, .002f, .3f, .1f, .2f); Amp(d, .003f, .6f, .85f, .18f);
          Lfo2(d, 1.6f); Route(d, "LFO 2", "Osc A Warp Amount", .3f); Out(d, .13f);
        });
        // Resonance 4 is stored as 3.5 / 9.5 ≈ 0.368. LFO 1 at 3.2 Hz moves Cutoff by 0.409.
        P(Bass, "Wobble", d =>
        { A(d, TSaw, position: .4f, level: 0.85f); Sub(d, 0, .4f);
          Filt(d, LowPass, FourPole, 380, 4.0f, .4f, 0, .15f); Amp(d, .004f, .7f, .95f, .2f);
          Lfo1(d, 3.2f); Route(d, "LFO 1", "Cutoff", .409f); Out(d, .13f);
        });
        // B sits 12 semitones up (Coarse 0.75) at level 0.35. The filter's env amount is 0.4, and
        // the mod envelope has sustain 0.
        P(Bass, "Metal Bass", d =>
        { A(d, TMetallic, position: .4f, level: 0.85f); B(d, TMetalBar, position: .3f, semis: 12, level: 0.35f);
          Filt(d, LowPass, TwoPole, 900, 1.6f, .45f, .4f, .2f); ModEnv(d, .001f, .25f, 0, .15f); Amp(d, .002f, .5f, .8f, .15f); Out(d, .15f);
        });

        // The notch is selected through the Notch kind constant and sits at 500 Hz with resonance
        // 3.
        P(Bass, "Hollow Bass", d =>
        { A(d, THollow, position: .5f, level: 0.9f); Sub(d, 0, .35f);
          Filt(d, Notch, TwoPole, 500, 3f, .3f, .4f, .25f); ModEnv(d, .002f, .3f, .2f, .2f); Amp(d, .003f, .6f, .85f, .18f); Out(d, .17f);
        });
        // Fx is positional: drive 0.8 with drive mix 0.7. The other six effect values are written
        // with Fx's defaults.
        P(Bass, "Driven Bass", d =>
        { A(d, TBuzz, position: .45f, level: 0.85f);
          Filt(d, LowPass, FourPole, 700, 1.5f, .3f, 0, .15f); Amp(d, .003f, .6f, .9f, .18f);
          Fx(d, .8f, .7f); Out(d, .11f);
        });
        // Amp sustain 0 makes the note die out in its 0.35 s decay, while the filter's env amount
        // 0.6 adds the snap.
        P(Bass, "Pluck Bass", d =>
        { A(d, TSaw, position: .25f, level: 0.9f); Sub(d, 0, .5f);
          Filt(d, LowPass, FourPole, 480, 2.2f, .25f, .6f, .3f); ModEnv(d, .001f, .18f, 0, .12f); Amp(d, .002f, .35f, 0, .14f); Out(d, .20f);
        });

        // Unison 7 reaches the top of the 1..7 range and is stored as 1, and B's unison 5 is
        // stored as 0.667. The output level of 0.07 sits below most presets here.
        P(Lead, "Hyper Lead", d =>
        { A(d, THyperSaw, position: .4f, unison: 7, detune: 22, level: 0.8f); B(d, TSaw, position: .3f, cents: 12, unison: 5, detune: 18);
          Filt(d, LowPass, FourPole, 3000, 1.2f, .2f, 0, .6f); Amp(d, .006f, .4f, .95f, .3f); Fx(d, reverbMix: .15f); Out(d, .07f);
        });
        // Route looks up the source by label, here "Mod Env", and the destination by component
        // name. A missing label or a destination that drives nothing throws
        // InvalidOperationException and stops BuildAll.
        P(Lead, "Sync Lead", d =>
        { A(d, TSaw, position: .4f, warp: WSync, warpAmt: .6f, level: 0.9f);
          Filt(d, LowPass, TwoPole, 3600, 2.5f, .35f, 0, .6f); Amp(d, .004f, .35f, .95f, .2f);
          ModEnv(d, .002f, .5f, 0, .3f); Route(d, "Mod Env", "Osc A Warp Amount", .33f); Out(d, .13f);
        });
        // The mod envelope's attack is 0.06 s (stored as 0.006) with sustain 0.4, and it sweeps
        // Osc A Position by 0.35.
        P(Lead, "Vowel Lead", d =>
        { A(d, TVowel, position: .15f, level: 0.9f);
          Filt(d, LowPass, TwoPole, 4000, 1f, 0, 0, .6f); ModEnv(d, .060f, .7f, .4f, .4f);
          Route(d, "Mod Env", "Osc A Position", .35f); Amp(d, .020f, .4f, .95f, .3f); Out(d, .18f);
        });
        P(Lead, "Fold Lead", d =>
        { A(d, TBasic, position: 1f, warp: WFold, warpAmt: .7f, level: 0.9f);
          Filt(d, LowPass, TwoPole, 3200, 1.8f, .3f, 0, .6f); Amp(d, .004f, .35f, .95f, .2f);
          Lfo2(d, .8f); Route(d, "LFO 2", "Osc A Warp Amount", .24f); Out(d, .136f);
        });
        P(Lead, "Soft Lead", d =>
        { A(d, TBasic, position: .33f, level: 0.9f); B(d, THollow, position: .3f, cents: 7, level: 0.4f);
          Filt(d, LowPass, FourPole, 1800, 0.7f, 0, 0, .55f); Amp(d, .090f, .4f, .95f, .45f);
          Fx(d, chorus: .3f, reverbMix: .2f); Out(d, .19f);
        });
        // LFO 1 at 5.5 Hz reaches Osc A Coarse with the very small depth 0.0062, because Coarse
        // spans -24..24 semitones.
        P(Lead, "Vibrato Lead", d =>
        { A(d, TSaw, position: .35f, level: 0.9f);
          Filt(d, LowPass, FourPole, 2400, 1.6f, .2f, 0, .6f); Amp(d, .050f, .4f, .95f, .35f);
          Lfo1(d, 5.5f); Route(d, "LFO 1", "Osc A Coarse", 0.0062f); Out(d, .19f);
        });
        // Delay time is given in seconds here: 0.33 is stored as 0.329 / 1.999 ≈ 0.165, and
        // feedback 0.55 becomes 0.55 / 0.95 ≈ 0.579.
        P(Lead, "Delay Lead", d =>
        { A(d, TPulse, position: .3f, level: 0.9f);
          Filt(d, LowPass, TwoPole, 2800, 1.6f, 0, 0, .6f); Amp(d, .003f, .3f, .7f, .2f);
          Fx(d, delayTime: .33f, delayFeedback: .55f, delayMix: .5f); Out(d, .251f);
        });

        // A slow attack: 1.4 s is stored as 0.14 and the 2.6 s release as 0.26 on the 0..10 s
        // scale.
        P(Pad, "Dark Pad", d =>
        { A(d, TDarkPad, position: .3f, level: 0.8f); B(d, TDarkPad, position: .6f, cents: 12, level: 0.7f);
          Filt(d, LowPass, FourPole, 900, 0.8f, 0, 0, .3f); Amp(d, 1.4f, 2f, .95f, 2.6f);
          Fx(d, reverbSize: .7f, reverbMix: .35f); Out(d, .12f);
        });
        // LFO 2 at 0.25 Hz, one cycle every 4 s, moves only Osc B Position.
        P(Pad, "Choir Pad", d =>
        { A(d, TVox, position: .3f, level: 0.8f); B(d, TVox, position: .6f, cents: 14, level: 0.7f);
          Filt(d, LowPass, TwoPole, 2200, 0.7f, 0, 0, .5f); Amp(d, 1.1f, 1.8f, .95f, 2.4f);
          Lfo2(d, .25f); Route(d, "LFO 2", "Osc B Position", .225f); Fx(d, reverbSize: .6f, reverbMix: .4f); Out(d, .12f);
        });
        // B sits an octave up (Coarse 0.75) at level 0.35. Chorus and reverb are set in one Fx
        // call so that neither resets the other.
        P(Pad, "Glass Pad", d =>
        { A(d, TAdditive, position: .25f, level: 0.8f); B(d, TFmBell, position: .4f, semis: 12, level: 0.35f);
          Filt(d, LowPass, TwoPole, 4500, 0.7f, 0, 0, .6f); Amp(d, .9f, 1.6f, .9f, 2.2f);
          Fx(d, chorus: .35f, reverbSize: .75f, reverbMix: .4f); Out(d, .12f);
        });
        P(Pad, "Warm Pad", d =>
        { A(d, TSaw, position: .2f, unison: 5, detune: 20, level: 0.75f); B(d, TSaw, position: .35f, cents: 15, unison: 3, detune: 14, level: 0.65f);
          Filt(d, LowPass, FourPole, 1500, 0.8f, 0, 0, .45f); Amp(d, 1.2f, 2, .95f, 2.4f);
          Fx(d, chorus: .4f); Out(d, .2f);
        });
        P(Pad, "Formant Pad", d =>
        { A(d, TFormant, position: .2f, level: 0.8f); B(d, TVowel, position: .7f, cents: -9);
          Filt(d, BandPass, TwoPole, 1200, 2f, 0, 0, .4f); Amp(d, 1.0f, 1.8f, .9f, 2.2f);
          Lfo2(d, .18f); Route(d, "LFO 2", "Osc B Position", .3f); Fx(d, reverbSize: .65f, reverbMix: .3f); Out(d, .14f);
        });
        P(Pad, "Mirror Pad", d =>
        { A(d, TDarkPad, position: .4f, warp: WMirror, warpAmt: .6f, level: 0.8f);
          B(d, THollow, position: .5f, warp: WMirror, warpAmt: .3f, cents: 11);
          Filt(d, LowPass, FourPole, 1700, 1f, 0, 0, .4f); Amp(d, 1.5f, 2.2f, .9f, 2.8f);
          Fx(d, reverbSize: .8f, reverbMix: .35f); Out(d, .12f);
        });
        // Two slow LFOs at 0.11 Hz and 0.07 Hz, about 9 s and 14 s per cycle, each move one
        // oscillator's position.
        P(Pad, "Evolving Pad", d =>
        { A(d, THyperSaw, position: .1f, level: 0.75f);
          B(d, TPwm, position: .2f, cents: 13, level: 0.65f);
          Filt(d, LowPass, FourPole, 1300, 1.2f, 0, 0, .4f); Amp(d, 1.3f, 2f, .95f, 2.6f);
          Lfo1(d, .11f); Lfo2(d, .07f);
          Route(d, "LFO 1", "Osc A Position", .4f); Route(d, "LFO 2", "Osc B Position", .4f);
          Fx(d, reverbSize: .7f, reverbMix: .3f); Out(d, .11f);
        });
        // Reverb size 1 is the top of its range. Delay 0.6 s is stored as 0.599 / 1.999 ≈ 0.300
        // and feedback 0.5 as 0.526.
        P(Pad, "Cathedral", d =>
        { A(d, TAdditive, position: .5f, level: 0.7f); B(d, TVox, position: .4f, semis: 7, level: 0.5f);
          Filt(d, LowPass, TwoPole, 3000, 0.7f, 0, 0, .5f); Amp(d, 1.8f, 2.4f, .9f, 3.5f);
          Fx(d, delayTime: .6f, delayFeedback: .5f, delayMix: .3f, reverbSize: 1f, reverbMix: .65f); Out(d, .05f);
        });

        // Amp sustain 0 turns the 0.7 s decay into the whole note, with reverb for the tail.
        P(Pluck, "Bell Pluck", d =>
        { A(d, TFmBell, position: .4f, level: 0.9f);
          Filt(d, LowPass, TwoPole, 5000, 0.8f, 0, 0, .7f); Amp(d, .001f, .7f, 0, .5f);
          Fx(d, reverbSize: .6f, reverbMix: .25f); Out(d, .19f);
        });
        P(Pluck, "Wood Pluck", d =>
        { A(d, THollow, position: .3f, level: 0.9f);
          Filt(d, LowPass, FourPole, 1400, 1.6f, .2f, .6f, .5f); ModEnv(d, .001f, .16f, 0, .12f); Amp(d, .001f, .3f, 0, .22f); Out(d, .13f);
        });
        P(Pluck, "Metal Pluck", d =>
        { A(d, TMetalBar, position: .5f, level: 0.85f); B(d, TMetallic, position: .3f, semis: 19, level: 0.3f);
          Filt(d, BandPass, TwoPole, 2600, 2.5f, 0, .4f, .6f); ModEnv(d, .001f, .3f, 0, .2f); Amp(d, .001f, .45f, 0, .3f); Out(d, .26f);
        });
        P(Pluck, "Wide Pluck", d =>
        { A(d, TSaw, position: .3f, unison: 7, detune: 26, level: 0.8f);
          Filt(d, LowPass, FourPole, 1600, 1.4f, 0, .55f, .5f); ModEnv(d, .002f, .3f, 0, .22f); Amp(d, .003f, .4f, 0, .3f); Out(d, .3f);
        });
        P(Pluck, "Delay Pluck", d =>
        { A(d, TPulse, position: .25f, level: 0.9f);
          Filt(d, LowPass, TwoPole, 2400, 2f, 0, .5f, .6f); ModEnv(d, .001f, .15f, 0, .1f); Amp(d, .001f, .2f, 0, .14f);
          Fx(d, delayTime: .25f, delayFeedback: .6f, delayMix: .55f); Out(d, .293f);
        });
        P(Pluck, "Dark Pluck", d =>
        { A(d, TDarkPad, position: .6f, level: 0.9f); Sub(d, 0, .3f);
          Filt(d, LowPass, FourPole, 700, 1.0f, .25f, .35f, .3f); ModEnv(d, .001f, .2f, 0, .15f); Amp(d, .002f, .5f, 0, .4f); Out(d, .2f);
        });

        // A sustain of 0 over a 2 s decay, with a 0.3 filter env amount and key tracking 0.7.
        P(Keys, "FM Keys", d =>
        { A(d, TFmBell, position: .25f, level: 0.85f); B(d, TBasic, level: 0.35f);
          Filt(d, LowPass, FourPole, 2600, 0.7f, 0, .3f, .7f); ModEnv(d, .001f, .9f, 0, .5f); Amp(d, .002f, 2f, 0, .6f);
          Fx(d, chorus: .25f, reverbMix: .2f); Out(d, .19f);
        });
        // Key tracking 1 is the top of its range. Resonance 3.5 is stored as 3 / 9.5 ≈ 0.316.
        P(Keys, "Clav", d =>
        { A(d, TPulse, position: .12f, level: 0.9f);
          Filt(d, LowPass, TwoPole, 1900, 3.5f, .25f, .5f, 1f); ModEnv(d, .001f, .24f, .08f, .15f); Amp(d, .001f, .5f, .3f, .14f); Out(d, .186f);
        });
        // Sustain 1 with a 0.06 s decay holds the level. The 0.03 s release is stored as 0.003.
        P(Keys, "Organ", d =>
        { A(d, TAdditive, position: .3f, level: 0.85f); B(d, TBasic, position: .66f, semis: 12, level: 0.45f);
          Filt(d, LowPass, TwoPole, 3000, 0.6f, 0, 0, .6f); Amp(d, .002f, .06f, 1, .03f);
          Out(d, .15f);
        });
        P(Keys, "Music Box", d =>
        { A(d, TFmBell, position: .7f, semis: 12, level: 0.9f);
          Filt(d, LowPass, TwoPole, 5500, 0.7f, 0, 0, .7f); Amp(d, .001f, 1.4f, 0, .9f);
          Fx(d, reverbMix: .3f); Out(d, .19f);
        });
        P(Keys, "Soft Rhodes", d =>
        { A(d, TBasic, position: .1f, level: 0.9f); B(d, TFmBell, position: .2f, semis: 19, level: 0.2f);
          Filt(d, LowPass, FourPole, 1900, 0.6f, 0, 0, .7f); Amp(d, .004f, 2.4f, 0, .8f);
          Fx(d, chorus: .4f); Out(d, .21f);
        });
        // Filter 1 is a 300 Hz high-pass, stored as 280 / 11980 ≈ 0.023. B sits an octave up and 6
        // cents sharp.
        P(Keys, "Harpsi", d =>
        { A(d, TBuzz, position: .35f, level: 0.85f); B(d, TSaw, position: .3f, semis: 12, cents: 6, level: 0.4f);
          Filt(d, HighPass, TwoPole, 300, 1f, .2f, 0, .6f); Amp(d, .001f, 1.4f, 0, .3f); Out(d, .24f);
        });

        // The attack of 2 s is stored as 0.2. LFO 2 at 0.05 Hz takes 20 s per cycle on Cutoff, at
        // depth 0.2922.
        P(Texture, "Drone", d =>
        { A(d, TDarkPad, position: .2f, semis: -12, level: 0.8f); B(d, TGrowl, position: .6f, semis: -12, cents: 20);
          Filt(d, LowPass, FourPole, 800, 1.4f, .25f, 0, .2f); Amp(d, 2f, 2.5f, 1f, 3.5f);
          Lfo2(d, .05f); Route(d, "LFO 2", "Cutoff", .2922f);
          Fx(d, reverbSize: .85f, reverbMix: .4f); Out(d, .05f);
        });
        P(Texture, "Metal Sheet", d =>
        { A(d, TMetalBar, position: .35f, warp: WMirror, warpAmt: .5f, level: 0.8f); B(d, TMetallic, position: .65f, cents: 26);
          Filt(d, BandPass, TwoPole, 2000, 3f, 0, 0, .3f); Amp(d, 1.2f, 2f, .9f, 2.6f);
          Fx(d, reverbSize: .9f, reverbMix: .55f); Out(d, .11f);
        });
        // Noise with pink = true writes 1 to "Noise Type". Oscillator A is kept low at 0.2 under
        // the 0.8 noise level.
        P(Texture, "Noise Bed", d =>
        { A(d, TDarkPad, position: .3f, level: 0.2f); Noise(d, 0.8f, true);
          Filt(d, BandPass, FourPole, 1200, 2.5f, 0, 0, .2f); Amp(d, 1.4f, 2f, .9f, 2.4f);
          Lfo1(d, .2f); Route(d, "LFO 1", "Cutoff", .3506f); Out(d, .18f);
        });
        P(Texture, "Bend Drift", d =>
        { A(d, THyperSaw, position: .4f, warp: WBend, warpAmt: .3f, level: 0.8f);
          B(d, TPwm, position: .5f, warp: WBend, warpAmt: .5f, cents: -14);
          Filt(d, LowPass, FourPole, 1600, 1f, 0, 0, .35f); Amp(d, 1.6f, 2.2f, .95f, 3f);
          Lfo2(d, .09f);
          Route(d, "LFO 2", "Osc A Warp Amount", .42f); Route(d, "LFO 2", "Osc B Warp Amount", .3f);
          Out(d, .12f);
        });
        P(Texture, "Vowel Cloud", d =>
        { A(d, TVowel, position: .2f, level: 0.75f); B(d, TFormant, position: .7f, semis: 7, level: 0.55f);
          Filt(d, LowPass, TwoPole, 2600, 1.2f, 0, 0, .4f); Amp(d, 1.8f, 2.4f, .9f, 3f);
          Lfo1(d, .13f); Lfo2(d, .08f);
          Route(d, "LFO 1", "Osc A Position", .4f); Route(d, "LFO 2", "Osc B Position", .4f);
          Fx(d, reverbSize: .8f, reverbMix: .45f); Out(d, .12f);
        });
        P(Texture, "Sub Drone", d =>
        { A(d, TSubTri, position: .33f, semis: -12, level: 0.9f); Sub(d, 1, .5f);
          Filt(d, LowPass, FourPole, 260, 1.0f, .3f, 0, .1f); Amp(d, 1.4f, 2.0f, 1f, 3f);
          Out(d, .19f);
        });
        // Noise(d, 0.35f) leaves pink false, so "Noise Type" gets 0. LFO 1 at 7 Hz moves Output
        // Level by 0.05.
        P(Texture, "Broken Radio", d =>
        { A(d, TFormant, position: .6f, warp: WFold, warpAmt: .7f, level: 0.7f); Noise(d, 0.35f);
          Filt(d, BandPass, FourPole, 1800, 5f, 0, 0, .2f); Amp(d, .4f, 1.4f, .85f, 1.4f);
          Lfo1(d, 7f); Route(d, "LFO 1", "Output Level", .05f);
          Fx(d, .6f, .5f); Out(d, .07f);
        });
        // Lfo1 writes its wave 3 into the "LFO Wave" component, and the 8 Hz rate into LFO 1.
        P(Rhythmic, "Gated Saw", d =>
        { A(d, TSaw, position: .3f, unison: 3, detune: 16, level: 0.8f);
          Filt(d, LowPass, FourPole, 2000, 1.2f, 0, 0, .4f); Amp(d, .004f, .5f, .95f, .15f);
          Lfo1(d, 8f, 3); Route(d, "LFO 1", "Output Level", .09f); Out(d, .11f);
        });
        // An 9 Hz LFO 1 with wave 4 moves the band-pass cutoff by 0.4967.
        P(Rhythmic, "Stepped Filter", d =>
        { A(d, TBuzz, position: .4f, level: 0.85f);
          Filt(d, BandPass, TwoPole, 1400, 4f, 0, 0, .3f); Amp(d, .004f, .5f, .95f, .2f);
          Lfo1(d, 9f, 4); Route(d, "LFO 1", "Cutoff", .4967f); Out(d, .12f);
        });
        P(Rhythmic, "Trance Gate Pad", d =>
        { A(d, THyperSaw, position: .35f, unison: 5, detune: 18, level: 0.75f); B(d, TSaw, position: .25f, cents: 12);
          Filt(d, LowPass, FourPole, 2400, 1.0f, 0, 0, .45f); Amp(d, .3f, 1.2f, .95f, .8f);
          Lfo1(d, 6f, 3); Route(d, "LFO 1", "Output Level", .07f);
          Fx(d, reverbMix: .25f); Out(d, .08f);
        });
        // Feedback 0.7 is stored as 0.7 / 0.95 ≈ 0.737, and the 0.18 s delay as 0.179 / 1.999 ≈
        // 0.0895.
        P(Rhythmic, "Ping Delay Stab", d =>
        { A(d, TPulse, position: .35f, level: 0.9f);
          Filt(d, LowPass, TwoPole, 2200, 2f, 0, .5f, .5f); ModEnv(d, .002f, .14f, 0, .1f); Amp(d, .002f, .18f, 0, .1f);
          Fx(d, delayTime: .18f, delayFeedback: .7f, delayMix: .6f, reverbMix: .2f); Out(d, .316f);
        });
        // Output level and LFO depth are both 0.065. LFO 1 runs at 10 Hz with wave 3.
        P(Rhythmic, "Chop Bass", d =>
        { A(d, TGrowl, position: .45f, level: 0.9f);
          Filt(d, LowPass, FourPole, 600, 2f, .35f, 0, .15f); Amp(d, .003f, .5f, .95f, .1f);
          Lfo1(d, 10f, 3); Route(d, "LFO 1", "Output Level", .065f); Out(d, .065f);
        });
        // Lfo2 with wave 4 writes 4 into LFO 2's own "wave" parameter, since the value is nonzero.
        P(Rhythmic, "Warp Sequence", d =>
        { A(d, TMetallic, position: .4f, warp: WSync, warpAmt: .3f, level: 0.85f);
          Filt(d, LowPass, TwoPole, 2600, 1.6f, 0, 0, .5f); Amp(d, .003f, .4f, .9f, .2f);
          Lfo2(d, 7.5f, 4); Route(d, "LFO 2", "Osc A Warp Amount", .48f); Out(d, .13f);
        });

        P(BrassStrings, "Saw Brass", d =>
        { A(d, TSaw, position: .3f, level: 0.8f); B(d, TSaw, position: .4f, cents: 11, level: 0.75f);
          // The mod envelope's attack of 0.07 s, stored as 0.007, works with the filter's env
          // amount of 0.55.
          Filt(d, LowPass, TwoPole, 1100, 1.2f, .2f, .55f, .45f); ModEnv(d, .070f, .6f, .5f, .5f); Amp(d, .060f, .4f, .9f, .4f); Out(d, .12f);
        });
        P(BrassStrings, "Analog Strings", d =>
        { A(d, TSaw, position: .2f, unison: 5, detune: 22, level: 0.75f); B(d, THyperSaw, position: .3f, cents: -13);
          Filt(d, LowPass, TwoPole, 2000, 0.9f, 0, 0, .5f); Amp(d, .35f, 1f, .95f, 1.4f);
          Fx(d, chorus: .45f, reverbSize: .6f, reverbMix: .25f); Out(d, .08f);
        });
        P(BrassStrings, "Cello", d =>
        { A(d, TSaw, position: .35f, semis: -12, level: 0.85f); B(d, THollow, position: .4f, semis: -12, cents: 9, level: 0.5f);
          // Both oscillators are an octave down (Coarse 0.25), and the mod envelope's attack is
          // 0.3 s (0.03).
          Filt(d, LowPass, FourPole, 800, 1.2f, .15f, .25f, .35f); ModEnv(d, .300f, 1f, .5f, .8f); Amp(d, .4f, 1f, .9f, 1.2f); Out(d, .16f);
        });
        P(BrassStrings, "Horn Section", d =>
        { A(d, TBuzz, position: .25f, level: 0.8f); B(d, TSaw, position: .35f, cents: 14, level: 0.7f);
          Filt(d, LowPass, TwoPole, 1400, 1f, .25f, .5f, .5f); ModEnv(d, .100f, .7f, .45f, .5f); Amp(d, .090f, .5f, .9f, .45f);
          Fx(d, reverbMix: .2f); Out(d, .11f);
        });
        P(BrassStrings, "Tremolo Strings", d =>
        { A(d, TSaw, position: .25f, unison: 3, detune: 18, level: 0.8f);
          Filt(d, LowPass, TwoPole, 1700, 1.4f, 0, 0, .5f); Amp(d, .3f, 1f, .95f, 1.2f);
          Lfo1(d, 6.5f); Route(d, "LFO 1", "Output Level", .06f);
          Fx(d, reverbSize: .55f, reverbMix: .25f); Out(d, .12f);
        });
        P(BrassStrings, "Pizzicato", d =>
        { A(d, TSaw, position: .3f, level: 0.9f);
          Filt(d, LowPass, TwoPole, 2000, 1.5f, 0, .5f, .6f); ModEnv(d, .001f, .12f, 0, .1f); Amp(d, .001f, .14f, 0, .12f);
          Fx(d, reverbSize: .4f, reverbMix: .25f); Out(d, .2f);
        });

        // The mod envelope's attack is 3.5 s, stored as 0.35, and the amp's attack 2.6 s. The
        // filter's env amount is 0.95 from a 220 Hz cutoff.
        P(Motion, "Riser", d =>
        { A(d, THyperSaw, position: .1f, unison: 7, detune: 30, level: 0.8f);
          Filt(d, LowPass, TwoPole, 220, 2.5f, 0, .95f, .2f); ModEnv(d, 3.5f, 3f, 1f, 1.5f); Amp(d, 2.6f, 2f, 1f, 1.5f);
          Route(d, "Mod Env", "Osc A Position", .4f);
          Fx(d, reverbSize: .7f, reverbMix: .3f); Out(d, .08f);
        });
        // The mod envelope drops over a 3.5 s decay to sustain 0, and that same envelope drives
        // Osc A Position by 0.45.
        P(Motion, "Downlifter", d =>
        { A(d, TBuzz, position: .8f, level: 0.85f);
          Filt(d, LowPass, TwoPole, 5000, 2f, 0, .9f, .2f); ModEnv(d, .002f, 3.5f, 0, 1f); Amp(d, .010f, 3.5f, .2f, 1f);
          Route(d, "Mod Env", "Osc A Position", .45f); Out(d, .12f);
        });
        P(Motion, "Impact", d =>
        { A(d, TMetalBar, position: .6f, level: 0.85f); Noise(d, 0.5f, false);
          Filt(d, LowPass, FourPole, 900, 2f, .5f, .6f, .1f); ModEnv(d, .001f, .5f, 0, .4f); Amp(d, .001f, 1.4f, 0, 1f);
          Fx(d, reverbSize: .9f, reverbMix: .5f); Out(d, .03f);
        });
        // LFO 1 at 0.6 Hz with wave 1 drives Osc A Coarse by 0.25.
        P(Motion, "Siren", d =>
        { A(d, TSaw, position: .4f, level: 0.9f);
          Filt(d, LowPass, TwoPole, 3000, 1.5f, 0, 0, .5f); Amp(d, .020f, .5f, .95f, .3f);
          Lfo1(d, .6f, 1); Route(d, "LFO 1", "Osc A Coarse", .25f); Out(d, .15f);
        });
        // The filter is a 200 Hz high-pass with env amount 0.9 and a 2.5 s mod attack.
        P(Motion, "Sweep Up", d =>
        { A(d, TPwm, position: .1f, level: 0.8f); B(d, TPwm, position: .2f, cents: 18, level: 0.7f);
          Filt(d, HighPass, TwoPole, 200, 3f, 0, .9f, .2f); ModEnv(d, 2.5f, 3f, 1f, 1f); Amp(d, .4f, 2f, .95f, 1.2f);
          Fx(d, delayTime: .4f, delayFeedback: .5f, delayMix: .3f); Out(d, .3f);
        });
        // Both LFOs use wave 4, but Lfo1 writes it to "LFO Wave" while Lfo2 writes LFO 2's own
        // "wave" parameter.
        P(Motion, "Alien Chatter", d =>
        { A(d, TVowel, position: .3f, warp: WSync, warpAmt: .5f, level: 0.85f);
          Filt(d, BandPass, TwoPole, 1800, 4f, 0, 0, .4f); Amp(d, .010f, .6f, .9f, .3f);
          Lfo1(d, 11f, 4); Lfo2(d, 6f, 4);
          Route(d, "LFO 1", "Osc A Position", .45f); Route(d, "LFO 2", "Osc A Warp Amount", .42f);
          Fx(d, delayTime: .12f, delayFeedback: .5f, delayMix: .35f); Out(d, .11f);
        });

        // Three-oscillator stacks, the second filter, the third envelope and the tail effects.

        P(Basics, "Three Wide", d =>
        { A(d, TSaw, position: .2f, level: 0.7f); B(d, THyperSaw, position: .35f, cents: 8, pan: .05f);
          // A third oscillator panned to 0.95 against B at 0.05, while A keeps the 0.5 default
          // pan.
          C(d, TVox, position: .4f, cents: -8, level: 0.6f, pan: .95f);
          Filt(d, LowPass, FourPole, 4200, 0.9f, 0, 0, .4f); Amp(d, .010f, .5f, .9f, .4f); Out(d, .10f);
        });
        // B's 7 semitones are stored as (7 + 24) / 48 ≈ 0.646, and C's 12 semitones as 0.75.
        P(Lead, "Stacked Fifth", d =>
        { A(d, TSaw, position: .3f, unison: 3, detune: 14, level: 0.75f); B(d, TPulse, position: .4f, semis: 7, level: 0.5f, pan: .2f);
          C(d, TAdditive, position: .25f, semis: 12, level: 0.4f, pan: .8f);
          Filt(d, LowPass, FourPole, 3400, 1.4f, .25f, 0, .7f); Amp(d, .008f, .35f, .9f, .3f);
          // Lfo with index 3 addresses the component "LFO 3" at 0.35 Hz, and it moves Osc C Level.
          Lfo(d, 3, 0.35f); Route(d, "LFO 3", "Osc C Level", .35f);
          Fx(d, delayTime: .28f, delayFeedback: .45f, delayMix: .2f); Out(d, .08f);
        });
        P(Pad, "Three Body Problem", d =>
        { A(d, TDarkPad, position: .3f, level: 0.6f, pan: .15f);
          B(d, TVox, position: .5f, cents: 6, level: 0.55f, pan: .85f);
          C(d, TAdditive, position: .4f, semis: 12, cents: -5, level: 0.4f);
          Filt(d, LowPass, FourPole, 2600, 1, 0, 0, .35f); Amp(d, 1.2f, 2f, .9f, 2.2f);
          // LFO 4 is routed twice, to Osc B Position and to Osc C Pan. One source can feed several
          // destinations, each with its own Route call.
          Lfo(d, 3, .11f); Lfo(d, 4, .07f);
          Route(d, "LFO 3", "Osc A Position", .35f); Route(d, "LFO 4", "Osc B Position", .3f); Route(d, "LFO 4", "Osc C Pan", .4f);
          Fx(d, chorus: .4f, reverbSize: .85f, reverbMix: .45f); Out(d, .07f);
        });
        P(Pluck, "Third Envelope", d =>
        { A(d, TFmBell, position: .3f, level: 0.8f); B(d, TMetallic, position: .5f, semis: 12, level: 0.35f, pan: .75f);
          // C is given no position, so it takes the default 0, with level 0.3 and an octave down.
          C(d, TBasic, semis: -12, level: 0.3f, pan: .25f);
          Filt(d, LowPass, FourPole, 900, 2.4f, 0, 0, .5f); Amp(d, .002f, 1.1f, 0, .9f);
          // Env 3's attack of 0.35 s is stored as 0.035. It opens the cutoff by 0.4, separately
          // from the amp and mod envelopes.
          Env3(d, .350f, 1.4f, 0, .8f); Route(d, "Env 3", "Cutoff", .4f);
          Fx(d, reverbSize: .6f, reverbMix: .3f); Out(d, .11f);
        });
        P(Keys, "Tri Rhodes", d =>
        { A(d, TFmBell, position: .2f, level: 0.7f); B(d, TBasic, semis: 12, level: 0.3f, pan: .3f);
          C(d, THollow, position: .35f, cents: 7, level: 0.35f, pan: .7f);
          Filt(d, LowPass, FourPole, 2400, 0.9f, 0, .35f, .55f); ModEnv(d, .002f, .6f, .1f, .4f); Amp(d, .003f, 1.6f, .25f, .7f);
          Fx(d, chorus: .35f, reverbMix: .22f); Out(d, .114f);
        });

        P(Texture, "Prism", d =>
        { A(d, TFormant, position: .25f, warp: WMirror, warpAmt: .4f, level: 0.55f, pan: .1f);
          B(d, TVowel, position: .6f, warp: WFold, warpAmt: .35f, level: 0.5f);
          C(d, TMetalBar, position: .45f, warp: WSync, warpAmt: .5f, level: 0.4f, pan: .9f);
          Filt(d, BandPass, TwoPole, 1600, 2.6f, 0, 0, .3f); Amp(d, 1.6f, 2.5f, .85f, 2.6f);
          // Lfo writes a wave only when the value is nonzero, so LFO 4 gets wave 1 while LFO 3
          // keeps its default.
          Lfo(d, 3, .09f); Lfo(d, 4, .13f, 1);
          Route(d, "LFO 3", "Osc A Warp Amount", .35f); Route(d, "LFO 4", "Osc C Warp Amount", .4f);
          Fx(d, reverbSize: .95f, reverbMix: .55f); Out(d, .058f);
        });
        P(Rhythmic, "Triple Time", d =>
        { A(d, TSaw, position: .3f, level: 0.7f); B(d, TPulse, position: .5f, cents: 9, pan: .2f);
          C(d, TBuzz, position: .4f, semis: 12, pan: .8f);
          Filt(d, LowPass, FourPole, 2200, 1.8f, 0, 0, .4f); Amp(d, .004f, .5f, .95f, .2f);
          // Three LFOs at 8, 5.3 and 3.1 Hz, all with wave 3, each gate one oscillator's level by
          // 0.5.
          Lfo1(d, 8f, 3); Lfo2(d, 5.3f, 3); Lfo(d, 3, 3.1f, 3);
          Route(d, "LFO 1", "Osc A Level", .5f); Route(d, "LFO 2", "Osc B Level", .5f); Route(d, "LFO 3", "Osc C Level", .5f);
          Out(d, .11f);
        });
        P(BrassStrings, "Section", d =>
        { A(d, TSaw, position: .25f, unison: 3, detune: 10, level: 0.6f, pan: .15f); B(d, TSaw, position: .4f, cents: 11, unison: 3, detune: 16, level: 0.55f, pan: .85f);
          C(d, TVox, position: .5f, semis: 12, level: 0.35f);
          Filt(d, LowPass, FourPole, 3000, 1f, 0, .3f, .5f); ModEnv(d, .350f, 1f, .7f, .8f); Amp(d, .28f, .8f, .9f, .6f);
          // LFO 3 at 4.8 Hz modulates the Fine tuning of A and B with different depths.
          Lfo(d, 3, 4.8f); Route(d, "LFO 3", "Osc A Fine", .35f); Route(d, "LFO 3", "Osc B Fine", .3f);
          Fx(d, reverbSize: .7f, reverbMix: .28f); Out(d, .07f);
        });
        P(Motion, "Rainbow Bridge", d =>
        { A(d, TAdditive, position: .1f, warp: WBend, warpAmt: .3f, level: 0.55f, pan: .1f);
          B(d, TVox, position: .3f, cents: 7, level: 0.5f, pan: .9f);
          C(d, TFmBell, position: .5f, semis: 12, level: 0.35f);
          Filt(d, LowPass, FourPole, 700, 2.2f, 0, .7f, .3f); ModEnv(d, 2.2f, 3f, 1f, 1.5f);
          Env3(d, 1.1f, 2.4f, .6f, 1.6f); Amp(d, 1.4f, 2.5f, .9f, 2.4f);
          Lfo1(d, .25f); Lfo2(d, .4f);
          Lfo(d, 3, .6f); Lfo(d, 4, 5.5f);
          // Env 3 and four LFOs make six routings in all. Each Route resolves its source and
          // destination by name, so one misspelt label throws for the whole bank.
          Route(d, "Env 3", "Osc A Position", .6f); Route(d, "Env 3", "Osc C Level", .35f);
          Route(d, "LFO 1", "Osc B Position", .30f); Route(d, "LFO 2", "Osc A Warp Amount", .40f);
          Route(d, "LFO 3", "Osc B Pan", .35f); Route(d, "LFO 4", "Osc C Fine", .40f);
          // This one Fx call sets chorus, delay and reverb together, so none of them is reset by a
          // later Fx call.
          Fx(d, chorus: .5f, delayTime: .6f, delayFeedback: .55f, delayMix: .3f, reverbSize: .95f, reverbMix: .55f); Out(d, .05f);
        });
        P(Bass, "Twin Peak", d =>
        { A(d, TPwm, position: .3f, warp: WFold, warpAmt: .46f, level: 0.9f); Sub(d, 0, .6f);
          // A cutoff of 1880 Hz is stored as 1860 / 11980 ≈ 0.155.
          Filt(d, LowPass, FourPole, 1880f, 2.4f, .2f, .5f, .2f); ModEnv(d, .001f, .22f, 0, .15f);
          // Filt2 is positional: mix 1, resonance 2.5, drive 0, on a 220 Hz high-pass.
          Filt2(d, HighPass, TwoPole, 220, 1, 2.5f);
          Amp(d, .002f, .35f, .55f, .15f); Out(d, .19f);
        });
        P(Lead, "Formant Stack", d =>
        { A(d, TVowel, position: .35f, level: 0.85f);
          B(d, TFormant, position: .5f, cents: 7, level: 0.5f, pan: .75f);
          Filt(d, BandPass, TwoPole, 750, 3.5f, 0, 0, .3f);
          // The second band-pass, at 2200 Hz with mix 0.8 and resonance 4, runs alongside filter
          // 1's 750 Hz band.
          Filt2(d, BandPass, TwoPole, 2200, .8f, 4f);
          Amp(d, .02f, .5f, .9f, .35f);
          Lfo(d, 3, .9f);
          Route(d, "LFO 3", "Filter 2 Cutoff", .12f);
          Fx(d, delayTime: .22f, delayFeedback: .4f, delayMix: .2f); Out(d, .14f);
        });
        P(Texture, "Notch Wash", d =>
        { A(d, TDarkPad, position: .45f, level: 0.6f, pan: .2f);
          B(d, TAdditive, position: .3f, cents: -9, level: 0.5f, pan: .8f);
          C(d, TVox, position: .6f, semis: 12, level: 0.35f);
          Filt(d, LowPass, TwoPole, 4200, .9f, 0, 0, .3f);
          Filt2(d, Notch, TwoPole, 1200, 1f, 6f); Amp(d, 1.8f, 2.4f, .9f, 2.8f);
          // LFO 4 at 0.08 Hz sweeps the notch cutoff by 0.3.
          Lfo(d, 4, .08f); Route(d, "LFO 4", "Filter 2 Cutoff", .3f);
          Fx(d, reverbSize: .9f, reverbMix: .5f); Out(d, .07f);
        });
        P(Pluck, "Squashed", d =>
        { A(d, TSaw, position: .2f, level: 0.85f); B(d, TFmBell, position: .4f, semis: 12, level: 0.35f, pan: .7f);
          Filt(d, LowPass, FourPole, 2600, 1.6f, 0, .5f, .5f); ModEnv(d, .001f, .2f, 0, .15f);
          Amp(d, .001f, .7f, 0, .5f);
          // Tail is positional: phaser depth 0, rate 0.6, feedback 0.3, flanger 0, comp 0.85 and
          // makeup 0.35. The phaser rate is still written, as (0.6 - 0.05) / 7.95 ≈ 0.069.
          Tail(d, 0, .6f, .3f, 0, .85f, .35f);
          Fx(d, reverbSize: .4f, reverbMix: .18f); Out(d, .067f);
        });
        P(Keys, "Phase Electric", d =>
        { A(d, TFmBell, position: .25f, level: 0.75f); C(d, THollow, position: .4f, cents: 6, level: 0.4f, pan: .7f);
          Filt(d, LowPass, FourPole, 2800, .9f, 0, 0, .55f); Amp(d, .003f, 1.8f, .3f, .8f);
          // Phaser depth 0.7, with rate 0.35 stored as 0.3 / 7.95 ≈ 0.038 and feedback 0.5 stored
          // as 0.5 / 0.95 ≈ 0.526.
          Tail(d, .7f, .35f, .5f, 0, .4f, .15f);
          Fx(d, reverbMix: .2f); Out(d, .10f);
        });
        P(Motion, "Jet Sweep", d =>
        { A(d, THyperSaw, position: .5f, unison: 5, detune: 25, level: 0.7f); Noise(d, .45f);
          Filt(d, LowPass, TwoPole, 5000, 1.4f, 0, .6f, .2f); ModEnv(d, 1.8f, 2.5f, 1f, 1.2f); Amp(d, .6f, 2f, .9f, 1.6f);
          // The flanger mix is 0.9, with comp 0.5 and makeup 0.2.
          Tail(d, 0, .6f, .3f, .9f, .5f, .2f);
          Fx(d, reverbSize: .85f, reverbMix: .4f); Out(d, .05f);
        });
        P(Rhythmic, "Pumped", d =>
        { A(d, TPwm, position: .4f, level: 0.8f); B(d, TSaw, position: .3f, cents: 8, pan: .25f);
          Filt(d, LowPass, FourPole, 1800, 1.6f, 0, 0, .35f); Amp(d, .004f, .5f, .95f, .25f);
          // LFO 1 runs at 2 Hz with wave 2 on Output Level, under comp 0.75 and makeup 0.55.
          Lfo1(d, 2f, 2);
          Route(d, "LFO 1", "Output Level", .10f);
          Tail(d, 0, .6f, .3f, 0, .75f, .55f);
          Out(d, .11f);
        });
        P(Bass, "Scooped", d =>   // a growl whose mids were dug out with the EQ
        { A(d, TSaw, position: .35f, level: 0.9f); Sub(d, 0, .55f);
          Filt(d, LowPass, FourPole, 1100, 1.4f, .3f, 0, .15f); Amp(d, .004f, .6f, .9f, .2f);
          // The mid cut of -12 dB is stored as 6 / 36 ≈ 0.167 at 700 Hz, which is (700 - 150) /
          // 7850 ≈ 0.070.
          Tone(d, low: 6f, mid: -12f, high: 4f, mfrq: 700);
          Out(d, .13f);
        });
        P(Keys, "Air", d =>
        { A(d, TFmBell, position: .3f, level: 0.7f); C(d, TAdditive, position: .2f, semis: 12, level: 0.3f, pan: .75f);
          Filt(d, LowPass, FourPole, 3200, .8f, 0, 0, .55f); Amp(d, .003f, 1.6f, .35f, .9f);
          // No mfrq is passed, so the mid frequency takes Tone's 1000 Hz (≈ 0.108). A high gain of
          // 12 dB is stored as 30 / 36 ≈ 0.833.
          Tone(d, low: -4f, high: 12f);
          Fx(d, reverbSize: .6f, reverbMix: .28f); Out(d, .10f);
        });
        P(Lead, "Telephone", d =>
        { A(d, TVowel, position: .45f, level: 0.9f);
          Filt(d, BandPass, FourPole, 1400, 2.2f, 0, 0, .3f);
          Amp(d, .006f, .4f, .9f, .25f);
          // The low and high gains of -18 dB sit at the bottom of Tone's range and are stored as
          // 0. The mid gain of 9 dB at 1600 Hz becomes 0.75 and ≈ 0.185.
          Tone(d, low: -18f, mid: 9f, high: -18f, mfrq: 1600);
          Tail(d, 0, .6f, .3f, 0, .6f, .5f);
          Out(d, .16f);
        });

        // The returned order is the call order, and the ids were assigned in that order too.
        return bank;
    }
}
