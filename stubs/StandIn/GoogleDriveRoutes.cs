// Stand-in server, not part of the product: answers Google Drive's v3 API (www.googleapis.com,
// drive/v3 and upload/drive/v3) over a folder used as the drive, and Google's sign-in
// (accounts.google.com's consent page and oauth2.googleapis.com/token) as a plain stand-in. Files
// and folders are the folder's own; each gets an id the first time it is seen, which stays with it
// while it moves (ids last while the stand-in runs). The consent page signs in at once and sends
// the browser back to the redirect address with a code; the token endpoint checks the code, its
// redirect address and PKCE verifier, and the API routes accept the access tokens it issued.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace Selbevex.StandIn;

/// <summary>
/// Answers each request under one lock, checks its access token, then routes it by method and path.
/// Every id, path and page token lives only in memory.
/// </summary>
public sealed class GoogleDriveRoutes
{
    public const string ServiceId = "google-drive";
    private const string FolderMime = "application/vnd.google-apps.folder";
    private const string FileFields = "kind,id,name,mimeType";

    private readonly string root;
    private readonly IssuedTokens tokens = new();
    private readonly Dictionary<string, string> paths = new(StringComparer.Ordinal) { ["root"] = "" };
    private readonly Dictionary<string, string> ids = new(StringComparer.Ordinal) { [""] = "root" };
    private readonly Dictionary<string, int> pageTokens = new(StringComparer.Ordinal);
    private readonly object gate = new();

    public GoogleDriveRoutes(string root)
    {
        this.root = Path.GetFullPath(root);
        Directory.CreateDirectory(this.root);
    }

    public Task<StandInResponse> AnswerAsync(StandInRequest request)
    {
        lock (gate) return Task.FromResult(Answer(request));
    }

    private StandInResponse Answer(StandInRequest request)
    {
        var (host, path) = (request.Url.Host, request.Url.AbsolutePath);
        if (host == "accounts.google.com" && path == "/o/oauth2/v2/auth") return Consent(request);
        if (host == "oauth2.googleapis.com" && path == "/token" && request.Method == "POST") return Token(request);
        var upload = path.StartsWith("/upload/drive/v3/", StringComparison.Ordinal);
        if (host != "www.googleapis.com" || !(upload || path.StartsWith("/drive/v3/", StringComparison.Ordinal))) return StandInResponse.NotFound;
        if (!tokens.Accepts(request)) return Error(401, "Request had invalid authentication credentials.");

        var rest = path[(upload ? "/upload/drive/v3/" : "/drive/v3/").Length..];
        var fields = request.Query("fields");
        switch (request.Method, rest)
        {
            case ("GET", "about"):
                return string.IsNullOrEmpty(fields)
                    ? Error(400, "The 'fields' parameter is required for this method.")
                    : StandInResponse.Json(FieldMask.Apply(new Dictionary<string, object?>
                    {
                        ["kind"] = "drive#about",
                        ["user"] = new Dictionary<string, object?>
                        {
                            ["kind"] = "drive#user", ["displayName"] = Environment.UserName, ["emailAddress"] = Environment.UserName + "@localhost", ["me"] = true,
                        },
                    }, fields));
            case ("GET", "files"):
                return List(request);
            case ("POST", "files") when !upload:
                return Create(request.Body.Length == 0 ? "{}" : request.BodyText, [], fields);
            case ("POST", "files"):
                // Only multipart uploads are taken here. Drive also accepts uploadType=media and
                // resumable uploads, which get a 400 in this stub.
                if (request.Query("uploadType") != "multipart" || Parts(request) is not [var metadata, var media])
                    return Error(400, "A multipart upload of metadata and media is expected.");
                return Create(Encoding.UTF8.GetString(metadata), media, fields);
        }
        if (!rest.StartsWith("files/", StringComparison.Ordinal)) return StandInResponse.NotFound;
        var id = Uri.UnescapeDataString(rest["files/".Length..]);
        if (!paths.TryGetValue(id, out var relative) || !Exists(relative)) return Error(404, "File not found: " + id + ".");
        var full = Full(relative);
        switch (request.Method)
        {
            case "GET" when request.Query("alt") == "media":
                return Directory.Exists(full) ? Error(403, "Only files with binary content can be downloaded.") : StandInResponse.Bytes(File.ReadAllBytes(full));
            case "GET":
                return StandInResponse.Json(FieldMask.Apply(Describe(relative), fields ?? FileFields));
            // The raw body is written as the file's content whatever uploadType says. With a
            // multipart update, Drive would read a metadata part first.
            case "PATCH" when upload:
                if (Directory.Exists(full)) return Error(400, "A folder has no content to upload.");
                File.WriteAllBytes(full, request.Body);
                return StandInResponse.Json(FieldMask.Apply(Describe(relative), fields ?? FileFields));
            case "PATCH":
                return Update(request, relative, fields);
            case "DELETE":
                if (relative.Length == 0) return Error(403, "The root folder cannot be deleted.");
                if (Directory.Exists(full)) Directory.Delete(full, recursive: true); else File.Delete(full);
                Forget(relative, null);
                return new StandInResponse(204, "text/plain", []);
        }
        return StandInResponse.NotFound;
    }

