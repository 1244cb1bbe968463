/*
 * Karplus–Strong string. Render turns the MIDI pitch into a delay period and excites the line on a
 * rising trigger. It then reads each sample that many samples behind the write index, with linear
 * interpolation, low-passes it, scales it by the loop gain and writes it back. The line and filter
 * persist across Render calls until Reset.
 */
namespace Selbevex.Audio;

/// <summary>Runtime state of one <c>gen.string</c> (see <see cref="StringModule"/>).</summary>
internal sealed class StringState
{
    private readonly int _sampleRate;
    private readonly float[] _line;
    private int _write;
    private float _low, _lastTrigger;
    private uint _random;

    public StringState(int sampleRate, uint seed)
    {
        _sampleRate = sampleRate;
        // The longest period is at MIDI note 0 (about 8.2 Hz).
        _line = new float[sampleRate / 8 + 4];
        // Setting the low bit keeps the xorshift state non-zero; a zero state would stay zero
        // forever.
        _random = seed | 1u;
    }

    public void Reset()
    {
        Array.Clear(_line);
        _write = 0;
        _low = _lastTrigger = 0f;
    }

    public void Render(float pitch, float trigger, float decay, float damping, float position, bool strike, int n, float[] output)
    {
        // MIDI to Hz: pitch 69 gives 440 Hz, a period of about 109.1 samples at 48000.
        var hz = 440.0 * Math.Pow(2.0, (pitch - 69.0) / 12.0);
        // The clamp keeps the read index and its neighbour inside the line.
        var period = Math.Clamp((float)(_sampleRate / hz), 2f, _line.Length - 2);
        // Excite fires only when the trigger crosses 0.5 upward, not while it is held.
        if (trigger >= 0.5f && _lastTrigger < 0.5f) Excite(period, position, strike);
        _lastTrigger = trigger;
        // Loop gain g per period so the ring falls 60 dB over the decay time.
        var seconds = 0.05f + Math.Clamp(decay, 0f, 1f) * StringModule.MaxDecaySeconds;
        // At 48000, decay 0.8 gives 8.05 s, so a 109.1-sample period gets a gain of about 0.99805.
        var gain = MathF.Pow(0.001f, period / (seconds * _sampleRate));
        // Damping 0 gives 1 (no filtering); damping 1 gives 0.05 (heavy low pass).
        var open = 1f - 0.95f * Math.Clamp(damping, 0f, 1f);
        for (var i = 0; i < n; i++)
        {
            var read = _write - period;
            if (read < 0) read += _line.Length;
            var i0 = (int)read;
            var i1 = i0 + 1 >= _line.Length ? 0 : i0 + 1;
            var delayed = _line[i0] + (_line[i1] - _line[i0]) * (read - i0);
            _low += (delayed - _low) * open;
            var sample = DenormalGuard.Flush(_low * gain);
            _line[_write] = sample;
            if (++_write >= _line.Length) _write = 0;
            // The output is the tap before filtering and gain; only the written-back value decays.
            output[i] = delayed;
        }
    }

    /// <summary>One period of burst, combed at the pluck position, written ahead of the read.</summary>
    private void Excite(float period, float position, bool strike)
    {
        // The fractional part of the period is dropped from the burst.
        var length = (int)period;
        var burst = new float[length];
        for (var k = 0; k < length; k++)
        {
            if (strike) burst[k] = MathF.Sin(MathF.PI * k / length);
            else
            {
                _random ^= _random << 13;
                _random ^= _random >> 17;
                _random ^= _random << 5;
                burst[k] = _random / (float)uint.MaxValue * 2f - 1f;
            }
        }
        // Position 0.25 with length 109 subtracts a copy delayed by 27 samples. Position 0 leaves
        // the burst uncombed.
        var comb = (int)(Math.Clamp(position, 0f, 0.5f) * length);
        for (var k = 0; k < length; k++)
        {
            // The burst fills the period just behind the write index, which is where the next
            // reads land.
            var at = _write - length + k;
            if (at < 0) at += _line.Length;
            _line[at] = 0.5f * (burst[k] - (comb > 0 && k >= comb ? burst[k - comb] : 0f));
        }
    }
}
