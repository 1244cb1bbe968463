/*
 * Wraps a two-channel SignalsmithStretch for block-by-block pitch shifting. Each Process call
 * copies the requested span of both channels into reusable scratch buffers, then has the stretcher
 * write the shifted audio back over the same span of the caller's arrays.
 */
using System;
using Selbevex.Core.Players;

namespace Selbevex.Audio.Signalsmith
{
    /// <summary>Real-time stereo counterpart of the offline Signalsmith processor.</summary>
    public sealed class SignalsmithLiveShifter : IStreamingPitchShifter
    {
        readonly SignalsmithStretch _stretch;
        readonly float[][] _in = { Array.Empty<float>(), Array.Empty<float>() };
        readonly float[][] _out = new float[2][];
        float _pitchRatio = 1;

        public SignalsmithLiveShifter(int sampleRate)
        {
            _stretch = new SignalsmithStretch(SignalsmithSettings.Seed);
            _stretch.PresetDefault(2, sampleRate, false);
        }

        public int LatencyFrames => _stretch.InputLatency + _stretch.OutputLatency;

        public void Process(float pitchRatio, float[] left, float[] right, int from, int count)
        {
            if (count <= 0) return;
            // The transpose factor is sent only when the ratio changes, so a run of calls at 1
            // never touches the stretcher.
            if (pitchRatio != _pitchRatio)
            {
                _pitchRatio = pitchRatio;
                _stretch.SetTransposeFactor(pitchRatio, 0f);
            }
            // Scratch buffers only ever grow, and both channels are reallocated together.
            if (_in[0].Length < count) { _in[0] = new float[count]; _in[1] = new float[count]; }

            // The copy must come first: the output below aliases left and right, so reading from
            // them directly would pick up samples already overwritten.
            Array.Copy(left, from, _in[0], 0, count);
            Array.Copy(right, from, _in[1], 0, count);

            _out[0] = left;   // written in place
            _out[1] = right;

            _stretch.Process(new StretchBuffers(_in, 0), count,
                             new StretchBuffers(_out, from), count);
        }
    }
}
