/*
 * Plays one wave-bank voice a block at a time. A trigger rising past 0.5 loads the slot's 16-bit
 * sample, works out the rate and step, and starts playback at the offset. Each frame is read by
 * linear interpolation and scaled by a level that fades over 5 ms once the gate closes, unless the
 * voice is one-shot. Playback stops at the sample's end or at zero level, and silence is written
 * after that.
 */
namespace Selbevex.Audio;

/// <summary>Runtime state of one <c>gen.wavebank</c> voice (see <see cref="WaveBankPlayerModule"/>).</summary>
internal sealed class WaveBankPlayerState
{
    private const float FadeSeconds = 0.005f;
    private readonly int _sampleRate;
    private short[] _left = [], _right = [];
    private double _position, _step;
    private bool _playing;
    private float _level, _lastTrigger;

    public WaveBankPlayerState(int sampleRate) => _sampleRate = sampleRate;

    public float Rate { get; private set; } = 1f;

    public void Reset()
    {
        _playing = false;
        _level = _lastTrigger = 0f;
        Rate = 1f;
    }

    public void Render(IWaveBankSampleSource? bank, int slot, bool gate, float trigger, float speed, float offset, bool fit,
        bool oneShot, double barFrames, int n, float[] outL, float[] outR)
    {
        if (trigger >= 0.5f && _lastTrigger < 0.5f && bank is not null
            && bank.TryGetSample(slot, out var left, out var right, out var sourceRate) && left.Length > 0)
        {
            _left = left;
            // A right channel whose length differs from the left is replaced by the left, so both
            // outputs play the left channel.
            _right = right.Length == left.Length ? right : left;
            var natural = sourceRate / (double)_sampleRate;
            // For example, 96000 frames at a 48 kHz source rate into a 48 kHz output give natural
            // 1; with barFrames 48000, Rate is 2, so the sample plays twice as fast and fills one
            // bar.
            Rate = fit && barFrames > 0 ? (float)(left.Length / natural / barFrames) : 1f;
            _step = natural * Math.Max(0.01f, speed) * Rate;
            _position = Math.Clamp(offset, 0f, 1f) * left.Length;
            _playing = true;
            _level = 1f;
        }
        _lastTrigger = trigger;
        // At 48 kHz this is 1/240 per frame, so a full level fades out in 240 frames.
        var fade = 1f / (FadeSeconds * _sampleRate);
        for (var i = 0; i < n; i++)
        {
            // Playback stops one frame before the end, which keeps k + 1 inside the arrays.
            if (!_playing || _position >= _left.Length - 1)
            {
                _playing = false;
                outL[i] = outR[i] = 0f;
                continue;
            }
            if (!gate && !oneShot) _level = Math.Max(0f, _level - fade);
            var k = (int)_position;
            var t = (float)(_position - k);
            outL[i] = (_left[k] + (_left[k + 1] - _left[k]) * t) / 32768f * _level;
            outR[i] = (_right[k] + (_right[k + 1] - _right[k]) * t) / 32768f * _level;
            _position += _step;
            if (_level <= 0f) _playing = false;
        }
    }
}