    /// <summary>files.list: the query's clauses, <c>orderBy</c>, and pages of <c>pageSize</c> joined by <c>nextPageToken</c>.</summary>
    private StandInResponse List(StandInRequest request)
    {
        if (Clauses(request.Query("q")) is not { } tests) return Error(400, "Invalid Value");
        IEnumerable<string> found = Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories)
            .Select(full => Path.GetRelativePath(root, full).Replace('\\', '/'))
            .Where(relative => tests.All(test => test(relative)))
            .Order(StringComparer.Ordinal);
        foreach (var key in (request.Query("orderBy") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Reverse())
        {
            var descending = key.EndsWith(" desc", StringComparison.OrdinalIgnoreCase);
            // Only folder, name and modifiedTime sort here. Drive's other keys, such as
            // createdTime, fall to the constant key and leave the order as it was rather than
            // being honoured.
            Func<string, object> by = key.Split(' ')[0] switch
            {
                "folder" => relative => Directory.Exists(Full(relative)) ? 0 : 1,
                "name" => relative => Path.GetFileName(relative),
                "modifiedTime" => relative => Modified(relative),
                _ => _ => 0,
            };
            // Sorting from the last key to the first, each stable, orders by the first key first.
            found = (descending ? found.OrderByDescending(by) : found.OrderBy(by)).ToList();
        }
        var all = found.ToList();

        var pageSize = int.TryParse(request.Query("pageSize"), out var size) ? Math.Clamp(size, 1, 1000) : 100;
        var offset = 0;
        if (request.Query("pageToken") is { Length: > 0 } token && !pageTokens.TryGetValue(token, out offset))
            return Error(400, "Invalid page token.");
        var answer = new Dictionary<string, object?>
        {
            ["kind"] = "drive#fileList",
            ["files"] = all.Skip(offset).Take(pageSize).Select(Describe).ToList(),
        };
        if (offset + pageSize < all.Count)
        {
            var next = IssuedTokens.NewValue();
            pageTokens[next] = offset + pageSize;
            answer["nextPageToken"] = next;
        }
        return StandInResponse.Json(FieldMask.Apply(answer, request.Query("fields") ?? "nextPageToken,files(" + FileFields + ")"));
    }

    /// <summary>A query's tests, or null for one it cannot read: <c>'id' in parents</c>, <c>name</c> or
    /// <c>mimeType</c> <c>=</c>/<c>!=</c> <c>'…'</c> (with <c>\'</c> and <c>\\</c>), <c>trashed = true|false</c>, joined by <c>and</c>.</summary>
    private List<Func<string, bool>>? Clauses(string? query)
    {
        var tests = new List<Func<string, bool>>();
        // Drive's query language also has contains, or, not and more fields. Any of these fails to
        // match here and turns the whole query into a 400.
        var clause = new Regex(@"\G\s*(?:'(?<parent>(?:[^'\\]|\\.)*)'\s+in\s+parents|(?<field>name|mimeType)\s*(?<op>!?=)\s*'(?<value>(?:[^'\\]|\\.)*)'|trashed\s*=\s*(?<trashed>true|false))\s*(?:and\b|$)");
        for (var at = 0; at < (query ?? "").Length;)
        {
            var m = clause.Match(query!, at);
            if (!m.Success || m.Length == 0) return null;
            at += m.Length;
            var value = Regex.Replace(m.Groups[m.Groups["parent"].Success ? "parent" : "value"].Value, @"\\(.)", "$1");
            if (m.Groups["parent"].Success)
                tests.Add(relative => paths.TryGetValue(value, out var parent) && Parent(relative) == parent);
            else if (m.Groups["trashed"].Success)
                tests.Add(_ => m.Groups["trashed"].Value == "false");
            else
            {
                var (field, equal) = (m.Groups["field"].Value, m.Groups["op"].Value == "=");
                tests.Add(relative => (field == "name" ? Path.GetFileName(relative) : MimeOf(relative)) == value == equal);
            }
        }
        return tests;
    }

