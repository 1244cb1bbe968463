using System.Text.Json;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// A checksum of everything a channel's rendered bars depend on: the channel itself (chain,
/// parameters, wires, clips, lanes), the patterns its clips play, the song's module definitions
/// and its timing. Equal hashes mean a buffered bar is still good.
/// </summary>
public static class ChannelContentHash
{
    public static long Compute(Song song, Channel channel)
    {
        ArgumentNullException.ThrowIfNull(song);
        ArgumentNullException.ThrowIfNull(channel);
        var hash = DeterministicHash.Create();
        hash.AddBytes(JsonSerializer.SerializeToUtf8Bytes(channel));
        foreach (var clip in channel.Clips)
            if (clip.PatternId is { } id && song.Patterns.Find(p => p.Id == id) is { } pattern)
                hash.AddBytes(JsonSerializer.SerializeToUtf8Bytes(pattern));
        hash.AddBytes(JsonSerializer.SerializeToUtf8Bytes(song.ModuleDefinitions));
        hash.Add(song.Bpm);
        hash.Add(song.BeatsPerBar);
        hash.Add(song.BeatUnit);
        return hash.ToHash();
    }
}
