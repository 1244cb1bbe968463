using System.Buffers.Binary;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// The Trap and Vintage kits' samples in their plainest form: each drum a short sound made here (a
/// decaying tone, a noise burst, or both, shaped by the drum's name), stored as the wave bank's
/// interleaved 16-bit stereo PCM at the rate the kit's name table gives.
/// </summary>
public static partial class DrumKitWaveBanks
{
    /// <summary>The Trap kit's nine drums, in slot order from <see cref="TrapKitBaseSlot"/>.</summary>
    public static void AppendTrapKit(Song song)
    {
        foreach (var (file, name, rate) in TrapKitSampleData.Entries)
            song.WaveBank.Entries.Add(new WaveBankEntry { Name = name, SampleRate = rate, Pcm = Stereo(Drum(file, rate)) });
    }

    /// <summary>The Vintage kit's ten drums, in slot order from <see cref="VintageKitBaseSlot"/>.</summary>
    public static void AppendVintageKit(Song song)
    {
        foreach (var (file, name, rate) in VintageKitSampleData.Entries)
            song.WaveBank.Entries.Add(new WaveBankEntry { Name = name, SampleRate = rate, Pcm = Stereo(Drum(file, rate)) });
    }

    /// <summary>One drum by its sample key (Kick, Snare, Clap, ClosedHat, OpenHat, Sub808, HighTom, LowTom, Maraca, Cymbal).</summary>
    internal static short[] Drum(string key, int rate) => key switch
    {
        "Kick" => Hit(rate, 0.35, 0.09, 150, 50, 0.95, 0.05),
        "Snare" => Hit(rate, 0.25, 0.07, 190, 170, 0.4, 0.55),
        "Clap" => Hit(rate, 0.2, 0.05, 0, 0, 0, 0.8),
        "ClosedHat" => Hit(rate, 0.06, 0.015, 0, 0, 0, 0.5, highPass: true),
        "OpenHat" => Hit(rate, 0.35, 0.12, 0, 0, 0, 0.45, highPass: true),
        "Sub808" => Hit(rate, 0.8, 0.35, 60, 52, 0.95, 0),
        "HighTom" => Hit(rate, 0.3, 0.1, 220, 170, 0.8, 0.1),
        "LowTom" => Hit(rate, 0.35, 0.12, 130, 95, 0.8, 0.1),
        "Maraca" => Hit(rate, 0.08, 0.02, 0, 0, 0, 0.4, highPass: true),
        _ => Hit(rate, 1.2, 0.45, 0, 0, 0, 0.5, highPass: true),
    };

    /// <summary>Drums placed on a beat grid and summed into one mono take <paramref name="beats"/> long.</summary>
    internal static short[] Loop(int rate, double bpm, double beats, params (string Key, double Beat)[] hits)
    {
        var framesPerBeat = rate * 60.0 / bpm;
        var take = new short[(int)Math.Round(beats * framesPerBeat)];
        foreach (var (key, beat) in hits)
        {
            var drum = Drum(key, rate);
            var at = (int)Math.Round(beat * framesPerBeat);
            for (int i = 0; i < drum.Length && at + i < take.Length; i++)
                take[at + i] = (short)Math.Clamp(take[at + i] + drum[i], short.MinValue, short.MaxValue);
        }
        return take;
    }

    /// <summary>Interleaved little-endian 16-bit stereo, both sides the same.</summary>
    internal static byte[] Stereo(short[] mono)
    {
        var pcm = new byte[mono.Length * 4];
        for (int i = 0; i < mono.Length; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4), mono[i]);
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 4 + 2), mono[i]);
        }
        return pcm;
    }

    /// <summary>
    /// A tone gliding from <paramref name="startHz"/> to <paramref name="endHz"/> plus noise (high-passed
    /// for metal), under one exponential decay of time constant <paramref name="decay"/> seconds.
    /// </summary>
    private static short[] Hit(int rate, double seconds, double decay, double startHz, double endHz, double tone, double noise, bool highPass = false)
    {
        var pcm = new short[(int)(seconds * rate)];
        uint seed = 0x2545F491u;
        double phase = 0, last = 0;
        for (int i = 0; i < pcm.Length; i++)
        {
            double t = (double)i / rate;
            phase += 2 * Math.PI * (endHz + (startHz - endHz) * Math.Exp(-t / 0.04)) / rate;
            seed = seed * 1664525u + 1013904223u;
            double white = (seed >> 8) / 8388608.0 - 1.0, grain = highPass ? white - last : white;
            last = white;
            double fade = Math.Min(1.0, (pcm.Length - i) / (0.005 * rate));
            pcm[i] = (short)(Math.Clamp((tone * Math.Sin(phase) + noise * grain) * Math.Exp(-t / decay) * fade, -1, 1) * 30000);
        }
        return pcm;
    }
}
