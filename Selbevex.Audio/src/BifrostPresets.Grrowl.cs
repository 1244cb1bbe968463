/*
 * Builds the Grrowl bank of drum-and-bass presets at 172 bpm. Each P call passes a tuning lambda
 * to Build, which applies it to a newly built Bifrost device, adds the default macro assignments
 * and captures the result; P then appends that preset to the list. LFO rates come from Beats and
 * Bars, and delay times come from Delay. Delay reads GrrowlBpm, while Beats and Bars use the
 * literal 2.8666666, which is 172 / 60 beats per second. Ids follow the order of the calls, and a
 * misspelt component or modulation name throws, which ends the whole build.
 */
using Selbevex.Core;

namespace Selbevex.Audio;

// The Grrowl bank: seven drum-and-bass folders. LFO rates are given in beats or bars at the Grrowl tempo.
public static partial class BifrostPresets
{
    /// <summary>
    /// Folder names that Build stores as each preset's Category; presets that share one of these
    /// strings land in the same folder.
    /// </summary>
    private const string GReese = "Reeses", GGrowl = "Growlers", GHorn = "Foghorns", GNeuro = "Neuro";
    private const string GSub = "Subs & Rollers", GHoover = "Hoovers & Screech", GTalk = "Talkers";

    // Beats per minute the Grrowl presets are written for.
    public const float GrrowlBpm = 172f;

