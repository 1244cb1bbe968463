using MeltySynth;

namespace Selbevex.Audio;

/// <summary>
/// Runtime state of one <c>gen.soundfont</c> voice (see <see cref="SoundFontModule"/>): a synthesiser
/// over the voice's font that strikes the nearest key at each trigger, bends it to the exact pitch
/// plus tune, releases it when the gate closes and tilts the result darker or brighter by tone.
/// </summary>
internal sealed class SoundFontState
{
    /// <summary>The pitch-bend range the synthesiser is set to, in semitones: room for ±24 of tune and a glide's fraction.</summary>
    private const int BendRange = 48;
    private const float ToneCornerHz = 800f;
    private readonly int _sampleRate;
    private readonly float _corner;
    private SoundFontFile? _font;
    private Synthesizer? _synth;
    private int _key = -1, _preset = -1, _bend = -1;
    private float _lastTrigger, _lowL, _lowR;
    private bool _lastGate;

    public SoundFontState(int sampleRate)
    {
        _sampleRate = sampleRate;
        _corner = 1f - MathF.Exp(-2f * MathF.PI * ToneCornerHz / sampleRate);
    }

    public void Reset()
    {
        _synth?.Reset();
        _key = _preset = _bend = -1;
        _lastTrigger = _lowL = _lowR = 0f;
        _lastGate = false;
    }

    /// <param name="font">The font to play, or null while none is loaded (the voice is silent).</param>
    public void Render(SoundFontFile? font, float pitch, bool gate, float trigger, float velocity, float tone, float tune, int preset,
        int n, float[] outL, float[] outR)
    {
        if (!ReferenceEquals(font, _font))
        {
            _font = font;
            _synth = font is null ? null : new Synthesizer(font.Font, new SynthesizerSettings(_sampleRate) { EnableReverbAndChorus = false });
            _key = _preset = _bend = -1;
            if (_synth is not null) Rpn(_synth, 0, BendRange);
        }
        var synth = _synth;
        var struck = trigger >= 0.5f && _lastTrigger < 0.5f || gate && !_lastGate;
        _lastTrigger = trigger;
        _lastGate = gate;
        if (synth is null)
        {
            Array.Clear(outL, 0, n);
            Array.Clear(outR, 0, n);
            return;
        }
        if (struck)
        {
            if (_key >= 0) synth.NoteOff(0, _key);
            if (preset != _preset) synth.ProcessMidiMessage(0, 0xC0, _preset = Math.Clamp(preset, 0, 127), 0);
            _key = Math.Clamp((int)MathF.Round(pitch), 0, 127);
            synth.NoteOn(0, _key, Math.Clamp((int)MathF.Round(velocity * 127f), 1, 127));
        }
        else if (!gate && _key >= 0)
        {
            synth.NoteOff(0, _key);
            _key = -1;
        }
        if (_key >= 0)
        {
            var bend = Math.Clamp((int)MathF.Round(8192f + (pitch - _key + tune) / BendRange * 8192f), 0, 16383);
            if (bend != _bend) synth.ProcessMidiMessage(0, 0xE0, (_bend = bend) & 0x7F, bend >> 7);
        }
        synth.Render(outL.AsSpan(0, n), outR.AsSpan(0, n));
        // Tone 0.5 leaves the sound as it is; below it the part over the corner is taken away, above it added again.
        var tilt = Math.Clamp(tone, 0f, 1f) * 2f;
        for (var i = 0; i < n; i++)
        {
            _lowL += (outL[i] - _lowL) * _corner;
            _lowR += (outR[i] - _lowR) * _corner;
            outL[i] = _lowL + (outL[i] - _lowL) * tilt;
            outR[i] = _lowR + (outR[i] - _lowR) * tilt;
        }
    }

    /// <summary>Sets a registered parameter's coarse value (RPN 0 is the pitch-bend range in semitones).</summary>
    private static void Rpn(Synthesizer synth, int parameter, int value)
    {
        synth.ProcessMidiMessage(0, 0xB0, 101, 0);
        synth.ProcessMidiMessage(0, 0xB0, 100, parameter);
        synth.ProcessMidiMessage(0, 0xB0, 6, value);
    }
}
