namespace Selbevex.Audio;

/// <summary>
/// The sample editor's operations on a range [a, b) of frames. Each returns new audio and leaves
/// its input as it was; mono audio stays mono.
/// </summary>
public static class SampleEditOps
{
    /// <summary>The range put in order and inside the audio.</summary>
    public static (long Start, long End) Clamp(SampleAudio audio, long start, long end)
    {
        if (end < start) (start, end) = (end, start);
        return (Math.Clamp(start, 0, audio.Frames), Math.Clamp(end, 0, audio.Frames));
    }

    public static SampleAudio Delete(SampleAudio audio, long a, long b) => Replace(audio, a, b, null);

    /// <summary>The range replaced by <paramref name="insert"/> (nothing when null); the audio's length changes by the difference.</summary>
    public static SampleAudio Replace(SampleAudio audio, long a, long b, SampleAudio? insert) =>
        Map(audio, channel => [.. channel[..(int)a], .. insert is null ? [] : (channel == audio.Left ? insert.Left : insert.Right), .. channel[(int)b..]]);

    /// <summary>
    /// <paramref name="pasted"/> written over the range from its start, once or (with <paramref name="repeat"/>)
    /// again and again until the range is full; the length stays.
    /// </summary>
    public static SampleAudio PasteOver(SampleAudio audio, long a, long b, SampleAudio pasted, bool repeat) =>
        Map(audio, channel =>
        {
            var source = channel == audio.Left ? pasted.Left : pasted.Right;
            var result = (short[])channel.Clone();
            for (long i = a; i < b && source.Length > 0; i++)
            {
                if (!repeat && i - a >= source.Length) break;
                result[i] = source[(i - a) % source.Length];
            }
            return result;
        });

    public static SampleAudio Crop(SampleAudio audio, long a, long b) => Map(audio, channel => channel[(int)a..(int)b]);

    public static SampleAudio Reverse(SampleAudio audio, long a, long b) =>
        Map(audio, channel =>
        {
            var result = (short[])channel.Clone();
            Array.Reverse(result, (int)a, (int)(b - a));
            return result;
        });

    public static SampleAudio Gain(SampleAudio audio, long a, long b, double gainDb) =>
        Scale(audio, a, b, _ => Math.Pow(10.0, gainDb / 20.0));

    /// <summary>The range scaled so its loudest sample reaches full scale; silence stays silent.</summary>
    public static SampleAudio Normalize(SampleAudio audio, long a, long b)
    {
        int peak = 0;
        for (long i = a; i < b; i++) peak = Math.Max(peak, Math.Max(Math.Abs((int)audio.Left[i]), Math.Abs((int)audio.Right[i])));
        return peak == 0 ? audio : Scale(audio, a, b, _ => short.MaxValue / (double)peak);
    }

    /// <summary>A straight rise from silence at the range's start to full level at its end.</summary>
    public static SampleAudio FadeIn(SampleAudio audio, long a, long b) => Scale(audio, a, b, i => (double)(i - a) / (b - a));

    /// <summary>A straight fall from full level at the range's start to silence at its end.</summary>
    public static SampleAudio FadeOut(SampleAudio audio, long a, long b) => Scale(audio, a, b, i => (double)(b - 1 - i) / (b - a));

    public static SampleAudio Silence(SampleAudio audio, long a, long b) => Scale(audio, a, b, _ => 0.0);

    private static SampleAudio Scale(SampleAudio audio, long a, long b, Func<long, double> gainAt) =>
        Map(audio, channel =>
        {
            var result = (short[])channel.Clone();
            for (long i = a; i < b; i++)
                result[i] = (short)Math.Clamp(Math.Round(channel[i] * gainAt(i)), short.MinValue, short.MaxValue);
            return result;
        });

    private static SampleAudio Map(SampleAudio audio, Func<short[], short[]> edit)
    {
        var left = edit(audio.Left);
        return new SampleAudio(left, audio.IsMono ? null : edit(audio.Right), audio.SampleRate);
    }
}
