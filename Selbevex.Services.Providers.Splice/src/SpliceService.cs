using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Services.Providers.LocalFolder;

namespace Selbevex.Services.Providers.Splice;

/// <summary>
/// Splice samples: the ones Splice has downloaded into its folder on this machine. There is no
/// account; connecting, which is what the authenticator's "Rescan" runs, scans
/// <see cref="LocalFolder"/>, and the samples found there are searched and played in place.
/// </summary>
public sealed class SpliceService : ServiceBase, IWaveSource
{
    public const string ServiceId = "splice";

    private const string FolderSetting = "folder";

    private static readonly string[] AudioExtensions = [".wav", ".mp3", ".ogg", ".flac", ".aiff", ".aif"];

    private readonly SpliceAuthenticator authenticator;

    /// <summary>What the last scan found, full paths in name order.</summary>
    private IReadOnlyList<string> samples = [];

    /// <summary>Reads and decodes the samples, files on this computer like any in the local folders.</summary>
    private readonly LocalFolderService files = new();

    public SpliceService() => authenticator = new SpliceAuthenticator(this);

    public override string Id => ServiceId;
    public override string Name => "Splice";
    public override string Description => "Samples from your Splice library, straight off this computer.";
    public override string? Website => null;
    public override ServiceCapabilities Capabilities => ServiceCapabilities.WaveSource;
    public override IServiceAuthenticator? Authenticator => authenticator;

    public override IReadOnlyList<ServiceSettingDescriptor> Settings =>
    [
        new()
        {
            Key = FolderSetting,
            Label = "Splice folder",
            Hint = "Where Splice keeps the samples it downloads. Sub-folders are included.",
            Kind = ServiceSettingKind.Folder,
        },
    ];

    /// <summary>The Splice folder from the settings; null while it is blank or before the host initialises.</summary>
    public string? LocalFolder => Config?.Get(FolderSetting) is { } folder && !string.IsNullOrWhiteSpace(folder) ? folder.Trim() : null;

    /// <summary>
    /// Rescans the folder. Signed in, with an account naming the folder, once it holds samples;
    /// a folder with none leaves no account and no error, which the rescan reports as nothing found.
    /// </summary>
    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        samples = [];
        Account = null;
        string? folder = LocalFolder;
        if (folder is null)
        {
            LastError = null;
            State = ServiceConnectionState.SignedOut;
            return Task.CompletedTask;
        }
        if (!Directory.Exists(folder))
        {
            LastError = $"The Splice folder {folder} isn't there.";
            State = ServiceConnectionState.Disconnected;
            return Task.CompletedTask;
        }

        try
        {
            samples = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                .Where(p => AudioExtensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            LastError = Describe(ex);
            State = ServiceConnectionState.Disconnected;
            return Task.CompletedTask;
        }

        LastError = null;
        if (samples.Count == 0)
        {
            State = ServiceConnectionState.SignedOut;
            return Task.CompletedTask;
        }
        Account = new ServiceAccount { Id = folder, DisplayName = "Splice folder", Details = [$"{samples.Count} samples", folder] };
        State = ServiceConnectionState.Connected;
        return Task.CompletedTask;
    }

    // -- The wave source ------------------------------------------------------------------

    public WaveSearchType SearchType => WaveSearchType.Native;

    /// <summary>Only search: the samples are one list, not a tree.</summary>
    public bool SupportsBrowse => false;

    public Task<WaveResults> BrowseAsync(WaveQuery query, CancellationToken cancellationToken = default) =>
        Task.FromResult(WaveResults.Empty);

    /// <summary>A substring match on the file names the last scan found; no text lists them all.</summary>
    public Task<WaveResults> SearchAsync(WaveQuery query, CancellationToken cancellationToken = default)
    {
        string text = (query.Text ?? "").Trim();
        var hits = samples.Where(p => Path.GetFileName(p).Contains(text, StringComparison.OrdinalIgnoreCase)).ToList();
        return Task.FromResult(new WaveResults
        {
            Items = hits.Skip(query.Skip).Take(query.Take).Select(ItemFor).ToArray(),
            TotalCount = hits.Count,
        });
    }

    private static WaveItem ItemFor(string path) => new()
    {
        Id = path,
        Name = Path.GetFileNameWithoutExtension(path),
        Author = "Splice",
        // Splice files each pack's samples under a folder named after the pack.
        Collection = Path.GetFileName(Path.GetDirectoryName(path) ?? ""),
        Handle = path,
    };

    public Task<WaveAudio?> GetPreviewAsync(WaveItem item, CancellationToken cancellationToken = default) =>
        GetAudioAsync(item, cancellationToken);

    /// <summary>Decodes a sample the scan found, where it stands, as the local folders do. Anything else is refused.</summary>
    public async Task<WaveAudio?> GetAudioAsync(WaveItem item, CancellationToken cancellationToken = default)
    {
        string path = item.Handle as string ?? item.Id;
        if (!samples.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            LastError = "That sample is no longer in your Splice folder.";
            return null;
        }

        WaveAudio? audio = await files.GetAudioAsync(item, cancellationToken).ConfigureAwait(false);
        if (audio is null) LastError = files.LastError;
        return audio;
    }
}
