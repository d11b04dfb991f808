// A stand-in for the server list (BarsServerList.OurList): GET /servers answers the document that
// BarsServerList.Servers and Reasons read, listing this instance and every self-hosted instance that
// announced itself with POST /servers.
using System.Text.Json.Nodes;

namespace BarsServer;

public sealed class ServerList
{
    readonly List<(string name, int port, bool passwordRequired, long seen)> servers = new();

    public ServerList(int port) { servers.Add(("Bars stand-in", port, false, Clock.Now)); }

    public Reply Handle(Call call)
    {
        if (call.Route == "POST servers")
        {
            var port = call.Int("port");
            if (port < 1 || port > 65535) throw new Refusal(400, "invalid_request", "A listed server needs its port.");
            servers.RemoveAll(s => s.port == port);
            servers.Add((call.Str("name") ?? "Self-hosted", port, call.Bool("passwordRequired"), Clock.Now));
            return Reply.Json(new JsonObject { ["listed"] = servers.Count });
        }
        if (call.Route != "GET servers") return null;
        return Reply.Json(new JsonObject
        {
            ["servers"] = Json.Array(servers.Select(s => new JsonObject
            {
                ["name"] = s.name, ["address"] = "127.0.0.1", ["port"] = s.port, ["url"] = "http://127.0.0.1:" + s.port,
                ["world"] = "Bars stand-in", ["version"] = "1", ["passwordRequired"] = s.passwordRequired,
                ["lastSeenSeconds"] = (int)((Clock.Now - s.seen) / 1000),
            })),
            ["reasons"] = Json.Array(new[] { ("cheating", "Cheating"), ("abuse", "Abusive host or players"), ("offline", "Never answers") }
                .Select(r => new JsonObject { ["id"] = r.Item1, ["says"] = r.Item2 })),
        });
    }
}
