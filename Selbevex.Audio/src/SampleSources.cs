/*
 * Interfaces through which audio code obtains sample data: sound fonts by id, song-frame reads
 * into caller-supplied left/right short buffers at an offset, and mono float reads from a waveform
 * source. Enums name the sample edit operations and wavetable source modes.
 */
namespace Selbevex.Audio;

public interface ISoundFontSource
{
    SoundFontFile Resolve(Guid id);
    SoundFontFile TryResolveLoaded(Guid id);
}

public interface ITfxSourceReader
{
    void Read(long songFrame, int frames, short[] left, short[] right, int offset);
}

public interface IWaveformSource
{
    WaveformSourceId Id { get; }
    bool IsReady { get; }
    int FrameCount { get; }
    void ReadMono(int start, float[] destination, int count);
}

/// <summary>
/// Both clip lookups return a bool and hand back the audio and its sample rate as out values.
/// </summary>
public delegate bool SampleClipBufferLookup(Guid entryId, out PcmBuffer audio, out int sampleRate);
public delegate bool SampleClipLookup(Guid entryId, out short[] left, out short[] right, out int sampleRate);

public enum SampleEditOp
{
    Delete,
    Paste,
    Reverse,
    Gain,
    Normalize,
    FadeIn,
    FadeOut,
    Silence,
    Crop,
    PasteOver,
    PasteOverRepeating
}

public enum WavetableSourceMode { Resynth, Frames2048, Frames1024, Frames4096 }
