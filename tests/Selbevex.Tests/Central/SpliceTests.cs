/*
 * Tests the Splice provider. One part is the folder rescan, reached through its authenticator,
 * which indexes WAV files under a folder chosen in settings. The other is the VST audio stream,
 * which either plays or says why it cannot. Settings live in a dictionary that the service reads
 * and writes through the ServiceEnvironment lambdas, so the test changes the folder between
 * rescans by editing that dictionary.
 */
using Selbevex.Services;
using Selbevex.Services.Providers.Splice;
using Selbevex.Tests.Services;

namespace Selbevex.Tests.Central;

public class SpliceTests
{
    [Fact]
    public async Task A_rescan_finds_the_samples_in_the_splice_folder()
    {
        var folder = Directory.CreateTempSubdirectory("splice").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "Drum Pack"));
        File.WriteAllBytes(Path.Combine(folder, "Drum Pack", "kick_120bpm.wav"), LocalFolderTests.Wav(441));
        File.WriteAllText(Path.Combine(folder, "Drum Pack", "readme.txt"), "not a sample");
        // The dictionary is keyed by service id and setting key. The getter and setter lambdas
        // below are the service's only view of it.
        var settings = new Dictionary<(string, string), string>();
        var splice = new SpliceService();
        splice.Initialize(new ServiceEnvironment(new HttpClient(), new MemorySecretStore(), (id, key) => settings.GetValueOrDefault((id, key), ""),
            (id, key, value) => settings[(id, key)] = value, Directory.CreateTempSubdirectory().FullName, "machine", "os"));
        var rescan = splice.Authenticator;
        // With no folder set yet, the rescan reports a reason it is blocked.
        Assert.NotNull(rescan.BlockedReason);

        settings[("splice", "folder")] = Path.Combine(folder, "missing");
        Assert.Contains("isn't there", (await rescan.PollAsync(await rescan.BeginSignInAsync())).Message);
        settings[("splice", "folder")] = folder;
        var status = await rescan.PollAsync(await rescan.BeginSignInAsync());

        // Only the WAV is counted: readme.txt is skipped by the scan, and GetAudioAsync on it
        // returns null.
        Assert.Equal("1 samples", status.Account?.Details[0]);
        // The query is in upper case yet finds kick_120bpm, so matching ignores case.
        var item = Assert.Single((await splice.SearchAsync(new WaveQuery { Text = "KICK", Take = 10 })).Items);
        Assert.Equal(("kick_120bpm", "Drum Pack"), (item.Name, item.Collection));
        Assert.Equal(441, (await splice.GetAudioAsync(item)).Left.Length);
        Assert.Null(await splice.GetAudioAsync(new WaveItem { Id = Path.Combine(folder, "Drum Pack", "readme.txt") }));
    }

    [Fact]
    public async Task The_audio_stream_plays_the_plugin_or_says_why_it_cannot()
    {
        // Both outcomes pass. Either the stream starts and must reach a nonzero peak within five
        // seconds, or it fails with a reason starting "no audio device (", so the test holds with
        // or without audio hardware.
        if (SpliceVstAudioStream.Start(new Vst3Plugin(), 48000, 512, out var failure))
        {
            await CentralHost.Until(() => SpliceVstAudioStream.LastPeak > 0);
            SpliceVstAudioStream.Stop();
            Assert.False(SpliceVstAudioStream.Running);
        }
        else Assert.StartsWith("no audio device (", failure);
    }
}
