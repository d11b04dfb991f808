// A stand-in for the game server's account side: sessions, join passes, tickets, profiles, friends,
// push registrations and the personality. Each institution (Institution.cs) answers the calls under
// /matches/{id}/. State lives in memory and is lost when the program ends.
using System.Text;
using System.Text.Json.Nodes;

namespace BarsServer;

static class Ids
{
    public static string New(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N");
}

static class Clock
{
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static string Iso(long millis) => DateTimeOffset.FromUnixTimeMilliseconds(millis).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
}

static class Json
{
    public static JsonArray Array(IEnumerable<JsonNode> items) => new JsonArray(items.ToArray());
    public static JsonArray Strings(IEnumerable<string> items) => new JsonArray(items.Select(s => (JsonNode)s).ToArray());
}

/// <summary>A player's account on this server.</summary>
public sealed class Account
{
    public readonly string Id = Ids.New("account"), ProfileId = Ids.New("profile");
    public string Email = "", Name = "";
    public bool NameSet, AppearanceSet;
    public readonly HashSet<Account> Friends = new(), Blocked = new();
    public readonly HashSet<string> PushTokens = new();
    public readonly List<JsonNode> Lived = new();
    public JsonObject Personality;
    public string CharacterName => NameSet ? Name : "New Arrival";
    public JsonObject Card() => new JsonObject { ["profileId"] = ProfileId, ["characterName"] = CharacterName };
    public void Remember(string text) => Lived.Add(new JsonObject { ["at"] = Clock.Iso(Clock.Now), ["text"] = text });
}

/// <summary>A letter between two accounts. Standard mail arrives an hour after it is sent.</summary>
public sealed class Letter
{
    public readonly string Id = Ids.New("mail");
    public Account From, To;
    public string Subject, Body, ReadAt;
    public long SentAt, DeliverAt;
    public bool Instant, Answered;
    public int RequestCredits;
    public bool Delivered => DeliverAt <= Clock.Now;

    public JsonObject ToJson() => new JsonObject
    {
        ["id"] = Id, ["fromProfileId"] = From.ProfileId, ["toProfileId"] = To.ProfileId, ["subject"] = Subject, ["body"] = Body,
        ["sentAt"] = Clock.Iso(SentAt), ["deliveredAt"] = Delivered ? Clock.Iso(DeliverAt) : null, ["readAt"] = ReadAt,
        ["instant"] = Instant, ["requestCredits"] = RequestCredits,
        ["canRespondToRequest"] = RequestCredits > 0 && !Answered && Delivered,
    };
}

public sealed class GameServer
{
    public readonly string ServerId = Ids.New("server");
    readonly bool selfHosted;
    readonly string password, world;
    readonly SignInService signIn;
    /// <summary>By identity subject; on a self-hosted instance by the world account's profile.</summary>
    readonly Dictionary<string, Account> accounts = new();
    readonly Dictionary<string, Account> sessions = new();
    readonly Dictionary<string, (Account account, string serverId, long expires)> passes = new();
    readonly Dictionary<string, Account> tickets = new();
    readonly List<(string id, Account from, Account to)> requests = new();
    public readonly List<Letter> Letters = new();
    public readonly List<Institution> Institutions = new();

    static readonly (string id, string prompt, string[] answers)[] Situations =
    {
        ("cell-search", "Officers toss your cell and take your radio.", new[] { "comply", "argue", "file-grievance" }),
        ("yard-debt", "Someone on the yard says you owe them.", new[] { "pay", "refuse", "stall" }),
    };

    public GameServer(bool selfHosted, string password, SignInService signIn, string world)
    {
        this.selfHosted = selfHosted;
        this.password = password ?? "";
        this.signIn = signIn;
        this.world = world;
        if (selfHosted) Institutions.Add(new Institution(this, "Self-hosted yard", "minimum"));
        else
        {
            Institutions.Add(new Institution(this, "North Ridge", "medium"));
            Institutions.Add(new Institution(this, "South Fork", "minimum"));
        }
    }

    public bool PasswordRequired => password != "";

    public IEnumerable<(Institution at, Player player)> PlayersOf(Account account) =>
        Institutions.SelectMany(i => i.Players.Where(p => p.Account == account).Select(p => (i, p)));

