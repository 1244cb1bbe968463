// Stand-in of selbevex central, not part of the product: the maker's own server, answered here
// plainly in memory so the central account, the Discord share and the buddy chat can run on this
// machine. It answers the routes the program's client code sends (services "selbevex-central" and
// "selbevex-discord", one login), and the approval page a browser would open. Who approves, and
// what the other people on central do, is said by the caller: the approval page's "user" and
// "answer" query, and Befriend, AskToBefriend and Say. It has no store: nothing here sells or
// grants anything.
using System.Net;
using System.Text.Json;

namespace Selbevex.StandIn;

public sealed class CentralRoutes
{
    private const string TokenHeader = "authToken";

    /// <summary>Someone who pulsed within this long shows online.</summary>
    private static readonly TimeSpan OnlineWindow = TimeSpan.FromMinutes(5);

    private sealed class Connection
    {
        public Guid ConnectionId;
        public string? Permit;
    }

    private sealed record Message(long Seq, string Id, Guid From, Guid To, DateTime Sent, string Body)
    {
        public DateTime? ReadAt { get; set; }
    }

    private readonly object gate = new();
    private readonly Dictionary<string, Guid> users = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Guid, string> names = [];
    private readonly Dictionary<Guid, Connection> connections = [];
    /// <summary>Each permit an answered request got: the user, and whether they refused it.</summary>
    private readonly Dictionary<string, (Guid User, bool Refused)> permits = new(StringComparer.Ordinal);
    private readonly HashSet<(Guid, Guid)> friends = [];
    private readonly List<(Guid From, Guid To, DateTime Created)> asks = [];
    private readonly List<Message> messages = [];
    private readonly Dictionary<Guid, (DateTime At, string Place, string? Detail, bool Idle)> presence = [];

    /// <summary>What the Discord status route says.</summary>
    public bool DiscordAvailable { get; set; } = true;

    /// <summary>How many times the Discord status was asked for.</summary>
    public int DiscordStatusChecks { get; private set; }

    /// <summary>The songs shared to Discord: name, author, format and the audio's size.</summary>
    public List<(string Song, string Author, string Format, int Bytes)> Shared { get; } = [];

    /// <summary>The id of the user of that name, made the first time it is asked for.</summary>
    public Guid User(string name)
    {
        lock (gate)
        {
            if (!users.TryGetValue(name, out var id))
            {
                users[name] = id = Guid.NewGuid();
                names[id] = name;
            }
            return id;
        }
    }

    public void Befriend(string a, string b)
    {
        var (x, y) = (User(a), User(b));
        lock (gate) { friends.Add((x, y)); friends.Add((y, x)); }
    }

    public void AskToBefriend(string from, string to)
    {
        var (x, y) = (User(from), User(to));
        lock (gate) asks.Add((x, y, DateTime.UtcNow));
    }

    public void Say(string from, string to, string text)
    {
        var (x, y) = (User(from), User(to));
        lock (gate) Post(x, y, text);
    }

    private Message Post(Guid from, Guid to, string text)
    {
        var message = new Message(messages.Count + 1, Guid.NewGuid().ToString(), from, to, DateTime.UtcNow, text);
        messages.Add(message);
        return message;
    }

    /// <summary>The routes of both names of the one login, "selbevex-central" and "selbevex-discord".</summary>
    public Task<StandInResponse> AnswerAsync(StandInRequest request)
    {
        lock (gate) return Task.FromResult(Answer(request));
    }

    private StandInResponse Answer(StandInRequest request)
    {
        var path = request.Url.AbsolutePath.Trim('/');
        if (request.Url.Host.StartsWith("www.", StringComparison.Ordinal))
            return path.Split('/') is [var page, var id] && page is "appconnection" or "connect" && Guid.TryParse(id, out var requestId)
                ? ApprovalPage(requestId, request.Query("user") ?? "Stand-in user", request.Query("answer") == "refuse")
                : StandInResponse.NotFound;

        switch (request.Method, path)
        {
            case ("POST", "AppConnection/Request"):
            {
                var requestId = Field(Body(request), "RequestId").GetGuid();
                var connection = new Connection { ConnectionId = Guid.NewGuid() };
                connections[requestId] = connection;
                return StandInResponse.Json(connection.ConnectionId);
            }
            case ("GET", _) when path.StartsWith("AppConnection/Poll/", StringComparison.Ordinal):
            {
                if (!Guid.TryParse(path["AppConnection/Poll/".Length..], out var requestId)
                    || !connections.TryGetValue(requestId, out var connection)
                    || request.Query("connectionId") != connection.ConnectionId.ToString())
                    return StandInResponse.NotFound;
                return connection.Permit is null ? new StandInResponse(204, "text/plain", []) : StandInResponse.Text(connection.Permit);
            }
        }

        // Everything else is the signed-in user's.
        if (request.Headers[TokenHeader] is not { } token || !permits.TryGetValue(token, out var permit))
            return StandInResponse.Text("unknown token", 401);
        if (permit.Refused)
            return StandInResponse.Text("this computer was refused", 401);
        var me = permit.User;

        switch (request.Method, path)
        {
            case ("GET", "Account/Validate"):
                return StandInResponse.Json(new { userId = me, name = names[me], authKey = token });
            case ("GET", "Discord/Discord/Status"):
                DiscordStatusChecks++;
                return StandInResponse.Json(new { available = DiscordAvailable });
            case ("POST", "Discord/Discord/ShareSong"):
                return Share(Body(request));
            case ("POST", "Buddies/Pulse"):
                return Pulse(me, Body(request));
            case ("GET", "Buddies/Conversation"):
            {
                var other = Guid.Parse(request.Query("userId")!);
                var before = request.Query("before") is { } b ? long.Parse(b) : long.MaxValue;
                var take = int.Parse(request.Query("take") ?? "40");
                var rows = messages.Where(m => Between(m, me, other) && m.Seq < before).TakeLast(take);
                return StandInResponse.Json(rows.Select(Wire).ToList());
            }
            case ("POST", "Buddies/Send"):
            {
                var body = Body(request);
                return StandInResponse.Json(Wire(Post(me, Field(body, "toId").GetGuid(), Field(body, "body").GetString() ?? "")));
            }
            case ("POST", "Buddies/MarkRead"):
            {
                var other = Field(Body(request), "userId").GetGuid();
                foreach (var m in messages.Where(m => m.From == other && m.To == me && m.ReadAt is null)) m.ReadAt = DateTime.UtcNow;
                return StandInResponse.Json(new { ok = true });
            }
            case ("POST", "Buddies/Answer"):
            {
                var body = Body(request);
                var other = Field(body, "userId").GetGuid();
                if (asks.RemoveAll(a => a.From == other && a.To == me) == 0) return StandInResponse.NotFound;
                if (Field(body, "accept").GetBoolean()) { friends.Add((me, other)); friends.Add((other, me)); }
                return StandInResponse.Json(new { ok = true });
            }
        }
        return StandInResponse.NotFound;
    }

