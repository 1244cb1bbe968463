// Stand-in server, not part of the product: answers Openverse's API (api.openverse.org/v1) from a
// folder of audio files, and serves the results' audio from a file host of its own
// (files.openverse.example), as the real results point at other sites. A sound's tags are the
// names of the folders it sits in and its licence is CC0. The client-credentials token endpoint is
// a plain stand-in: it issues a token for any client id and secret, and a search that carries one
// may ask for larger pages.
using System.Text.RegularExpressions;
using System.Web;

namespace Selbevex.StandIn;

public sealed class OpenverseRoutes(AudioFolder audio)
{
    public const string ServiceId = "openverse";
    public const string FileHost = "files.openverse.example";
    private const int AnonymousPageSize = 20;
    private const int TokenPageSize = 500;
    private readonly IssuedTokens tokens = new();

    public Task<StandInResponse> AnswerAsync(StandInRequest request) => Task.FromResult(Answer(request));

    private StandInResponse Answer(StandInRequest request)
    {
        var path = request.Url.AbsolutePath;
        if (request.Url.Host == FileHost)
        {
            var file = Regex.Match(path, @"^/(\d+)/");
            return file.Success && audio.Find(int.Parse(file.Groups[1].Value)) is { } sound
                ? StandInResponse.Bytes(File.ReadAllBytes(sound.Path), sound.ContentType)
                : StandInResponse.NotFound;
        }
        if (request.Url.Host != "api.openverse.org") return StandInResponse.NotFound;
        if (path == "/v1/auth_tokens/token/" && request.Method == "POST") return Token(request);
        if (path == "/v1/audio/") return Search(request);
        return StandInResponse.NotFound;
    }

    /// <summary>audio/: the words of <c>q</c> over titles and tags, one page of <c>page_size</c>.</summary>
    private StandInResponse Search(StandInRequest request)
    {
        var authorised = tokens.Accepts(request);
        if (!authorised && !string.IsNullOrEmpty(request.Headers["Authorization"])) return Detail("Invalid token.", 401);
        var pageSize = int.TryParse(request.Query("page_size"), out var size) ? size : AnonymousPageSize;
        if (pageSize > (authorised ? TokenPageSize : AnonymousPageSize))
            return Detail($"Authentication is required for a page_size over {AnonymousPageSize}.", 401);
        if (pageSize < 1) return Detail("Invalid page_size.", 400);

        var found = audio.Sounds().Where(s => s.Matches(request.Query("q"))).ToList();
        var page = int.TryParse(request.Query("page"), out var number) ? number : 1;
        if (page < 1 || (page > 1 && (page - 1) * pageSize >= found.Count)) return Detail("Invalid page.", 400);
        return StandInResponse.Json(new
        {
            result_count = found.Count,
            page_count = (found.Count + pageSize - 1) / pageSize,
            page_size = pageSize,
            page,
            results = found.Skip((page - 1) * pageSize).Take(pageSize).Select(Describe).ToList(),
        });
    }

    private static object Describe(Sound sound) => new
    {
        id = sound.Id.ToString(),
        title = Path.GetFileNameWithoutExtension(sound.Name),
        url = $"https://{FileHost}/{sound.Id}/{Uri.EscapeDataString(sound.Name)}",
        filetype = sound.Type,
        tags = sound.Folders.Select(name => new { name }).ToList(),
        license = "cc0",
        license_version = "1.0",
        foreign_landing_url = $"https://openverse.org/audio/{sound.Id}",
    };

    private StandInResponse Token(StandInRequest request)
    {
        var form = HttpUtility.ParseQueryString(request.BodyText);
        if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
            return StandInResponse.Json(new { error = "invalid_client" }, 401);
        return StandInResponse.Json(new { access_token = tokens.NewAccess(), scope = "read write", expires_in = 36000, token_type = "Bearer" });
    }

    private static StandInResponse Detail(string detail, int status) => StandInResponse.Json(new { detail }, status);
}