    public async Task<Reply> Handle(Call call)
    {
        switch (call.Route)
        {
            case "GET health":
                return Reply.Json(new JsonObject
                {
                    ["selfHosted"] = selfHosted, ["passwordRequired"] = PasswordRequired, ["serverId"] = ServerId,
                    ["serverName"] = selfHosted ? "Self-hosted yard" : "Bars stand-in", ["worldName"] = "Bars stand-in",
                });
            case "POST sessions":
                return Reply.Json(await OpenSession(call));
            case "POST passes/redeem":
                return Reply.Json(Redeem(call));
        }
        var account = Signed(call);
        if (call.Route.StartsWith(call.Method + " matches/*"))
        {
            var at = Institutions.FirstOrDefault(i => i.Id == call.Ids[0]) ?? throw new Refusal(404, "match_not_found", "There is no such institution.");
            var player = at.Players.FirstOrDefault(p => p.Account == account)
                         ?? throw new Refusal(403, "not_in_match", "You are not held in " + at.Name + ".");
            return Reply.Json(at.Handle(call, player));
        }
        JsonNode answer = call.Route switch
        {
            "POST passes" => Pass(call, account),
            "GET character-profile" => Profile(account),
            "POST character-profile" => Name(account, call.Need("characterName")),
            "POST tickets" => Ticket(call.Need("role"), account),
            "GET tickets/*" => tickets.TryGetValue(call.Ids[0], out var owner) && owner == account
                ? TicketJson(call.Ids[0], account) : throw new Refusal(404, "ticket_not_found", "There is no such ticket."),
            "GET friends" => Friends(account),
            "POST friends" => AskByEmail(account, call.Need("email")),
            "POST friends/*/accept" or "POST friends/*/dismiss" or "POST friends/*/remove" or "POST friends/*/block"
                or "POST friends/*/unblock" => Friend(account, call.Ids[0], call.Route[(call.Route.LastIndexOf('/') + 1)..]),
            "GET character-lived" => new JsonObject { ["events"] = Json.Array(account.Lived.Select(e => e.DeepClone())) },
            "GET character-days" => new JsonObject
            {
                ["days"] = Json.Array(PlayersOf(account).Select(x => new JsonObject
                {
                    ["matchId"] = x.at.Id, ["institution"] = x.at.Name, ["day"] = x.at.Day, ["momentIndex"] = x.at.Moment,
                })),
            },
            "GET character-personality" => account.Personality?.DeepClone() ?? new JsonObject { ["source"] = "none" },
            "GET personality-quiz" => new JsonObject
            {
                ["situations"] = Json.Array(Situations.Select(s => new JsonObject
                {
                    ["id"] = s.id, ["prompt"] = s.prompt, ["answers"] = Json.Strings(s.answers),
                })),
            },
            "POST personality-quiz/answers" => Answers(account, call.Body?["answers"] as JsonObject),
            "GET personality-offers" => new JsonObject
            {
                ["offers"] = Json.Array(Offers(account).Select((seed, i) => new JsonObject { ["seed"] = seed, ["summary"] = "Base " + (i + 1) })),
            },
            "POST character-document" => ChooseBase(account, call),
            "POST push" => Push(account, call, true),
            "DELETE push" => Push(account, call, false),
            "POST push/test" => new JsonObject
            {
                ["configured"] = account.PushTokens.Count > 0, ["queued"] = account.PushTokens.Count, ["sent"] = 0,
                ["summary"] = account.PushTokens.Count + " test reminder(s) queued; this stand-in has no push service to send them.",
            },
            _ => null,
        };
        return answer == null ? null : Reply.Json(answer);
    }

    Account Signed(Call call) =>
        call.Bearer == null ? throw new Refusal(401, "authentication_required", "Sign in first.")
        : sessions.TryGetValue(call.Bearer, out var account) ? account
        : throw new Refusal(401, "invalid_session", "That session is not known here.");

