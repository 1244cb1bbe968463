using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A device the channel's notes play: one copy of its graph per sounding note, up to the
/// device's <see cref="ChainDevice.MaxVoices"/>, summed. Each voice hears its own note on the note
/// ports (pitch, gate, trigger, velocity, noteOffset, noteLength, slide) and shares every other
/// input. A free voice takes a new note; with none free the oldest released voice (else the
/// oldest) is taken. A voice whose gate is off and whose output stays silent for half a second
/// stops rendering. One voice plays monophonically: a note struck while another holds slides.
/// </summary>
internal sealed class VoiceNode : GraphNode
{
    private static readonly string[] NotePorts =
    [
        ChainMath.NotesPitchPort, ChainMath.NotesGatePort, ChainMath.NotesTriggerPort, ChainMath.NotesVelocityPort,
        ChainMath.NotesOffsetPort, ChainMath.NotesLengthPort, ChainMath.NotesSlidePort,
    ];

    private readonly ChainDevice _device;
    private readonly GraphBuilder _builder;
    private readonly List<Voice> _voices = new();
    private readonly List<(string Id, GraphSignal Signal)> _params = new();
    private (string Id, GraphSignal Signal)[]? _outputs;
    private short[] _tapL = [], _tapR = [];

    public VoiceNode(ChainDevice device, GraphBuilder builder) : base(null, [])
    {
        _device = device;
        _builder = builder;
        var first = NewVoice();
        foreach (var id in first.Level.Outputs.Keys.ToList()) OutputPort(id);
    }

    public int MaxVoices => Math.Max(1, _device.MaxVoices);

    public bool Sounding => _voices.Any(v => v.Active);

    private Voice NewVoice()
    {
        var voice = new Voice();
        voice.Level = _builder.Device(_device, id =>
            Array.IndexOf(NotePorts, id) >= 0 ? voice.Note(id) : Io[InputPort(id)]);
        foreach (var (id, signal) in _params) voice.Level.AttachParam(id, signal);
        _voices.Add(voice);
        return voice;
    }

    public override int InputPort(string id)
    {
        var index = Find(id, PortDirection.Input);
        if (index >= 0) return index;
        index = AddPort(new PortDescriptor { Id = id, Name = id, Direction = PortDirection.Input, Rate = PortRate.Audio });
        if (ChainMath.TryParseParamPortId(id, out _, out _))
        {
            _params.Add((id, Io[index]));
            foreach (var voice in _voices) voice.Level.AttachParam(id, Io[index]);
        }
        return index;
    }

    public override int OutputPort(string id)
    {
        var index = Find(id, PortDirection.Output);
        return index >= 0
            ? index
            : AddPort(new PortDescriptor { Id = id, Name = id, Direction = PortDirection.Output, Rate = PortRate.Audio });
    }

    /// <summary>Opens a control tick: notes that ended before it let go of their gate.</summary>
    public void BeginTick(long tickStart)
    {
        foreach (var voice in _voices)
        {
            voice.Triggered = false;
            if (voice.Gate && voice.End <= tickStart) voice.Gate = false;
        }
    }

    /// <summary>Strikes a note that starts <paramref name="phase"/> frames into this tick.</summary>
    public void NoteOn(Note note, long tickStart, int phase)
    {
        Voice? voice;
        if (MaxVoices == 1)
            voice = _voices[0];
        else
            voice = _voices.FirstOrDefault(v => !v.Active)
                ?? (_voices.Count < MaxVoices ? NewVoice() : null)
                ?? _voices.OrderBy(v => v.Gate).ThenBy(v => v.Start).First();
        voice.Slide = MaxVoices == 1 && voice.Gate ? 1f : 0f;
        voice.Struck = note;
        voice.Start = tickStart + phase;
        voice.End = note.End;
        voice.Gate = voice.Triggered = voice.Active = true;
        voice.Phase = phase;
        voice.QuietFrames = 0;
    }

