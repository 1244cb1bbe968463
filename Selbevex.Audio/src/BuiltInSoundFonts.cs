using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Selbevex.Core;

namespace Selbevex.Audio;

/// <summary>
/// Sound fonts that ship with selbevex. A song that names one plays it from the
/// installed content pack, and the decoded font is shared by every device
/// that asks for it.
/// </summary>
public static class BuiltInSoundFonts
{
    /// <summary>
    /// The default selbevex sound font: a grand piano sampled from a Yamaha
    /// Disklavier Pro for the OLPC sound sample library and packaged as an SF2
    /// for the FreePats project.
    /// </summary>
    public static readonly Guid YdpGrandPianoId =
        Guid.Parse("50f2b000-1000-4000-8000-000000000001");

    /// <summary>
    /// The content pack that carries its audio.
    /// </summary>
    public static readonly Guid YdpGrandPackId =
        Guid.Parse("9f3c1d52-7a48-4b6e-9c21-0d5e8a7f4b30");

    public const string YdpGrandPianoKey = "ydp-grand";

    public const string YdpGrandPianoName = "YDP Grand Piano";

    /// <summary>The single download the piano arrives in — its samples travel together.</summary>
    public const string YdpGrandPackName = "YDP Grand Piano";

    public const string YdpGrandPianoAttribution =
        "Grand piano samples: Zenph Studios Yamaha Disklavier Pro multisamples, " +
        "recorded for the OLPC sound sample library (Dr. Jordan Ellery, Zenph Studios). " +
        "SoundFont by Sam Rivera (sam@soundfonts.example) for the FreePats project. " +
        "Licensed Creative Commons Attribution 3.0 — creativecommons.org/licenses/by/3.0. " +
        "Modified for embedding in selbevex studio: decay tails trimmed and samples " +
        "WavPack-hybrid compressed; all five velocity layers kept at 44.1 kHz.";

    /// <summary>
    /// Read without the lock on every fast path. Volatile makes a font published under Gate visible
    /// to those reads with its contents already written.
    /// </summary>
    static volatile SoundFontFile? _ydpGrand;

    static readonly object Gate = new();

    // Bumped by Forget() so a load that was already in flight cannot write back
    // over the entry the user just invalidated — the load finishes into a local.
    static int _generation;

    /// <summary>
    /// Every entry a sound browser offers, built-in first.
    /// </summary>
    public static List<SoundFontEntry> AllEntries() => new()
    {
        new SoundFontEntry
        {
            Id = YdpGrandPianoId,
            Name = YdpGrandPianoName,
            Attribution = YdpGrandPianoAttribution,
            BuiltInKey = YdpGrandPianoKey
        }
    };

    /// <summary>
    /// Decoded audio for the built-in with this id, or null when no such font
    /// exists or it is not installed.
    /// </summary>
    public static SoundFontFile? Resolve(Guid id)
    {
        if (id != YdpGrandPianoId) return null;

        var loaded = _ydpGrand;
        if (loaded != null) return loaded;

        // Captured before the decode. A Forget that lands mid-decode then shows up as a changed
        // count when the result is stored.
        var generation = Volatile.Read(ref _generation);

        // Decoded outside the lock, not inside it: holding the lock across a
        // multi-second decode would make other threads wait on work that had
        // nothing to do with them. Two threads may decode and one wins, which
        // costs a duplicate decode and nothing else.
        var decoded = LoadFromPack();
        // A missing or damaged pack is not cached, so every later call retries the load.
        if (decoded == null) return null;

        lock (Gate)
        {
            // Another thread published first. Its instance is returned and this decode is dropped,
            // so all callers share one font.
            if (_ydpGrand != null) return _ydpGrand;
            // Forget ran during the decode. The caller still gets audio, but the cache stays empty
            // so the next Resolve re-reads the installed copy.
            if (generation != _generation) return decoded;
            _ydpGrand = decoded;
            return decoded;
        }
    }

