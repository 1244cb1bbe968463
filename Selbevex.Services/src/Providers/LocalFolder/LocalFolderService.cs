using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Selbevex.Core;
using Selbevex.Legacy.Audio;

namespace Selbevex.Services.Providers.LocalFolder;

/// <summary>
/// Plays samples straight off the sample folders already on this computer.
///
/// Nothing is copied: the library entry points *at* the file. If the file is
/// deleted, the client says so rather than inventing it back.
///
/// * Search is a substring match on the file name. With no query, Browse walks
///   the folder structure instead.
/// * Results are capped at the page that was asked for.
/// </summary>
public sealed class LocalFolderService : ServiceBase, IWaveSource
{
    public const string ServiceId = "local-folder";

    private const string FoldersSetting = "folders";

    /// <summary>
    /// Setting key holding whether the first-run defaults have been written. Its own
    /// key rather than a boolean in the folder list, because "the user has no
    /// folders" and "the folders have been seeded already" are not the same
    /// statement — clearing the list should not bring the defaults back.
    /// </summary>
    private const string SeededSetting = "seeded";

    /// <summary>
    /// The operating system's file index, where the host supplies one. When it is null or
    /// fails, the folder walk below is used instead.
    /// </summary>
    public static Func<IReadOnlyList<string>, string, int, IReadOnlyList<string>>? OsSearch { get; set; }

    public override string Id => ServiceId;
    public override string Name => "Local folders";
    public override string Description => "Samples already on this computer. No account, no network.";
    public override string? Website => null;
    public override ServiceCapabilities Capabilities => ServiceCapabilities.WaveSource;

    public override IReadOnlyList<ServiceSettingDescriptor> Settings =>
    [
        new()
        {
            Key = FoldersSetting,
            Label = "Sample folders",
            Hint = "One folder per line. Sub-folders are included. Seeded from your Music folder and your Splice library the first time this is switched on.",
            Kind = ServiceSettingKind.Text,
        },
    ];

    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        SeedDefaultsOnce();

