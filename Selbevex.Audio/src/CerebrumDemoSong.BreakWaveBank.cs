namespace Selbevex.Audio;

using Selbevex.Core;

public static partial class CerebrumDemoSong
{
    /// <summary>
    /// The two 8-bar breaks the break channels play, in their plainest form: slot 0 ("Neuro To The
    /// Floor") a two-step of kick, snare and hats, slot 1 ("Amen") a busier break with ghost snares
    /// and a ride, both made from the drum kits' plain sounds at 22.05 kHz.
    /// </summary>
    private static void BuildBreakWaveBank(Song song)
    {
        const int rate = 22050;
        var neuro = new List<(string, double)>();
        var amen = new List<(string, double)>();
        for (int bar = 0; bar < 8; bar++)
        {
            double b = bar * 4;
            neuro.AddRange([("Kick", b), ("Snare", b + 1), ("Kick", b + 2.5), ("Snare", b + 3)]);
            amen.AddRange([("Kick", b), ("Kick", b + 0.5), ("Snare", b + 1), ("Snare", b + 1.75), ("Kick", b + 2.5), ("Snare", b + 3), ("Snare", b + 3.5)]);
            for (int eighth = 0; eighth < 8; eighth++)
            {
                neuro.Add(("ClosedHat", b + eighth * 0.5));
                amen.Add((eighth % 4 == 0 ? "OpenHat" : "ClosedHat", b + eighth * 0.5));
            }
        }
        song.WaveBank.Entries.Add(new WaveBankEntry { Name = "Break — Neuro To The Floor", SampleRate = rate, Pcm = DrumKitWaveBanks.Stereo(DrumKitWaveBanks.Loop(rate, song.Bpm, 32, [.. neuro])) });
        song.WaveBank.Entries.Add(new WaveBankEntry { Name = "Break — Amen", SampleRate = rate, Pcm = DrumKitWaveBanks.Stereo(DrumKitWaveBanks.Loop(rate, song.Bpm, 32, [.. amen])) });
    }
}
