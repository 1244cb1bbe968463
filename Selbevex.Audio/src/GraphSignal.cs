namespace Selbevex.Audio;

/// <summary>
/// One port's value over the slice the graph is rendering (at most one control tick): frame by
/// frame in <see cref="Buf"/> when it is audio, one value in <see cref="Ctl"/> when it is control.
/// An audio signal's <see cref="Ctl"/> is its last frame, so either reading works on any signal.
/// </summary>
internal sealed class GraphSignal
{
    public readonly float[] Buf = new float[ChannelModuleGraph.TickFrames];

    /// <summary>The control value this slice (audio: the last frame).</summary>
    public float Ctl;

    /// <summary>The control value of the slice before; an audio reader ramps from it to <see cref="Ctl"/>.</summary>
    public float Prev;

    public bool Audio;

    /// <summary>The constant <see cref="Buf"/> was last filled with, NaN when it holds a signal.</summary>
    public float Filled = float.NaN;

    public GraphSignal(bool audio) => Audio = audio;

    /// <summary>Holds one value over the whole slice, as audio and as control.</summary>
    public void Hold(float value)
    {
        Prev = Ctl;
        Ctl = value;
        if (Filled != value)
        {
            Array.Fill(Buf, value);
            Filled = value;
        }
    }
}
