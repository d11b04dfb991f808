/*
 * Turns each game call into one HTTP request against the server address fixed at construction, and
 * the JSON answer into the session's result types. A public method builds its path, passing every
 * identifier through BarsOnlineContract.PathSegment, builds a body with BarsJsonObjectWriter and
 * hands both to Send or SendText. Those prefix BaseUrl, call the injected IBarsOnlineHttp with the
 * contract timeouts, check the status and parse the answer under bounded limits; the reader
 * classes then map the JSON to results. No session state is kept: the access token travels in each
 * call, and the two fields never change after construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Bars.Online;

/// The game server as the session reaches it: one call per request, each sent through the
/// IBarsOnlineHttp given at construction (so a recording or a replay can stand in between) with
/// the contract's timeouts and the bearer token the caller passes, and each answer read by the
/// readers. Account calls sit at the root of BaseUrl (/sessions, /tickets/{id}, /friends, ...);
/// everything about one institution sits under /matches/{id}/.
///
/// A refusal is any status outside 2xx, with the body {"code":"version_conflict","message":"..."}.
/// It becomes a BarsOnlineException with that code, message and status; a body without a code
/// gives "http_" and the status. A connection that drops or times out becomes a
/// BarsOnlineException "connection_lost" carrying BarsOnlineGame.ConnectionLostMessage.
public sealed class BarsOnlineClient
{
    /// <summary>
    /// Every request goes through this transport; it is set once and never replaced.
    /// </summary>
    private readonly IBarsOnlineHttp http;

    /// <summary>
    /// The address as NormalizeServerUrl returned it, so it has no trailing slash.
    /// </summary>
    public string BaseUrl { get; }

    public BarsOnlineClient(string baseUrl, IBarsOnlineHttp http, bool allowLocalCleartext = false, bool allowSelfHostedCleartext = false)
    {
        // The address is checked first, so a bad address throws ArgumentException even when http
        // is null too.
        BaseUrl = BarsOnlineContract.NormalizeServerUrl(baseUrl, allowLocalCleartext, allowSelfHostedCleartext);
        this.http = http ?? throw new ArgumentNullException(nameof(http));
    }

    // --- sending ------------------------------------------------------------------------------------

    private static string Match(string matchId) => "/matches/" + BarsOnlineContract.PathSegment(matchId);

    /// <summary>
    /// A fresh writer for each request, so bodies are never shared between calls.
    /// </summary>
    private static BarsJsonObjectWriter Body() => new BarsJsonObjectWriter();

    /// <summary>
    /// A null value leaves the member out, since the writer has no null.
    /// </summary>
    private static BarsJsonObjectWriter Optional(BarsJsonObjectWriter body, string name, string value) =>
        value == null ? body : body.Add(name, value);

    /// <summary>
    /// An empty 2xx answer reads as an empty object. A reader's BarsJsonException is not turned
    /// into a refusal: a document the readers cannot read is not the server saying no.
    /// </summary>
    private Task<BarsJsonValue> Send(string method, string path, string accessToken, BarsJsonObjectWriter body, CancellationToken cancel) =>
        SendText(method, path, accessToken, body?.ToString(), cancel);

    /// <summary>
    /// Only IOException becomes connection_lost. A BarsOnlineException raised by the transport
    /// itself, such as public_address_refused, the ArgumentException for an oversized body and the
    /// caller's cancellation all pass through unchanged.
    /// </summary>
    private async Task<BarsJsonValue> SendText(string method, string path, string accessToken, string jsonBody, CancellationToken cancel)
    {
        (int status, string response) answer;
        try
        {
            answer = await http.SendAsync(method, BaseUrl + path, accessToken, jsonBody,
                BarsOnlineContract.ConnectTimeoutMillis, BarsOnlineContract.ReadTimeoutMillis, cancel).ConfigureAwait(false);
        }
        catch (IOException failure)
        {
            throw new BarsOnlineException("connection_lost", BarsOnlineGame.ConnectionLostMessage, 0, failure);
        }
        // Any status outside 200 to 299 is a refusal, including a 3xx, which the transport hands
        // back with an empty body.
        if (answer.status < 200 || answer.status > 299) throw Refusal(answer.status, answer.response);
        // An empty or whitespace-only 2xx body, as from a 204, is parsed as "{}".
        return BarsBoundedJson.Parse(string.IsNullOrWhiteSpace(answer.response) ? "{}" : answer.response, new BarsJsonLimits());
    }

    /// <summary>
    /// Builds the refusal from whatever the body offers. Example: 409 with
    /// {"code":"version_conflict","message":"..."} keeps both; 502 with an HTML page that
    /// BarsBoundedJson cannot read leaves body null and gives code "http_502" with the message "The
    /// server refused the request (502)."
    /// </summary>
    private static BarsOnlineException Refusal(int status, string response)
    {
        BarsJsonValue body = null;
        // Only BarsJsonException is caught here; any other exception from the parser propagates
        // instead of becoming a refusal.
        try { body = string.IsNullOrWhiteSpace(response) ? null : BarsBoundedJson.Parse(response, new BarsJsonLimits()); }
        catch (BarsJsonException) { /* an unreadable refusal still refuses */ }
        // A body that is valid JSON but has no code or message falls back the same way as an
        // unreadable one.
        var code = body?.OptString("code") ?? "";
        var message = body?.OptString("message") ?? "";
        return new BarsOnlineException(
            BarsCareerReader.Blank(code) ? "http_" + status.ToString(CultureInfo.InvariantCulture) : code,
            BarsCareerReader.Blank(message) ? "The server refused the request (" + status.ToString(CultureInfo.InvariantCulture) + ")." : message,
            status);
    }

    /// <summary>
    /// Reads the game nested under "game", leaving the answer's other members to the caller's
    /// result.
    /// </summary>
    private static BarsLiveGameSummary Game(BarsJsonValue answer) => BarsLiveGameReader.Game(answer.Object("game"));

    /// <summary>
    /// Unlike Game, the whole answer goes to the reader, so these answers are read as a game
    /// document at the top level.
    /// </summary>
    private async Task<BarsLiveGameSummary> SendForGame(string path, string accessToken, BarsJsonObjectWriter body, CancellationToken cancel) =>
        BarsLiveGameReader.Game(await Send("POST", path, accessToken, body, cancel).ConfigureAwait(false));

    // --- the account --------------------------------------------------------------------------------

    public async Task<BarsServerHealth> GetServerHealth(CancellationToken cancel)
    {
        // Sent without a token, so it can be asked before any session exists.
        var health = await Send("GET", "/health", null, null, cancel).ConfigureAwait(false);
        return new BarsServerHealth
        {
            selfHosted = health.OptBoolean("selfHosted"), passwordRequired = health.OptBoolean("passwordRequired"),
            serverName = health.OptString("serverName"), worldName = health.OptString("worldName"), serverId = health.OptString("serverId"),
        };
    }

    /// <summary>
    /// The account session made from the identity service's access token, sent as the bearer.
    /// </summary>
    public Task<BarsPlayerSession> CreateAccountSession(string identityAccessToken, string platform, CancellationToken cancel) =>
        CreateSession(identityAccessToken, platform, null, cancel);

    /// <summary>
    /// A self-hosted server's own account session, made from the join pass the world server issued
    /// for it (sent as the bearer) and the server's password.
    /// </summary>
    public Task<BarsPlayerSession> CreateAccountSession(string joinPass, string platform, string password, CancellationToken cancel) =>
        CreateSession(joinPass, platform, password ?? "", cancel);

    /// <summary>
    /// The game, pool, protocol and platform go with every session.
    /// </summary>
    private async Task<BarsPlayerSession> CreateSession(string bearer, string platform, string password, CancellationToken cancel)
    {
        // Identity sessions pass a null password, which Optional leaves out; join-pass sessions
        // turn a null password into "", so that member is always present for them.
        var body = Body().Add("gameId", BarsOnlineGame.GameId).Add("pool", BarsOnlineGame.Pool)
            .Add("protocol", BarsOnlineContract.Protocol).Add("platform", platform);
        var session = await Send("POST", "/sessions", bearer, Optional(body, "password", password), cancel).ConfigureAwait(false);
        // playerId and accessToken are read with the required String reader; every other member
        // uses an Opt reader.
        return new BarsPlayerSession
        {
            playerId = session.String("playerId"), displayName = session.OptString("displayName"),
            accessToken = session.String("accessToken"), protocol = session.OptInt("protocol"),
            minimumProtocol = session.OptInt("minimumProtocol"), serverProtocol = session.OptInt("serverProtocol"),
            expiresAt = session.OptString("expiresAt"), pool = session.OptString("pool"),
            platform = session.OptString("platform"), profileId = session.OptString("profileId"),
        };
    }

    public async Task<BarsJoinPass> CreateJoinPass(string accessToken, string serverId, string url, CancellationToken cancel)
    {
        // The pass string is the only member read as required.
        var pass = await Send("POST", "/passes", accessToken, Body().Add("serverId", serverId).Add("url", url), cancel).ConfigureAwait(false);
        return new BarsJoinPass
        {
            pass = pass.String("pass"), serverId = pass.OptString("serverId"), url = pass.OptString("url"), expiresAt = pass.OptString("expiresAt"),
        };
    }

    /// <summary>
    /// GET and POST share /character-profile; only the method and the body differ.
    /// </summary>
    public async Task<BarsGlobalCharacterProfile> GetBarsCharacterProfile(string accessToken, CancellationToken cancel) =>
        BarsCharacterReader.Profile(await Send("GET", "/character-profile", accessToken, null, cancel).ConfigureAwait(false));

    public async Task<BarsGlobalCharacterProfile> UpdateBarsCharacterProfile(string accessToken, string characterName, CancellationToken cancel) =>
        BarsCharacterReader.Profile(await Send("POST", "/character-profile", accessToken,
            Body().Add("characterName", characterName), cancel).ConfigureAwait(false));

    /// <summary>
    /// The role goes out with the game's pool and id, the same pair CreateSession sends.
    /// </summary>
    public async Task<BarsMatchTicket> CreateTicket(string accessToken, string role, CancellationToken cancel) =>
        Ticket(await Send("POST", "/tickets", accessToken,
            Body().Add("role", role).Add("pool", BarsOnlineGame.Pool).Add("gameId", BarsOnlineGame.GameId), cancel).ConfigureAwait(false));

    /// <summary>
    /// Waits RetryDelayMillis before each read, so the session's ticket polls are paced here.
    /// </summary>
    public async Task<BarsMatchTicket> GetTicket(string accessToken, string ticketId, CancellationToken cancel)
    {
        // The id is checked before the wait, so a malformed id fails at once; a cancel during the
        // 400 ms delay throws before anything is sent.
        var path = "/tickets/" + BarsOnlineContract.PathSegment(ticketId);
        await Task.Delay(BarsOnlineContract.RetryDelayMillis, cancel).ConfigureAwait(false);
        return Ticket(await Send("GET", path, accessToken, null, cancel).ConfigureAwait(false));
    }

    /// <summary>
    /// id is required; match is null while the ticket waits, and each of its players needs a
    /// playerId.
    /// </summary>
    private static BarsMatchTicket Ticket(BarsJsonValue ticket)
    {
        // A missing match gives null, while a match without a players array gives an empty array,
        // not null.
        var match = ticket.OptObject("match");
        return new BarsMatchTicket
        {
            id = ticket.String("id"), status = ticket.OptString("status"), career = ticket.OptString("career"),
            waitingPlayers = ticket.OptInt("waitingPlayers"), requiredPlayers = ticket.OptInt("requiredPlayers"),
            persistent = ticket.OptBoolean("persistent"),
            match = match == null ? null : new BarsMatchInfo
            {
                id = match.String("id"), status = match.OptString("status"), yourSlot = match.OptInt("yourSlot"),
                capacity = match.OptInt("capacity"), population = match.OptInt("population"), persistent = match.OptBoolean("persistent"),
                players = (match.OptArray("players")?.Items ?? Enumerable.Empty<BarsJsonValue>()).Select(p => new BarsMatchPlayer
                {
                    playerId = p.String("playerId"), profileId = p.OptString("profileId"), displayName = p.OptString("displayName"),
                    relationship = p.OptString("relationship"), career = p.OptString("career"), canAddFriend = p.OptBoolean("canAddFriend"),
                    ready = p.OptBoolean("ready"), you = p.OptBoolean("you"), slot = p.OptInt("slot"),
                }).ToArray(),
            },
        };
    }

    /// <summary>
    /// The whole answer is the friends snapshot.
    /// </summary>
    public async Task<BarsFriendsSnapshot> GetFriends(string accessToken, CancellationToken cancel) =>
        BarsFriendsReader.Snapshot(await Send("GET", "/friends", accessToken, null, cancel).ConfigureAwait(false));

    /// <summary>
    /// Answers the server's notice; the list itself is read again by the caller.
    /// </summary>
    public async Task<string> RequestFriendByEmail(string accessToken, string email, CancellationToken cancel) =>
        (await Send("POST", "/friends", accessToken, Body().Add("email", email), cancel).ConfigureAwait(false)).OptString("notice");

    /// <summary>
    /// The five friend verbs share one route shape and differ only in the last segment; accept and
    /// dismiss take a request id, the other three a profile id.
    /// </summary>
    public Task<BarsFriendsSnapshot> AcceptFriendRequest(string accessToken, string requestId, CancellationToken cancel) =>
        FriendVerb(accessToken, requestId, "accept", cancel);

    public Task<BarsFriendsSnapshot> DismissFriendRequest(string accessToken, string requestId, CancellationToken cancel) =>
        FriendVerb(accessToken, requestId, "dismiss", cancel);

    public Task<BarsFriendsSnapshot> RemoveFriend(string accessToken, string profileId, CancellationToken cancel) =>
        FriendVerb(accessToken, profileId, "remove", cancel);

    public Task<BarsFriendsSnapshot> BlockPlayer(string accessToken, string profileId, CancellationToken cancel) =>
        FriendVerb(accessToken, profileId, "block", cancel);

    public Task<BarsFriendsSnapshot> UnblockPlayer(string accessToken, string profileId, CancellationToken cancel) =>
        FriendVerb(accessToken, profileId, "unblock", cancel);

    /// <summary>
    /// /friends/{request or profile id}/{verb}, answered with the list as it became.
    /// </summary>
    private async Task<BarsFriendsSnapshot> FriendVerb(string accessToken, string id, string verb, CancellationToken cancel) =>
        BarsFriendsReader.Snapshot(await Send("POST", "/friends/" + BarsOnlineContract.PathSegment(id) + "/" + verb,
            accessToken, null, cancel).ConfigureAwait(false));

    /// <summary>
    /// These four reads keep the answer unparsed in raw, for the caller to interpret.
    /// </summary>
    public async Task<BarsLivedState> GetBarsCharacterLived(string accessToken, CancellationToken cancel) =>
        new BarsLivedState { raw = await Send("GET", "/character-lived", accessToken, null, cancel).ConfigureAwait(false) };

    public async Task<BarsDaysState> GetBarsCharacterDays(string accessToken, CancellationToken cancel) =>
        new BarsDaysState { raw = await Send("GET", "/character-days", accessToken, null, cancel).ConfigureAwait(false) };

    public async Task<BarsPersonalityState> GetBarsCharacterPersonality(string accessToken, CancellationToken cancel) =>
        new BarsPersonalityState { raw = await Send("GET", "/character-personality", accessToken, null, cancel).ConfigureAwait(false) };

    public async Task<BarsPersonalityQuiz> GetBarsPersonalityQuiz(string accessToken, CancellationToken cancel) =>
        new BarsPersonalityQuiz { raw = await Send("GET", "/personality-quiz", accessToken, null, cancel).ConfigureAwait(false) };

    /// <summary>
    /// Each offer needs its seed.
    /// </summary>
    public async Task<BarsPersonalityOffers> GetBarsPersonalityOffers(string accessToken, CancellationToken cancel)
    {
        // offers is read with the required Array reader, unlike the optional players list in
        // Ticket.
        var offers = await Send("GET", "/personality-offers", accessToken, null, cancel).ConfigureAwait(false);
        return new BarsPersonalityOffers
        {
            offers = offers.Array("offers").Items.Select(o => new BarsPersonalityOffer { seed = o.String("seed"), summary = o.OptString("summary") }).ToArray(),
        };
    }

    /// <summary>
    /// The answers go as one object, situation to answer.
    /// </summary>
    public async Task<BarsPersonalityState> AnswerBarsPersonalityQuiz(string accessToken, IReadOnlyDictionary<string, string> answers, CancellationToken cancel)
    {
        // Each dictionary entry becomes one member of a nested "answers" object, e.g.
        // {"answers":{"s1":"a"}}.
        var chosen = Body();
        foreach (var answer in answers) chosen.Add(answer.Key, answer.Value);
        return new BarsPersonalityState
        {
            raw = await Send("POST", "/personality-quiz/answers", accessToken, Body().AddObject("answers", chosen), cancel).ConfigureAwait(false),
        };
    }

    /// <summary>
    /// The character document held since the questions goes with the seed, as the object it is;
    /// without one only the seed is sent.
    /// </summary>
    public async Task<BarsPersonalityState> ChooseBarsPersonalityBase(string accessToken, string documentJson, string seed, CancellationToken cancel)
    {
        // seed is always sent; documentJson goes in through AddRaw as JSON text, not as a quoted
        // string.
        var body = Body().Add("seed", seed);
        if (documentJson != null) body.AddRaw("document", documentJson);
        return new BarsPersonalityState { raw = await Send("POST", "/character-document", accessToken, body, cancel).ConfigureAwait(false) };
    }

    /// <summary>
    /// Registers the device's token under the game's push app; answers whether the server can send
    /// to it.
    /// </summary>
    public async Task<bool> RegisterPushToken(string accessToken, string deviceToken, CancellationToken cancel) =>
        (await Send("POST", "/push", accessToken, Body().Add("token", deviceToken).Add("appId", BarsOnlineGame.PushAppId), cancel)
            .ConfigureAwait(false)).OptBoolean("configured");

    public async Task<BarsPushTestResult> RequestPushTest(string accessToken, CancellationToken cancel)
    {
        var result = await Send("POST", "/push/test", accessToken, Body().Add("appId", BarsOnlineGame.PushAppId), cancel).ConfigureAwait(false);
        var summary = result.OptString("summary");
        // A blank summary from the server is replaced by the summary a new BarsPushTestResult
        // starts with.
        return new BarsPushTestResult
        {
            configured = result.OptBoolean("configured"), queued = result.OptInt("queued"), sent = result.OptInt("sent"),
            summary = BarsCareerReader.Blank(summary) ? new BarsPushTestResult().summary : summary,
        };
    }

    /// <summary>
    /// DELETE still carries the token and app id in its body.
    /// </summary>
    public Task UnregisterPushToken(string accessToken, string deviceToken, CancellationToken cancel) =>
        Send("DELETE", "/push", accessToken, Body().Add("token", deviceToken).Add("appId", BarsOnlineGame.PushAppId), cancel);

    // --- one institution ----------------------------------------------------------------------------

    public async Task<BarsLiveGameSummary> GetLiveGame(string accessToken, string matchId, CancellationToken cancel = default) =>
        BarsLiveGameReader.Game(await Send("GET", Match(matchId), accessToken, null, cancel).ConfigureAwait(false));

    /// <summary>
    /// expectedVersion and requestId are always sent, itemId only when given; the answer's mode
    /// falls back to the mode sent.
    /// </summary>
    public async Task<BarsMealResolution> ResolveMeal(string accessToken, string matchId, string mode, int expectedVersion,
        string itemId, string requestId, CancellationToken cancel)
    {
        var body = Body().Add("mode", mode).Add("expectedVersion", expectedVersion).Add("requestId", requestId);
        var meal = await Send("POST", Match(matchId) + "/meals", accessToken, Optional(body, "itemId", itemId), cancel).ConfigureAwait(false);
        return new BarsMealResolution
        {
            game = Game(meal), summary = meal.OptString("summary"), mode = meal.OptString("mode", mode), duplicate = meal.OptBoolean("duplicate"),
        };
    }

    /// <summary>
    /// The window and round the action was chosen in go with it, so the server can tell an
    /// answer meant for a window that has moved on.
    /// </summary>
    public Task<BarsLiveGameSummary> SubmitLiveAction(string accessToken, string matchId, string actionId, string actionKey,
        int expectedVersion, string actionWindowId, int expectedInstitutionRound, CancellationToken cancel)
    {
        // expectedInstitutionRound is always sent, while a null actionWindowId is left out.
        var body = Body().Add("actionId", actionId).Add("action", actionKey).Add("expectedVersion", expectedVersion)
            .Add("expectedInstitutionRound", expectedInstitutionRound);
        return SendForGame(Match(matchId) + "/answers", accessToken, Optional(body, "actionWindowId", actionWindowId), cancel);
    }

    public async Task<BarsTravelResolution> TravelBars(string accessToken, string matchId, string routeToken, int expectedVersion,
        CancellationToken cancel)
    {
        // routeToken and expectedVersion make up the whole body.
        var travel = await Send("POST", Match(matchId) + "/travel", accessToken,
            Body().Add("routeToken", routeToken).Add("expectedVersion", expectedVersion), cancel).ConfigureAwait(false);
        // routeCompleted reads as true when the server leaves it out, and overheardRumor goes
        // through BlankToNull.
        return new BarsTravelResolution
        {
            game = Game(travel), patrolStopLocationId = travel.OptString("patrolStopLocationId"),
            patrolStopLocationName = travel.OptString("patrolStopLocationName"),
            overheardRumor = BarsOperationReader.BlankToNull(travel.OptString("overheardRumor")),
            hasPatrolStop = travel.OptBoolean("hasPatrolStop"), routeCompleted = travel.OptBoolean("routeCompleted", true),
            commendation = travel.OptBoolean("commendation"),
        };
    }

    public async Task<BarsRoomWalkResolution> WalkBarsRoom(string accessToken, string matchId, int expectedVersion, int roomRevision,
        BarsRoomPoint destination, string targetResidentId, string walkId, CancellationToken cancel)
    {
        // The destination's coordinates are written as doubles.
        var body = Body().Add("walkId", walkId).Add("expectedVersion", expectedVersion).Add("roomRevision", roomRevision)
            .Add("x", (double)destination.x).Add("y", (double)destination.y);
        var walk = await Send("POST", Match(matchId) + "/room-walks", accessToken,
            Optional(body, "targetResidentId", targetResidentId), cancel).ConfigureAwait(false);
        // walk and game are both read from the same answer, and walk is read as required.
        return new BarsRoomWalkResolution { walk = BarsRoomIncidentReader.Walk(walk.Object("walk")), game = Game(walk) };
    }

    public async Task<BarsRoomReactionResolution> ReactToBarsRoomEvent(string accessToken, string matchId, string eventId,
        string reactionId, string requestId, CancellationToken cancel)
    {
        // Both the match id and the event id are checked as path segments.
        var path = Match(matchId) + "/room-events/" + BarsOnlineContract.PathSegment(eventId) + "/reactions";
        var reaction = await Send("POST", path, accessToken, Body().Add("reactionId", reactionId).Add("requestId", requestId), cancel)
            .ConfigureAwait(false);
        return new BarsRoomReactionResolution { reaction = BarsRoomIncidentReader.Receipt(reaction.Object("reaction")), game = Game(reaction) };
    }

    /// <summary>
    /// The body is BarsOperationReader.Payload's. The answer's game may be null.
    /// </summary>
    public async Task<BarsOperationResolution> RunBarsOperation(string accessToken, string matchId, string type, string targetPlayerId,
        string secondTargetPlayerId, string targetOrganizationId, string actionWindowId, int expectedInstitutionRound,
        CancellationToken cancel)
    {
        // Payload returns ready JSON text, so it goes through SendText rather than a writer.
        var payload = BarsOperationReader.Payload(type, targetPlayerId, secondTargetPlayerId, targetOrganizationId,
            actionWindowId, expectedInstitutionRound);
        var operation = await SendText("POST", Match(matchId) + "/operations", accessToken, payload, cancel).ConfigureAwait(false);
        // result is required; game is read only when the answer carries one, else it stays null.
        return new BarsOperationResolution
        {
            result = BarsOperationReader.Result(operation.Object("result")),
            game = operation.OptObject("game") == null ? null : Game(operation),
        };
    }

    /// <summary>
    /// The interaction id is the caller's, so a retry is the same interaction; a fight that came
    /// first is named by its result id.
    /// </summary>
    public async Task<BarsRoomActionResolution> InteractBarsRoom(string accessToken, string matchId, int expectedVersion,
        string residentId, string actionId, string interactionId, string operationResultId, CancellationToken cancel)
    {
        // operationResultId is left out when null; the other four members are always sent.
        var body = Body().Add("interactionId", interactionId).Add("expectedVersion", expectedVersion)
            .Add("residentId", residentId).Add("actionId", actionId);
        var interaction = await Send("POST", Match(matchId) + "/interactions", accessToken,
            Optional(body, "operationResultId", operationResultId), cancel).ConfigureAwait(false);
        // tactical is optional and read by BarsOperationReader.Resolution when present; actionType
        // falls back to the action id sent.
        var tactical = interaction.OptObject("tactical");
        return new BarsRoomActionResolution
        {
            game = Game(interaction), accepted = interaction.OptBoolean("accepted"),
            displayName = interaction.OptString("displayName"), actionType = interaction.OptString("actionType", actionId),
            tactical = tactical == null ? null : BarsOperationReader.Resolution(tactical),
            summary = interaction.OptString("summary"),
        };
    }

    /// <summary>
    /// keys go as a JSON array of strings, in the order given.
    /// </summary>
    public Task<BarsLiveGameSummary> SetBarsRoutine(string accessToken, string matchId, int momentIndex, IReadOnlyList<string> keys,
        CancellationToken cancel) =>
        SendForGame(Match(matchId) + "/routine", accessToken, Body().Add("momentIndex", momentIndex).AddStrings("keys", keys), cancel);

    public Task<BarsLiveGameSummary> SetBarsDefaultAction(string accessToken, string matchId, int momentIndex, string actionKey,
        CancellationToken cancel) =>
        SendForGame(Match(matchId) + "/routine/default", accessToken, Body().Add("momentIndex", momentIndex).Add("actionKey", actionKey), cancel);

    /// <summary>
    /// Purchases and outfit changes answer only the economy section.
    /// </summary>
    public async Task<BarsEconomySummary> PurchaseBarsItem(string accessToken, string matchId, string itemId, CancellationToken cancel) =>
        BarsLiveGameReader.Economy((await Send("POST", Match(matchId) + "/commissary/purchases", accessToken,
            Body().Add("itemId", itemId), cancel).ConfigureAwait(false)).Object("economy"));

    public async Task<BarsEconomySummary> EquipBarsOutfit(string accessToken, string matchId, string itemId, CancellationToken cancel) =>
        BarsLiveGameReader.Economy((await Send("POST", Match(matchId) + "/outfit", accessToken,
            Body().Add("itemId", itemId), cancel).ConfigureAwait(false)).Object("economy"));

    /// <summary>
    /// Answers only the career section, read by BarsCareerReader.
    /// </summary>
    public async Task<BarsOnlineCareer> SetBarsAssignment(string accessToken, string matchId, string assignmentId, CancellationToken cancel) =>
        BarsCareerReader.Career((await Send("POST", Match(matchId) + "/assignment", accessToken,
            Body().Add("assignmentId", assignmentId), cancel).ConfigureAwait(false)).Object("career"));

    /// <summary>
    /// One call for property, fixture and intoxicant actions; members left null are not sent.
    /// </summary>
    public async Task<BarsPropertyActionResolution> RunBarsPropertyAction(string accessToken, string matchId, string actionType,
        string recipeId, string fixtureId, string fixtureLabel, string fixtureKind, CancellationToken cancel, string itemId = null)
    {
        var body = Body().Add("actionType", actionType);
        // Optional skips each pair whose value is null; the rest go into body.
        foreach (var (name, value) in new[] { ("recipeId", recipeId), ("fixtureId", fixtureId), ("fixtureLabel", fixtureLabel),
                     ("fixtureKind", fixtureKind), ("itemId", itemId) })
            Optional(body, name, value);
        var action = await Send("POST", Match(matchId) + "/property-actions", accessToken, body, cancel).ConfigureAwait(false);
        // actionType falls back to the one sent, and enforcement comes from an optional object.
        return new BarsPropertyActionResolution
        {
            game = Game(action), summary = action.OptString("summary"), actionType = action.OptString("actionType", actionType),
            attention = action.OptInt("attention"), enforcement = BarsRoomIncidentReader.Enforcement(action.OptObject("enforcement")),
        };
    }

    /// <summary>
    /// All three wardrobe members are sent as the action holds them.
    /// </summary>
    public Task<BarsLiveGameSummary> RunBarsWardrobe(string accessToken, string matchId, BarsLiveWardrobeAction action, CancellationToken cancel) =>
        SendForGame(Match(matchId) + "/wardrobe", accessToken,
            Body().Add("action", action.action).Add("slot", action.slot).Add("garmentId", action.garmentId), cancel);

    /// <summary>
    /// Every key of the action goes; married only when it is answered, and the deal ids as text
    /// since the writer writes no number lists.
    /// </summary>
    public async Task<BarsOfficerLifeResolution> RunBarsOfficerLife(string accessToken, string matchId, BarsLiveOutsideAction action,
        CancellationToken cancel)
    {
        // Null strings go as "" and a null bag as an empty list, so the body always carries the
        // same keys; dealIds [3, 12] go as ["3","12"].
        var body = Body().Add("action", action.action).Add("departureId", action.departureId ?? "")
            .AddStrings("bag", action.bag ?? Array.Empty<string>()).Add("eveningId", action.eveningId ?? "")
            .Add("itemId", action.itemId ?? "").Add("dealId", action.dealId).Add("answer", action.answer ?? "")
            .Add("price", action.price ?? "").Add("targetId", action.targetId ?? "")
            .AddStrings("dealIds", (action.dealIds ?? Array.Empty<int>()).Select(id => id.ToString(CultureInfo.InvariantCulture)));
        // married is the only member that can be absent from this body.
        if (action.married != null) body.Add("married", action.married.Value);
        var life = await Send("POST", Match(matchId) + "/officer-life", accessToken, body, cancel).ConfigureAwait(false);
        return new BarsOfficerLifeResolution
        {
            game = Game(life), action = life.OptString("action"), headline = life.OptString("headline"), notice = life.OptString("notice"),
        };
    }

    public async Task<BarsStaffConductResolution> RunBarsStaffConduct(string accessToken, string matchId, BarsLiveStaffAction action,
        CancellationToken cancel)
    {
        // Like officer life, every member is present, a null one as "".
        var conduct = await Send("POST", Match(matchId) + "/staff-conduct", accessToken,
            Body().Add("action", action.action).Add("officerId", action.officerId ?? "").Add("approach", action.approach ?? "")
                .Add("itemId", action.itemId ?? "").Add("answer", action.answer ?? ""), cancel).ConfigureAwait(false);
        return new BarsStaffConductResolution
        {
            game = Game(conduct), action = conduct.OptString("action"), headline = conduct.OptString("headline"), notice = conduct.OptString("notice"),
        };
    }

    public async Task<BarsHobbyCraftResolution> RunBarsHobbyCraft(string accessToken, string matchId, BarsLiveCraftAction action,
        CancellationToken cancel)
    {
        // units is sent as a number, and each null string member as "".
        var craft = await Send("POST", Match(matchId) + "/hobby-craft", accessToken,
            Body().Add("action", action.action).Add("materialId", action.materialId ?? "").Add("units", action.units)
                .Add("disciplineId", action.disciplineId ?? "").Add("commissionId", action.commissionId ?? "")
                .Add("pieceId", action.pieceId ?? "").Add("buyerId", action.buyerId ?? ""), cancel).ConfigureAwait(false);
        return new BarsHobbyCraftResolution
        {
            game = Game(craft), action = craft.OptString("action"), headline = craft.OptString("headline"), notice = craft.OptString("notice"),
        };
    }

    public async Task<BarsAppointmentResolution> RunBarsAppointment(string accessToken, string matchId, string action, string kindId,
        string appointmentId, CancellationToken cancel)
    {
        // kindId and appointmentId are each left out when null; action is always sent.
        var body = Optional(Optional(Body().Add("action", action), "kindId", kindId), "appointmentId", appointmentId);
        var appointment = await Send("POST", Match(matchId) + "/appointments", accessToken, body, cancel).ConfigureAwait(false);
        return new BarsAppointmentResolution
        {
            game = Game(appointment), action = appointment.OptString("action"), headline = appointment.OptString("headline"),
            notice = appointment.OptString("notice"),
        };
    }

    public async Task<BarsRoomSearchResolution> SearchBarsRoom(string accessToken, string matchId, CancellationToken cancel)
    {
        // Sends an object with no members rather than no body.
        var search = await Send("POST", Match(matchId) + "/searches", accessToken, Body(), cancel).ConfigureAwait(false);
        return new BarsRoomSearchResolution { game = Game(search), summary = search.OptString("summary") };
    }

    /// <summary>
    /// The answer is not read: the caller reads the new institution itself.
    /// </summary>
    public Task TransferBarsPlayer(string accessToken, string matchId, string targetMatchId, CancellationToken cancel) =>
        Send("POST", Match(matchId) + "/transfers", accessToken, Body().Add("targetMatchId", targetMatchId), cancel);

    /// <summary>
    /// The five organization calls all answer through Organizations, and each organization or
    /// invitation id is checked as a path segment.
    /// </summary>
    public Task<(BarsOrganizationState, BarsEconomySummary)> CreateBarsOrganization(string accessToken, string matchId, string name,
        CancellationToken cancel) =>
        Organizations(Match(matchId) + "/organizations", accessToken, Body().Add("name", name), cancel);

    public Task<(BarsOrganizationState, BarsEconomySummary)> InviteBarsPlayer(string accessToken, string matchId, string organizationId,
        string targetPlayerId, CancellationToken cancel) =>
        Organizations(Match(matchId) + "/organizations/" + BarsOnlineContract.PathSegment(organizationId) + "/invitations",
            accessToken, Body().Add("targetPlayerId", targetPlayerId), cancel);

    public Task<(BarsOrganizationState, BarsEconomySummary)> RespondBarsInvitation(string accessToken, string matchId, string invitationId,
        bool accept, CancellationToken cancel) =>
        Organizations(Match(matchId) + "/invitations/" + BarsOnlineContract.PathSegment(invitationId),
            accessToken, Body().Add("accept", accept), cancel);

    public Task<(BarsOrganizationState, BarsEconomySummary)> PromoteBarsMember(string accessToken, string matchId, string organizationId,
        string targetPlayerId, CancellationToken cancel) =>
        Organizations(Match(matchId) + "/organizations/" + BarsOnlineContract.PathSegment(organizationId) + "/promotions",
            accessToken, Body().Add("targetPlayerId", targetPlayerId), cancel);

    public Task<(BarsOrganizationState, BarsEconomySummary)> LeaveBarsOrganization(string accessToken, string matchId, string organizationId,
        CancellationToken cancel) =>
        Organizations(Match(matchId) + "/organizations/" + BarsOnlineContract.PathSegment(organizationId) + "/leave",
            accessToken, Body(), cancel);

    /// <summary>
    /// Organization calls answer the organizations section and the economy, as the game document
    /// names them.
    /// </summary>
    private async Task<(BarsOrganizationState, BarsEconomySummary)> Organizations(string path, string accessToken,
        BarsJsonObjectWriter body, CancellationToken cancel)
    {
        // Both sections are read as required.
        var answer = await Send("POST", path, accessToken, body, cancel).ConfigureAwait(false);
        return (BarsOrganizationReader.State(answer.Object("organizations")), BarsLiveGameReader.Economy(answer.Object("economy")));
    }

    /// <summary>
    /// The reason goes as the player typed it.
    /// </summary>
    public async Task<(BarsOperationsState, BarsEconomySummary)> PostBarsGreenLight(string accessToken, string matchId,
        string targetPlayerId, int rewardCredits, string reason, CancellationToken cancel)
    {
        // Answers the operations section and the economy, both read as required.
        var answer = await Send("POST", Match(matchId) + "/green-lights", accessToken,
            Body().Add("targetPlayerId", targetPlayerId).Add("rewardCredits", rewardCredits).Add("reason", reason), cancel)
            .ConfigureAwait(false);
        return (BarsOperationsReader.State(answer.Object("operations")), BarsLiveGameReader.Economy(answer.Object("economy")));
    }

    /// <summary>
    /// A request to someone on this server's board, by player id; answers the server's notice.
    /// </summary>
    public async Task<string> RequestBarsFriend(string accessToken, string matchId, string playerId, CancellationToken cancel) =>
        (await Send("POST", Match(matchId) + "/friends", accessToken, Body().Add("playerId", playerId), cancel).ConfigureAwait(false))
            .OptString("notice");

    /// <summary>
    /// The answer as a whole is read as the letter.
    /// </summary>
    public async Task<BarsMailMessage> SendMail(string accessToken, string matchId, string recipientProfileId, string subject, string body,
        bool instant, int requestCredits, CancellationToken cancel) =>
        BarsLiveGameReader.Letter(await Send("POST", Match(matchId) + "/mail", accessToken,
            Body().Add("recipientProfileId", recipientProfileId).Add("subject", subject).Add("body", body)
                .Add("instant", instant).Add("requestCredits", requestCredits), cancel).ConfigureAwait(false));

    public async Task<BarsMailMessage> MarkMailRead(string accessToken, string matchId, string mailId, CancellationToken cancel) =>
        BarsLiveGameReader.Letter(await Send("POST", Match(matchId) + "/mail/" + BarsOnlineContract.PathSegment(mailId) + "/read",
            accessToken, Body(), cancel).ConfigureAwait(false));

    /// <summary>
    /// pay carries the answer to the money request; the answer is the updated letter.
    /// </summary>
    public async Task<BarsMailMessage> RespondMoneyRequest(string accessToken, string matchId, string mailId, bool pay, CancellationToken cancel) =>
        BarsLiveGameReader.Letter(await Send("POST", Match(matchId) + "/mail/" + BarsOnlineContract.PathSegment(mailId) + "/answer",
            accessToken, Body().Add("pay", pay), cancel).ConfigureAwait(false));

    /// <summary>
    /// A null beneficiary is sent as no member: nobody is named.
    /// </summary>
    public Task<BarsLiveGameSummary> SetBarsBeneficiary(string accessToken, string matchId, string beneficiaryPlayerId, CancellationToken cancel) =>
        SendForGame(Match(matchId) + "/estate/beneficiary", accessToken, Optional(Body(), "beneficiaryPlayerId", beneficiaryPlayerId), cancel);

    /// <summary>
    /// The answer is not read, but a refusal still throws.
    /// </summary>
    public Task CloseBarsEstate(string accessToken, string matchId, CancellationToken cancel) =>
        Send("POST", Match(matchId) + "/estate/close", accessToken, Body(), cancel);

    /// <summary>
    /// The body is BarsCharacterReader.AppearanceBody's; the answer holds the institution's
    /// characters.
    /// </summary>
    public async Task<BarsCharacterRoster> SaveBarsCharacterAppearance(string accessToken, string matchId, BarsOnlineCharacter character,
        CancellationToken cancel) =>
        BarsCharacterReader.Roster(await SendText("POST", Match(matchId) + "/character", accessToken,
            BarsCharacterReader.AppearanceBody(character), cancel).ConfigureAwait(false));

    /// <summary>
    /// A version the server has moved past is refused with "stale_version".
    /// </summary>
    public async Task<BarsHustleResolution> RunBarsSideHustle(string accessToken, string matchId, string action, int expectedVersion,
        string hustleId, string productId, CancellationToken cancel)
    {
        // action and expectedVersion are always sent, hustleId and productId only when not null; a
        // missing changes array is passed to Changes as null.
        var body = Optional(Optional(Body().Add("action", action).Add("expectedVersion", expectedVersion), "hustleId", hustleId),
            "productId", productId);
        var hustle = await Send("POST", Match(matchId) + "/side-hustles", accessToken, body, cancel).ConfigureAwait(false);
        return new BarsHustleResolution
        {
            game = Game(hustle), action = hustle.OptString("action", action), headline = hustle.OptString("headline"),
            notice = hustle.OptString("notice"), changes = BarsHustleReader.Changes(hustle.OptArray("changes")),
            detected = hustle.OptBoolean("detected"), segregated = hustle.OptBoolean("segregated"),
        };
    }

    /// <summary>
    /// An empty body; the answer is read as the game.
    /// </summary>
    public Task<BarsLiveGameSummary> SubmitBarsSickCall(string accessToken, string matchId, CancellationToken cancel) =>
        SendForGame(Match(matchId) + "/sick-call", accessToken, Body(), cancel);

    /// <summary>
    /// The incident id is checked as a path segment; game and incident both come from the answer.
    /// </summary>
    public async Task<BarsInteractionIncidentResolution> RespondBarsInteractionIncident(string accessToken, string matchId,
        string incidentId, string response, CancellationToken cancel)
    {
        var answer = await Send("POST", Match(matchId) + "/incidents/" + BarsOnlineContract.PathSegment(incidentId), accessToken,
            Body().Add("response", response), cancel).ConfigureAwait(false);
        return new BarsInteractionIncidentResolution { game = Game(answer), incident = BarsLiveGameReader.Incident(answer.Object("incident")) };
    }

    /// <summary>
    /// Same shape as incidents, under /write-ups/{id}, but answered with the game alone.
    /// </summary>
    public Task<BarsLiveGameSummary> RespondBarsCellWriteUp(string accessToken, string matchId, string writeUpId, string response,
        CancellationToken cancel) =>
        SendForGame(Match(matchId) + "/write-ups/" + BarsOnlineContract.PathSegment(writeUpId), accessToken,
            Body().Add("response", response), cancel);

    /// <summary>
    /// All three risk levels are sent, each as the defaults hold it.
    /// </summary>
    public Task<BarsLiveGameSummary> SetBarsInteractionDefaults(string accessToken, string matchId, BarsInteractionResponseDefaults defaults,
        CancellationToken cancel) =>
        SendForGame(Match(matchId) + "/incident-defaults", accessToken,
            Body().Add("lowRisk", defaults.lowRisk).Add("mediumRisk", defaults.mediumRisk).Add("highRisk", defaults.highRisk), cancel);
}