    /// <summary>
    /// The decoded font if it is already in memory, else null — never starts a
    /// load.
    /// </summary>
    public static SoundFontFile? TryGetLoaded(Guid id) =>
        id == YdpGrandPianoId ? _ydpGrand : null;

    /// <summary>
    /// Decode the built-in piano on the background load thread instead of
    /// inline at the first play that names it. Does nothing when the font is
    /// already in memory.
    /// </summary>
    public static void PreloadInBackground()
    {
        // This unlocked check only skips a needless request; Resolve repeats the check itself.
        if (_ydpGrand != null) return; // done by some other path — nothing to wait for
        // The job reports success only when Resolve produced a font.
        BackgroundLoads.Request(
            new BackgroundLoads.Key(Gate, YdpGrandPianoId, 0L),
            () => Resolve(YdpGrandPianoId) != null);
    }

    /// <summary>
    /// Whether any module anywhere in this song — on a channel, in a device
    /// chain or inside a module definition — names the built-in piano.
    /// </summary>
    public static bool NamedBy(Song song)
    {
        foreach (var channel in song.Channels)
        {
            if (AnyNames(channel.Modules) || AnyNames(channel.Chain)) return true;
        }
        foreach (var definition in song.ModuleDefinitions)
        {
            if (AnyNames(definition.Components) || AnyNames(definition.SubDevices)) return true;
        }
        return false;
    }

    /// <summary>
    /// Mutually recursive with the overload below. The walk keeps no visited set, so it relies on
    /// devices and components nesting as a tree.
    /// </summary>
    static bool AnyNames(List<ChainDevice> devices)
    {
        foreach (var device in devices)
        {
            if (AnyNames(device.Components) || AnyNames(device.SubDevices)) return true;
        }
        return false;
    }

    static bool AnyNames(List<ModuleInstance> components)
    {
        foreach (var component in components)
        {
            if (component.SoundFontId == YdpGrandPianoId || AnyNames(component.Chain)) return true;
        }
        return false;
    }

    /// <summary>
    /// Discards the decoded font so the next <see cref="Resolve"/> re-reads the
    /// installed copy.
    /// </summary>
    public static void Forget()
    {
        lock (Gate)
        {
            _ydpGrand = null;
            // Incremented under the same lock in which Resolve compares it, so a store and a
            // Forget cannot interleave.
            _generation++;
        }
    }

    public static bool IsYdpGrandInstalled
    {
        get
        {
            // A font already in memory counts as installed, whatever the pack's state now.
            if (_ydpGrand != null) return true;
            // A probe answers without reading the pack. The loader fallback reads the whole
            // payload just to test that it is non-empty.
            var probe = ContentModules.InstalledProbe;
            if (probe != null) return probe(YdpGrandPackId, YdpGrandPianoId);
            return ContentModules.InstalledLoader?.Invoke(YdpGrandPackId, YdpGrandPianoId) is { Length: > 0 };
        }
    }

    static SoundFontFile? LoadFromPack()
    {
        // With no loader registered, the font reads as not installed.
        var load = ContentModules.InstalledLoader;
        if (load == null)
            return null;
        // Only InvalidDataException is absorbed here. Any other exception from the loader, decoder
        // or parser propagates out of Resolve.
        try
        {
            var bytes = load(YdpGrandPackId, YdpGrandPianoId);
            if (bytes == null || bytes.Length == 0) return null;

            // Counted only once real bytes are in hand, so an absent pack adds nothing to the
            // count.
            BackgroundLoads.CountHeavyLoad();
            // An EZSF container is unwrapped to SF2 first. Any other payload goes to the SF2
            // parser as is.
            var sf2 = EzsfContainer.IsEzsf(bytes) ? EzsfContainer.DecodeToSf2(bytes) : bytes;
            return SoundFontFile.Parse(sf2);
        }
        catch (InvalidDataException)
        {
            // The installed copy is damaged — treat as not installed.
            return null;
        }
    }
}