    /// <summary>
    /// On the world instance the bearer is the sign-in service's access token; on a self-hosted one
    /// it is a join pass the world issued for this server, checked there after the password.
    /// </summary>
    async Task<JsonObject> OpenSession(Call call)
    {
        Account account;
        if (!selfHosted)
        {
            var who = signIn.Holder(call.Bearer)
                      ?? throw new Refusal(401, "authentication_required", "The sign-in token is missing, unknown or expired.");
            if (!accounts.TryGetValue(who.Subject, out account)) accounts[who.Subject] = account = new Account { Email = who.Email };
        }
        else
        {
            if (PasswordRequired && call.Str("password") != password) throw new Refusal(403, "wrong_password", "That is not this server's password.");
            using var http = new HttpClient();
            var redeem = new JsonObject { ["pass"] = call.Bearer ?? "", ["serverId"] = ServerId };
            var answer = await http.PostAsync(world + "/passes/redeem", new StringContent(redeem.ToJsonString(), Encoding.UTF8, "application/json"));
            var body = JsonNode.Parse(await answer.Content.ReadAsStringAsync());
            if (!answer.IsSuccessStatusCode) throw new Refusal(403, (string)body["code"], (string)body["message"]);
            var worldProfile = (string)body["profileId"];
            if (!accounts.TryGetValue(worldProfile, out account)) accounts[worldProfile] = account = new Account();
        }
        var token = Ids.New("session");
        sessions[token] = account;
        return new JsonObject
        {
            ["playerId"] = account.Id, ["profileId"] = account.ProfileId, ["displayName"] = account.CharacterName, ["accessToken"] = token,
            ["protocol"] = 1, ["minimumProtocol"] = 1, ["serverProtocol"] = 1, ["expiresAt"] = Clock.Iso(Clock.Now + 86_400_000L),
            ["pool"] = call.Str("pool") ?? "", ["platform"] = call.Str("platform") ?? "",
        };
    }

    JsonObject Pass(Call call, Account account)
    {
        var pass = Ids.New("pass");
        var expires = Clock.Now + 300_000L;
        passes[pass] = (account, call.Need("serverId"), expires);
        return new JsonObject { ["pass"] = pass, ["serverId"] = call.Str("serverId"), ["url"] = call.Str("url") ?? "", ["expiresAt"] = Clock.Iso(expires) };
    }

    /// <summary>A pass is good once, for the server it was issued for, for five minutes.</summary>
    JsonObject Redeem(Call call)
    {
        if (!passes.Remove(call.Str("pass") ?? "", out var pass) || pass.serverId != call.Str("serverId") || pass.expires < Clock.Now)
            throw new Refusal(403, "invalid_join_pass", "The join pass is unknown, used, expired or for another server.");
        return new JsonObject { ["profileId"] = pass.account.ProfileId };
    }

    JsonObject Profile(Account account) => new JsonObject
    {
        ["characterName"] = account.CharacterName, ["nameSet"] = account.NameSet, ["appearanceSet"] = account.AppearanceSet,
        ["carriedNames"] = new JsonArray(),
    };

    JsonObject Name(Account account, string name)
    {
        account.Name = name;
        account.NameSet = true;
        account.Remember("Took the name " + name + ".");
        return Profile(account);
    }

    /// <summary>One waiting player is enough: the ticket is matched at once, where the account already is or else the first institution.</summary>
    JsonObject Ticket(string role, Account account)
    {
        if (role != "Inmate" && role != "Officer") throw new Refusal(400, "invalid_role", "Choose Inmate or Officer.");
        var at = PlayersOf(account).Select(x => x.at).FirstOrDefault() ?? Institutions[0];
        at.Join(account, role);
        var id = Ids.New("ticket");
        tickets[id] = account;
        return TicketJson(id, account);
    }

    JsonObject TicketJson(string id, Account account)
    {
        var (at, player) = PlayersOf(account).First();
        return new JsonObject
        {
            ["id"] = id, ["status"] = "matched", ["career"] = player.Role, ["waitingPlayers"] = 1, ["requiredPlayers"] = 1, ["persistent"] = true,
            ["match"] = new JsonObject
            {
                ["id"] = at.Id, ["status"] = "active", ["yourSlot"] = at.Players.IndexOf(player), ["capacity"] = Institution.Capacity,
                ["population"] = at.Players.Count, ["persistent"] = true,
                ["players"] = Json.Array(at.Players.Select((p, slot) => new JsonObject
                {
                    ["playerId"] = p.Id, ["profileId"] = p.Account.ProfileId, ["displayName"] = p.Account.CharacterName, ["career"] = p.Role,
                    ["ready"] = true, ["you"] = p == player, ["slot"] = slot,
                })),
            },
        };
    }