    public override void Render(GraphContext ctx, int n)
    {
        _outputs ??= Enumerable.Range(0, Ports.Count)
            .Where(i => Ports[i].Direction == PortDirection.Output && _voices[0].Level.Outputs.ContainsKey(Ports[i].Id))
            .Select(i => (Ports[i].Id, Io[i])).ToArray();
        foreach (var (_, signal) in _outputs) Array.Clear(signal.Buf, 0, n);
        foreach (var voice in _voices)
        {
            if (!voice.Active) continue;
            voice.Hold(ctx);
            ctx.Voice = voice;
            voice.Level.Render(ctx, n);
            ctx.Voice = null;
            var peak = 0f;
            foreach (var (id, signal) in _outputs)
            {
                var from = voice.Level.Outputs[id].Signal.Buf;
                for (var i = 0; i < n; i++)
                {
                    signal.Buf[i] += from[i];
                    peak = Math.Max(peak, Math.Abs(from[i]));
                }
            }
            if (ctx.VoiceTap is not null && ctx.PerVoice)
                Tap(ctx, voice.Struck!.Id, id => voice.Level.Outputs.TryGetValue(id, out var o) ? o.Signal : null, n);
            voice.QuietFrames = voice.Gate || peak > 1e-5f ? 0 : voice.QuietFrames + n;
            if (voice.QuietFrames >= ctx.SampleRate / 2) voice.Active = false;
        }
        foreach (var (_, signal) in _outputs) signal.Ctl = signal.Buf[n - 1];
        // A tap on a component in the voices gets one write of their summed blocks.
        foreach (var (tap, a, b) in ctx.VoiceTapSums) GraphLevel.Write(ctx, tap, a, b);
        ctx.VoiceTapSums.Clear();
        if (ctx.VoiceTap is not null && !ctx.PerVoice && _voices.Where(v => v.Active).MaxBy(v => v.Start) is { } latest)
            Tap(ctx, latest.Struck!.Id, id => Array.Find(_outputs, o => o.Id == id).Signal, n);
    }

    /// <summary>Hands the tap one voice's (or the device's) output, at its place in the bar.</summary>
    private void Tap(GraphContext ctx, Guid note, Func<string, GraphSignal?> output, int n)
    {
        if (_tapL.Length != ctx.BarFrames)
        {
            _tapL = new short[ctx.BarFrames];
            _tapR = new short[ctx.BarFrames];
        }
        var left = output(ChainMath.DefOutLeftPort)?.Buf;
        var right = output(ChainMath.DefOutRightPort)?.Buf;
        for (var i = 0; i < n; i++)
        {
            _tapL[ctx.Frame + i] = left is null ? (short)0 : (short)(Math.Clamp(left[i], -1f, 1f) * 32767f);
            _tapR[ctx.Frame + i] = right is null ? (short)0 : (short)(Math.Clamp(right[i], -1f, 1f) * 32767f);
        }
        ctx.VoiceTap!.Voice(note, _tapL, _tapR, ctx.Frame, n);
    }

    public override void Reset()
    {
        foreach (var voice in _voices)
        {
            voice.Level.Reset();
            voice.Active = voice.Gate = voice.Triggered = false;
        }
    }

    /// <summary>A note the graph schedules: where it starts in its bar and the song frame it ends at.</summary>
    public sealed record Note(Guid Id, int Frame, long End, float Pitch, float Velocity, float Offset, float LengthBeats,
        List<BendVertex>? Bend, double BeatsPerFrame);

    /// <summary>One voice: its graph, the note it plays and that note's port signals.</summary>
    public sealed class Voice
    {
        private readonly Dictionary<string, GraphSignal> _notes = new(StringComparer.Ordinal);
        public GraphLevel Level = null!;
        public Note? Struck;
        public long Start, End;
        public bool Gate, Triggered, Active;
        public float Phase, Slide;
        public int QuietFrames;

        public GraphSignal Note(string id)
        {
            if (!_notes.TryGetValue(id, out var signal)) _notes[id] = signal = new GraphSignal(true);
            return signal;
        }

        /// <summary>Holds the note's values on its ports for the slice; a bend moves the pitch.</summary>
        public void Hold(GraphContext ctx)
        {
            if (Struck is not { } note) return;
            foreach (var (id, signal) in _notes)
            {
                signal.Hold(id switch
                {
                    ChainMath.NotesPitchPort => note.Pitch
                        + BendCurve.Offset(note.Bend, Math.Max(0, ctx.SongFrame - Start) * note.BeatsPerFrame),
                    ChainMath.NotesGatePort => Gate ? 1f : 0f,
                    ChainMath.NotesTriggerPort => Triggered ? 1f : 0f,
                    ChainMath.NotesVelocityPort => note.Velocity,
                    ChainMath.NotesOffsetPort => note.Offset,
                    ChainMath.NotesLengthPort => note.LengthBeats,
                    _ => Slide,
                });
            }
        }
    }
}
