/*
 * Runs the reverser on blocks of stereo audio and keeps the tape and segment bookkeeping between
 * calls. Each sample is written into a power-of-two ring buffer and checked for a segment
 * boundary. It is then read backwards from the current segment's start, blended with the previous
 * segment's continued read during the crossfade, and mixed with the input. The first Render after
 * construction or Reset primes the segment state and snaps the mix smoother.
 */
using Selbevex.Audio.Dsp;

namespace Selbevex.Audio;

/// <summary>
/// Reverses short jumping-window segments inside a circular stereo tape. Every new segment begins at
/// the current write position and is read backwards from the sample just before it; with Sync enabled,
/// segments are additionally quantized to the host transport.
/// </summary>
public sealed class ReverserState
{
    private readonly float _sampleRate;
    private readonly float[] _bufL, _bufR;
    private readonly int _mask;
    private long _written, _segmentStart;
    private int _segment, _previousSegment, _overlap;
    private long _previousStart;
    private bool _primed;
    private OnePoleSmoother _mix;

    public ReverserState(int sampleRate)
    {
        _sampleRate = sampleRate;
        // Room for 6 s plus 8 samples, rounded up to a power of two so indexes wrap with the mask;
        // 48 kHz needs 288008 and gets 524288.
        int needed = (int)Math.Ceiling((double)(6f * sampleRate)) + 8;
        int size = 1;
        while (size < needed)
            size <<= 1;
        _bufL = new float[size];
        _bufR = new float[size];
        _mask = size - 1;
        _mix = new(15, sampleRate, 1f);
    }

    public double Phase { get; private set; }
    public bool IsQuiet => true;

    public void Reset()
    {
        Array.Clear(_bufL);
        Array.Clear(_bufR);
        _written = 0;
        _segmentStart = 0;
        _segment = 0;
        _previousSegment = 0;
        _previousStart = 0;
        Phase = 0;
        _primed = false;
    }

    public void Render(float time, float sync, float division, float crossfade, float mix,
        SongClock clock, float[] inL, float[] inR, int count,
        float[] outL, float[] outR, float[]? phaseOut)
    {
        mix = Math.Clamp(mix, 0, 1);
        if (!_primed)
            _mix.Snap(mix);
        else
            _mix.SetTarget(mix);
        bool synced = sync >= .5f;
        // Tempo from the transport: 24000 frames per beat at 48 kHz is 120 bpm, and without a
        // positive value it falls back to 120.
        double bpm = clock.FramesPerBeat > 0 ? _sampleRate * 60.0 / clock.FramesPerBeat : 120;
        double seconds = ReverserModule.SegmentSeconds(time, sync, division, bpm);
        int segment = (int)Math.Clamp(Math.Round(seconds * _sampleRate), 16,
            ReverserModule.TimeMax * _sampleRate);
        // Crossfade length in samples, at most half a segment; 10% of a 12000-sample segment is
        // 600.
        int requested = (int)(Math.Clamp(crossfade, 0, 1) * ReverserModule.MaxOverlap * segment);
        if (!_primed)
        {
            _primed = true;
            _segment = segment;
            _overlap = requested;
            // Backdates the start so the first synced boundary falls where the clock frame is a
            // multiple of the segment length.
            _segmentStart = synced ? -(clock.Frame % segment) : 0;
            _previousStart = _segmentStart - segment;
            _previousSegment = segment;
        }

        for (int i = 0; i < count; i++)
        {
            float l = inL[i], r = inR[i];
            _bufL[_written & _mask] = l;
            _bufR[_written & _mask] = r;
            long age = _written - _segmentStart;
            // Synced segments restart on transport multiples, and age > 0 stops a restart on the
            // very sample a segment began. Free segments end once they reach the length set at
            // their own start.
            if (synced ? (clock.Frame + i) % segment == 0 && age > 0 : age >= _segment)
            {
                _previousStart = _segmentStart;
                _previousSegment = (int)Math.Max(1, age);
                _segmentStart = _written;
                _segment = segment;
                // A short final take cannot feed a full crossfade both of its neighbours.
                _overlap = Math.Min(requested, _previousSegment / 2);
                age = 0;
            }

            // Read backwards, starting one sample before the segment start.
            long source = _segmentStart - 1 - age;
            float outputL = _bufL[source & _mask], outputR = _bufR[source & _mask];
            float dry;
            if (_overlap > 0 && age < _overlap)
            {
                // Keeps reading the previous segment backwards past its end, as if it had run age
                // samples longer.
                long previous = _previousStart - 1 - (_previousSegment + age);
                // A half-sample offset, then sine and cosine gains whose squares sum to 1, giving
                // an equal-power fade.
                float fraction = (age + .5f) / _overlap;
                float fade = MathF.Sin(fraction * MathF.PI * .5f);
                float fromPrevious = MathF.Cos(fraction * MathF.PI * .5f);
                outputL = outputL * fade + _bufL[previous & _mask] * fromPrevious;
                outputR = outputR * fade + _bufR[previous & _mask] * fromPrevious;
            }
            dry = _mix.Next();
            // Mix 0 passes the input, and 1 gives only the reversed signal.
            outL[i] = l + (outputL - l) * dry;
            outR[i] = r + (outputR - r) * dry;
            Phase = Math.Clamp((double)age / Math.Max(1, _segment), 0, 1);
            if (phaseOut != null) phaseOut[i] = (float)Phase;
            _written++;
        }
    }
}
