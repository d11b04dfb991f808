// The HTTP side of the stand-in for the game's servers: one HttpListener on 127.0.0.1 taking one
// request at a time, JSON in and out, and the refusal body {"code","message"} the game client reads.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Bars.Online;

namespace BarsServer;

/// <summary>A request the stand-in refuses: the status and the code go back in the refusal body.</summary>
public sealed class Refusal : Exception
{
    public readonly int Status;
    public readonly string Code;
    public Refusal(int status, string code, string message) : base(message) { Status = status; Code = code; }
}

/// <summary>
/// One request. Route is the method and the path with every id (a segment holding "_", as every
/// id this stand-in issues does) written "*", for example "POST matches/*/incidents/*"; Ids are
/// those segments in order.
/// </summary>
public sealed class Call
{
    public string Method, Route, Bearer, Text;
    public string[] Ids;
    public Dictionary<string, string> Query;
    public JsonObject Body;

    public string Str(string key) => Body?[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;
    public int Int(string key) => Body?[key] is JsonValue v && v.TryGetValue(out int i) ? i : 0;
    public double Num(string key) => Body?[key] is JsonValue v && v.TryGetValue(out double d) ? d : 0;
    public bool Bool(string key) => Body?[key] is JsonValue v && v.TryGetValue(out bool b) && b;
    public string Need(string key) =>
        string.IsNullOrWhiteSpace(Str(key)) ? throw new Refusal(400, "invalid_request", "The request needs \"" + key + "\".") : Str(key);
}

/// <summary>An answer: a JSON body, or a redirect when Location is set.</summary>
public sealed class Reply
{
    public int Status = 200;
    public JsonNode Body;
    public string Location;
    public static Reply Json(JsonNode body, int status = 200) => new Reply { Body = body, Status = status };
}

/// <summary>
/// One instance of the stand-in. A world instance is the sign-in service, the server list and a
/// game server; a self-hosted one is a game server only, listed on the world's list.
/// </summary>
public sealed class StandIn : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly SignInService signIn;
    readonly ServerList list;
    readonly GameServer game;
    readonly string worldList;
    readonly bool selfHosted;
    public readonly string BaseUrl;

    public StandIn(int port, bool selfHosted, string password, string worldList)
    {
        BaseUrl = "http://127.0.0.1:" + port;
        listener.Prefixes.Add(BaseUrl + "/");
        this.selfHosted = selfHosted;
        this.worldList = worldList;
        if (!selfHosted)
        {
            signIn = new SignInService(BaseUrl + "/id");
            list = new ServerList(port);
        }
        game = new GameServer(selfHosted, password, signIn, worldList == null ? null : new Uri(worldList).GetLeftPart(UriPartial.Authority));
    }

    /// <summary>A port nothing listens on now, for a test to start an instance on.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public async Task Start()
    {
        listener.Start();
        _ = Serve();
        if (selfHosted)
        {
            var entry = new JsonObject
            {
                ["name"] = "Self-hosted yard", ["port"] = new Uri(BaseUrl).Port, ["serverId"] = game.ServerId,
                ["passwordRequired"] = game.PasswordRequired,
            };
            using var http = new HttpClient();
            (await http.PostAsync(worldList, new StringContent(entry.ToJsonString(), Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        }
    }

    public string Describe() => selfHosted
        ? "Self-hosted game server on " + BaseUrl + (game.PasswordRequired ? " (password required)" : "") + ", listed on " + worldList
        : "Game server on " + BaseUrl + "; sign-in issuer " + BaseUrl + "/id; server list " + BaseUrl + "/servers";

    /// <summary>For a test, which cannot wait out a window: every institution's clock runs one decision window on.</summary>
    public void NextWindow()
    {
        foreach (var at in game.Institutions) at.Started -= Institution.WindowSeconds * 1000L;
    }

    public void Dispose() => listener.Close();

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            await Answer(context);
        }
    }

    async Task Answer(HttpListenerContext context)
    {
        var request = context.Request;
        Reply reply;
        try
        {
            var text = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
            var segments = request.Url.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            var auth = request.Headers["Authorization"] ?? "";
            var call = new Call
            {
                Method = request.HttpMethod,
                Route = request.HttpMethod + " " + string.Join("/", segments.Select(s => s.Contains('_') ? "*" : s)),
                Ids = segments.Where(s => s.Contains('_')).ToArray(),
                Query = BarsIdentitySignIn.Query(request.Url.Query),
                Bearer = auth.StartsWith("Bearer ") ? auth[7..] : null,
                Text = text,
            };
            if ((request.ContentType ?? "").StartsWith("application/json") && text.Length > 0)
                call.Body = JsonNode.Parse(text) as JsonObject ?? throw new Refusal(400, "invalid_request", "The body must be a JSON object.");
            reply = signIn?.Handle(call) ?? list?.Handle(call) ?? await game.Handle(call)
                ?? throw new Refusal(404, "not_found", "Nothing answers " + call.Route + " here.");
        }
        catch (Refusal refusal)
        {
            reply = Reply.Json(new JsonObject { ["code"] = refusal.Code, ["message"] = refusal.Message }, refusal.Status);
        }
        catch (System.Text.Json.JsonException)
        {
            reply = Reply.Json(new JsonObject { ["code"] = "invalid_request", ["message"] = "The body is not JSON." }, 400);
        }
        catch (Exception failure)
        {
            reply = Reply.Json(new JsonObject { ["code"] = "server_error", ["message"] = failure.Message }, 500);
        }
        var response = context.Response;
        response.StatusCode = reply.Status;
        if (reply.Location != null) response.RedirectLocation = reply.Location;
        var bytes = Encoding.UTF8.GetBytes(reply.Body?.ToJsonString() ?? "");
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }
}
