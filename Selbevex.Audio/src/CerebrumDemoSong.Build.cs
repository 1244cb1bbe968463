namespace Selbevex.Audio;

using System.Linq;
using Selbevex.Core;

/// <summary>A pre-built, 64-bar neurofunk/DnB showcase for Cerebrum v2: dual reese drops, a half-time
/// breakdown, sidechained bass, macro automation, and a synthesized breakbeat on its own wave channels.</summary>
public static partial class CerebrumDemoSong
{
    /// <summary>
    /// Builds a new Song on every call. It throws if a preset name below is missing or repeated, or
    /// if the half-time wave channel has no wavebank component.
    /// </summary>
    public static Song Build()
    {
        // 64 bars at 4 beats per bar is 256 beats. At 172 BPM that is 256 / 172 ≈ 1.49 min, about
        // 1:29. Every beat position in this file, including the 32-beat note of the 8-bar breaks,
        // uses this 4-per-bar grid.
        var song = new Song
        {
            Name = "Cerebrum Showcase (neurofunk demo)",
            Author = "selbevex studio",
            Blurb = "A 64-bar neurofunk/DnB showcase for Cerebrum v2 — dual reese drops, half-time breakdown, sidechained sub, and a synthesized breakbeat.",
            Bpm = 172,
            LengthBars = 64,
        };
        song.ModuleDefinitions.Add(CerebrumModule.Build());
        BuildBreakWaveBank(song);

        // Single throws unless exactly one preset has the name. Renaming or duplicating a preset
        // in CerebrumPresets breaks Build.
        var cPresets = CerebrumPresets.BuildAll();
        var reese = cPresets.Single(p => p.Name == "Reese Growl");
        // The name must match exactly, including the em dash.
        var reeseMetal = cPresets.Single(p => p.Name == "Reese Growl — Metallic");
        var sub = cPresets.Single(p => p.Name == "Fat Sub");
        var stab = cPresets.Single(p => p.Name == "Neuro Stab");
        var pluck = cPresets.Single(p => p.Name == "Neuro Pluck");
        var pad = cPresets.Single(p => p.Name == "Ambient Pad");
        var fx = cPresets.Single(p => p.Name == "Texture Atmosphere");
        var riser = cPresets.Single(p => p.Name == "Riser Sweep");

        // ── drum layer ──────────────────────────────────────────────────────────────────────────
        var kickCh = DrumChannel("Kick", BuildKickDevice(), 0.9f);
        var snareCh = DrumChannel("Snare", BuildSnareDevice(), 0.78f);
        var hatCh = DrumChannel("Hat", BuildHatDevice(), 0.45f);
        // ── cerebrum layers ─────────────────────────────────────────────────────────────────────
        var atmosphereCh = CerebrumChannel("Atmosphere", pad, 0.55f);
        var textureCh = CerebrumChannel("Texture", fx, 0.4f);
        var riserCh = CerebrumChannel("Riser", riser, 0.5f);
        // The kick channel's Id goes to both reese channels and the sub, so the kick channel has
        // to be built before them.
        var reeseCh = CerebrumChannel("Reese Bass", reese, 0.8f, kickCh.Id);
        var reeseIICh = CerebrumChannel("Reese Bass II", reeseMetal, 0.8f, kickCh.Id);
        var subCh = CerebrumChannel("Sub", sub, 0.85f, kickCh.Id, 0.7f);
        var stabCh = CerebrumChannel("Stab", stab, 0.55f);
        var pluckCh = CerebrumChannel("Pluck", pluck, 0.5f);
        // ── breakbeat layer (wave channels) ─────────────────────────────────────────────────────
        var breakCh = ModuleRegistry.CreateWaveChannel("Break");
        breakCh.MixerVolume = 0.5f;
        var breakHalfCh = ModuleRegistry.CreateWaveChannel("Break (Half-Time)");
        breakHalfCh.MixerVolume = 0.35f;
        // First throws if the first chain slot has no gen.wavebank component.
        var waveComp = breakHalfCh.Chain[0].Components.First(c => c.ModuleTypeId == "gen.wavebank");
        waveComp.Params["speed"] = 0.5f; // the half-time channel runs the same break at ½ rate

        song.Channels.Add(new Channel { IsMaster = true, Name = "Master", MixerVolume = 0.75f });
        song.Channels.Add(atmosphereCh);
        song.Channels.Add(textureCh);
        song.Channels.Add(riserCh);
        song.Channels.Add(reeseCh);
        song.Channels.Add(reeseIICh);
        song.Channels.Add(subCh);
        song.Channels.Add(stabCh);
        song.Channels.Add(pluckCh);
        song.Channels.Add(kickCh);
        song.Channels.Add(snareCh);
        song.Channels.Add(hatCh);
        song.Channels.Add(breakCh);
        song.Channels.Add(breakHalfCh);

        // ── shared melodic patterns ─────────────────────────────────────────────────────────────
        // Drop-1 reese: neuro stabs into the drop — bare D2 stabs with gaps, building density.
        var reeseP1 = AddPattern(song, "Reese bass (drop 1)", 4, bar => bar switch
        {
            0 => PhraseV((D2, 0, 0.5, 0.95f), (D2, 1.25, 0.5, 0.85f), (D2, 2, 0.5, 0.95f), (A1, 3, 0.5, 0.9f)),
            1 => PhraseV((D2, 0, 0.5, 0.95f), (D2, 1.5, 0.5, 0.9f), (D2, 2.75, 0.5, 0.95f), (A1, 3.5, 0.5, 0.9f)),
            2 => PhraseV((D2, 0, 0.75, 0.95f), (D2, 1.75, 0.5, 0.9f), (D2, 2.5, 0.5, 0.95f), (A1, 3.75, 0.25, 0.85f)),
            _ => PhraseV((D2, 0, 0.5, 0.95f), (D2, 1.5, 0.5, 0.9f), (D2, 2.5, 0.5, 0.95f), (A1, 3.25, 0.5, 0.9f)),
        });
        // Drop-2 reese: a variation with C2 accents, played on the metallic layer.
        var reeseP2 = AddPattern(song, "Reese bass (drop 2)", 4, bar => bar switch
        {
            0 => PhraseV((D2, 0, 0.5, 0.95f), (D2, 1.25, 0.5, 0.9f), (D2, 2.25, 0.5, 0.95f), (A1, 3, 0.5, 0.9f)),
            1 => PhraseV((D2, 0, 0.5, 0.95f), (D2, 1.25, 0.5, 0.9f), (C2, 2.25, 0.25, 0.85f), (D2, 3, 0.5, 0.95f)),
            2 => PhraseV((D2, 0, 0.75, 0.95f), (D2, 1.25, 0.5, 0.9f), (D2, 2, 0.5, 0.95f), (C2, 2.75, 0.25, 0.85f), (A1, 3, 0.5, 0.9f)),
            _ => PhraseV((D2, 0, 0.5, 0.95f), (D2, 1.25, 0.5, 0.9f), (D2, 2.5, 0.5, 0.95f), (A1, 3.5, 0.5, 0.9f)),
        });
        // Sub: pure roots.
        var subP = AddPattern(song, "Sub roots", 1, _ => PhraseV((D1, 0, 4, 0.85f)));
        // Stab motif — sparse riff. Pluck motif — syncopated echo against it.
        var stabP = AddPattern(song, "Stab motif", 4, bar => bar switch
        {
            0 or 2 => PhraseV((F4, 0, 0.25, 0.95f), (D4, 0.5, 0.25, 0.8f), (A3, 1.5, 0.25, 0.9f), (60f, 2.5, 0.25, 0.85f), (D4, 3, 0.25, 0.95f)),
            1 => PhraseV((A3, 0, 0.25, 0.8f), (F4, 0.75, 0.25, 0.9f), (D4, 1.5, 0.5, 0.95f), (Bb3, 3, 0.25, 0.75f), (60f, 3.5, 0.25, 0.85f)),
            _ => PhraseV((Bb3, 0, 0.25, 0.85f), (A3, 0.75, 0.25, 0.8f), (F4, 1.5, 0.5, 0.95f), (D4, 3, 0.5, 0.9f)),
        });
        // Each tuple is (pitch, start beat within the bar, length in beats, velocity). The lambda
        // gets the bar index 0–3, `_` catches bar 3, and `0 or 2` makes bars 0 and 2 identical.
        var pluckP = AddPattern(song, "Pluck motif", 4, bar => bar switch
        {
            0 or 2 => PhraseV((60f, 0, 0.2, 0.9f), (D4, 0.5, 0.2, 0.85f), (F4, 1, 0.2, 0.95f), (Bb3, 2, 0.2, 0.75f), (G3, 2.5, 0.2, 0.8f), (60f, 3, 0.2, 0.9f)),
            1 => PhraseV((G3, 0, 0.2, 0.8f), (60f, 0.75, 0.2, 0.9f), (Bb3, 1.5, 0.2, 0.75f), (D4, 2.25, 0.2, 0.95f), (F4, 3, 0.2, 0.85f)),
            _ => PhraseV((F4, 0, 0.2, 0.95f), (D4, 0.75, 0.2, 0.85f), (60f, 1.5, 0.2, 0.9f), (Bb3, 2.25, 0.2, 0.75f), (G3, 3, 0.2, 0.8f)),
        });
        // Ambient atmos/texture/riser patterns (one held note, four bars each)
        var atmosP = new Pattern { Name = "Atmosphere pad", LengthBars = 4 };
        // The note lasts 15.5 of the pattern's 16 beats, so back-to-back repeats never overlap.
        // The texture and riser notes below do the same.
        atmosP.Notes.Add(new Note { Pitch = D3, StartBeats = 0, LengthBeats = 15.5, Velocity = 0.7f });
        song.Patterns.Add(atmosP);
        var texP = new Pattern { Name = "Texture wash", LengthBars = 4 };
        texP.Notes.Add(new Note { Pitch = A2, StartBeats = 0, LengthBeats = 15.5, Velocity = 0.55f });
        song.Patterns.Add(texP);
        var riserP = new Pattern { Name = "Riser sweep", LengthBars = 4 };
        riserP.Notes.Add(new Note { Pitch = D2, StartBeats = 0, LengthBeats = 15.5, Velocity = 0.85f });
        song.Patterns.Add(riserP);

        // ── breakbeat: Break A ("Neuro To The Floor") plays in drop 1 and again at half rate in the
        // breakdown; Break B ("Amen") plays from the rebuild through drop 2.
        var chopsNeuro = new Pattern { Name = "Break — Neuro To The Floor", LengthBars = 8 };
        // One note spans all 32 beats of the 8-bar pattern.
        chopsNeuro.Notes.Add(new Note { Pitch = 0, StartBeats = 0, LengthBeats = 32, Velocity = 1f });
        song.Patterns.Add(chopsNeuro);
        var chopsAmen = new Pattern { Name = "Break — Amen", LengthBars = 8 };
        // Pitch is the only field that differs from the Neuro break (0 vs 1), so it alone tells
        // the break channel which break to play.
        chopsAmen.Notes.Add(new Note { Pitch = 1, StartBeats = 0, LengthBeats = 32, Velocity = 1f });
        song.Patterns.Add(chopsAmen);

        // ── drum patterns ───────────────────────────────────────────────────────────────────────
        // Kick buildup (the rise into drop 1) — two bars each, getting denser through bar 16.
        var kickB1 = AddPattern(song, "Kick (build A — sparse)", 2, bar => bar == 0 ? PhraseV((60f, 0, 0.2, 0.85f)) : PhraseV());
        // This pattern ignores the bar index, so it gives a kick in every bar, where build A has
        // one every two bars.
        var kickB2 = AddPattern(song, "Kick (build B)", 2, bar => PhraseV((60f, 0, 0.2, 0.85f)));
        var kickB3 = AddPattern(song, "Kick (build C)", 2, bar => PhraseV((60f, 0, 0.2, 0.9f), (60f, 2, 0.2, 0.85f)));
        // Build D repeats the kick positions of drop 1's first two bars, with a 0.9 downbeat
        // instead of 1.
        var kickB4 = AddPattern(song, "Kick (build D — almost there)", 2, bar => bar == 0
            ? PhraseV((60f, 0, 0.2, 0.9f), (60f, 1.75, 0.2, 0.85f), (60f, 2.5, 0.2, 0.9f))
            : PhraseV((60f, 0, 0.2, 0.9f), (60f, 1.25, 0.2, 0.85f), (60f, 2.75, 0.2, 0.85f), (60f, 3.5, 0.2, 0.9f)));
        // Kick drops
        var kickD1 = AddPattern(song, "Kick (drop 1)", 4, bar => bar switch
        {
            0 => PhraseV((60f, 0, 0.2, 1f), (60f, 1.75, 0.2, 0.85f), (60f, 2.5, 0.2, 0.9f)),
            1 => PhraseV((60f, 0, 0.2, 1f), (60f, 1.25, 0.2, 0.85f), (60f, 2.75, 0.2, 0.85f), (60f, 3.5, 0.2, 0.9f)),
            2 => PhraseV((60f, 0, 0.2, 1f), (60f, 1.75, 0.2, 0.85f), (60f, 2.5, 0.2, 0.9f), (60f, 3.75, 0.2, 0.8f)),
            _ => PhraseV((60f, 0, 0.2, 1f), (60f, 0.75, 0.2, 0.8f), (60f, 2, 0.2, 0.9f), (60f, 3.25, 0.2, 0.85f)),
        });
        // Every bar opens with a full-velocity kick on beat 0. Only the later hits move from bar
        // to bar.
        var kickD2 = AddPattern(song, "Kick (drop 2)", 4, bar => bar switch
        {
            0 => PhraseV((60f, 0, 0.2, 1f), (60f, 1.5, 0.2, 0.85f), (60f, 2.75, 0.2, 0.9f)),
            1 => PhraseV((60f, 0, 0.2, 1f), (60f, 1, 0.2, 0.85f), (60f, 2.25, 0.2, 0.85f), (60f, 3.5, 0.2, 0.9f)),
            2 => PhraseV((60f, 0, 0.2, 1f), (60f, 1.75, 0.2, 0.85f), (60f, 2.5, 0.2, 0.9f), (60f, 3, 0.2, 0.8f)),
            _ => PhraseV((60f, 0, 0.2, 1f), (60f, 0.5, 0.2, 0.8f), (60f, 2, 0.2, 0.9f), (60f, 3.5, 0.2, 0.85f)),
        });
        // Kick breakdown (half-time, every other bar)
        var kickBd = AddPattern(song, "Kick (half-time)", 4, bar => bar % 2 == 0
            ? PhraseV((60f, 0, 0.25, 0.95f)) : PhraseV());
        // Snare drops
        var snareD1 = AddPattern(song, "Snare (drop 1)", 4, bar => bar switch
        {
            0 => PhraseV((60f, 1, 0.2, 0.95f), (60f, 3, 0.2, 0.95f), (60f, 3.75, 0.15, 0.4f)),
            1 => PhraseV((60f, 1, 0.2, 0.95f), (60f, 2.75, 0.15, 0.45f), (60f, 3, 0.2, 0.9f)),
            2 => PhraseV((60f, 1, 0.2, 0.95f), (60f, 1.5, 0.15, 0.4f), (60f, 3, 0.2, 0.95f)),
            _ => PhraseV((60f, 1, 0.2, 0.95f), (60f, 1.75, 0.15, 0.45f), (60f, 3, 0.2, 0.95f), (60f, 3.5, 0.15, 0.4f)),
        });
        // Every bar keeps hits on beats 1 and 3. The extra 0.15-beat hits at 0.4–0.45 velocity are
        // what vary.
        var snareD2 = AddPattern(song, "Snare (drop 2)", 4, bar => bar switch
        {
            0 => PhraseV((60f, 1, 0.2, 0.95f), (60f, 2.5, 0.15, 0.4f), (60f, 3, 0.2, 0.95f)),
            1 => PhraseV((60f, 1, 0.2, 0.95f), (60f, 1.75, 0.15, 0.45f), (60f, 3, 0.2, 0.9f), (60f, 3.75, 0.15, 0.4f)),
            2 => PhraseV((60f, 1, 0.2, 0.95f), (60f, 3, 0.2, 0.95f), (60f, 3.25, 0.15, 0.4f)),
            _ => PhraseV((60f, 1, 0.2, 0.95f), (60f, 2, 0.15, 0.4f), (60f, 3, 0.2, 0.95f)),
        });
        // Snare breakdown (half-time, every other bar)
        var snareBd = AddPattern(song, "Snare (half-time)", 4, bar => bar % 2 == 1
            ? PhraseV((60f, 2, 0.25, 0.9f)) : PhraseV());
        // Snare rebuild roll — one-bar 16ths pattern into drop 2
        var snareRoll = new Pattern { Name = "Snare (rebuild roll)", LengthBars = 1 };
        // From beat 3 the hits are 0.25 beats apart (sixteenths) and rise from 0.8 to 1 velocity.
        snareRoll.Notes.AddRange(PhraseV((60f, 2.5, 0.2, 0.7f),
            (60f, 3, 0.15, 0.8f), (60f, 3.25, 0.15, 0.85f), (60f, 3.5, 0.15, 0.9f), (60f, 3.75, 0.15, 1f)));
        song.Patterns.Add(snareRoll);
        // Hats (build, drops, half-time breakdown, outro)
        var hatBuild = AddPattern(song, "Hat (build)", 2, bar => bar == 0
            ? PhraseV((60f, 0, 0.1, 0.75f), (60f, 0.5, 0.1, 0.6f), (60f, 1.5, 0.1, 0.6f), (60f, 2, 0.1, 0.75f),
                     (60f, 2.5, 0.1, 0.6f), (60f, 3, 0.1, 0.7f), (60f, 3.5, 0.1, 0.6f))
            : PhraseV((60f, 0, 0.1, 0.75f), (60f, 0.5, 0.1, 0.6f), (60f, 1, 0.1, 0.6f), (60f, 1.5, 0.1, 0.65f),
                     (60f, 2, 0.1, 0.75f), (60f, 3, 0.1, 0.7f), (60f, 3.5, 0.1, 0.6f)));
        // This pattern is used in both drops. It is sixteenths with the beat positions at
        // 0.85–0.9, and a few are left out: 1.75 in bar 0, and 0.75 and 2.25 in bar 1.
        var hatD1 = AddPattern(song, "Hat (drop)", 2, bar => bar == 0
            ? PhraseV((60f, 0, 0.1, 0.9f), (60f, 0.25, 0.1, 0.55f), (60f, 0.5, 0.1, 0.55f), (60f, 0.75, 0.1, 0.55f),
                     (60f, 1, 0.1, 0.85f), (60f, 1.25, 0.1, 0.55f), (60f, 1.5, 0.1, 0.55f), (60f, 2, 0.1, 0.9f),
                     (60f, 2.25, 0.1, 0.55f), (60f, 2.5, 0.1, 0.55f), (60f, 2.75, 0.1, 0.55f), (60f, 3, 0.1, 0.85f),
                     (60f, 3.25, 0.1, 0.55f), (60f, 3.5, 0.1, 0.55f), (60f, 3.75, 0.1, 0.55f))
            : PhraseV((60f, 0, 0.1, 0.9f), (60f, 0.25, 0.1, 0.55f), (60f, 0.5, 0.1, 0.55f), (60f, 1, 0.1, 0.85f),
                     (60f, 1.25, 0.1, 0.55f), (60f, 1.5, 0.1, 0.55f), (60f, 1.75, 0.1, 0.55f), (60f, 2, 0.1, 0.9f),
                     (60f, 2.5, 0.1, 0.55f), (60f, 2.75, 0.1, 0.55f), (60f, 3, 0.1, 0.85f), (60f, 3.25, 0.1, 0.55f),
                     (60f, 3.5, 0.1, 0.55f), (60f, 3.75, 0.1, 0.55f)));
        // Even bars get two hats and odd bars four. This matches the half-time kick on even bars
        // and snare on odd bars.
        var hatBd = AddPattern(song, "Hat (half-time)", 4, bar => bar % 2 == 0
            ? PhraseV((60f, 0, 0.1, 0.65f), (60f, 2, 0.1, 0.55f))
            : PhraseV((60f, 0, 0.1, 0.65f), (60f, 1.5, 0.1, 0.5f), (60f, 2, 0.1, 0.55f), (60f, 3.5, 0.1, 0.5f)));
        var hatOutro = AddPattern(song, "Hat (outro)", 2, _ => PhraseV((60f, 0, 0.1, 0.6f), (60f, 2, 0.1, 0.5f)));

        // ── placement (64 bars ≈ 1:29 at 172 BPM) ───────────────────────────────────────────────
        // INTRO (clean, bars 0–8)
        PlaceClip(atmosphereCh, atmosP, 0, 8);
        PlaceClip(textureCh, texP, 0, 8);
        // DNB EMERGING (bars 8–16) — first hats + sparse kick
        PlaceClip(riserCh, riserP, 8, 8);          // riser into drop 1
        // The four 2-bar build stages tile bars 8–16 back to back. Changing one length means
        // moving the clips after it.
        PlaceClip(kickCh, kickB1, 8, 2);
        PlaceClip(kickCh, kickB2, 10, 2);
        PlaceClip(kickCh, kickB3, 12, 2);
        PlaceClip(kickCh, kickB4, 14, 2);
        PlaceClip(hatCh, hatBuild, 8, 8);
        // DROP 1 (bars 16–32) — Break A under the drums; the heavy break holds off until the rebuild.
        PlaceClip(subCh, subP, 12, 4);              // sub enters under the end of the build
        PlaceClip(reeseCh, reeseP1, 16, 16);
        PlaceClip(subCh, subP, 16, 16);
        PlaceClip(kickCh, kickD1, 16, 16);
        PlaceClip(snareCh, snareD1, 16, 16);
        PlaceClip(hatCh, hatD1, 16, 16);
        PlaceClip(stabCh, stabP, 16, 16);
        // The 8-bar break plays twice across bars 16–32.
        PlaceClip(breakCh, chopsNeuro, 16, 16);
        // BREAKDOWN (bars 32–40) — everything down; the easy break sticks around at half-time
        PlaceClip(atmosphereCh, atmosP, 32, 8);
        PlaceClip(textureCh, texP, 32, 8);
        PlaceClip(subCh, subP, 32, 8);
        // In the breakdown the kick lands on bars 32, 34, 36 and 38. The snare lands on beat 2 of
        // bars 33, 35, 37 and 39.
        PlaceClip(kickCh, kickBd, 32, 8);
        PlaceClip(snareCh, snareBd, 32, 8);
        PlaceClip(hatCh, hatBd, 32, 8);
        // This is the same pattern as drop 1, but this channel's wavebank speed is 0.5.
        PlaceClip(breakHalfCh, chopsNeuro, 32, 8);
        // REBUILD (bars 40–44)
        PlaceClip(riserCh, riserP, 40, 4);
        // The rebuild reuses only build stages C and D, bars 40–44.
        PlaceClip(kickCh, kickB3, 40, 2);
        PlaceClip(kickCh, kickB4, 42, 2);
        PlaceClip(hatCh, hatBuild, 40, 4);
        // The heavy break lands in the rebuild, kicking off drop 2.
        PlaceClip(breakCh, chopsAmen, 40, 4);
        // This fills bar 43 from beat 2.5 on. It is the only snare between bars 40 and 44.
        PlaceClip(snareCh, snareRoll, 43, 1);       // 16ths roll
        // DROP 2 (bars 44–60) — adds the second reese bass (Metallic) — Break B full run under the drums
        PlaceClip(reeseIICh, reeseP2, 44, 16);
        // The sub has no clip in the rebuild, bars 40–44.
        PlaceClip(subCh, subP, 44, 16);
        PlaceClip(kickCh, kickD2, 44, 16);
        PlaceClip(snareCh, snareD2, 44, 16);
        PlaceClip(hatCh, hatD1, 44, 16);
        PlaceClip(stabCh, stabP, 44, 16);
        PlaceClip(pluckCh, pluckP, 44, 16);
        // Together with the 60–64 clip, this keeps the texture going without a break to the end.
        PlaceClip(textureCh, texP, 44, 16);
        // The 4-bar Amen clip at bar 40 covers only half of the 8-bar pattern. This 16-bar clip
        // covers it twice.
        PlaceClip(breakCh, chopsAmen, 44, 16);
        // OUTRO (bars 60–64)
        PlaceClip(atmosphereCh, atmosP, 60, 4);
        PlaceClip(textureCh, texP, 60, 4);
        PlaceClip(hatCh, hatOutro, 60, 4);

        // ── macro automation — the "live performance" feel of moving knobs ─────────────────────
        // Filter Sweep rises over the build and the rebuild
        AddMacroAutomation(riserCh, "Filter Cutoff", (32, 0.05f), (60, 0.85f), (160, 0.1f), (172, 0.9f));
        // Sub filter cutoff wobbles with the bass
        AddMacroAutomation(subCh, "Filter Cutoff", (128, 0.08f), (140, 0.22f), (156, 0.08f));
        // Env amount opens up through drop 1 on the main reese
        AddMacroAutomation(reeseCh, "Env Amount", (64, 0.3f), (124, 0.6f));
        // Wobble on drop-2 reese widening through the drop
        AddMacroAutomation(reeseIICh, "LFO Depth", (176, 0.35f), (236, 0.75f));
        // Atmosphere FX mix opens up through the intro
        AddMacroAutomation(atmosphereCh, "FX Mix", (0, 0.35f), (28, 0.55f));
        // Texture FX mix rising through the outro
        AddMacroAutomation(textureCh, "FX Mix", (240, 0.4f), (255, 0.6f));
        // The automation points above are in beats. The riser cutoff peaks at 60 and 172, which
        // are bars 15 and 43. The sub points at 128–156 fall in the breakdown (bars 32–39). Reese
        // env runs over bars 16–31 and reese II LFO over bars 44–59. Texture FX ends at beat 255,
        // the last beat of bar 63.
        return song;
    }
}
