namespace Selbevex.Audio;

// A hosted instrument or effect running outside the engine's own modules.
public interface IExternalModuleNode : IDisposable
{
    bool IsEffect { get; }
    /// <summary>
    /// Samples of delay the node adds, for the host to compensate.
    /// </summary>
    int LatencySamples { get; }
    void SetParameter(string portId, float normalized);
    /// <summary>
    /// The noteId pairs a NoteOn with its NoteOff; frameOffset places the event inside the block.
    /// </summary>
    void NoteOn(float pitch, float velocity, int frameOffset, Guid noteId);
    void NoteOff(Guid noteId, int frameOffset);
    /// <summary>
    /// The offsets index into the arrays; frames counts samples per channel.
    /// </summary>
    void Process(float[] inL, float[] inR, int inOffset, float[] outL, float[] outR, int outOffset,
                 int frames, double tempo, bool playing, long projectTimeSamples);
    void Reset();
}
