/*
 * Renders a pack song's live loops and cuts them into a legacy-format pack. BuildFrom renders each
 * non-tombstoned loop, computes one shared gain, and hands Build a per-loop callback that applies
 * it. Build walks the groups in order and stamps each loop's two legacy ids. It rejects loops that
 * are not four bars, fail, come out empty, silent or with unequal channels. It gathers WavPack
 * assets plus a names file and optional images per folder, and LegacyPackWriter turns them into a
 * table of contents with a checksum. Problems are collected per loop rather than thrown, and
 * StampLegacyIds repeats just the id stamping.
 */
using System.Text;
using Selbevex.Audio;
using Selbevex.Audio.WavPack;
using Selbevex.Core;

namespace Selbevex.Legacy.Packs;

/// Loop Pack Builds ('Twin Packs'): a pack made here, minion by minion, rendered once and cut into
/// the legacy library's own file format through LegacyPackNaming, LegacyPackLibrary.ChannelTypeIdFor,
/// LegacyPackWriter and GuidBuilder.
public static class LegacyTwinBuild
{
    /// <summary>
    /// Feeds both GuidBuilder and the folder name, so changing it changes every derived id and
    /// path.
    /// </summary>
    public const int PackNumber = 1;

    /// Peak at or below which a render counts as silence.
    public const int SilenceFloor = 4;

    /// Legacy loops are exactly four bars.
    public const double LegacyBars = 4.0;

    /// Renders every live loop of the pack's song, then cuts the renders into a legacy pack.
    public static LegacyTwinResult BuildFrom(
        LoopPackManifest manifest, Song packSong,
        byte[] packImage = null, byte[] artistImage = null,
        IProgress<double>? progress = null, Action<Song>? rehydrate = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(packSong);

        var takes = new Dictionary<Guid, LoopTwinRender.Take>();
        var failures = new Dictionary<Guid, string>();
        var rendered = manifest.Loops.FindAll(l => !l.Tombstone);
        for (var i = 0; i < rendered.Count; i++)
        {
            var loop = rendered[i];
            // A failed render is remembered, not rethrown here, so one bad loop does not stop the
            // others from rendering.
            try { takes[loop.Id] = LoopTwinRender.Render(packSong, loop.ChannelId, loop.PatternId, rehydrate); }
            catch (Exception ex) { failures[loop.Id] = ex.Message; }
            // Progress counts only live loops, e.g. after the third of four renders it reports
            // 0.75.
            progress?.Report(rendered.Count == 0 ? 1.0 : (i + 1.0) / rendered.Count);
        }

        // One peak for every loop, so the twins share a level.
        var gain = LoopTwinRender.GainFor(takes.Values);
        // The callback rethrows a stored failure so Build's catch records it as "Would not
        // render". A loop with no take returns null and is reported as "Rendered to nothing".
        return Build(manifest, loop =>
        {
            if (failures.TryGetValue(loop.Id, out var failure)) throw new InvalidOperationException(failure);
            if (!takes.TryGetValue(loop.Id, out var take)) return null;
            // Gain is applied lazily, only for loops Build actually reaches.
            var (left, right) = LoopTwinRender.Finish(take, gain);
            return new TwinAudio { Left = left, Right = right };
        }, packImage, artistImage);
    }

