/*
 * Gates a stereo pair with look-ahead. It runs the shared gate on a buffer of ones, which turns
 * the gate's output into the gain for each frame, and then applies that gain to delayed audio.
 * Audio is delayed by the full reported latency and the gain by the latency less the look-ahead,
 * so a gain change reaches the audio that many frames early. Three ring buffers share one write
 * index.
 */
namespace Selbevex.Audio;

using System;

/// <summary>
/// Stereo gate. One detector and one gain decide, and both channels receive
/// the same value, so the level change lands on both together and the image
/// never moves.
/// </summary>
public sealed class Gate2State : IMeterSource
{
    private readonly int _sampleRate;
    private readonly int _latency;
    private readonly GateState _gate;
    private readonly float[] _audioL;
    private readonly float[] _audioR;
    private readonly float[] _gainLine;
    private int _write;
    /// <summary>
    /// Scratch buffers grow to the largest block seen and are then reused; _unity holds only ones,
    /// so the inner gate writes the bare gain into _gain, and _gainR receives the same values.
    /// </summary>
    private float[] _unity = [];
    private float[] _gain = [];
    private float[] _gainR = [];

    public Gate2State(int sampleRate)
    {
        _sampleRate = sampleRate;
        _latency = Gate2Module.LatencyFrames(sampleRate);
        _gate = new GateState(sampleRate);

        // The delay holds this many frames and must keep the signal from
        // rewriting a slot before it is read, which needs one spare slot.
        var capacity = _latency + 1;
        // If the capacity equalled the latency, reading latency frames back would land on the slot
        // just written, giving no delay at all.
        _audioL = new float[capacity];
        _audioR = new float[capacity];
        _gainLine = new float[capacity];
    }

    public int LatencyFrames => _latency;
    public bool IsQuiet => true;
    public bool IsOpen => _gate.IsOpen;

    public bool TryReadMeter(string meterId, out float value)
        => _gate.TryReadMeter(meterId, out value);

    public void Reset()
    {
        _gate.Reset();
        Array.Clear(_audioL);
        Array.Clear(_audioR);
        Array.Clear(_gainLine);
        _write = 0;
    }

    private void EnsureScratch(int count)
    {
        if (_unity.Length >= count)
        {
            return;
        }

        _unity = new float[count];
        Array.Fill(_unity, 1f);
        _gain = new float[count];
        _gainR = new float[count];
    }

    public void Render(
        float thresholdDb, float toleranceDb, float attack, float hold,
        float release, float rangeDb, bool flip, float lookahead,
        float[] inL, float[] inR, float[] keyL, float[] keyR, bool useKey,
        int count, float[] outL, float[] outR)
    {
        EnsureScratch(count);

        // One decision per frame drives both channels.
        _gate.Render(
            thresholdDb, toleranceDb, attack, hold, release, rangeDb, flip,
            _unity, _unity, useKey ? keyL : inL, useKey ? keyR : inR, useKey: true,
            count, _gain, _gainR);

        // NaN falls back to no look-ahead, and the rounded frame count is capped at the latency;
        // for example, 0.002 s at 48 kHz gives 96 frames if the latency allows that many.
        var clamped = float.IsNaN(lookahead) ? 0f : Math.Clamp(lookahead, 0f, Gate2Module.MaxLookahead);
        var ahead = Math.Min(_latency,
            (int)MathF.Round(clamped * _sampleRate));

        var capacity = _audioL.Length;
        var audioOffset = _latency;
        var gainOffset = _latency - ahead;

        for (var i = 0; i < count; i++)
        {
            var l = inL[i];
            var r = inR[i];

            _audioL[_write] = l;
            _audioR[_write] = r;
            _gainLine[_write] = _gain[i];

            // Because the write happens before the read, a read latency frames back hits the
            // oldest slot, so audio leaves exactly latency frames late and the gain latency minus
            // ahead frames late.
            var audioIndex = _write - audioOffset;
            if (audioIndex < 0)
            {
                audioIndex += capacity;
            }

            var gainIndex = _write - gainOffset;
            if (gainIndex < 0)
            {
                gainIndex += capacity;
            }

            var delayedGain = _gainLine[gainIndex];
            outL[i] = _audioL[audioIndex] * delayedGain;
            outR[i] = _audioR[audioIndex] * delayedGain;

            _write++;
            if (_write == capacity)
            {
                _write = 0;
            }
        }
    }
}