    /// <summary>The user answers the request on the website; the poll then hands out a permit, which validates only if they approved.</summary>
    private StandInResponse ApprovalPage(Guid requestId, string user, bool refuse)
    {
        if (!connections.TryGetValue(requestId, out var connection)) return StandInResponse.NotFound;
        if (connection.Permit is null)
        {
            connection.Permit = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray());
            permits[connection.Permit] = (User(user), refuse);
        }
        return new StandInResponse(200, "text/html; charset=utf-8",
            System.Text.Encoding.UTF8.GetBytes($"<p>{WebUtility.HtmlEncode(user)}: this computer was {(refuse ? "refused" : "approved")}.</p>"));
    }

    private StandInResponse Share(JsonElement body)
    {
        var format = Field(body, "Format").GetString() ?? "";
        var audio = Convert.FromBase64String(Field(body, "Audio").GetString() ?? "");
        if (audio.Length == 0 || format is not ("ogg" or "wav"))
            return StandInResponse.Json(new { message = "The share needs ogg or wav audio." }, 400);
        var song = Field(body, "SongName").GetString() ?? "";
        Shared.Add((song, Field(body, "Author").GetString() ?? "", format, audio.Length));
        return StandInResponse.Json(new { ok = true, message = $"Shared {song} to #ezm-song-sharing." });
    }

    private StandInResponse Pulse(Guid me, JsonElement body)
    {
        var now = DateTime.UtcNow;
        presence[me] = (now, Field(body, "place").GetString() ?? "", Field(body, "detail").GetString(), Field(body, "idle").GetBoolean());
        DateTime? since = Field(body, "since").ValueKind == JsonValueKind.Null ? null : Field(body, "since").GetDateTime();
        var buddies = friends.Where(f => f.Item1 == me).Select(f => f.Item2).Select(id => new
        {
            id,
            name = names[id],
            gamertag = (string?)null,
            where = presence.TryGetValue(id, out var p) && now - p.At < OnlineWindow
                ? new { online = true, idle = p.Idle, place = p.Place, detail = p.Detail, lastSeen = (DateTime?)p.At }
                : new { online = false, idle = false, place = "", detail = (string?)null, lastSeen = (DateTime?)null },
            unread = messages.Count(m => m.From == id && m.To == me && m.ReadAt is null),
        }).ToList();
        return StandInResponse.Json(new
        {
            since = now,
            buddies,
            incoming = asks.Where(a => a.To == me).Select(a => new { id = a.From, name = names[a.From], created = a.Created }).ToList(),
            outgoing = asks.Where(a => a.From == me).Select(a => new { id = a.To, name = names[a.To], created = a.Created }).ToList(),
            // At or after the watermark: a message sent in the same tick is sent twice rather than lost.
            messages = messages.Where(m => (m.From == me || m.To == me) && (since is null || m.Sent >= since)).Select(Wire).ToList(),
        });
    }

    private static bool Between(Message m, Guid a, Guid b) => (m.From == a && m.To == b) || (m.From == b && m.To == a);

    private static object Wire(Message m) => new
    {
        seq = m.Seq, id = m.Id, fromId = m.From, toId = m.To, sent = m.Sent, body = m.Body,
        fileName = (string?)null, fileSize = (int?)null, fileIsImage = false, readAt = m.ReadAt,
    };

    private static JsonElement Body(StandInRequest request) => JsonDocument.Parse(request.Body).RootElement;

    /// <summary>A property by name, whatever its case (the client writes some camelCase, some PascalCase).</summary>
    private static JsonElement Field(JsonElement body, string name) =>
        body.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
}
