/*
 * Offline mono and stereo time-stretch and pitch-shift over 16-bit PCM. The public methods
 * short-circuit trivial lengths, convert samples to floats, run a freshly built stretcher over the
 * whole clip through Render, and convert back with rounding and clamping. Render pads the input
 * until the stretcher's seek requirement is met, then trims the output back to the requested
 * length.
 */
using System;
using Selbevex.Core.Players;

namespace Selbevex.Audio.Signalsmith
{
    public sealed class SignalsmithOfflineEngine : IStereoPitchEngine, IPitchEngine
    {

        public short[] Stretch(short[] sample, int desiredLength)
        {
            if (desiredLength <= 0) return Array.Empty<short>();
            // Equal lengths mean there is no work to do, and the caller's own array is returned
            // rather than a copy.
            if (sample.Length == desiredLength) return sample;
            // An empty clip stretches to silence of the desired length.
            if (sample.Length == 0) return new short[desiredLength];
            return ToShorts(Render(new[] { ToFloats(sample) }, desiredLength, 1f)[0]);
        }

        public short[] PitchShift(short[] sample, float adjust)
        {
            if (sample.Length == 0) return sample;
            return ToShorts(Render(new[] { ToFloats(sample) }, sample.Length, adjust)[0]);
        }

        public (short[] Left, short[] Right) StretchStereo(short[] left, short[] right, int desiredLength)
        {
            if (desiredLength <= 0) return (Array.Empty<short>(), Array.Empty<short>());
            // Only the left length is checked here; Stereo throws if the right channel's length
            // differs.
            if (left.Length == desiredLength) return (left, right);
            if (left.Length == 0) return (new short[desiredLength], new short[desiredLength]);
            return Stereo(left, right, desiredLength, 1f);
        }

        public (short[] Left, short[] Right) PitchShiftStereo(short[] left, short[] right, float adjust)
        {
            if (left.Length == 0) return (left, right);
            return Stereo(left, right, left.Length, adjust);
        }

        internal static (short[] Left, short[] Right) Stereo(
                short[] left, short[] right, int outputLength, float pitchRatio, bool lite = false)
        {
            if (left.Length != right.Length)
                throw new ArgumentException("Both sides of a stereo sample must be the same length.");
            var output = Render(new[] { ToFloats(left), ToFloats(right) }, outputLength, pitchRatio, lite);
            return (ToShorts(output[0]), ToShorts(output[1]));
        }

        // input/output are [channel][sample]. The input is extended until it
        // reaches the seek length the stretcher needs for the output.
        internal static float[][] Render(
                float[][] input, int outputLength, float pitchRatio, bool lite = false)
        {
            int channels = input.Length;
            var stretch = lite
                ? SignalsmithLiteSettingsSource.Create(channels, SignalsmithSettings.OfflineSampleRate)
                : SignalsmithSettings.CreateFull(channels, SignalsmithSettings.OfflineSampleRate);
            if (pitchRatio != 1f)
                stretch.SetTransposeFactor(pitchRatio, 0f);

            int inputLength = input[0].Length;
            int currentOutput = outputLength;
            // The ratio keeps the original input-to-output proportion so that padded lengths scale
            // together. For example, input 1000 and output 2000 give a ratio of 0.5; if one
            // SeekLength of 512 is added, the input becomes 1512 and currentOutput becomes
            // Math.Round(1512 / 0.5) = 3024.
            double ratio = (double)inputLength / outputLength;
            // The loop pads the input one SeekLength at a time, recomputing the output length at
            // the same ratio, until the input is at least as long as the stretcher's required seek
            // length for that ratio.
            while (inputLength < stretch.OutputSeekLength((float)inputLength / currentOutput))
            {
                inputLength += stretch.SeekLength;
                currentOutput = (int)Math.Round(inputLength / ratio);
            }

            var inPcm = new float[channels][];
            var outPcm = new float[channels][];
            for (int c = 0; c < channels; c++)
            {
                // Channels that are already long enough are passed through without copying;
                // shorter ones are zero-padded to inputLength.
                inPcm[c] = input[c];
                if (inputLength != input[c].Length)
                {
                    inPcm[c] = new float[inputLength];
                    Array.Copy(input[c], inPcm[c], input[c].Length);
                }
                outPcm[c] = new float[currentOutput];
            }

            stretch.Exact(new StretchBuffers(inPcm, 0), inputLength,
                          new StretchBuffers(outPcm, 0), currentOutput);

            // Bring the output back to the requested length when the input
            // had to be extended.
            if (currentOutput != outputLength)
                for (int c = 0; c < channels; c++)
                    Array.Resize(ref outPcm[c], outputLength);

            return outPcm;
        }

        internal static float[] ToFloats(short[] pcm)
        {
            var f = new float[pcm.Length];
            for (int i = 0; i < pcm.Length; i++)
                f[i] = pcm[i] / 32768f;
            return f;
        }

        internal static short[] ToShorts(float[] f)
        {
            var pcm = new short[f.Length];
            for (int i = 0; i < f.Length; i++)
            {
                // Values are scaled back by 32768 and clamped, so a float of 1.0 rounds to 32768,
                // which clamps to 32767.
                float r = MathF.Round(f[i] * 32768f);
                pcm[i] = (short)Math.Clamp(r, short.MinValue, short.MaxValue);
            }
            return pcm;
        }
    }
}
