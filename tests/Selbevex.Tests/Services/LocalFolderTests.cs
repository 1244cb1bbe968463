/*
 * Tests the local-folder wave source over a temporary tree. The folders setting names the roots,
 * and browsing stays inside them. Search matches file names regardless of case and pages its
 * results. Decoding returns the sample rate, the frames and an acid chunk's tempo. The service is
 * given a ServiceEnvironment whose settings read from a plain dictionary and connected before any
 * query.
 */
using Selbevex.Services;
using Selbevex.Services.Providers.LocalFolder;

namespace Selbevex.Tests.Services;

public class LocalFolderTests
{
    /// <summary>A mono 16-bit WAV of the given frames, with an acid chunk when a tempo is given.</summary>
    internal static byte[] Wav(int frames, float? acidBpm = null)
    {
        var w = new BinaryWriter(new MemoryStream());
        // The RIFF size is written as 0 and patched once the length is known. The format is PCM
        // mono at 44100 Hz, with byte rate 88200 = 44100 × 2 and block align 2.
        w.Write("RIFF"u8); w.Write(0); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(88200); w.Write((short)2); w.Write((short)16);
        // The acid payload is 24 bytes: two ints, a float, an int, two shorts, and the tempo as
        // the last float.
        if (acidBpm is { } bpm) { w.Write("acid"u8); w.Write(24); w.Write(0); w.Write(0); w.Write(0f); w.Write(8); w.Write((short)4); w.Write((short)4); w.Write(bpm); }
        // The data chunk holds frames × 2 zero bytes of silence.
        w.Write("data"u8); w.Write(frames * 2); w.Write(new byte[frames * 2]);
        // The RIFF size is the total length minus 8; for example, Wav(100) is 12 + 24 + 208 = 244
        // bytes, so the size is 236.
        w.Seek(4, SeekOrigin.Begin); w.Write((int)w.BaseStream.Length - 8);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    [Fact]
    public async Task Local_folders_browse_their_roots_refuse_other_paths_search_names_and_decode_with_tempo()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var (loops, hits) = (Path.Combine(dir, "Loops"), Path.Combine(dir, "Hits"));
        var drums = Directory.CreateDirectory(Path.Combine(loops, "Drums")).FullName;
        Directory.CreateDirectory(hits);
        Directory.CreateDirectory(Path.Combine(dir, "Loops2"));
        // The tempo and key are carried only in this file's name, and the kick carries its tempo
        // only in the acid chunk.
        File.WriteAllBytes(Path.Combine(drums, "funk_break_95bpm_Am_01.wav"), Wav(100));
        File.WriteAllBytes(Path.Combine(hits, "kick.wav"), Wav(441, acidBpm: 128));
        File.WriteAllText(Path.Combine(loops, "readme.txt"), "");
        // Roots are separated by a newline or a semicolon, and the last root does not exist.
        var settings = new Dictionary<string, string> { ["folders"] = loops + "\n" + hits + ";" + Path.Combine(dir, "gone") };
        var service = new LocalFolderService();
        service.Initialize(new ServiceEnvironment(new HttpClient(), new MemorySecretStore(), (_, key) => settings.GetValueOrDefault(key), (_, key, value) => settings[key] = value,
            dir, "machine", "os"));
        await service.ConnectAsync();
        Assert.Equal(ServiceConnectionState.Connected, service.State);

        var top = await service.BrowseAsync(new WaveQuery());
        // The root that does not exist is not listed.
        Assert.Equal(["Loops", "Hits"], top.Nodes.Select(n => n.Name));
        var inLoops = await service.BrowseAsync(new WaveQuery { NodeId = loops });
        // Node Ids are full paths, and readme.txt is not counted as an item.
        Assert.Equal((drums, 0), (inLoops.Nodes.Single().Id, inLoops.Items.Count));
        var inDrums = await service.BrowseAsync(new WaveQuery { NodeId = drums });
        // The tempo 95 and key Am are read from the file name.
        Assert.Equal((95f, "Am"), (inDrums.Items.Single().Bpm, inDrums.Items.Single().Key));
        // The parent folder, a ".." path out of Loops and the sibling Loops2, whose name begins
        // with "Loops", all return the shared Empty result.
        foreach (var outside in new[] { dir, Path.Combine(loops, ".."), Path.Combine(dir, "Loops2") })
            Assert.Same(WaveResults.Empty, await service.BrowseAsync(new WaveQuery { NodeId = outside }));

        // The upper-case text still matches the lower-case file name.
        var found = await service.SearchAsync(new WaveQuery { Text = "BREAK", Take = 10 });
        Assert.Equal("funk_break_95bpm_Am_01", found.Items.Single().Name);
        var paged = await service.SearchAsync(new WaveQuery { Text = ".wav", Skip = 1, Take = 1 });
        // ".wav" matches both files, so TotalCount is 2 while Skip 1 leaves one item.
        Assert.Equal((1, 2), (paged.Items.Count, paged.TotalCount));

        var kick = (await service.SearchAsync(new WaveQuery { Text = "kick", Take = 1 })).Items.Single();
        var audio = await service.GetAudioAsync(kick);
        // The mono file comes back with 441 frames in both channels, and 128 from its acid chunk.
        Assert.Equal((44100, 441, 441, 128.0), (audio.SampleRate, audio.Left.Length, audio.Right.Length, audio.Acid.Value.Bpm));
        File.Delete(Path.Combine(hits, "kick.wav"));
        // Once the file is gone, the fetch returns null and sets LastError instead of throwing.
        Assert.Null(await service.GetAudioAsync(kick));
        Assert.Equal("That file is no longer there.", service.LastError);
    }
}
