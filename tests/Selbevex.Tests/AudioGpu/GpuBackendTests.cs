using System.Runtime.InteropServices;
using Selbevex.Audio;
using Selbevex.Audio.Gpu;
using Selbevex.Core;
using Selbevex.Studio;

namespace Selbevex.Tests.AudioGpu;

[Collection(nameof(Program))]
public class GpuBackendTests
{
    /// <summary>
    /// Direct3D 11 is not on this machine: the backend's render fails with the platform's error and tears its
    /// context down (a second render fails the same way), and GpuDsp with no provider reports no support, so
    /// a source asking for a context stays on the CPU path.
    /// </summary>
    [Fact]
    public async Task Without_Direct3D_the_backend_fails_cleanly_and_sources_stay_on_the_cpu_path()
    {
        var batch = new OfflineStftBatch
        {
            Window = new float[2048], Source = new float[4096], Streams = 1, Frames = 8, SourceStride = 4096, AnalysisHop = 256, OutputLength = 2048,
        };
        using var backend = new D3DOfflineBackend();
        var first = await Assert.ThrowsAnyAsync<Exception>(() => backend.RenderAsync(batch, CancellationToken.None));
        var second = await Assert.ThrowsAnyAsync<Exception>(() => backend.RenderAsync(batch, CancellationToken.None));
        Assert.Equal(first.GetType(), second.GetType());
        Assert.IsNotType<NullReferenceException>(first);

        GpuDsp.ResetForTests();
        GpuDsp.PreferenceEnabled = true;
        Assert.False(GpuDsp.Support.Supported);
        Assert.False(GpuDsp.TryGetContext(out var context));
        Assert.Null(context);
        GpuDsp.ResetForTests();
    }

    /// <summary>
    /// The start with settings.json's "gpuDsp" on asks the Direct3D provider when MNTS 5 stretches a loop, logs
    /// the failed probe in one line (GpuDsp.Support keeps it), and writes the same FLAC as with the switch off.
    /// </summary>
    [Fact]
    public void The_start_with_the_gpu_switch_on_logs_the_failed_probe_and_renders_the_same_flac()
    {
        var tone = Enumerable.Range(0, 2 * 105_840).Select(i => (short)(16_000 * Math.Sin(2 * Math.PI * 330 * (i / 2) / 44_100))).ToArray();
        var loop = new WaveBankEntry { Pcm = MemoryMarshal.AsBytes(tone.AsSpan()).ToArray(), LoopId = Guid.NewGuid(), DeclaredBars = 1, SourceBpm = 100 };
        var song = new Song { Bpm = 120, PitchEngine = "mnts5" };
        song.WaveBank.Entries.Add(loop);
        song.Channels.Add(new Channel { Name = "Loop", Clips = { new LoopClip { Bar = 0, LengthBars = 1, LoopId = loop.LoopId } } });
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "song.ezproj");
        File.WriteAllText(path, SongSerializer.Serialize(song));
        var settings = Path.Combine(StudioServices.DataFolder(), StudioServices.SettingsFileName);
        byte[] Render(bool gpu, TextWriter error)
        {
            var values = File.Exists(settings) ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(settings))! : [];
            values["gpuDsp"] = gpu ? "true" : "false";
            File.WriteAllText(settings, System.Text.Json.JsonSerializer.Serialize(values));
            var was = Console.Error;
            Console.SetError(error);
            try { Assert.Equal(0, Program.Main([path, Path.Combine(dir, $"{gpu}.flac")])); }
            finally { Console.SetError(was); }
            return File.ReadAllBytes(Path.Combine(dir, $"{gpu}.flac"));
        }

        var log = new StringWriter();
        var on = Render(true, log);
        Assert.Equal(Render(false, new StringWriter()), on);
        var line = Assert.Single(log.ToString().Split('\n').Where(l => l.StartsWith("GPU DSP")));
        Assert.StartsWith("GPU DSP: off (Direct3D 11 probe failed: DllNotFoundException", line);
        Assert.StartsWith("Direct3D 11 probe failed", GpuDsp.Support.Reason);
    }

    /// <summary>A provider that claims a device, so the engine gets the Direct3D backend, whose render fails here.</summary>
    private sealed class Claimed : IGpuDspProvider
    {
        public GpuDspSupport Probe() => new(true, "claimed");
        public IGpuDspContext CreateContext() => new D3DOfflineBackend();
    }

    [Fact]
    public void A_failed_gpu_batch_logs_and_leaves_the_mnts5_stretch_on_the_cpu_path_with_the_same_result()
    {
        var sample = Enumerable.Range(0, 20_000).Select(i => (short)(8_000 * Math.Sin(i * 0.05))).ToArray();
        var cpu = new MNTS5().Stretch(sample, 30_000);
        var log = new List<string>();
        GpuDsp.ResetForTests();
        (GpuDsp.Log, GpuDsp.PreferenceEnabled) = (log.Add, true);
        GpuDsp.Register(new Claimed());
        try { Assert.Equal(cpu, new MNTS5().Stretch(sample, 30_000)); }
        finally { GpuDsp.ResetForTests(); }
        Assert.Contains(log, l => l.StartsWith("GPU DSP: offline STFT failed (DllNotFoundException"));
    }
}
