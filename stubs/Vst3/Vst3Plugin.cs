// Stand-in for a hosted VST3 plug-in, not part of the product. A real Vst3Plugin loads a plug-in's
// native library and drives it through COM (Windows only); none can be had here. This one keeps the
// members the Splice audio stream calls and does plain work in them: it takes a ProcessSetup as a
// plug-in would, and renders a quiet 440 Hz tone into each block, continuous across blocks.
namespace Selbevex.Services.Providers.Splice;

/// <summary>A hosted VST3 plug-in, as the audio stream sees it.</summary>
internal sealed class Vst3Plugin
{
    private const double ToneHz = 440;
    private const float Level = 0.1f;

    private ProcessSetup? setup;

    /// <summary>Prepares the plug-in for blocks of at most <paramref name="frames"/> at <paramref name="rate"/>.</summary>
    public bool SetupAudio(int rate, int frames, out string failure)
    {
        if (rate <= 0 || frames <= 0)
        {
            failure = $"the plug-in refused {rate} Hz with {frames}-frame blocks";
            return false;
        }
        setup = new ProcessSetup { ProcessMode = 0, SymbolicSampleSize = 0, MaxSamplesPerBlock = frames, SampleRate = rate };
        failure = null!;
        return true;
    }

    public void StopAudio() => setup = null;

    /// <summary>
    /// Renders <paramref name="frames"/> stereo frames into <paramref name="buffer"/> from
    /// <paramref name="offset"/>, interleaved. False when the plug-in is not set up or the block is
    /// larger than it was set up for.
    /// </summary>
    public bool ProcessInterleavedStereo(float[] buffer, int offset, int frames, double tempo, bool playing, long projectSamples, int rate)
    {
        if (setup is not { } s || frames > s.MaxSamplesPerBlock || offset + frames * 2 > buffer.Length) return false;
        for (var i = 0; i < frames; i++)
        {
            var v = Level * (float)Math.Sin(2 * Math.PI * ToneHz * (projectSamples + i) / rate);
            buffer[offset + i * 2] = v;
            buffer[offset + i * 2 + 1] = v;
        }
        return true;
    }
}
