using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Selbevex.Audio;
using Selbevex.Services;
using Selbevex.StandIn;

namespace Selbevex.Tests.Providers;

/// <summary>
/// The stand-in on a free loopback port over temporary audio and drive folders, recording the
/// requests it answers, and a registry whose environment sends every service request there
/// (proxyBase), holding provider plug-ins loaded from services/ beside the tests.
/// </summary>
sealed class StandInHost : IDisposable
{
    public readonly string Audio = Directory.CreateTempSubdirectory("selbevex-audio").FullName;
    public readonly string Drive = Directory.CreateTempSubdirectory("selbevex-drive").FullName;
    public readonly StandInServer Server = new();
    public readonly ConcurrentQueue<StandInRequest> Requests = new();
    public readonly ConcurrentDictionary<string, string> Settings = new();
    public readonly ServiceEnvironment Environment;
    public readonly ServiceRegistry Registry;
    public readonly HttpClient Browser = new();

    public StandInHost()
    {
        var audio = new AudioFolder(Audio);
        Add(FreesoundRoutes.ServiceId, new FreesoundRoutes(audio).AnswerAsync);
        Add(OpenverseRoutes.ServiceId, new OpenverseRoutes(audio).AnswerAsync);
        Add(InternetArchiveRoutes.ServiceId, new InternetArchiveRoutes(audio).AnswerAsync);
        Add(GoogleDriveRoutes.ServiceId, new GoogleDriveRoutes(Drive).AnswerAsync);
        Server.Start();
        Environment = new ServiceEnvironment(new HttpClient(), new MemorySecretStore(),
            (id, key) => Settings.GetValueOrDefault(id + "/" + key), (id, key, value) => Settings[id + "/" + key] = value,
            Directory.CreateTempSubdirectory("selbevex-cache").FullName, "machine", "os", proxyBase: Server.ProxyBase);
        Registry = new ServiceRegistry(Environment, _ => true, (_, _) => { });
    }

    void Add(string serviceId, Func<StandInRequest, Task<StandInResponse>> routes) =>
        Server.Add(serviceId, request => { Requests.Enqueue(request); return routes(request); });

    /// <summary>The provider types, from the plug-in files in services/ (loaded once per process).</summary>
    static readonly Lazy<Type[]> Plugins = new(() =>
    {
        ServicePluginLoader.Discover([Path.Combine(AppContext.BaseDirectory, ServicePluginLoader.FolderName)]);
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetName().Name.StartsWith("Selbevex.Services.Providers.") && a.Location.Contains(ServicePluginLoader.FolderName))
            .SelectMany(a => a.GetExportedTypes())
            .Where(t => typeof(IMuzeService).IsAssignableFrom(t))
            .ToArray();
    });

    /// <summary>A fresh provider plug-in, registered and enabled.</summary>
    public IMuzeService Register(string serviceId)
    {
        var service = Plugins.Value.Select(t => (IMuzeService)Activator.CreateInstance(t)).Single(s => s.Id == serviceId);
        Registry.Register(service);
        return service;
    }

    public static readonly short[] Left = Enumerable.Range(0, 2000).Select(i => (short)(12000 * Math.Sin(i * 0.05))).ToArray();
    public static readonly short[] Right = Left.Select(s => (short)(-s)).ToArray();

    /// <summary>A 16-bit stereo WAV of the test tone at 44.1 kHz.</summary>
    public static byte[] Wav()
    {
        const int rate = 44100;
        var w = new BinaryWriter(new MemoryStream());
        w.Write("RIFF"u8); w.Write(36 + Left.Length * 4); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)2); w.Write(rate); w.Write(rate * 4); w.Write((short)4); w.Write((short)16);
        w.Write("data"u8); w.Write(Left.Length * 4);
        for (var i = 0; i < Left.Length; i++) { w.Write(Left[i]); w.Write(Right[i]); }
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    /// <summary>The test tone as a 48 kHz FLAC.</summary>
    public static byte[] Flac() => FlacEncoder.EncodeStereo16(Left, Right, 48000);

    /// <summary>Writes a file under the audio folder ('/' between folders).</summary>
    public void Sound(string path, byte[] bytes)
    {
        var full = Path.Combine(Audio, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full));
        File.WriteAllBytes(full, bytes);
    }

    /// <summary>Google Drive signed in as the host does it: the browser opens the consent page,
    /// follows it back to the loopback redirect, and the dialog polls.</summary>
    public async Task<SignInStatus> SignInDriveAsync(IMuzeService drive)
    {
        Settings["google-drive/clientId"] = "client";
        Settings["google-drive/clientSecret"] = "secret";
        await Registry.ReconnectAsync(drive.Id);
        var session = await drive.Authenticator.BeginSignInAsync();
        using var _ = session.Resources;
        var page = await Browser.GetStringAsync(Environment.ResolveUrl(drive.Id, session.VerificationUrl));
        await Browser.GetStringAsync(System.Net.WebUtility.HtmlDecode(Regex.Match(page, "url=([^\"]+)").Groups[1].Value));
        for (var tries = 0; ; tries++)
        {
            var status = await drive.Authenticator.PollAsync(session);
            if (!status.IsPending || tries == 50) return status;
            await Task.Delay(100);
        }
    }

    public void Dispose() => Server.Dispose();
}