    /// Cuts the given renders into the legacy pack's assets, table of contents and checksum.
    public static LegacyTwinResult Build(
        LoopPackManifest manifest, Func<LoopPackLoop, TwinAudio?> render,
        byte[]? packImage = null, byte[]? artistImage = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(render);

        // FileName is set before the product-id check so even an early-return result carries a
        // name.
        var result = new LegacyTwinResult { FileName = LegacyPackNaming.PackFileName(manifest.Name, manifest.LegacyProductId) };
        // Without a product id no ids can be derived, and the result returns with just this
        // problem and no Toc.
        if (manifest.LegacyProductId == Guid.Empty)
        {
            result.Problems.Add(new(manifest.Name, "This pack has no legacy product id, so its loops have no ids to derive."));
            return result;
        }

        var assets = new List<KeyValuePair<string, byte[]>>();
        var shortCode = LegacyPackNaming.ShortCode(manifest.Name);
        var built = 0;

        foreach (var group in Ordered(manifest))
        {
            var legacyType = LegacyPackNaming.LegacyTypeFor(group.Type);
            var typeId = LegacyPackLibrary.ChannelTypeIdFor(legacyType);
            var folder = LegacyPackNaming.TypeFolder(shortCode, legacyType)
                       + "/" + LegacyPackNaming.LoopPackFolder(PackNumber, group.Name, manifest.Author);

            // Loops join a group by case-insensitive Type match, so a loop whose Group matches no
            // group is never visited.
            var loops = manifest.Loops.FindAll(l => string.Equals(l.Group, group.Type, StringComparison.OrdinalIgnoreCase));
            // Sorting the FindAll copy by ordinal fixes the order of loopNames.txt without
            // reordering manifest.Loops.
            loops.Sort((a, b) => a.Ordinal.CompareTo(b.Ordinal));

            var names = new List<string>();
            foreach (var loop in loops)
            {
                if (loop.Tombstone) continue;
                // Ids are stamped on the manifest's own loop objects before any check, so loops
                // that fail to twin still get ids.
                loop.LegacyLoopId = GuidBuilder.Build(manifest.LegacyProductId, PackNumber, loop.Ordinal);
                loop.LegacyBetterLoopId = GuidBuilder.Build(manifest.LegacyProductId, PackNumber, loop.Ordinal, typeId);

                // The 0.001 tolerance lets 3.9995 bars pass while 3.99 is rejected.
                if (Math.Abs(loop.Bars - LegacyBars) > 0.001)
                {
                    result.Problems.Add(new(loop.Name, $"A legacy loop is {LegacyBars} bars; this one is {loop.Bars}, so it has no twin."));
                    continue;
                }

                TwinAudio? audio;
                try { audio = render(loop); }
                catch (Exception ex) { result.Problems.Add(new(loop.Name, $"Would not render: {ex.Message}")); continue; }

                // The empty check comes first so Peak and the channel comparison never see a null
                // or empty render.
                if (audio is null || audio.Left.Length == 0) { result.Problems.Add(new(loop.Name, "Rendered to nothing.")); continue; }
                if (Peak(audio) <= SilenceFloor)
                {
                    result.Problems.Add(new(loop.Name,
                        "Rendered to silence — if this pack's instruments are store modules, their graphs did not reach the render."));
                    continue;
                }
                if (audio.Right.Length != audio.Left.Length) { result.Problems.Add(new(loop.Name, "Rendered to mismatched channels.")); continue; }

                // Paths fold each loop's ordinal and name into its group's folder.
                var path = $"{folder}/{LegacyPackNaming.LoopFileName(loop.Ordinal, loop.Name)}";
                assets.Add(new(path, WavPackEncoder.Encode(audio.Left, audio.Right)));
                // Paths are keyed by the manifest loop id so callers can map each twin back to its
                // loop.
                result.Paths[loop.Id] = path;
                names.Add(loop.Name);
                built++;
            }

            // A folder whose loops all failed gets no names file and no images.
            if (names.Count > 0)
            {
                assets.Add(new($"{folder}/loopNames.txt", Encoding.UTF8.GetBytes(string.Join("\n", names))));
                if (packImage is { Length: > 0 }) assets.Add(new($"{folder}/packImage.png", packImage));
                if (artistImage is { Length: > 0 }) assets.Add(new($"{folder}/artist.png", artistImage));
            }
        }

        // With nothing built the pack writer is never called, so the result has problems but no
        // Toc.
        if (built == 0)
        {
            result.Problems.Add(new(manifest.Name, "Nothing in this pack could be twinned."));
            return result;
        }

        using var buffer = new MemoryStream();
        LegacyPackWriter.Write(buffer, assets);
        var toc = buffer.ToArray();
        // ChecksumFileName is FileName without its last four characters plus ".csm". The checksum
        // is taken over the written table of contents.
        var twin = new LegacyTwinResult
        {
            Toc = toc, FileName = result.FileName,
            ChecksumFileName = result.FileName[..^4] + ".csm",
            Checksum = LegacyPackNaming.ChecksumOf(toc),
        };
        // The first result only gathered problems and paths; they are copied onto the finished
        // result.
        twin.Problems.AddRange(result.Problems);
        foreach (var (id, path) in result.Paths) twin.Paths[id] = path;
        return twin;
    }

    /// Stamps every loop's two legacy ids from the manifest's product id and ordinals.
    public static void StampLegacyIds(LoopPackManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // Same guard as Build, but it returns silently with nothing stamped.
        if (manifest.LegacyProductId == Guid.Empty) return;

        foreach (var group in Ordered(manifest))
        {
            var typeId = LegacyPackLibrary.ChannelTypeIdFor(LegacyPackNaming.LegacyTypeFor(group.Type));
            // Unlike Build, this applies no sort and no bar check, so every live loop in the group
            // is stamped.
            foreach (var loop in manifest.Loops)
            {
                if (loop.Tombstone || !string.Equals(loop.Group, group.Type, StringComparison.OrdinalIgnoreCase)) continue;
                loop.LegacyLoopId = GuidBuilder.Build(manifest.LegacyProductId, PackNumber, loop.Ordinal);
                loop.LegacyBetterLoopId = GuidBuilder.Build(manifest.LegacyProductId, PackNumber, loop.Ordinal, typeId);
            }
        }
    }

    private static int Peak(TwinAudio audio)
    {
        // Peak is the largest absolute sample over both channels. For example, left {3, -7} and
        // right {5} give 7.
        var peak = 0;
        foreach (var s in audio.Left) peak = Math.Max(peak, Math.Abs((int)s));
        foreach (var s in audio.Right) peak = Math.Max(peak, Math.Abs((int)s));
        return peak;
    }

    private static List<LoopPackGroup> Ordered(LoopPackManifest manifest)
    {
        // Sorting a copy leaves manifest.Groups in its stored order.
        var groups = new List<LoopPackGroup>(manifest.Groups);
        // Ties on Order fall back to an ordinal Type comparison, so groups are always visited in
        // the same order.
        groups.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.CompareOrdinal(a.Type, b.Type));
        return groups;
    }
}
