/*
 * Delays a stereo signal by a fixed number of frames, clamped to 0 to 192000, using one circular
 * buffer per channel with a shared position. Render reads each slot before overwriting it and
 * counts consecutive all-zero input frames, which IsQuiet uses to report buffers holding only
 * silence.
 */
namespace Selbevex.Audio;

public sealed class FixedDelayState
{
    private readonly float[] _left;
    private readonly float[] _right;
    private int _pos;
    private int _silentRun;

    public FixedDelayState(int frames)
    {
        Frames = Math.Clamp(frames, 0, 192_000);
        _left = new float[Frames];
        _right = new float[Frames];
        // A fresh state reports quiet, matching its zeroed buffers.
        _silentRun = Frames;
    }

    public int Frames { get; }

    public bool IsQuiet => _silentRun >= Frames;

    public void Reset()
    {
        Array.Clear(_left);
        Array.Clear(_right);
        _pos = 0;
        _silentRun = Frames;
    }

    public void Render(float[] inL, float[] inR, int from, int to, float[] outL, float[] outR)
    {
        int n = to - from;

        if (Frames == 0)
        {
            if (inL != outL)
            {
                Array.Copy(inL, 0, outL, 0, n);
                Array.Copy(inR, 0, outR, 0, n);
            }

            return;
        }

        for (int i = 0; i < n; i++)
        {
            float l = inL[i];
            float r = inR[i];
            // Read before write: with Frames = 3, input at step i comes out at step i + 3.
            outL[i] = _left[_pos];
            outR[i] = _right[_pos];
            _left[_pos] = l;
            _right[_pos] = r;
            if (++_pos == Frames)
            {
                _pos = 0;
            }

            if (l == 0f && r == 0f)
            {
                // Capped at Frames so long silence cannot overflow the count.
                if (_silentRun < Frames)
                {
                    _silentRun++;
                }
            }
            else
            {
                _silentRun = 0;
            }
        }
    }
}
