// Stand-in server, not part of the product: answers the Internet Archive's search, metadata and
// download addresses (archive.org) from a folder of audio files. An item is a folder that holds
// audio files itself: its identifier is its path under the audio folder with '-' for '/', its title
// the folder's name, its collections the folders above it, and its files every file in it.
using System.Text.RegularExpressions;
using System.Web;

namespace Selbevex.StandIn;

public sealed class InternetArchiveRoutes(AudioFolder audio)
{
    public const string ServiceId = "internet-archive";

    private sealed record Item(string Identifier, string Title, string Folder, IReadOnlyList<string> Collections, IReadOnlyList<Sound> Sounds);

    public Task<StandInResponse> AnswerAsync(StandInRequest request) => Task.FromResult(Answer(request));

    private StandInResponse Answer(StandInRequest request)
    {
        if (request.Url.Host != "archive.org") return StandInResponse.NotFound;
        if (request.Url.AbsolutePath == "/advancedsearch.php") return Search(request);
        var segments = request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        return segments switch
        {
            ["metadata", var id] => Metadata(id),
            ["download", var id, var name] => Download(id, name),
            _ => StandInResponse.NotFound,
        };
    }

    private IReadOnlyList<Item> Items() => audio.Sounds()
        .Where(s => s.Folders.Count > 0)
        .GroupBy(s => string.Join("/", s.Folders))
        .Select(g => new Item(g.Key.Replace('/', '-'), g.First().Folders[^1], Path.GetDirectoryName(g.First().Path)!, g.First().Folders.SkipLast(1).ToList(), g.ToList()))
        .ToList();

    /// <summary>advancedsearch.php: <c>q</c> as the program writes it, <c>(text) AND mediatype:(audio)[ AND
    /// collection:(c)]</c>, where text <c>*</c> matches every item; <c>rows</c> per <c>page</c>; the <c>fl[]</c> fields.</summary>
    private StandInResponse Search(StandInRequest request)
    {
        var q = request.Query("q") ?? "";
        var parts = Regex.Match(q, @"^\((?<text>.*)\) AND mediatype:\((?<media>[^)]*)\)(?: AND collection:\((?<collection>[^)]*)\))?$");
        var text = parts.Success ? parts.Groups["text"].Value.Trim() : q;
        var words = text == "*" ? [] : AudioFolder.Words(text);
        var items = Items()
            .Where(i => !parts.Success || parts.Groups["media"].Value == "audio")
            .Where(i => words.All(w => i.Title.Contains(w, StringComparison.OrdinalIgnoreCase) || i.Sounds.Any(s => s.Matches(w))))
            .Where(i => !parts.Groups["collection"].Success || i.Collections.Contains(parts.Groups["collection"].Value, StringComparer.OrdinalIgnoreCase))
            .ToList();

        var rows = int.TryParse(request.Query("rows"), out var r) ? Math.Max(0, r) : 50;
        var page = int.TryParse(request.Query("page"), out var p) && p >= 1 ? p : 1;
        var fields = string.Join(",", HttpUtility.ParseQueryString(request.Url.Query).GetValues("fl[]") ?? []);
        var docs = items.Skip((page - 1) * rows).Take(rows)
            .Select(i => FieldMask.Apply(new Dictionary<string, object?>
            {
                ["identifier"] = i.Identifier, ["title"] = i.Title, ["mediatype"] = "audio", ["collection"] = i.Collections,
            }, fields))
            .ToList();
        return StandInResponse.Json(new
        {
            responseHeader = new { status = 0 },
            response = new { numFound = items.Count, start = (page - 1) * rows, docs },
        });
    }

    /// <summary>metadata/{id}: the item and its files; an unknown item answers an empty object, as the archive does.</summary>
    private StandInResponse Metadata(string identifier)
    {
        if (Items().FirstOrDefault(i => i.Identifier == identifier) is not { } item) return StandInResponse.Json(new { });
        var files = Directory.EnumerateFiles(item.Folder).Order(StringComparer.Ordinal).Select(file => new
        {
            name = Path.GetFileName(file),
            source = "original",
            format = Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".wav" => "WAVE", ".flac" => "Flac", ".mp3" => "VBR MP3", ".ogg" => "Ogg Vorbis", ".aiff" => "AIFF", _ => "Unknown",
            },
            size = new FileInfo(file).Length.ToString(),
        });
        return StandInResponse.Json(new
        {
            metadata = new { identifier, title = item.Title, mediatype = "audio", collection = item.Collections },
            files,
        });
    }

    private StandInResponse Download(string identifier, string name)
    {
        var item = Items().FirstOrDefault(i => i.Identifier == identifier);
        var file = item is null || Path.GetFileName(name) != name ? null : Path.Combine(item.Folder, name);
        return file is not null && File.Exists(file) ? StandInResponse.Bytes(File.ReadAllBytes(file)) : StandInResponse.NotFound;
    }
}