        // It is always there, so connecting is only "is there anywhere to look?".
        State = Roots().Count > 0 ? ServiceConnectionState.Connected : ServiceConnectionState.Disconnected;
        return Task.CompletedTask;
    }

    public IReadOnlyList<string> Roots()
    {
        string? stored = SettingsStore.Get(FoldersSetting, "");
        if (string.IsNullOrWhiteSpace(stored)) return [];

        List<string> roots = [];
        // Newlines, carriage returns and semicolons all separate entries, so "C:\A;D:\B" gives two
        // roots.
        foreach (string line in stored.Split(['\n', '\r', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            string trimmed = line.Trim();
            // The check ignores case, so C:\Loops and c:\loops count once. A folder that does not
            // exist right now is left out of the result but stays in the stored setting.
            if (trimmed.Length > 0 && Directory.Exists(trimmed) && !roots.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                roots.Add(trimmed);
        }
        return roots;
    }

    /// <summary>
    /// Seed the folder list the first time this service is switched on.
    ///
    /// Two candidates, in order, added only when they exist:
    ///
    /// * `Documents\Splice\Samples` — where Splice keeps downloaded samples.
    /// * the Music folder.
    ///
    /// Written once. After that the list belongs to the user and removing a folder
    /// means it.
    ///
    /// In the browser the local disk is none of the visitor's business, so the list
    /// starts empty there.
    /// </summary>
    private void SeedDefaultsOnce()
    {
        if (OperatingSystem.IsBrowser() || SettingsStore.GetBool(SeededSetting, false)) return;

        // The flag is written before anything is looked at. Seeding therefore runs once even when
        // no candidate exists or the user already has folders.
        SettingsStore.Set(SeededSetting, "true");
        // A list that is already set is kept as it is, and the defaults are not merged into it.
        if (!string.IsNullOrWhiteSpace(SettingsStore.Get(FoldersSetting, ""))) return;

        List<string> candidates = [];
        void Consider(string? path)
        {
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path) &&
                !candidates.Contains(path))
            {
                candidates.Add(path);
            }
        }

        try
        {
            Consider(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "Splice", "Samples"));
            Consider(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyMusic));
        }
        catch (Exception)
        {
            // Some platforms throw rather than return empty; the empty list
            // already says what to do about it.
        }

        if (candidates.Count > 0)
            SettingsStore.Set(FoldersSetting, string.Join("\n", candidates));
    }

    private IServiceSettings SettingsStore => Environment.SettingsFor(Id);

    // -- The wave source ------------------------------------------------------------------

    public WaveSearchType SearchType => WaveSearchType.Native;
    public bool SupportsBrowse => true;

    /// <summary>
    /// With folders and no filter, offer the folders. With one folder it skips the
    /// level — a list whose only entry is what is above it is not a choice.
    /// </summary>
    public Task<WaveResults> BrowseAsync(WaveQuery query, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> roots = Roots();
        if (roots.Count == 0)
            return Task.FromResult(new WaveResults { Error = "No folders yet — add one in Preferences > Services." });

        string? folder = query.NodeId;
        if (folder is null && roots.Count > 1)
        {
            return Task.FromResult(new WaveResults
            {
                Nodes = roots.Select(r => new WaveBrowseNode
                {
                    Id = r,
                    Name = Path.GetFileName(r.TrimEnd(Path.DirectorySeparatorChar)) is { Length: > 0 } leaf ? leaf : r,
                    Subtitle = r,
                    HasChildren = true,
                }).ToArray(),
            });
        }

        folder ??= roots[0];
        // NodeId arrives with the query, so any folder outside the configured roots is answered
        // with an empty result. The separator is appended before the prefix test, so with a root
        // of C:\Samples, C:\Samples2 does not count as inside it. GetFullPath resolves "..", so
        // C:\Samples\..\Other resolves outside the root and is refused.
        if (!IsInsideARoot(folder, roots))
            return Task.FromResult(WaveResults.Empty);

        return Task.FromResult(ListFolder(folder));
    }

    private static bool IsInsideARoot(string folder, IReadOnlyList<string> roots)
    {
        string full = Path.GetFullPath(folder);
        return roots.Any(root => full.Equals(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase) ||
                                 full.StartsWith(
                                     Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                     StringComparison.OrdinalIgnoreCase));
    }

    private WaveResults ListFolder(string folder)
    {
        List<WaveBrowseNode> folders = [];
        List<WaveItem> files = [];
        try
        {
            foreach (string child in Directory.EnumerateDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                folders.Add(new WaveBrowseNode { Id = child, Name = Path.GetFileName(child) ?? child, HasChildren = true });
            foreach (string path in Directory.EnumerateFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                if (IsAudio(path)) files.Add(ItemFor(path));
        }
        catch (Exception ex)
        {
            // Any failure throws away what was already listed, and only the error is returned.
            return new WaveResults { Error = Describe(ex) };
        }
        // TotalCount counts files only; sub-folders are not included.
        return new WaveResults { Nodes = folders, Items = files, TotalCount = files.Count };
    }

    /// <summary>
    /// A substring match on the file name, within a cap.
    /// </summary>
    public Task<WaveResults> SearchAsync(WaveQuery query, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<string> roots = Roots();
        string text = (query.Text ?? "").Trim();
        // With no roots, Browse returns the "No folders yet" message rather than an empty search.
        if (roots.Count == 0 || text.Length == 0) return BrowseAsync(query, cancellationToken);

        // Collect no more hits than the requested page needs.
        int cap = Math.Max(1, query.Skip + query.Take);
        IReadOnlyList<string>? hits = null;
        // The static property is read once into a local. A host that clears it between the null
        // check and the call then changes nothing here.
        var osSearch = OsSearch;
        if (osSearch is not null)
        {
            try
            {
                hits = osSearch(roots, text, cap);
            }
            catch (Exception ex)
            {
                // An unavailable index must mean "walk the disk", never "search nothing" — those
                // are opposite failures and the second one is the one nobody asks about.
                Environment.Log($"[local-folder] OS search unavailable ({ex.Message}); walking instead");
                hits = null;
            }
        }
        hits ??= Walk(roots, text, cap);

        WaveItem[] page = hits.Skip(query.Skip).Take(query.Take).Select(ItemFor).ToArray();
        // When the walk supplies the hits, it stops at the cap. TotalCount is then at most Skip +
        // Take, not the number of matching files on disk.
        return Task.FromResult(new WaveResults { Items = page, TotalCount = hits.Count });
    }

    /// <summary>
    /// The fallback: walk every folder under every root and match file names. Cached per
    /// root for five minutes, so a keystroke does not re-walk a large folder tree; a file
    /// added within those five minutes may not show up yet.
    /// </summary>
    private List<string> Walk(IReadOnlyList<string> roots, string text, int cap)
    {
        List<string> hits = [];
        foreach (string root in roots)
        {
            foreach (string path in FilesUnder(root))
            {
                // The name includes its extension, so a query of "wav" matches every .wav file.
                if (Path.GetFileName(path).Contains(text, StringComparison.OrdinalIgnoreCase))
                {
                    hits.Add(path);
                    // Roots are searched in list order, so the earlier roots fill the cap first
                    // and the later ones may not be walked at all.
                    if (hits.Count >= cap) return hits;
                }
            }
        }
        return hits;
    }

    private List<string> FilesUnder(string root)
    {
        // The cache is keyed ignoring case, matching how Roots deduplicates.
        if (walkCache.TryGetValue(root, out (DateTime At, List<string> Files) cached) &&
            DateTime.UtcNow - cached.At < TimeSpan.FromMinutes(5))
        {
            return cached.Files;
        }

        List<string> files = [];
        try
        {
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
            foreach (string path in Directory.EnumerateFiles(root, "*", options))
                if (IsAudio(path)) files.Add(path);
        }
        catch (Exception)
        {
            // A folder that cannot be read leaves the list with what was found so far.
        }
        // A listing cut short by an error is still cached, and it stays that way for the next five
        // minutes.
        walkCache[root] = (DateTime.UtcNow, files);
        return files;
    }

    /// <summary>
    /// The audio files under each root, with the time they were listed.
    /// </summary>
    private readonly Dictionary<string, (DateTime At, List<string> Files)> walkCache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly string[] AudioExtensions = [".wav", ".mp3", ".ogg", ".oga", ".flac", ".aiff", ".aif", ".wv"];

    private static bool IsAudio(string path) =>
        AudioExtensions.Any(e => e.Equals(Path.GetExtension(path), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Name, tempo and key are read out of the file name where the file name
    /// carries them, since this service has no account to ask about them.
    /// </summary>
    private static WaveItem ItemFor(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        return new WaveItem
        {
            Id = path,
            Name = name,
            Author = "",
            Collection = Path.GetFileName(Path.GetDirectoryName(path) ?? "") ?? "",
            Shape = WaveShape.Unknown,
            Bpm = ParseBpm(name),
            Key = ParseKey(name),
            Licence = WaveLicence.Unknown,
            Handle = path,
        };
    }

    internal static float? ParseBpm(string name)
    {
        // "180bpm_" and "140 bpm" both count; the tempo must sit right before "bpm",
        // which keeps dates and counters elsewhere in the name out of it.
        MatchCollection hits = System.Text.RegularExpressions.Regex.Matches(name, "(\\d{2,3})\\s?bpm", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (hits.Count == 0) return null;

        // A name carrying two tempos uses the later one.
        if (!float.TryParse(hits[^1].Groups[1].Value, out float bpm)) return null;
        // The bounds exclude both ends, so 20 and 400 are dropped, and so is a three-digit match
        // like "999bpm".
        return bpm is > 20 and < 400 ? bpm : null;
    }

    internal static string? ParseKey(string name)
    {
        // "760cm_95bpm_125guit_dm_MelodicLoop_01" — dm. The delimiters are
        // the point: without them "2distorted" has a 2d in it and this becomes wrong.
        Match hit = System.Text.RegularExpressions.Regex.Match(name, "[_\\- ]([A-G][#b]?)(min|maj|m)?[_\\- ]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!hit.Success) return null;
        string quality = hit.Groups[2].Value.ToLowerInvariant();
        return hit.Groups[1].Value + (quality.StartsWith("min", StringComparison.Ordinal) || quality == "m" ? "m" : "");
    }

    public Task<WaveAudio?> GetPreviewAsync(WaveItem item, CancellationToken cancellationToken = default) =>
        GetAudioAsync(item, cancellationToken);

    /// <summary>
    /// Decodes the file where it stands. A file that has moved is an error handled
    /// by a message, not a thing anything pretends.
    /// </summary>
    public Task<WaveAudio?> GetAudioAsync(WaveItem item, CancellationToken cancellationToken = default)
    {
        // Handle is used when it is a string, and Id otherwise.
        string? path = item.Handle as string ?? item.Id;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            LastError = "That file is no longer there.";
            return Task.FromResult<WaveAudio?>(null);
        }

        try
        {
            // The file is read once. The same bytes feed both the decoder and the tempo-tag
            // reader.
            byte[] bytes = File.ReadAllBytes(path);
            DecodedAudio? audio = ExternalAudioDecoder.Decode(bytes, Path.GetFileName(path));
            if (audio is null)
            {
                LastError = $"Could not decode {Path.GetFileName(path)}.";
                return Task.FromResult<WaveAudio?>(null);
            }
            return Task.FromResult<WaveAudio?>(new WaveAudio
            {
                Left = audio.Left,
                Right = audio.Right,
                SampleRate = audio.SampleRate,
                // The tempo the file carries about itself — acid's `bpm` chunk on a WAV.
                Acid = SampleTempoTags.FromWavFile(bytes),
            });
        }
        catch (Exception ex)
        {
            LastError = Describe(ex);
            return Task.FromResult<WaveAudio?>(null);
        }
    }
}
