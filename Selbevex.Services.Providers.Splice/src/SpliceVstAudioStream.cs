/*
 * Streams audio from a hosted VST3 plugin to the speakers through one shared, static playback
 * pipeline. Start prepares the plugin, creates or reuses a stereo DynamicSoundEffectInstance at
 * the requested rate, and launches a background pump thread. The pump renders fixed-size blocks
 * from the plugin, converts them to 16-bit little-endian PCM and submits them. It uses the tempo
 * and transport state that SetTempo sets at any time. Stop clears the running flag, waits briefly
 * for the pump, then stops the sound and the plugin.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Xna.Framework.Audio;

namespace Selbevex.Services.Providers.Splice;

/// <summary>
/// Plays a hosted VST3 through the speakers. A small pump thread keeps MonoGame's
/// <see cref="DynamicSoundEffectInstance"/> fed: every interleaved block it owes comes from
/// <see cref="Vst3Plugin.ProcessInterleavedStereo"/>.
/// </summary>
internal static class SpliceVstAudioStream
{
    /// <summary>Keep a few buffers queued: enough to ride out scheduling jitter, little enough that tempo changes answer promptly.</summary>
    private const int TargetPendingBuffers = 3;

    /// <summary>
    /// Kept across Stop/Start and replaced only when the sample rate changes.
    /// </summary>
    private static DynamicSoundEffectInstance sound;
    private static Vst3Plugin plugin;
    private static Thread pump;
    /// <summary>
    /// Volatile so the pump thread sees the false written by Stop and leaves its loop.
    /// </summary>
    private static volatile bool running;
    private static int sampleRate;
    private static int blockFrames;
    private static double tempo = 120;
    private static bool transportPlaying;
    /// <summary>
    /// Song position in sample frames handed to the plugin; reset on each Start.
    /// </summary>
    private static long projectSamples;

    /// <summary>Peak of the most recent rendered block.</summary>
    public static float LastPeak { get; private set; }

    public static bool Running => running;

    /// <summary>Bring the plugin to a steady render and start the pump.</summary>
    public static bool Start(Vst3Plugin loadedPlugin, int rate, int frames, out string failure)
    {
        failure = null;
        // A second Start while running returns true without applying the new plugin, rate or block
        // size.
        if (running)
        {
            return true;
        }
        if (loadedPlugin == null)
        {
            failure = "no plugin";
            return false;
        }
        if (!loadedPlugin.SetupAudio(rate, frames, out failure))
        {
            return false;
        }
        try
        {
            // sampleRate still holds the previous run's rate here; it starts at 0, so the first
            // call always creates the instance.
            if (sound == null || sampleRate != rate)
            {
                sound?.Dispose();
                sound = new DynamicSoundEffectInstance(rate, AudioChannels.Stereo);
            }
        }
        catch (Exception ex)
        {
            failure = $"no audio device ({ex.GetType().Name})";
            return false;
        }

        plugin = loadedPlugin;
        sampleRate = rate;
        blockFrames = frames;
        projectSamples = 0;
        // Set before the thread starts so the pump's loop condition is already true.
        running = true;
        sound.Play();
        pump = new Thread(Pump) { IsBackground = true, Name = "splice-vst-audio", Priority = ThreadPriority.AboveNormal };
        pump.Start();
        return true;
    }

    public static void Stop()
    {
        if (!running)
        {
            return;
        }
        running = false;
        try { pump?.Join(500); } catch { }
        pump = null;
        try { sound?.Stop(); } catch { }
        plugin?.StopAudio();
        plugin = null;
        LastPeak = 0;
    }

    /// <summary>The transport a host would hand over.</summary>
    public static void SetTempo(double bpm, bool playing)
    {
        if (bpm > 0)
        {
            tempo = bpm;
        }
        transportPlaying = playing;
    }

    private static void Pump()
    {
        // Sized once per run: two floats per frame, and two bytes per 16-bit sample.
        var interleaved = new float[blockFrames * 2];
        var pcm = new byte[blockFrames * 2 * 2];
        // For example, 512 frames at 48000 Hz gives about 10.67 ms per block.
        double blockMs = blockFrames * 1000.0 / sampleRate;
        var clock = Stopwatch.StartNew();
        long blocksDue = 0;

        while (running)
        {
            int pending;
            try
            {
                pending = sound?.PendingBufferCount ?? 0;
            }
            catch
            {
                break;
            }
            // Waits while three buffers are queued, or while block n would run ahead of n ×
            // blockMs of wall-clock time.
            if (pending >= TargetPendingBuffers ||
                clock.Elapsed.TotalMilliseconds < blocksDue * blockMs)
            {
                Thread.Sleep(1);
                continue;
            }
            Array.Clear(interleaved, 0, interleaved.Length);
            bool rendered;
            try
            {
                rendered = plugin != null && plugin.ProcessInterleavedStereo(
                    interleaved, 0, blockFrames, tempo, transportPlaying, projectSamples, sampleRate);
            }
            catch (Exception)
            {
                break; // a plugin raising in its own render ends the stream, not the app
            }
            blocksDue++;
            projectSamples += blockFrames;
            // A block the plugin did not render still advances the clock and position, but nothing
            // is submitted.
            if (!rendered)
            {
                continue;
            }
            float peak = 0;
            for (int i = 0; i < interleaved.Length; i++)
            {
                float v = interleaved[i];
                float a = v < 0 ? -v : v;
                if (a > peak)
                {
                    peak = a;
                }
                // Scales to 16-bit range and clamps; 1.0 gives 32768, which is clamped to 32767.
                int s = (int)(v * 32768f);
                if (s > 32767) s = 32767;
                else if (s < -32768) s = -32768;
                // Low byte first, as 16-bit little-endian PCM.
                pcm[i * 2] = (byte)(s & 0xff);
                pcm[i * 2 + 1] = (byte)((s >> 8) & 0xff);
            }
            LastPeak = peak;
            try
            {
                sound.SubmitBuffer(pcm);
            }
            catch (Exception)
            {
                break;
            }
        }
    }
}
