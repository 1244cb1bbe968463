using System;

namespace Selbevex.Audio;

// Delay tail: a ring buffer sized for four seconds of audio plus a small
// margin. Output is read at a fixed negative offset behind the write head.
public sealed class BufferState
{
    private readonly float[] _ring;
    private int _writeHead;
    // Counts down once the written signal falls below the quiet threshold.
    private int _quietCountdown;
    public BufferState(int sampleRate)
    {
        // At 48000 Hz this gives 192000 + 128 = 192128 slots.
        _ring = new float[(int)(4f * sampleRate) + 128];
    }

    /// <summary>
    /// Reset zeroes the countdown, so a freshly cleared line reports quiet.
    /// </summary>
    public bool IsQuiet => _quietCountdown <= 0;

    public void Reset()
    {
        Array.Clear(_ring);
        _writeHead = 0;
        _quietCountdown = 0;
    }

    // Reads `delayFrames` behind the current write head. Callers read before
    // appending, so the output at sample n is the input from n − delayFrames.
    public void RenderOut(int delayFrames, int from, int to, float[] outBuf)
    {
        int n = _ring.Length;
        for (int i = from; i < to; i++)
        {
            // C# % keeps the dividend's sign, so adding n and taking % again keeps the index in
            // range. With head 10, delay 48000 and n 192128, it gives 144138.
            int idx = ((_writeHead + i - from - delayFrames) % n + n) % n;
            // outBuf is filled from index 0, so from and to only set how many frames are read.
            outBuf[i - from] = _ring[idx];
        }
    }

    // Writes input plus the delayed output scaled by feedback at the write
    // head, then advances the head.
    public void Append(float[] inSamples, float[] outBuf, float feedback,
        int delayFrames, int from, int to)
    {
        int n = _ring.Length;
        for (int i = from; i < to; i++)
        {
            float v = DenormalGuard.Flush(inSamples[i - from] + outBuf[i - from] * feedback);
            int idx = ((_writeHead + i - from) % n + n) % n;
            _ring[idx] = v;
            // Audible content keeps the line active for one delayed pass
            // plus a small safety margin.
            if (v > 0.0001f || v < -0.0001f)
                _quietCountdown = delayFrames + 64;
            else if (_quietCountdown > 0)
                _quietCountdown--;
        }
        _writeHead = ((_writeHead + (to - from)) % n + n) % n;
    }
}