    /// <summary>
    /// Returns a new list on each call and builds every device again from scratch, so nothing
    /// carries over from one call to the next.
    /// </summary>
    public static List<Preset> BuildGrrowl()
    {
        var bank = new List<Preset>();
        int id = 0;
        // ++id runs before GrrowlId, so the first preset gets index 1 and each Guid depends on the
        // preset's position. Inserting or removing a call shifts the id of every later preset;
        // appending at the end keeps the existing ids.
        void P(string folder, string name, Action<ChainDevice> tune) => bank.Add(Build(GrrowlId(++id), folder, name, tune));

        // ----- Reeses

        P(GReese, "Mother Reese", d =>
        { A(d, TGrowl, position: .5f); B(d, TGrowl, position: .55f, cents: 22, level: 0.85f);
          // Filt's cutoff goes through Norm(hz, 20, 12000): 620 Hz becomes 600 / 11980 ≈ 0.050,
          // and resonance 1.4 becomes (1.4 - 0.5) / 9.5 ≈ 0.095. Amp divides the times by 10
          // seconds, so the 0.006 s attack is stored as 0.0006.
          Filt(d, LowPass, FourPole, 620, 1.4f, .45f, 0, .15f); Amp(d, .006f, .9f, .95f, .28f);
          Tone(d, low: 3f, mid: -2f, mfrq: 1000); Out(d, .13f);
        });
        P(GReese, "Slow Beater", d =>
        { A(d, TSaw, position: .3f); B(d, TSaw, position: .35f, cents: 7, level: 0.85f);
          // B's 7 cents become Norm(0.07, -0.5, 0.5) = 0.57. Sub writes octave 0 as is and clamps
          // the level 0.35 into 0..1.
          Sub(d, 0, .35f); Filt(d, LowPass, FourPole, 780, 1f, .3f, 0, .2f); Amp(d, .010f, 1.2f, .95f, .4f); Out(d, .14f);
        });
        P(GReese, "Wide Reese", d =>
        { A(d, THyperSaw, position: .4f, unison: 3, detune: 24, level: 0.8f, pan: .3f); B(d, THyperSaw, position: .45f, cents: 18, unison: 3, detune: 24, level: 0.8f, pan: .7f);
          Filt(d, LowPass, FourPole, 900, .9f, .35f, 0, .2f); Amp(d, .008f, 1f, .95f, .35f);
          Fx(d, chorus: .25f); Out(d, .12f);
        });
        P(GReese, "Third Rail", d =>
        { A(d, TGrowl, position: .45f, level: 0.7f); B(d, TGrowl, position: .5f, cents: 13, level: 0.7f);
          // A third oscillator at -31 cents: Fine becomes Norm(-0.31, -0.5, 0.5) = 0.19. It beats
          // against both A and B.
          C(d, TSaw, position: .3f, cents: -31);
          Filt(d, LowPass, FourPole, 700, 1.6f, .5f, 0, .15f); Amp(d, .006f, 1f, .95f, .3f); Out(d, .11f);
        });
        P(GReese, "Gritty Reese", d =>
        { A(d, TBuzz, position: .6f, level: 0.8f); B(d, TBuzz, position: .65f, cents: 26, level: 0.8f);
          Filt(d, LowPass, FourPole, 540, 2f, .8f, 0, .12f); Amp(d, .005f, .9f, .95f, .25f);
          // Fx is positional here: 0.55 is the drive and 0.8 the drive mix. Fx writes all eight
          // effect values on every call, so chorus, delay and reverb take Fx's own defaults rather
          // than the device's.
          Fx(d, .55f, .8f); Tone(d, low: 2f, mid: 3f, mfrq: 900); Out(d, .10f);
        });
        P(GReese, "Half Bar Sweep", d =>
        { A(d, TGrowl, position: .4f); B(d, TGrowl, position: .6f, cents: 20, level: 0.85f);
          Filt(d, LowPass, FourPole, 500, 2.2f, .4f, 0, .15f); Amp(d, .006f, 1.2f, .95f, .3f);
          // Bars(.5) = 2.8666666 / (4 × 0.5) ≈ 1.433 Hz, one cycle every two beats, and it moves
          // Cutoff by 0.16.
          Lfo1(d, Bars(.5f)); Route(d, "LFO 1", "Cutoff", .160f); Out(d, .12f);
        });
        P(GReese, "Hollow Reese", d =>
        { A(d, THollow, position: .35f); B(d, THollow, position: .45f, cents: 16, level: 0.85f);
          Filt(d, BandPass, FourPole, 480, 2.6f, .3f, 0, .25f); Amp(d, .008f, 1f, .95f, .32f);
          Tone(d, low: 5f, mid: -5f, high: -3f, mfrq: 1000); Out(d, .16f);
        });
        P(GReese, "Reese Roller", d =>
        { A(d, TGrowl, position: .5f, level: 0.8f); B(d, TGrowl, position: .5f, cents: 24, level: 0.8f);
          Filt(d, LowPass, FourPole, 660, 1.5f, .4f, 0, .15f); Amp(d, .003f, 1f, .95f, .12f);
          // Beats(.25) ≈ 11.47 Hz gives four cycles per beat. Lfo1 always writes its wave, here 1,
          // into the separate "LFO Wave" component.
          Lfo1(d, Beats(.25f), 1); Out(d, .11f); Route(d, "LFO 1", "Output Level", .11f);
        });

        // ----- Growlers

        P(GGrowl, "Grrowl", d =>
        { A(d, TGrowl, position: .3f, warp: WFold, warpAmt: .45f, level: 0.9f);
          // The filter's env amount is 0.3 (the sixth Filt argument), with key tracking 0.2. Lfo2
          // at Beats(.5) ≈ 5.73 Hz writes no wave, because Lfo2 sets the wave parameter only when
          // the value is nonzero.
          Filt(d, LowPass, FourPole, 560, 2.6f, .55f, .3f, .2f); ModEnv(d, .002f, .25f, .1f, .2f); Amp(d, .003f, .7f, .9f, .18f);
          Lfo2(d, Beats(.5f)); Route(d, "LFO 2", "Osc A Warp Amount", .35f);
          Out(d, .12f);
        });
        P(GGrowl, "Eighth Growl", d =>
        { A(d, TBuzz, position: .4f, warp: WFold, warpAmt: .3f, level: 0.9f);
          Sub(d, 0, .35f); Filt(d, LowPass, FourPole, 620, 2f, .5f, 0, .15f); Amp(d, .004f, .8f, .92f, .2f);
          // Passing wave 2 makes Lfo2 write 2 into LFO 2's own "wave" parameter. The "LFO Wave"
          // component that Lfo1 uses stays as it was.
          Lfo2(d, Beats(.5f), 2); Route(d, "LFO 2", "Osc A Warp Amount", .45f); Out(d, .12f);
        });
        P(GGrowl, "Triplet Growl", d =>
        { A(d, TGrowl, position: .55f, warp: WBend, warpAmt: .4f, level: 0.9f);
          Filt(d, LowPass, FourPole, 700, 2.4f, .5f, 0, .18f); Amp(d, .003f, .8f, .92f, .18f);
          // Beats(.33333334) ≈ 8.6 Hz, three cycles per beat.
          Lfo2(d, Beats(.33333334f)); Route(d, "LFO 2", "Osc A Warp Amount", .40f); Out(d, .13f);
        });
        P(GGrowl, "Sync Snarl", d =>
        { A(d, TSaw, position: .3f, warp: WSync, warpAmt: .5f, level: 0.9f);
          Filt(d, LowPass, FourPole, 900, 1.8f, .45f, 0, .25f); Amp(d, .002f, .7f, .9f, .15f);
          Lfo2(d, Beats(.25f)); Route(d, "LFO 2", "Osc A Warp Amount", .30f); Tone(d, mid: 4f, mfrq: 1800);
          Out(d, .11f);
        });
        P(GGrowl, "Mirror Growl", d =>
        { A(d, TMetallic, position: .35f, warp: WMirror, warpAmt: .55f);
          Sub(d, 1, .5f); Filt(d, LowPass, FourPole, 520, 2.2f, .5f, 0, .15f); Amp(d, .004f, .8f, .9f, .2f);
          Lfo2(d, Beats(.5f), 3); Route(d, "LFO 2", "Osc A Warp Amount", .40f); Out(d, .12f);
        });
        P(GGrowl, "Two Speed Growl", d =>
        { A(d, TGrowl, position: .3f, warp: WFold, warpAmt: .4f, level: 0.9f);
          Filt(d, LowPass, FourPole, 600, 2.4f, .5f, 0, .15f); Amp(d, .003f, .9f, .92f, .2f);
          // Lfo with index 3 addresses the component "LFO 3". Bars(1) ≈ 0.717 Hz is one cycle per
          // bar, against LFO 2's eight cycles per bar.
          Lfo2(d, Beats(.5f)); Lfo(d, 3, Bars(1));
          Route(d, "LFO 2", "Osc A Warp Amount", .40f); Route(d, "LFO 3", "Osc A Position", .45f); Out(d, .109f);
        });
        P(GGrowl, "Dog Bark", d =>
        { A(d, TGrowl, position: .6f, warp: WFold, warpAmt: .6f, level: 0.95f);
          // Drive 0.6 and env amount 0.5 go into the filter. The mod envelope has sustain 0, and
          // the amp decays in 0.12 s to 0.25, which makes the note short.
          Filt(d, LowPass, FourPole, 480, 3.2f, .6f, .5f, .2f); ModEnv(d, .001f, .09f, 0, .08f);
          Amp(d, .001f, .12f, .25f, .10f); Out(d, .16f);
        });
        P(GGrowl, "Sub Growl", d =>
        { A(d, TSubTri, position: .4f, level: 0.95f);
          // Twelve semitones go through Norm(semis, -24, 24): (12 + 24) / 48 = 0.75 on Osc B
          // Coarse.
          Sub(d, 1, .5f); B(d, TGrowl, position: .4f, warp: WFold, warpAmt: .5f, semis: 12, level: 0.55f);
          Filt(d, LowPass, FourPole, 520, 1.2f, .3f, 0, .1f); Amp(d, .010f, 1.1f, .95f, .3f);
          Lfo2(d, Beats(1)); Route(d, "LFO 2", "Osc B Warp Amount", .5f);
          Tone(d, low: 5f, high: -9f, mfrq: 1000); Out(d, .17f);
        });

        // ----- Foghorns

        P(GHorn, "Foghorn", d =>
        { A(d, THollow, position: .25f, level: 0.9f); B(d, TSubTri, position: .4f, cents: -9, level: 0.7f);
          Filt(d, LowPass, FourPole, 360, 1.8f, .35f, 0, .1f); Amp(d, .060f, 1.6f, .95f, .6f);
          // Bars(2) = 2.8666666 / 8 ≈ 0.358 Hz, about 2.79 s per cycle across two bars.
          Lfo1(d, Bars(2)); Route(d, "LFO 1", "Cutoff", .22f);
          Tone(d, low: 5f, high: -6f, mfrq: 1000); Out(d, .16f);
        });
        P(GHorn, "Harbour Wall", d =>
        { A(d, TDarkPad, position: .3f); B(d, THollow, position: .5f, cents: 11);
          // Fx is called here with named reverb arguments only. Drive, chorus and delay still get
          // written with Fx's defaults.
          Filt(d, LowPass, TwoPole, 300, 1.2f, 0, 0, .1f); Amp(d, .12f, 2f, .95f, .9f);
          Fx(d, reverbSize: .8f, reverbMix: .3f); Out(d, .10f);
        });
        P(GHorn, "Air Raid", d =>
        { A(d, TSaw, position: .4f); B(d, TSaw, position: .45f, cents: 14, level: 0.7f);
          Filt(d, LowPass, FourPole, 1200, 2f, .3f, 0, .3f); Amp(d, .040f, 1.5f, .95f, .5f);
          // LFO 1 runs at one cycle per bar with wave 1 and moves Osc A Coarse by 0.08.
          Lfo1(d, Bars(1), 1); Route(d, "LFO 1", "Osc A Coarse", .08f);
          Out(d, .13f);
        });
        P(GHorn, "Tug Boat", d =>
        { A(d, TVowel, position: .2f, level: 0.9f); Sub(d, 0, .5f);
          Filt(d, LowPass, FourPole, 420, 2.4f, .4f, 0, .12f); Amp(d, .050f, 1.4f, .9f, .5f);
          Lfo1(d, Bars(2)); Route(d, "LFO 1", "Osc A Position", .5f);
          Out(d, .15f);
        });
        P(GHorn, "Long Horn", d =>
        { A(d, TAdditive, position: .3f); B(d, TSubTri, position: .3f, semis: -12);
          Filt(d, LowPass, FourPole, 700, 1.4f, .25f, 0, .2f); Amp(d, .200f, 2.5f, .95f, 1.2f);
          // Delay(.75) = 0.75 × 60 / 172 ≈ 0.262 s, which Fx stores as (0.262 - 0.001) / 1.999 ≈
          // 0.130. The feedback 0.3 becomes 0.3 / 0.95 ≈ 0.316, and the 0.2 s attack is stored as
          // 0.02.
          Fx(d, delayTime: Delay(.75f), delayFeedback: .3f, delayMix: .18f, reverbSize: .7f, reverbMix: .2f); Out(d, .085f);
        });
        P(GHorn, "Warning", d =>
        { A(d, TPulse, position: .45f, warp: WBend, warpAmt: .3f, level: 0.9f); B(d, TBuzz, position: .5f, semis: 12, cents: 6, level: 0.45f);
          Filt(d, BandPass, FourPole, 760, 3.4f, .5f, 0, .2f); Amp(d, .030f, 1.2f, .92f, .45f);
          Lfo1(d, Bars(1), 2); Route(d, "LFO 1", "Osc A Position", .55f);
          Tone(d, low: -4f, mid: 8f, mfrq: 1100);
          // Delay(.5) ≈ 0.174 s, half a beat. Feedback 0.45 is stored as 0.45 / 0.95 ≈ 0.474.
          Fx(d, delayTime: Delay(.5f), delayFeedback: .45f, delayMix: .2f); Out(d, .08f);
        });
        P(GHorn, "Deep Water", d =>
        { A(d, TDarkPad, position: .6f); C(d, THollow, position: .4f, cents: -17);
          // Oscillator C is set while B is left untouched, so B keeps the fresh device's value.
          // The route targets "Osc C Level".
          Filt(d, LowPass, FourPole, 260, 1.6f, .3f, 0, .08f); Amp(d, .150f, 2.2f, .95f, 1f);
          Lfo1(d, Bars(2)); Route(d, "LFO 1", "Osc C Level", .4f);
          Fx(d, reverbSize: .9f, reverbMix: .28f); Out(d, .04f);
        });

        // ----- Neuro

        P(GNeuro, "Neuro One", d =>
        { A(d, TGrowl, position: .35f, warp: WFold, warpAmt: .5f, level: 0.9f);
          // Filt2 takes its mix before resonance, unlike Filt: here the mix is 0.5, the resonance
          // 4 and the drive 0.3.
          Filt(d, LowPass, FourPole, 540, 2.6f, .6f, 0, .15f); Filt2(d, BandPass, FourPole, 1500, .5f, 4f, .3f); Amp(d, .002f, .8f, .9f, .15f);
          Lfo1(d, Beats(.25f)); Lfo2(d, Beats(.5f));
          Route(d, "LFO 1", "Filter 2 Cutoff", .35f); Route(d, "LFO 2", "Osc A Warp Amount", .40f);
          Fx(d, .4f, .7f); Out(d, .10f);
        });
        P(GNeuro, "Morph Engine", d =>
        { A(d, TFormant, position: .2f, level: 0.9f); B(d, TMetallic, position: .6f, cents: 9, level: 0.5f);
          Filt(d, LowPass, FourPole, 800, 2f, .5f, 0, .2f); Amp(d, .002f, .9f, .92f, .15f);
          Lfo1(d, Beats(.25f), 3); Route(d, "LFO 1", "Osc A Position", .8f);
          Fx(d, .5f, .7f); Out(d, .10f);
        });
        P(GNeuro, "Comb Bass", d =>
        { A(d, TBuzz, position: .5f, level: 0.9f);
          Filt(d, LowPass, FourPole, 640, 1.8f, .5f, 0, .15f);
          // A notch as the second filter at 900 Hz, with mix 0.7 and resonance 5; drive stays at
          // Filt2's default of 0.
          Filt2(d, Notch, FourPole, 900, .7f, 5f); Amp(d, .002f, .8f, .9f, .15f);
          Lfo1(d, Beats(.33333334f)); Route(d, "LFO 1", "Filter 2 Cutoff", .4f);
          Out(d, .12f);
        });
        P(GNeuro, "Metal Neuro", d =>
        { A(d, TMetalBar, position: .4f, warp: WSync, warpAmt: .4f);
          Sub(d, 0, .45f);
          Filt(d, LowPass, FourPole, 700, 2.8f, .65f, .4f, .2f); ModEnv(d, .001f, .18f, .05f, .15f); Amp(d, .001f, .6f, .85f, .15f);
          Lfo2(d, Beats(.25f)); Route(d, "LFO 2", "Osc A Warp Amount", .45f);
          Out(d, .10f);
        });
        P(GNeuro, "Stutter Neuro", d =>
        { A(d, TGrowl, position: .45f, warp: WFold, warpAmt: .4f);
          Filt(d, LowPass, FourPole, 620, 2.4f, .55f, 0, .15f); Amp(d, .002f, .9f, .95f, .1f);
          // Two rates at once: LFO 1 at Beats(.25) ≈ 11.47 Hz with wave 2 on Output Level, and LFO
          // 2 at Beats(.5) ≈ 5.73 Hz on Cutoff.
          Lfo1(d, Beats(.25f), 2);
          Out(d, .10f);
          Route(d, "LFO 1", "Output Level", .1f);
          Lfo2(d, Beats(.5f));
          Route(d, "LFO 2", "Cutoff", .14f);
        });
        P(GNeuro, "Formant Chew", d =>
        { A(d, TVox, position: .3f, level: 0.9f);
          Filt(d, BandPass, FourPole, 1100, 4f, .5f, 0, .3f);
          // A low-pass second filter at 2400 Hz with mix 0.6 and resonance 1.5. It follows the
          // band-pass settings of filter 1.
          Filt2(d, LowPass, FourPole, 2400, .6f, 1.5f);
          Amp(d, .002f, .8f, .9f, .15f);
          Lfo1(d, Beats(.5f), 3); Route(d, "LFO 1", "Osc A Position", .7f);
          Fx(d, .45f, .8f); Out(d, .14f);
        });
        P(GNeuro, "Detuned Neuro", d =>
        { A(d, THyperSaw, position: .5f, warp: WFold, warpAmt: .35f, unison: 3, detune: 30, level: 0.8f);
          B(d, TGrowl, position: .4f, cents: -19);
          Filt(d, LowPass, FourPole, 760, 2.2f, .6f, 0, .18f); Amp(d, .002f, .9f, .92f, .18f);
          Lfo2(d, Beats(.25f)); Route(d, "LFO 2", "Osc A Warp Amount", .4f);
          Out(d, .10f);
        });
        P(GNeuro, "Talk Box Neuro", d =>
        { A(d, TFormant, position: .55f, level: 0.9f);
          Filt(d, BandPass, FourPole, 900, 5f, .5f, 0, .25f); Amp(d, .002f, .85f, .9f, .15f);
          // Beats(.33333334) ≈ 8.6 Hz with wave 1 drives Cutoff, while LFO 2 at half-beat rate
          // drives the wavetable position.
          Lfo1(d, Beats(.33333334f), 1); Route(d, "LFO 1", "Cutoff", .20f);
          Lfo2(d, Beats(.5f)); Route(d, "LFO 2", "Osc A Position", .6f);
          Out(d, .149f);
        });

        // ----- Subs & Rollers

        P(GSub, "Clean Sub", d =>
        { A(d, TSubTri, position: .3f, level: 0.95f);
          // Resonance 0.7 is stored as 0.2 / 9.5 ≈ 0.021, and drive and env amount are both 0.
          Filt(d, LowPass, FourPole, 240, .7f, 0, 0, .1f); Amp(d, .008f, .8f, .95f, .2f); Out(d, .22f);
        });
        P(GSub, "Round Sub", d =>
        { A(d, TSubTri, position: .5f, level: 0.9f);
          Sub(d, 1, .6f); Filt(d, LowPass, TwoPole, 300, .8f, .2f, 0, .1f); Amp(d, .012f, 1f, .95f, .3f);
          Tone(d, low: 4f, high: -12f, mfrq: 1000); Out(d, .2f);
        });
        P(GSub, "808 Slide", d =>
        { A(d, TBasic, position: .1f, level: 0.95f);
          // Decay 2.5 s is stored as 0.25 and release 1.4 s as 0.14, with sustain held at 0.6.
          Filt(d, LowPass, FourPole, 280, 1f, .35f, 0, .1f); Amp(d, .004f, 2.5f, .6f, 1.4f);
          Out(d, .2f);
        });
        P(GSub, "Roller", d =>
        { A(d, TSubTri, position: .35f, level: 0.9f);
          B(d, TSaw, position: .3f, semis: 12, level: 0.3f);
          Filt(d, LowPass, FourPole, 400, 1.2f, .3f, 0, .12f);
          Amp(d, .003f, .35f, .55f, .12f);
          Out(d, .18f);
        });
        P(GSub, "Plucked Sub", d =>
        { A(d, TSubTri, position: .4f, level: 0.95f);
          Filt(d, LowPass, FourPole, 500, 1.6f, .3f, .45f, .15f); ModEnv(d, .001f, .14f, 0, .1f);
          Amp(d, .001f, .3f, .35f, .15f); Out(d, .20f);
        });
        P(GSub, "Warm Sub", d =>
        { A(d, TDarkPad, position: .2f, level: 0.9f);
          Sub(d, 0, .55f); Filt(d, LowPass, TwoPole, 340, .9f, .35f, 0, .1f); Amp(d, .020f, 1.2f, .95f, .4f);
          Fx(d, .3f, .5f); Out(d, .18f);
        });
        P(GSub, "Quarter Pump", d =>
        { A(d, TSubTri, position: .3f, level: 0.9f);
          Filt(d, LowPass, FourPole, 320, 1f, 0, 0, .1f); Amp(d, .005f, 1f, .95f, .2f);
          // Beats(1) ≈ 2.867 Hz gives one cycle per beat. Its wave 1 goes to "LFO Wave", and it
          // moves Output Level by 0.15.
          Lfo1(d, Beats(1), 1);
          Out(d, .16f); Route(d, "LFO 1", "Output Level", .15f);
        });

        // ----- Hoovers & Screech

        P(GHoover, "Hoover", d =>
        { A(d, TPwm, position: .35f, unison: 3, detune: 20, level: 0.8f);
          // Semis -12 is stored as (-12 + 24) / 48 = 0.25 and cents 12 as 0.62 on Osc B.
          B(d, TSaw, position: .4f, semis: -12, cents: 12);
          Filt(d, LowPass, FourPole, 1800, 2f, .4f, 0, .4f); Amp(d, .006f, 1f, .9f, .3f);
          Lfo1(d, Bars(1), 1); Route(d, "LFO 1", "Osc A Coarse", .06f);
          Out(d, .11f);
        });
        P(GHoover, "Dominator", d =>
        { A(d, TPwm, position: .5f, warp: WBend, warpAmt: .4f, unison: 4, detune: 28, level: 0.8f);
          Filt(d, LowPass, FourPole, 2400, 2.4f, .5f, 0, .4f); Amp(d, .004f, .9f, .9f, .3f);
          Lfo2(d, Beats(.5f)); Route(d, "LFO 2", "Osc A Warp Amount", .35f);
          Fx(d, .35f, .6f, chorus: .3f); Out(d, .073f);
        });
        P(GHoover, "Screech", d =>
        { A(d, TMetallic, position: .6f, warp: WSync, warpAmt: .55f);
          Filt(d, BandPass, FourPole, 2600, 5f, .4f, 0, .45f); Amp(d, .002f, .7f, .85f, .2f);
          Lfo1(d, Beats(.25f)); Route(d, "LFO 1", "Osc A Warp Amount", .4f);
          Out(d, .135f);
        });
        P(GHoover, "Siren Lead", d =>
        { A(d, TSaw, position: .3f, unison: 3, detune: 18, level: 0.8f);
          Filt(d, LowPass, FourPole, 3000, 3f, .3f, 0, .5f); Amp(d, .010f, 1.2f, .9f, .4f);
          // Bars(.5) ≈ 1.433 Hz on Osc A Coarse, with a Delay(.5) ≈ 0.174 s echo.
          Lfo1(d, Bars(.5f), 1); Route(d, "LFO 1", "Osc A Coarse", .1f);
          Fx(d, delayTime: Delay(.5f), delayFeedback: .4f, delayMix: .22f); Out(d, .10f);
        });
        P(GHoover, "Bell Screech", d =>
        { A(d, TFmBell, position: .4f, warp: WFold, warpAmt: .4f); B(d, TMetalBar, position: .5f, cents: 21, level: 0.5f);
          // Filter 1 is a high-pass at 260 Hz, and the second filter is a low-pass at 3600 Hz with
          // mix 0.8 and resonance 2.
          Filt(d, HighPass, TwoPole, 260, 1f, 0, 0, .3f); Filt2(d, LowPass, FourPole, 3600, .8f, 2f);
          Amp(d, .002f, .8f, .6f, .4f); Fx(d, reverbSize: .6f, reverbMix: .2f); Out(d, .12f);
        });
        P(GHoover, "Rave Stab", d =>
        { A(d, THyperSaw, position: .45f, unison: 4, detune: 32);
          // The filter's env amount is 0.5 and the mod envelope's sustain 0. The amp decays in
          // 0.22 s to 0.3. Delay(.75) ≈ 0.262 s gives the echo.
          Filt(d, LowPass, FourPole, 2000, 2.6f, .45f, .5f, .4f); ModEnv(d, .001f, .16f, 0, .12f); Amp(d, .001f, .22f, .3f, .18f);
          Fx(d, delayTime: Delay(.75f), delayFeedback: .35f, delayMix: .2f); Out(d, .12f);
        });

        // ----- Talkers

        P(GTalk, "Vowel Bass", d =>
        { A(d, TVowel, position: .3f, level: 0.9f);
          Filt(d, LowPass, FourPole, 900, 2f, .35f, 0, .25f); Amp(d, .006f, .9f, .92f, .25f);
          Lfo1(d, Beats(1)); Route(d, "LFO 1", "Osc A Position", .5f);
          Out(d, .15f);
        });
        P(GTalk, "Who", d =>
        { A(d, TVox, position: .2f, level: 0.9f); Sub(d, 0, .45f);
          Filt(d, BandPass, FourPole, 700, 3.2f, .35f, 0, .25f); Amp(d, .010f, 1f, .9f, .3f);
          Lfo1(d, Bars(1)); Route(d, "LFO 1", "Osc A Position", .6f);
          Out(d, .17f);
        });
        P(GTalk, "Mumble", d =>
        { A(d, TFormant, position: .4f);
          B(d, TSubTri, position: .3f, semis: -12, level: 0.55f);
          Filt(d, LowPass, FourPole, 620, 2.4f, .4f, 0, .2f); Amp(d, .008f, .9f, .9f, .28f);
          Lfo2(d, Beats(.5f), 3); Route(d, "LFO 2", "Osc A Position", .35f);
          Out(d, .15f);
        });
        P(GTalk, "Answer Back", d =>
        { A(d, TVowel, position: .15f, level: 0.9f);
          Filt(d, LowPass, FourPole, 1000, 2.6f, .35f, 0, .25f); Amp(d, .004f, .8f, .9f, .22f);
          // Env3 uses the same 0..10 s scaling as the other envelopes, so the 0.02 s attack is
          // stored as 0.002. The route's source label "Env 3" must exist, or Route throws.
          Env3(d, .020f, .35f, .20f, .30f); Route(d, "Env 3", "Osc A Position", .65f);
          Out(d, .154f);
        });
        P(GTalk, "Growly Vowel", d =>
        { A(d, TVowel, position: .5f, warp: WFold, warpAmt: .35f, level: 0.9f);
          Filt(d, LowPass, FourPole, 640, 2.8f, .55f, 0, .18f); Amp(d, .003f, .85f, .9f, .2f);
          Lfo2(d, Beats(.5f)); Route(d, "LFO 2", "Osc A Warp Amount", .35f);
          Lfo(d, 3, Bars(1)); Route(d, "LFO 3", "Osc A Position", .4f);
          Out(d, .13f);
        });
        P(GTalk, "Robot Voice", d =>
        { A(d, TVox, position: .55f, warp: WMirror, warpAmt: .45f, level: 0.9f);
          Filt(d, BandPass, FourPole, 1300, 4.5f, .4f, 0, .3f); Amp(d, .002f, .7f, .88f, .18f);
          Lfo1(d, Beats(.25f), 2); Route(d, "LFO 1", "Osc A Position", .45f);
          // Tone maps the gains over -18..18 dB: -6 becomes 0.333 and 6 becomes 0.667. The mid
          // frequency 1400 Hz becomes (1400 - 150) / 7850 ≈ 0.159.
          Tone(d, low: -6f, mid: 6f, mfrq: 1400); Out(d, .0935f);
        });

        // The list holds the presets in call order, folder by folder as written above.
        return bank;
    }

    // An LFO rate in Hz for one cycle every given number of bars at the Grrowl tempo.
    static float Bars(float bars) => 2.8666666f / (4f * bars);
    // An LFO rate in Hz for one cycle every given number of beats at the Grrowl tempo.
    static float Beats(float beats) => 2.8666666f / beats;
    // Beats -> seconds at the Grrowl tempo.
    static float Delay(float beats) => beats * 60f / GrrowlBpm;
    /// <summary>
    /// The index is written as twelve hex digits, so index 26 gives "...-00000000001a". The second
    /// group, 4000, differs from NextId's 3000, so Grrowl ids never equal main-bank ids.
    /// </summary>
    static Guid GrrowlId(int index) => Guid.Parse($"b1f205f0-4000-4000-8000-{index:x12}");
}
