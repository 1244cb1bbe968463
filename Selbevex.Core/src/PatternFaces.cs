namespace Selbevex.Core;

/// <summary>
/// Where a pattern is homed among the song's channels, and the derived key a channel's own
/// view (face) of a shared pattern rides.
/// </summary>
/// <remarks>
/// The earliest instance, in song order, is a pattern's home (<see cref="HomeChannel"/>).
/// </remarks>
public static class PatternFaces
{
    /// <summary>The face's home — the earliest channel instance, in song order — or null.</summary>
    public static Channel? HomeChannel(IReadOnlyList<Channel>? channels, Guid patternId)
    {
        // The first match in list order wins, so reordering channels can move a pattern's home and
        // change which keys its renders use.
        if (channels is null) return null;
        foreach (Channel channel in channels)
            foreach (LoopClip clip in channel.Clips)
                if (clip.PatternId == patternId) return channel;
        return null;
    }

    /// <summary>True when the channel is the face's home. A face nothing hosts reads as its
    /// own home.</summary>
    public static bool IsHome(IReadOnlyList<Channel>? channels, Guid patternId, Channel channel)
    {
        Channel? home = HomeChannel(channels, patternId);
        // When nothing hosts the pattern, any channel counts as its home, so its tail keys on the
        // plain pattern id.
        return home is null || home.Id == channel.Id;
    }

    /// <summary>Every placed pattern's home — earliest instance in song order — keyed by
    /// pattern id.</summary>
    public static Dictionary<Guid, Guid> Homes(IReadOnlyList<Channel>? channels)
    {
        var homes = new Dictionary<Guid, Guid>();
        if (channels is null) return homes;
        foreach (Channel channel in channels)
            foreach (LoopClip clip in channel.Clips)
                if (clip.PatternId is { } id)
                    homes.TryAdd(id, channel.Id);
        return homes;
    }

    /// <summary>
    /// The key a pattern's render tail rides: the pattern id when the caller plays the
    /// pattern's home (or the pattern has no home), a derived face key when another channel
    /// plays it.
    /// </summary>
    public static Guid TailKey(Guid patternId, Guid channelId, Guid? homeChannelId) =>
        homeChannelId is { } home && home != channelId ? ChannelFaceId(patternId, channelId) : patternId;

    /// <summary>Hosted-path overload (channel viewers).</summary>
    public static Guid TailKey(IReadOnlyList<Channel>? channels, Guid patternId, Channel channel) =>
        TailKey(patternId, channel.Id, HomeChannel(channels, patternId)?.Id);

    /// <summary>
    /// The synthetic pattern id of a (pattern, channel) face pair: the face id with its last
    /// eight bytes XORed with the channel id's.
    /// </summary>
    public static Guid ChannelFaceId(Guid faceId, Guid channelId)
    {
        Span<byte> a = stackalloc byte[16];
        Span<byte> b = stackalloc byte[16];
        // new Guid(span) reads the same byte layout that TryWriteBytes writes, so the untouched
        // first eight bytes come back as the pattern's own.
        faceId.TryWriteBytes(a);
        channelId.TryWriteBytes(b);
        // XOR is its own inverse: applying the same channel id again restores the original id.
        for (int i = 8; i < 16; i++) a[i] ^= b[i];
        return new Guid(a);
    }
}
