// Stand-in server, not part of the product: it answers on 127.0.0.1 the web services that the
// program's service providers call, so they can run on this machine. The program reaches it
// through ServiceEnvironment's proxyBase setting, which turns every request into
// proxyBase + serviceId + "/" + escaped(original address); each service's routes are added with Add.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Selbevex.StandIn;

/// <summary>One request as the provider sent it: the original address it asked for.</summary>
public sealed record StandInRequest(string Method, Uri Url, WebHeaderCollection Headers, byte[] Body)
{
    /// <summary>A query parameter of the original address, or null.</summary>
    public string? Query(string name) =>
        System.Web.HttpUtility.ParseQueryString(Url.Query)[name];

    public string BodyText => Encoding.UTF8.GetString(Body);
}

/// <summary>What a route answers.</summary>
public sealed record StandInResponse(int Status, string ContentType, byte[] Body)
{
    public static StandInResponse Json(object value, int status = 200) =>
        new(status, "application/json", JsonSerializer.SerializeToUtf8Bytes(value));

    public static StandInResponse Text(string text, int status = 200) =>
        new(status, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text));

    public static StandInResponse Bytes(byte[] bytes, string contentType = "application/octet-stream") =>
        new(200, contentType, bytes);

    public static readonly StandInResponse NotFound = Text("not found", 404);
}

/// <summary>
/// An HTTP listener on 127.0.0.1 that hands each request to the routes of the service named by the
/// first path segment.
/// </summary>
public sealed class StandInServer : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, Func<StandInRequest, Task<StandInResponse>>> services = new(StringComparer.Ordinal);

    /// <param name="port">The port on 127.0.0.1; 0 takes a free one.</param>
    public StandInServer(int port = 0)
    {
        Port = port != 0 ? port : FreePort();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
    }

    public int Port { get; }

    /// <summary>The value of the program's proxyBase setting that points it here.</summary>
    public string ProxyBase => $"http://127.0.0.1:{Port}/";

    /// <summary>Answers the requests of one service.</summary>
    public void Add(string serviceId, Func<StandInRequest, Task<StandInResponse>> routes) => services[serviceId] = routes;

    public void Start()
    {
        listener.Start();
        _ = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        StandInResponse response;
        try
        {
            // The raw path keeps the escaped original address in one segment.
            var path = context.Request.RawUrl ?? "/";
            var slash = path.IndexOf('/', 1);
            var serviceId = slash < 0 ? path.Trim('/') : path[1..slash];
            var original = slash < 0 ? "" : Uri.UnescapeDataString(path[(slash + 1)..]);
            using var body = new MemoryStream();
            await context.Request.InputStream.CopyToAsync(body);
            response = services.TryGetValue(serviceId, out var routes) && Uri.TryCreate(original, UriKind.Absolute, out var url)
                ? await routes(new StandInRequest(context.Request.HttpMethod, url, (WebHeaderCollection)context.Request.Headers, body.ToArray()))
                : StandInResponse.NotFound;
        }
        catch (Exception ex)
        {
            response = StandInResponse.Text(ex.Message, 500);
        }
        try
        {
            context.Response.StatusCode = response.Status;
            context.Response.ContentType = response.ContentType;
            context.Response.ContentLength64 = response.Body.Length;
            await context.Response.OutputStream.WriteAsync(response.Body);
            context.Response.Close();
        }
        catch (HttpListenerException) { }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        if (listener.IsListening) listener.Stop();
        listener.Close();
    }
}