    JsonObject Friends(Account account) => new JsonObject
    {
        ["friends"] = Json.Array(account.Friends.Select(f => f.Card())),
        ["blocked"] = Json.Array(account.Blocked.Select(f => f.Card())),
        ["incoming"] = Json.Array(requests.Where(r => r.to == account).Select(r => new JsonObject { ["requestId"] = r.id, ["profile"] = r.from.Card() })),
        ["outgoing"] = Json.Array(requests.Where(r => r.from == account).Select(r => new JsonObject { ["requestId"] = r.id, ["profile"] = r.to.Card() })),
    };

    public JsonObject Ask(Account from, Account to)
    {
        if (to == from) throw new Refusal(400, "friend_self", "You cannot befriend yourself.");
        if (!from.Friends.Contains(to) && !requests.Any(r => r.from == from && r.to == to)) requests.Add((Ids.New("request"), from, to));
        return new JsonObject { ["notice"] = "Your friend request to " + to.CharacterName + " is waiting on them." };
    }

    JsonObject AskByEmail(Account from, string email) =>
        Ask(from, accounts.Values.FirstOrDefault(a => string.Equals(a.Email, email.Trim(), StringComparison.OrdinalIgnoreCase))
                  ?? throw new Refusal(404, "player_not_found", "Nobody has an account with that address."));

    /// <summary>Request verbs take a request id, the others the other player's profile id.</summary>
    JsonObject Friend(Account account, string id, string verb)
    {
        if (verb is "accept" or "dismiss")
        {
            var request = requests.FirstOrDefault(r => r.id == id && (r.to == account || (verb == "dismiss" && r.from == account)));
            if (request.id == null) throw new Refusal(404, "request_not_found", "That request is no longer waiting.");
            requests.Remove(request);
            if (verb == "accept") { request.from.Friends.Add(account); account.Friends.Add(request.from); }
            return Friends(account);
        }
        var other = accounts.Values.FirstOrDefault(a => a.ProfileId == id) ?? throw new Refusal(404, "player_not_found", "There is no such player.");
        if (verb == "unblock") account.Blocked.Remove(other);
        else
        {
            account.Friends.Remove(other);
            other.Friends.Remove(account);
            if (verb == "block")
            {
                account.Blocked.Add(other);
                requests.RemoveAll(r => (r.from == other && r.to == account) || (r.from == account && r.to == other));
            }
        }
        return Friends(account);
    }

    /// <summary>Each answer must name a situation of the quiz and one of its answers.</summary>
    JsonObject Answers(Account account, JsonObject answers)
    {
        if (answers == null || answers.Count == 0) throw new Refusal(400, "answers_required", "Answer at least one situation.");
        foreach (var (id, answer) in answers)
        {
            if (!Situations.Any(s => s.id == id && s.answers.Contains((string)answer)))
                throw new Refusal(400, "answer_not_offered", "\"" + answer + "\" is not an answer to " + id + ".");
        }
        account.Personality = new JsonObject { ["source"] = "quiz", ["answers"] = answers.DeepClone() };
        return (JsonObject)account.Personality.DeepClone();
    }

    static IEnumerable<string> Offers(Account account) => Enumerable.Range(1, 3).Select(i => "seed-" + account.ProfileId[^8..] + "-" + i);

    JsonObject ChooseBase(Account account, Call call)
    {
        var seed = call.Need("seed");
        if (!Offers(account).Contains(seed)) throw new Refusal(400, "base_not_offered", "That base is not one offered to you.");
        account.Personality = new JsonObject { ["source"] = "base", ["seed"] = seed, ["document"] = call.Body["document"]?.DeepClone() };
        return (JsonObject)account.Personality.DeepClone();
    }

    static JsonObject Push(Account account, Call call, bool register)
    {
        if (register) account.PushTokens.Add(call.Need("token"));
        else account.PushTokens.Remove(call.Need("token"));
        return new JsonObject { ["configured"] = account.PushTokens.Count > 0 };
    }
}
