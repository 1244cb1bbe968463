using System.Text.Json;
using Selbevex.Legacy.Audio;

namespace Selbevex.Services.Providers.InternetArchive;

/// <summary>
/// archive.org. No account. Audio is largely public-domain or openly licensed.
/// </summary>
public sealed class InternetArchiveService : ServiceBase, IWaveSource
{
    public const string ServiceId = "internet-archive";

    const string SearchBase = "https://archive.org/advancedsearch.php";
    const string MetadataBase = "https://archive.org/metadata/";
    const string DownloadBase = "https://archive.org/download/";

    /// <summary>
    /// The one real setting here: which collection to look in. Everything on the
    /// archive is "audio", but the collections differ wildly in quality and licence.
    /// </summary>
    const string CollectionSetting = "collection";

    public override string Id => ServiceId;
    public override string Name => "Internet Archive";
    public override string Description => "Public-domain and openly-licensed audio from archive.org. No account needed.";
    public override string Website => "https://archive.org";

    public override ServiceCapabilities Capabilities => ServiceCapabilities.SiftProvider;

    public override IReadOnlyList<ServiceSettingDescriptor> Settings =>
    [
        new()
        {
            Key = CollectionSetting,
            Label = "Restrict to collection",
            Hint = "An archive.org collection identifier, to narrow searches to one corner of the archive. "
                 + "Leave empty to search all audio. 'opensource_audio' is a good start.",
            Kind = ServiceSettingKind.Text,
        },
    ];

