using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// What reaches one input port (or one outer output of a graph level): the sum of its wires,
/// each rescaled on the way, or, with no wire, the component's parameter (an automation lane
/// overrides it) or the port's default. An unwired key port hears the channel's key source.
/// </summary>
internal sealed class GraphInput
{
    public readonly List<(GraphSignal Source, float Scale, float Offset)> Sources = new();

    /// <summary>The component whose parameter an unwired port reads; null reads <see cref="Default"/>.</summary>
    public ModuleInstance? Instance;
    public string ParamId = "";
    public float Default;

    /// <summary>The value an automation lane holds the parameter at this tick; null when no lane does.</summary>
    public float? Automated;

    /// <summary>0 or 1 for an unwired keyL/keyR audio port, -1 otherwise.</summary>
    public int KeySide = -1;

    public float Unwired => Automated
        ?? (Instance is not null && Instance.Params.TryGetValue(ParamId, out var value) ? value : Default);

    /// <summary>
    /// Adds a wire. Scaled wires map the source's range onto <paramref name="min"/>..<paramref name="max"/>;
    /// e.g. a 0..1 dial wired with 20..1000 delivers 510 at 0.5.
    /// </summary>
    public void Add(GraphSignal source, float? min, float? max, (float Min, float Max) range)
    {
        if (min is not { } lo || max is not { } hi)
        {
            Sources.Add((source, 1f, 0f));
            return;
        }
        var span = range.Max - range.Min;
        var scale = span > 0f ? (hi - lo) / span : 0f;
        Sources.Add((source, scale, lo - range.Min * scale));
    }

    /// <summary>Sums the wires into <paramref name="into"/> for a slice of <paramref name="n"/> frames.</summary>
    public void Fill(GraphSignal into, int n, GraphContext ctx, bool audio)
    {
        if (Sources.Count == 0)
        {
            if (KeySide >= 0 && ctx.HasKey)
            {
                into.Prev = into.Ctl;
                Array.Copy(KeySide == 0 ? ctx.KeyL : ctx.KeyR, into.Buf, n);
                into.Ctl = into.Buf[n - 1];
                into.Filled = float.NaN;
                return;
            }
            into.Hold(Unwired);
            return;
        }

        into.Prev = into.Ctl;
        if (!audio)
        {
            var sum = 0f;
            foreach (var (source, scale, offset) in Sources)
                sum += scale * (source.Audio ? source.Buf[n - 1] : source.Ctl) + offset;
            into.Ctl = sum;
            return;
        }

        var buf = into.Buf;
        var first = true;
        foreach (var (source, scale, offset) in Sources)
        {
            if (source.Audio)
            {
                var from = source.Buf;
                for (var i = 0; i < n; i++)
                    buf[i] = (first ? 0f : buf[i]) + scale * from[i] + offset;
            }
            else
            {
                // A control source ramps across the slice from its last value to this one.
                var start = scale * source.Prev + offset;
                var step = (scale * source.Ctl + offset - start) / n;
                for (var i = 0; i < n; i++)
                    buf[i] = (first ? 0f : buf[i]) + start + step * (i + 1);
            }
            first = false;
        }
        into.Ctl = buf[n - 1];
        into.Filled = float.NaN;
    }
}
