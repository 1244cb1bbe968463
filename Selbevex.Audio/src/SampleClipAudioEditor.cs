using Selbevex.Audio.WavPack;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Turns a sample-clip audio edit (crop, delete, paste, …) into a concrete
/// <see cref="EditSampleAudioEdit"/>. Pure: the caller applies the result. The edited audio
/// becomes a new pool entry; the clip re-points at it and keeps its cues, mapped across the edit.
/// </summary>
public static class SampleClipAudioEditor
{
    public const double ZeroCrossingRadiusMs = 5.0;

    /// <summary>
    /// The edit for one operation, or null when there is nothing to do (an empty range, a paste
    /// with nothing copied, a zero-gain change). <paramref name="gainDb"/> only matters for
    /// <see cref="SampleEditOp.Gain"/>. <paramref name="clipboard"/> is what the paste operations
    /// insert; <paramref name="entryName"/> is the name the edited copy's name is based on.
    /// </summary>
    public static EditSampleAudioEdit? Build(
        Song song,
        Guid channelId,
        LoopClip clip,
        SampleAudio source,
        SampleEditOp op,
        long start,
        long end,
        double gainDb = 0.0,
        SampleAudio? clipboard = null,
        string? entryName = null)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(clip);
        ArgumentNullException.ThrowIfNull(source);
        SampleClipSource mem = clip.Sample ?? throw new ArgumentException("not a sample clip", nameof(clip));
        (long a, long b) = SampleEditOps.Clamp(source, start, end);
        bool hasRange = b > a;
        // Only Paste tolerates an empty range: with a == b it inserts at that point instead of
        // replacing anything.
        if (op != SampleEditOp.Paste && !hasRange)
        {
            return null;
        }
        SampleAudio? newAudio;
        List<SampleSplice> splices = [];
        // Cues come from the shared source of the clip's links, so every linked clip sees the same
        // mapped cues.
        SampleClipSource cues = SampleClipLinks.SharedOf(mem);
        switch (op)
        {
            case SampleEditOp.Delete:
                newAudio = SampleEditOps.Delete(source, a, b);
                // The removed range [a,b) becomes zero frames; cues inside it are mapped by
                // SampleEditMapping across the splice.
                splices.Add(new SampleSplice(a, b, 0));
                break;
            case SampleEditOp.Paste:
                if (clipboard is null || clipboard.Frames == 0)
                {
                    return null;
                }
                // The clipboard is brought to the source's rate first so pasted length and pitch
                // are measured in source frames.
                SampleAudio pasted = ToRate(clipboard, source.SampleRate);
                newAudio = SampleEditOps.Replace(source, a, b, pasted);
                // The selection is replaced by the resampled clipboard, so cues after it shift by
                // pasted.Frames minus (b - a).
                splices.Add(new SampleSplice(a, b, pasted.Frames));
                break;
            case SampleEditOp.PasteOver:
            case SampleEditOp.PasteOverRepeating:
                if (clipboard is null || clipboard.Frames == 0)
                {
                    return null;
                }
                SampleAudio overPasted = ToRate(clipboard, source.SampleRate);
                newAudio = SampleEditOps.PasteOver(
                    source,
                    a,
                    b,
                    overPasted,
                    repeat: op == SampleEditOp.PasteOverRepeating);
                // Paste-over adds no splices, so cues map as if the length were unchanged.
                break;
            case SampleEditOp.Crop:
                newAudio = SampleEditOps.Crop(source, a, b);
                // The tail splice is added before the head one, so the head splice's coordinates
                // are unaffected when the mapper processes them in order.
                splices.Add(new SampleSplice(b, source.Frames, 0));
                splices.Add(new SampleSplice(0, a, 0));
                break;
            case SampleEditOp.Reverse:
                newAudio = SampleEditOps.Reverse(source, a, b);
                // Reverse keeps the length, so cues are mirrored within [a,b) instead of spliced.
                cues = SampleEditMapping.MirrorCues(cues, a, b);
                break;
            case SampleEditOp.Gain:
                if (gainDb == 0.0)
                {
                    return null;
                }
                newAudio = SampleEditOps.Gain(source, a, b, gainDb);
                break;
            case SampleEditOp.Normalize:
                newAudio = SampleEditOps.Normalize(source, a, b);
                break;
            case SampleEditOp.FadeIn:
                newAudio = SampleEditOps.FadeIn(source, a, b);
                break;
            case SampleEditOp.FadeOut:
                newAudio = SampleEditOps.FadeOut(source, a, b);
                break;
            case SampleEditOp.Silence:
                newAudio = SampleEditOps.Silence(source, a, b);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(op));
        }
        // Deleting or cropping can leave no frames; such an edit produces nothing rather than an
        // empty pool entry.
        if (newAudio.Frames == 0)
        {
            return null;   // edited away to nothing
        }
        SampleClipSource mappedCues = splices.Count > 0
            ? SampleEditMapping.Apply(
                cues,
                source.Frames,
                newAudio.Frames,
                splices)
            : cues;
        WaveBankEntry entry = new()
        {
            Name = EditedName(entryName),
            SampleRate = newAudio.SampleRate,
            PcmWv = Encode(newAudio),
        };
        return new EditSampleAudioEdit(channelId, clip.Id, entry, mappedCues, DescriptionOf(op));
    }

    /// <summary>The edit's human-readable description.</summary>
    public static string DescriptionOf(SampleEditOp op) => op switch
    {
        SampleEditOp.Delete => "delete audio",
        SampleEditOp.Paste => "paste audio",
        SampleEditOp.Reverse => "reverse audio",
        SampleEditOp.Gain => "change audio gain",
        SampleEditOp.Normalize => "normalise audio",
        SampleEditOp.FadeIn => "fade audio in",
        SampleEditOp.FadeOut => "fade audio out",
        SampleEditOp.Silence => "silence audio",
        SampleEditOp.Crop => "trim audio to selection",
        SampleEditOp.PasteOver => "paste over audio",
        SampleEditOp.PasteOverRepeating => "paste over audio, repeating",
        _ => "edit audio",
    };

    /// <summary>The name an edited copy is added to the pool under. A name already carrying the
    /// marker is kept as-is rather than accumulating repeats on every further edit.</summary>
    public static string EditedName(string? name)
    {
        string trimmed = string.IsNullOrWhiteSpace(name) ? "Sample" : name.Trim();
        // The marker check is ordinal, so only this exact suffix counts.
        return trimmed.EndsWith(" (edited)", StringComparison.Ordinal) ? trimmed : trimmed + " (edited)";
    }

    public static byte[] Encode(SampleAudio audio)
    {
        ArgumentNullException.ThrowIfNull(audio);
        // Mono audio is encoded as one channel by passing no right buffer.
        return WavPackEncoder.Encode(audio.Left, audio.IsMono ? null : audio.Right, audio.SampleRate);
    }

    /// <summary>
    /// The audio at the given rate, resampled (sinc) when rates differ; the same instance back
    /// when they already match.
    /// </summary>
    public static SampleAudio ToRate(SampleAudio audio, int sampleRate)
    {
        // A non-positive target rate returns the input unchanged rather than dividing by zero.
        if (audio.SampleRate == sampleRate || sampleRate <= 0)
        {
            return audio;
        }
        double ratio = (double)audio.SampleRate / sampleRate;
        // Output length scales by the rate ratio, with at least one frame: 44100 frames at 44.1
        // kHz to 48 kHz give 48000.
        long frames = Math.Max(1, (long)Math.Round(audio.Frames / ratio));
        short[] left = new short[frames];
        short[] right = new short[frames];
        PcmSource sampleLeft = new(audio.Left);
        PcmSource sampleRight = new(audio.Right);
        for (long i = 0; i < frames; i++)
        {
            double position = i * ratio;
            left[i] = ToShort(Resampler.Sinc.Read<PcmSource>(in sampleLeft, position, ratio));
            right[i] = ToShort(Resampler.Sinc.Read<PcmSource>(in sampleRight, position, ratio));
        }
        return new SampleAudio(left, right, sampleRate);
    }

    private static short ToShort(float value)
    {
        // Samples are scaled by 32768 and clamped, so +1.0 saturates at 32767 instead of wrapping
        // to -32768.
        return (short)Math.Clamp(Math.Round(value * 32768.0), short.MinValue, short.MaxValue);
    }
}