    public override Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // No key and no account; connected means reachable.
        State = Environment.NetworkAvailable ? ServiceConnectionState.Connected : ServiceConnectionState.Offline;
        return Task.CompletedTask;
    }

    #region Browsing and searching

    public WaveSearchType SearchType => WaveSearchType.AudioFiles;
    public bool SupportsBrowse => true;

    public async Task<WaveResults> BrowseAsync(WaveQuery query, CancellationToken cancellationToken = default)
    {
        // A node id is an archive item: its files are the list of files in it.
        if (!string.IsNullOrEmpty(query.NodeId))
            return await ListItemAsync(query.NodeId, cancellationToken).ConfigureAwait(false);

        return await RunSearchAsync("*", query, cancellationToken).ConfigureAwait(false);
    }

    public Task<WaveResults> SearchAsync(WaveQuery query, CancellationToken cancellationToken = default)
    {
        var text = (query.Text ?? "").Trim();
        // A blank search matches everything, the same as browsing from the top.
        return RunSearchAsync(text.Length == 0 ? "*" : text, query, cancellationToken);
    }

    async Task<WaveResults> RunSearchAsync(string text, WaveQuery query, CancellationToken cancellationToken)
    {
        if (!Environment.NetworkAvailable)
            return new WaveResults { Error = "Offline." };

        var collection = Environment.SettingsFor(Id).Get(CollectionSetting, "").Trim();
        // The user's text goes in verbatim as query syntax. The parentheses keep an OR inside it
        // from escaping the audio and collection filters.
        var lucene = $"({text}) AND mediatype:(audio)";
        if (collection.Length > 0) lucene += $" AND collection:({collection})";

        // Archive.org pages are 1-based and counted in rows, so the offset becomes a page number;
        // for example, Skip 40 with Take 20 gives page 3. The page is counted in the rows asked
        // for, which are 1 to 100 whatever the Take.
        int rows = Math.Clamp(query.Take, 1, 100);
        int page = query.Skip / rows + 1;

        var url = SearchBase
                + "?q=" + Uri.EscapeDataString(lucene)
                + "&fl%5B%5D=identifier&fl%5B%5D=title&fl%5B%5D=creator&fl%5B%5D=year"
                + "&rows=" + rows
                + "&page=" + page
                + "&output=json";

        // The cache key carries the whole query including the collection, so changing the setting
        // never serves the old collection's results.
        var (json, fromCache, error) = await GetStringCachedAsync(url, $"search:{lucene}:{page}:{rows}", SearchTtl, cancellationToken).ConfigureAwait(false);
        if (json is null) return new WaveResults { Error = error ?? "Search failed." };

        // { "response": { "numFound": 4821, "docs": [ { "identifier": "...", "title": "...", "creator": "..." } ] } }
        try
        {
            using var document = JsonDocument.Parse(json);
            // A reply with no "response" object counts as no results rather than an error.
            if (!document.RootElement.TryGetProperty("response", out var response)) return WaveResults.Empty;

            var nodes = new List<WaveBrowseNode>();
            if (response.TryGetProperty("docs", out var docs) && docs.ValueKind == JsonValueKind.Array)
            {
                foreach (var doc in docs.EnumerateArray())
                {
                    var identifier = Text(doc, "identifier");
                    // The identifier becomes the node id that ListItemAsync later looks up, so a
                    // doc without one cannot be opened.
                    if (string.IsNullOrEmpty(identifier)) continue;

                    nodes.Add(new WaveBrowseNode
                    {
                        Id = identifier,
                        Name = Text(doc, "title") ?? identifier,
                        Subtitle = Creator(doc),
                        // "Child nodes" here is really "an item to look inside", since
                        // an item is a folder of files rather than a single audio file.
                        HasChildren = true,
                    });
                }
            }

            return new WaveResults
            {
                Nodes = nodes,
                TotalCount = response.TryGetProperty("numFound", out var n) && n.TryGetInt32(out var found) ? found : -1,
                FromCache = fromCache,
            };
        }
        catch (Exception exception) { return new WaveResults { Error = Describe(exception) }; }
    }

    /// <summary>Lists the playable files inside an item.</summary>
    async Task<WaveResults> ListItemAsync(string identifier, CancellationToken cancellationToken)
    {
        var url = MetadataBase + Uri.EscapeDataString(identifier);
        var (json, fromCache, error) = await GetStringCachedAsync(url, "item:" + identifier, ListingTtl, cancellationToken).ConfigureAwait(false);
        if (json is null) return new WaveResults { Error = error ?? "Could not read that item." };

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            var collection = root.TryGetProperty("metadata", out var metaElement) ? Text(metaElement, "title") ?? identifier : identifier;
            var author = root.TryGetProperty("metadata", out var m) ? Text(m, "creator") ?? "" : "";

            var items = new List<WaveItem>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
            {
                foreach (var file in files.EnumerateArray())
                {
                    var name = Text(file, "name");
                    var format = Text(file, "format");
                    // The format must match an entry exactly, case included; files with no name or
                    // format are dropped.
                    if (string.IsNullOrEmpty(name) || format is null || !UsableFormats.Contains(format)) continue;

                    // An item typically lists the same recording several times: as VBR
                    // mp3, 128kbps mp3, 64kbps mp3 and so on.
                    var stem = Path.GetFileNameWithoutExtension(name);
                    // Only the first file listed under a given stem survives, so the item shows
                    // one entry per recording whatever encodings follow. The set ignores case, so
                    // "Track.MP3" and "track.ogg" also collapse into one.
                    if (!seen.Add(stem)) continue;

                    items.Add(new WaveItem
                    {
                        Id = identifier + "/" + name,
                        Name = Text(file, "title") ?? stem,
                        Author = author,
                        Collection = collection,
                        DurationSeconds = Seconds(Text(file, "length")),
                        Shape = WaveShape.Stereo,
                        Licence = ArchiveLicence(),
                        PageUrl = "https://archive.org/details/" + identifier,
                        Handle = DownloadBase + Uri.EscapeDataString(identifier) + "/" + Uri.EscapeDataString(name) as object,
                    });
                }
            }

            // The total is the count after duplicates are removed, so an item's listing is always
            // complete in one page.
            return new WaveResults { Items = items, TotalCount = items.Count, FromCache = fromCache };
        }
        catch (Exception exception) { return new WaveResults { Error = Describe(exception) }; }
    }

    /// <summary>
    /// The file formats worth offering. An item carries derivatives in dozens of
    /// formats, and offering playlists or metadata sidecars as tunes would advertise noise.
    /// </summary>
    private static readonly string[] UsableFormats =
    {
        "VBR MP3", "128Kbps MP3", "64Kbps MP3", "Ogg Vorbis", "WAVE", "24bit Flac", "Flac",
    };

    /// <summary>
    /// archive.org does not expose a licence in a standard field for audio items, so
    /// everything is shown as unknown and left to the page the user can follow.
    /// </summary>
    private static WaveLicence ArchiveLicence() => WaveLicence.Unknown;

    /// <summary>
    /// Archive.org lengths are "235.37" (seconds) or sometimes "4:52". Either is handled;
    /// anything unparseable reads as 0, which means "unknown" rather than "empty".
    /// </summary>
    internal static float Seconds(string? length)
    {
        if (string.IsNullOrWhiteSpace(length)) return 0;

        // The plain seconds form is tried first; "4:52" fails here and falls through to the colon
        // split. The invariant culture keeps "235.37" from being misread where the decimal mark is
        // a comma.
        if (float.TryParse(length, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var plain))
            return plain;

        var parts = length.Split(':');
        float result = 0;
        foreach (var part in parts)
        {
            if (!float.TryParse(part, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var value))
                return 0;
            // Each colon part shifts the total by 60, so "4:52" reads as 4*60+52 = 292, and
            // "1:02:03" as 3723. A single non-numeric part makes the whole length 0.
            result = result * 60 + value;
        }
        return result;
    }

    /// <summary>Reads a JSON property that is either a string or an array of strings.</summary>
    private static string? Text(JsonElement element, string property)
    {
        if (!element.TryGetProperty(property, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Array => value.EnumerateArray().FirstOrDefault().ValueKind == JsonValueKind.String
                ? value.EnumerateArray().First().GetString() : null,
            _ => null,
        };
    }

    /// <summary>
    /// The year stands in as the subtitle when an item names no creator.
    /// </summary>
    private static string? Creator(JsonElement doc) => Text(doc, "creator") ?? Text(doc, "year");

    #endregion

    #region Audio

    /// <summary>
    /// No shorter preview exists, so a preview fetches and decodes the whole file.
    /// </summary>
    public Task<WaveAudio?> GetPreviewAsync(WaveItem item, CancellationToken cancellationToken = default)
        => GetAudioAsync(item, cancellationToken);

    public async Task<WaveAudio?> GetAudioAsync(WaveItem item, CancellationToken cancellationToken = default)
    {
        if (item.Handle is not string url || string.IsNullOrEmpty(url))
        {
            LastError = "That result has no file URL.";
            return null;
        }

        var (bytes, _) = await GetBytesCachedAsync(url, "audio:" + item.Id, cancellationToken).ConfigureAwait(false);
        if (bytes is null || bytes.Length == 0)
        {
            LastError = "Could not fetch that one.";
            return null;
        }

        // A null result means the bytes are in no format the decoder can read.
        var decoded = ExternalAudioDecoder.Decode(bytes, item.Name);
        if (decoded is null)
        {
            LastError = "That file is in a format selbevex cannot decode.";
            return null;
        }

        return new WaveAudio { Left = decoded.Left, Right = decoded.Right, SampleRate = decoded.SampleRate };
    }

    #endregion
}
