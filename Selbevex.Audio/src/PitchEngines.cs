/*
 * Declares contracts for pitch and time processing: whole-buffer stretching and pitch shifting of
 * 16-bit samples, stereo pairs returned as tuples, float buffers shifted by a ratio, region
 * rendering into spans, and reading from a source at a position.
 */
namespace Selbevex.Audio;

public interface IPitchEngine
{
    /// <summary>
    /// The desiredLength is a sample count.
    /// </summary>
    short[] Stretch(short[] sample, int desiredLength);
    short[] PitchShift(short[] sample, float adjust);
}

/// <summary>
/// Because it extends the mono interface, every stereo engine must implement all four methods.
/// </summary>
public interface IStereoPitchEngine : IPitchEngine
{
    (short[] Left, short[] Right) StretchStereo(short[] left, short[] right, int desiredLength);
    (short[] Left, short[] Right) PitchShiftStereo(short[] left, short[] right, float adjust);
}

public interface IStreamingPitchShifter
{
    void Process(float pitchRatio, float[] left, float[] right, int from, int count);
}

public interface IRegionStretcher
{
    void Render(double timeRate, double readRate, Span<float> left, Span<float> right);
}

public interface IResampleSource
{
    void Read(long start, Span<float> destination);
}

public enum StretchCost { Light, Medium, Heavy }
