// Stand-in server, not part of the product: answers Freesound's API (freesound.org/apiv2, and its
// preview host cdn.freesound.org) from a folder of audio files. A sound's tags are the names of the
// folders it sits in, its licence is CC0, and its previews are the file itself. Signing in is a
// plain stand-in: the authorise page shows a fresh code, the token endpoint turns an issued code
// or refresh token into tokens, and the routes accept the access tokens it issued.
using System.Text.RegularExpressions;
using System.Web;

namespace Selbevex.StandIn;

public sealed class FreesoundRoutes(AudioFolder audio)
{
    public const string ServiceId = "freesound";
    private const int MaxPageSize = 150;
    private readonly IssuedTokens tokens = new();

    public Task<StandInResponse> AnswerAsync(StandInRequest request) => Task.FromResult(Answer(request));

    private StandInResponse Answer(StandInRequest request)
    {
        var path = request.Url.AbsolutePath;
        if (request.Url.Host == "cdn.freesound.org") return Preview(path);
        if (request.Url.Host != "freesound.org" || !path.StartsWith("/apiv2/", StringComparison.Ordinal)) return StandInResponse.NotFound;
        path = path["/apiv2".Length..];
        if (path == "/oauth2/authorize/") return Authorize(request);
        if (path == "/oauth2/access_token/" && request.Method == "POST") return Token(request);

        // Searching takes the app's key or a token; the account and original files need a token.
        var signedIn = tokens.Accepts(request);
        var appKey = request.Headers["Authorization"] is { Length: > 6 } header && header.StartsWith("Token ", StringComparison.Ordinal);
        if (!signedIn && !appKey) return Detail("Invalid token.", 401);
        if (path == "/search/text/") return Search(request);
        if (!signedIn) return Detail("This resource needs OAuth2 authentication.", 401);
        if (path == "/me/")
            return StandInResponse.Json(new { username = Environment.UserName, email = Environment.UserName + "@localhost" });
        var download = Regex.Match(path, @"^/sounds/(\d+)/download/$");
        return download.Success && audio.Find(int.Parse(download.Groups[1].Value)) is { } sound
            ? StandInResponse.Bytes(File.ReadAllBytes(sound.Path), sound.ContentType)
            : Detail("Not found.", 404);
    }

    /// <summary>search/text/: the query's words, the filter's <c>tag:</c> terms and <c>type:(a OR b)</c>, one page.</summary>
    private StandInResponse Search(StandInRequest request)
    {
        var filter = request.Query("filter") ?? "";
        var tags = Regex.Matches(filter, @"tag:(""[^""]*""|[^\s()]+)").Select(m => m.Groups[1].Value.Trim('"')).ToList();
        var type = Regex.Match(filter, @"type:(?:\(([^)]*)\)|(\w+))");
        var types = type.Success
            ? (type.Groups[1].Success ? type.Groups[1].Value.Split(" OR ", StringSplitOptions.TrimEntries) : [type.Groups[2].Value])
            : null;
        var found = audio.Sounds()
            .Where(s => s.Matches(request.Query("query")) && tags.All(t => s.Folders.Contains(t, StringComparer.OrdinalIgnoreCase)))
            .Where(s => types is null || types.Contains(s.Type, StringComparer.OrdinalIgnoreCase))
            .ToList();

        var pageSize = int.TryParse(request.Query("page_size"), out var size) ? Math.Clamp(size, 1, MaxPageSize) : 15;
        var page = int.TryParse(request.Query("page"), out var number) ? number : 1;
        if (page < 1 || (page > 1 && (page - 1) * pageSize >= found.Count)) return Detail("Invalid page.", 404);
        var results = found.Skip((page - 1) * pageSize).Take(pageSize)
            .Select(s => FieldMask.Apply(Describe(s), request.Query("fields")))
            .ToList();
        return StandInResponse.Json(new Dictionary<string, object?> { ["count"] = found.Count, ["results"] = results });
    }

    private static Dictionary<string, object?> Describe(Sound sound)
    {
        string Preview(string quality) => $"https://cdn.freesound.org/previews/{sound.Id}-{quality}.{sound.Type}";
        return new()
        {
            ["id"] = sound.Id,
            ["name"] = sound.Name,
            ["tags"] = sound.Folders,
            ["description"] = "",
            ["license"] = "http://creativecommons.org/publicdomain/zero/1.0/",
            ["type"] = sound.Type,
            ["url"] = $"https://freesound.org/s/{sound.Id}/",
            ["previews"] = new Dictionary<string, object?>
            {
                ["preview-hq-ogg"] = Preview("hq"), ["preview-hq-mp3"] = Preview("hq"),
                ["preview-lq-ogg"] = Preview("lq"), ["preview-lq-mp3"] = Preview("lq"),
            },
        };
    }

    private StandInResponse Preview(string path)
    {
        var preview = Regex.Match(path, @"^/previews/(\d+)-(hq|lq)\.\w+$");
        return preview.Success && audio.Find(int.Parse(preview.Groups[1].Value)) is { } sound
            ? StandInResponse.Bytes(File.ReadAllBytes(sound.Path), sound.ContentType)
            : StandInResponse.NotFound;
    }

    /// <summary>The "permission granted" page, which shows the code the user pastes into the program.</summary>
    private StandInResponse Authorize(StandInRequest request)
    {
        if (string.IsNullOrEmpty(request.Query("client_id")) || request.Query("response_type") != "code")
            return Detail("Invalid request.", 400);
        return StandInResponse.Text($"Permission granted. Your authorisation code: {tokens.NewCode()}");
    }

    private StandInResponse Token(StandInRequest request)
    {
        var form = HttpUtility.ParseQueryString(request.BodyText);
        var granted = form["grant_type"] switch
        {
            "authorization_code" => tokens.TakeCode(form["code"], out _),
            "refresh_token" => tokens.IsRefresh(form["refresh_token"]),
            _ => false,
        };
        if (string.IsNullOrEmpty(form["client_id"]) || !granted)
            return StandInResponse.Json(new { error = "invalid_grant" }, 400);
        return StandInResponse.Json(new
        {
            access_token = tokens.NewAccess(), refresh_token = tokens.NewRefresh(),
            expires_in = 86400, token_type = "Bearer", scope = "read write",
        });
    }

    private static StandInResponse Detail(string detail, int status) => StandInResponse.Json(new { detail }, status);
}