    /// <summary>files.create: the metadata's name, mimeType and first parent, with the content given.</summary>
    private StandInResponse Create(string metadataJson, byte[] content, string? fields)
    {
        using var metadata = JsonDocument.Parse(metadataJson);
        var meta = metadata.RootElement;
        var name = meta.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "Untitled";
        var parent = meta.TryGetProperty("parents", out var parents) && parents.GetArrayLength() > 0 ? parents[0].GetString() ?? "root" : "root";
        if (!ValidName(name)) return Error(400, "Invalid name.");
        if (!paths.TryGetValue(parent, out var parentPath) || !Directory.Exists(Full(parentPath))) return Error(404, "File not found: " + parent + ".");
        var relative = Join(parentPath, name);
        // Drive lets a folder hold several items with one name. This stub refuses a second one
        // with 409, and Update does the same at its target.
        if (Exists(relative)) return Error(409, "The folder already holds an item of that name.");
        if (meta.TryGetProperty("mimeType", out var mime) && mime.GetString() == FolderMime) Directory.CreateDirectory(Full(relative));
        else File.WriteAllBytes(Full(relative), content);
        return StandInResponse.Json(FieldMask.Apply(Describe(relative), fields ?? FileFields));
    }

    /// <summary>files.update: a new name from the body, and a move by <c>addParents</c>/<c>removeParents</c>.</summary>
    private StandInResponse Update(StandInRequest request, string relative, string? fields)
    {
        if (relative.Length == 0) return Error(403, "The root folder cannot be changed.");
        using var body = JsonDocument.Parse(request.Body.Length == 0 ? "{}" : request.BodyText);
        var name = body.RootElement.TryGetProperty("name", out var n) ? n.GetString() ?? "" : Path.GetFileName(relative);
        var parent = Parent(relative);
        if (request.Query("addParents") is { Length: > 0 } add)
        {
            if (!paths.TryGetValue(add, out var added) || !Directory.Exists(Full(added))) return Error(404, "File not found: " + add + ".");
            if (added != parent && !(request.Query("removeParents") ?? "").Split(',').Contains(ids[parent]))
                return Error(403, "Increasing the number of parents is not allowed.");
            parent = added;
        }
        if (!ValidName(name)) return Error(400, "Invalid name.");
        var target = Join(parent, name);
        if (target != relative)
        {
            if (Exists(target)) return Error(409, "The folder already holds an item of that name.");
            if (target.StartsWith(relative + "/", StringComparison.Ordinal)) return Error(400, "A folder cannot move into itself.");
            if (Directory.Exists(Full(relative))) Directory.Move(Full(relative), Full(target)); else File.Move(Full(relative), Full(target));
            Forget(relative, target);
        }
        return StandInResponse.Json(FieldMask.Apply(Describe(target), fields ?? FileFields));
    }

    /// <summary>Moves the ids under a path to the path it moved to, or drops them when it went.</summary>
    private void Forget(string relative, string? movedTo)
    {
        foreach (var (path, id) in ids.Where(e => e.Key == relative || e.Key.StartsWith(relative + "/", StringComparison.Ordinal)).ToList())
        {
            ids.Remove(path);
            paths.Remove(id);
            if (movedTo is null) continue;
            var moved = movedTo + path[relative.Length..];
            ids[moved] = id;
            paths[id] = moved;
        }
    }

    private Dictionary<string, object?> Describe(string relative)
    {
        // trashed is always false, because DELETE removes at once and Update ignores a trashed
        // field. So a trashed = true clause matches nothing, while Drive keeps a trash.
        var file = new Dictionary<string, object?>
        {
            ["kind"] = "drive#file",
            ["id"] = IdOf(relative),
            ["name"] = relative.Length == 0 ? "My Drive" : Path.GetFileName(relative),
            ["mimeType"] = MimeOf(relative),
            ["parents"] = relative.Length == 0 ? new List<object?>() : new List<object?> { IdOf(Parent(relative)) },
            ["modifiedTime"] = Modified(relative).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["trashed"] = false,
        };
        if (!Directory.Exists(Full(relative))) file["size"] = new FileInfo(Full(relative)).Length.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return file;
    }

    private string IdOf(string relative)
    {
        if (ids.TryGetValue(relative, out var id)) return id;
        id = IssuedTokens.NewValue();
        ids[relative] = id;
        paths[id] = relative;
        return id;
    }

