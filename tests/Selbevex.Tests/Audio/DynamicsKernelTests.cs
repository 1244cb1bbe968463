using Selbevex.Audio;

namespace Selbevex.Tests.Audio;

public class DynamicsKernelTests
{
    private const int Rate = 48000;

    /// <summary>Runs a stereo kernel over a mono signal in blocks of 480 and returns the left output.</summary>
    private static float[] Run(float[] x, Action<float[], float[], int, float[], float[]> render)
    {
        var output = new float[x.Length];
        var outL = new float[480];
        var outR = new float[480];
        for (int i = 0; i < x.Length; i += 480)
        {
            var block = x.AsSpan(i, 480).ToArray();
            render(block, block, 480, outL, outR);
            outL.CopyTo(output, i);
        }
        return output;
    }

    /// <summary>Silence, then a 1 kHz tone from frame 4800 on.</summary>
    private static float[] Burst(double amplitude)
    {
        var x = Signals.Sine(1000, Rate, Rate, amplitude);
        Array.Clear(x, 0, 4800);
        return x;
    }

    [Fact]
    public void Gates_close_under_the_threshold_and_the_lookahead_gate_opens_before_the_onset()
    {
        var gate = new GateState(Rate);
        Action<float[], float[], int, float[], float[]> plain = (l, r, n, ol, or) =>
            gate.Render(-40, 6, 0.001f, 0.02f, 0.05f, -90, false, l, r, l, r, false, n, ol, or);
        Assert.True(Signals.Peak(Run(Burst(0.003), plain).AsSpan(24000)) < 1e-6);
        var open = Run(Burst(0.3), plain);
        Assert.InRange(Signals.Peak(open.AsSpan(24000)), 0.299, 0.3001);
        // A 1 ms attack still swallows most of the first cycle.
        Assert.True(Signals.Peak(open.AsSpan(4800, 12)) < 0.15);

        var ahead = new Gate2State(Rate);
        int delay = Gate2Module.LatencyFrames(Rate);
        var early = Run(Burst(0.3), (l, r, n, ol, or) =>
            ahead.Render(-40, 6, 0.001f, 0.02f, 0.05f, -90, false, Gate2Module.MaxLookahead, l, r, l, r, false, n, ol, or));
        Assert.True(Signals.Peak(early.AsSpan(0, 4800 + delay)) < 1e-6);
        var input = Burst(0.3);
        for (int n = 4800; n < 4812; n++) Assert.InRange(early[n + delay] - input[n], -3e-3, 3e-3);
    }

    [Fact]
    public void Limiters_hold_peaks_at_the_ceiling_after_their_lookahead()
    {
        var loud = Signals.Sine(1000, Rate, Rate, 2);
        var limiter = new LimiterState(Rate);
        int from = 0;
        var limited = Run(loud, (l, r, n, ol, or) => { limiter.Render(0.5f, 0.05f, 2, 1, l, r, from, from + n, ol, or); from += n; });
        Assert.InRange(Signals.Peak(limited.AsSpan(4800)), 0.499, 0.5);
        // Delayed by the 2 ms lookahead (96 frames), scaled by one steady gain of a quarter.
        for (int n = 4800; n < 4900; n++) Assert.InRange(limited[n] - loud[n - 96] / 4, -1e-3, 1e-3);
        Assert.InRange(limiter.LastGainReductionDb, 12.0f, 12.1f);

        var limiter2 = new Limiter2State(Rate);
        var peak = Run(loud, (l, r, n, ol, or) => limiter2.Render(0, -6, 0.05f, 0.0015f, 0, Limiter2Module.DetectPeak, 48, 0, l, r, n, ol, or));
        Assert.InRange(Signals.Peak(peak.AsSpan(9600)), 0.49, 0.502);
        // RMS detection holds the mean level at the threshold and lets crests through.
        var rms = new Limiter2State(Rate);
        var held = Run(loud, (l, r, n, ol, or) => rms.Render(0, -6, 0.05f, 0.0015f, 0, Limiter2Module.DetectRms, 48, 0, l, r, n, ol, or));
        Assert.InRange(Signals.Rms(held.AsSpan(24000)), 0.45, 0.55);
        Assert.True(Signals.Peak(held.AsSpan(24000)) > 0.6);
    }

    [Fact]
    public void Limiter_gives_each_sample_the_reduction_it_needs_itself()
    {
        // A lone spike of 2 under a 0.5 ceiling needs a gain of a quarter (12.04 dB) on the frame
        // it comes out on, 48 frames (1 ms) later; a short release must not have begun by then.
        var limiter = new LimiterState(Rate);
        var input = new float[100];
        input[10] = 2;
        var output = new float[1];
        for (int s = 0; s < 100; s++)
        {
            limiter.Render(0.5f, 0.001f, 1, 1, [input[s]], [input[s]], s, s + 1, output, new float[1]);
            if (s == 58)
            {
                Assert.Equal(0.5f, output[0]);
                Assert.InRange(limiter.LastGainReductionDb, 12.03f, 12.05f);
            }
        }
    }

    [Fact]
    public void Dynamics_and_gain_change_levels_as_set()
    {
        var dynamics = new DynamicsState(Rate);
        Action<float[], float[], int, float[], float[]> compress = (l, r, n, ol, or) =>
            dynamics.Render(0, -60, 1, -20, 4, 0, 0.005f, 0.08f, 0, l, r, n, ol, or);
        // 20 dB over the upper threshold at 4:1 comes out about 15 dB lower; between the thresholds nothing changes.
        var loud = Signals.Sine(1000, Rate, Rate / 2);
        Assert.InRange(Signals.Db(Signals.Rms(Run(loud, compress).AsSpan(12000)) / Signals.Rms(loud)), -17, -12);
        dynamics.Reset();
        var mid = Signals.Sine(1000, Rate, Rate / 2, 0.03);
        Assert.InRange(Signals.Db(Signals.Rms(Run(mid, compress).AsSpan(12000)) / Signals.Rms(mid)), -0.5, 0.5);
        Assert.True(dynamics.TryReadMeter("in", out var inDb) && inDb is > -31 and < -30);

        var gain = new Gain2State(Rate);
        float[] l = [0.5f, -0.25f], r = [0.1f, 0.2f], ol = new float[2], or = new float[2];
        gain.Render(-6.0206f, 0, 0, 0, 0, l, r, 2, ol, or);
        Assert.Equal([0.25f, -0.125f], ol.Select(v => MathF.Round(v, 4)));
        var moved = new Gain2State(Rate);
        moved.Render(0, 0.5f, 1, 0, 0, l, r, 2, ol, or);
        Assert.Equal([-0.25f, 0.125f], ol.Select(v => MathF.Round(v, 4)));
        Assert.Equal(r, or);
        var mono = new Gain2State(Rate);
        mono.Render(0, 0, 0, 0, 1, l, r, 2, ol, or);
        Assert.Equal(0.3f, ol[0], 5);
        Assert.Equal(-0.025f, ol[1], 5);
        Assert.Equal(ol[1], or[1], 5);
    }
}