    private string Full(string relative) => relative.Length == 0 ? root : Path.Combine(root, relative);
    private bool Exists(string relative) => Directory.Exists(Full(relative)) || File.Exists(Full(relative));
    /// <summary>
    /// Every file reports application/octet-stream, ignoring the mimeType given at create. Drive
    /// keeps or detects a type.
    /// </summary>
    private string MimeOf(string relative) => Directory.Exists(Full(relative)) ? FolderMime : "application/octet-stream";
    private DateTime Modified(string relative) => Directory.Exists(Full(relative)) ? Directory.GetLastWriteTimeUtc(Full(relative)) : File.GetLastWriteTimeUtc(Full(relative));
    private static string Parent(string relative) => relative.LastIndexOf('/') is var slash && slash < 0 ? "" : relative[..slash];
    private static string Join(string parent, string name) => parent.Length == 0 ? name : parent + "/" + name;
    private static bool ValidName(string name) => name.Length > 0 && name is not ("." or "..") && name.IndexOfAny(['/', '\\']) < 0;

    /// <summary>The parts of a multipart/related body, each without its headers.</summary>
    private static List<byte[]> Parts(StandInRequest request)
    {
        var parts = new List<byte[]>();
        var boundary = Regex.Match(request.Headers["Content-Type"] ?? "", @"boundary=""?([^"";]+)""?").Groups[1].Value;
        if (boundary.Length == 0) return parts;
        var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        var body = request.Body.AsSpan();
        var at = body.IndexOf(delimiter);
        while (at >= 0)
        {
            var start = at + delimiter.Length;
            if (body[start..].StartsWith("--"u8)) break;
            start += 2;
            var next = body[start..].IndexOf(delimiter);
            if (next < 0) break;
            // Without the line break that ends the part, before the next delimiter.
            var part = body.Slice(start, next - 2);
            var split = part.StartsWith("\r\n"u8) ? -2 : part.IndexOf("\r\n\r\n"u8);
            if (split == -1) return [];
            parts.Add(part[(split + 4)..].ToArray());
            at = start + next;
        }
        return parts;
    }

    /// <summary>The consent page: signed in at once, it sends the browser back to the redirect
    /// address with a code, bound to that address and the PKCE challenge.</summary>
    private StandInResponse Consent(StandInRequest request)
    {
        var redirect = request.Query("redirect_uri");
        if (string.IsNullOrEmpty(request.Query("client_id")) || string.IsNullOrEmpty(redirect) || request.Query("response_type") != "code")
            return StandInResponse.Text("Error 400: invalid_request", 400);
        var code = tokens.NewCode(redirect + "\n" + request.Query("code_challenge") + "\n" + request.Query("code_challenge_method"));
        var back = redirect + (redirect.Contains('?') ? "&" : "?") + "state=" + Uri.EscapeDataString(request.Query("state") ?? "")
            + "&code=" + code + "&scope=" + Uri.EscapeDataString(request.Query("scope") ?? "");
        var page = $"<!doctype html><meta http-equiv=\"refresh\" content=\"0;url={HttpUtility.HtmlAttributeEncode(back)}\">"
            + $"<p>Signed in as {HttpUtility.HtmlEncode(Environment.UserName)}. <a href=\"{HttpUtility.HtmlAttributeEncode(back)}\">Continue</a></p>";
        return new StandInResponse(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(page));
    }

    private StandInResponse Token(StandInRequest request)
    {
        var form = HttpUtility.ParseQueryString(request.BodyText);
        // Any non-empty client id and secret are accepted, whereas Google checks them against the
        // registered client.
        if (string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
            return StandInResponse.Json(new { error = "invalid_client" }, 401);
        const string scope = "https://www.googleapis.com/auth/drive.file";
        switch (form["grant_type"])
        {
            case "authorization_code" when tokens.TakeCode(form["code"], out var bound) && Verified(bound.Split('\n'), form):
                return StandInResponse.Json(new { access_token = tokens.NewAccess(), expires_in = 3599, refresh_token = tokens.NewRefresh(), scope, token_type = "Bearer" });
            case "refresh_token" when tokens.IsRefresh(form["refresh_token"]):
                return StandInResponse.Json(new { access_token = tokens.NewAccess(), expires_in = 3599, scope, token_type = "Bearer" });
        }
        return StandInResponse.Json(new { error = "invalid_grant" }, 400);
    }

    /// <summary>The code's redirect address matches, and so does its challenge: the verifier's SHA-256 in
    /// base64url for S256, the verifier itself otherwise.</summary>
    private static bool Verified(string[] bound, System.Collections.Specialized.NameValueCollection form)
    {
        if (bound is not [var redirect, var challenge, var method] || redirect != form["redirect_uri"]) return false;
        if (challenge.Length == 0) return true;
        var verifier = form["code_verifier"] ?? "";
        var expected = method == "S256"
            ? Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_')
            : verifier;
        return expected == challenge;
    }

    private static StandInResponse Error(int code, string message) =>
        StandInResponse.Json(new { error = new { code, message } }, code);
}
