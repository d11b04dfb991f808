// A stand-in for the game server's calls under /matches/{id}/: each moves the institution's state the
// way its request says and answers in the shapes the game client reads. The only checks are the ones
// a request cannot do without (the thing named must be there, the price must be covered) and these:
// a stale expectedVersion is refused with version_conflict (stale_version for side hustles), a
// second answer in one decision window with action_window_already_used, and a development action
// that is not offered open (InstitutionLife.cs) with action_not_offered.
using System.Text.Json.Nodes;

namespace BarsServer;

public sealed partial class Institution
{
    static Refusal No(string code, string message, int status = 409) => new Refusal(status, code, message);

    void Expect(Call call, string code = "version_conflict")
    {
        if (call.Int("expectedVersion") != Version)
            throw No(code, "The institution moved on before this arrived; it is at version " + Version + " now.");
    }

    /// <summary>Every applied command raises the version; this answers the game as it now stands.</summary>
    JsonObject Applied(Player me)
    {
        Version++;
        return Document(me);
    }

    Player Someone(string playerId, Player me, bool sameRoom = false) =>
        Players.FirstOrDefault(p => p.Id == playerId && p != me && (!sameRoom || p.Location == me.Location))
        ?? throw No("player_not_here", "That player is not " + (sameRoom ? "in your room." : "held here."));

    JsonObject Outcome(Player me, string action, string headline, string notice) => new JsonObject
    {
        ["game"] = Applied(me), ["action"] = action, ["headline"] = headline, ["notice"] = notice,
    };

    public JsonObject Handle(Call call, Player me)
    {
        var route = call.Route[(call.Method + " matches/*").Length..];
        var id = call.Ids.Length > 1 ? call.Ids[1] : null;
        Turn(me);
        // A request is called in a later decision window than the one it was made in: the first the player is heard from in.
        foreach (var a in me.Appointments.Where(a => (string)a["status"] == "REQUESTED"
                     && (int)a["day"] * Moments.Length + (int)a["momentIndex"] < Day * Moments.Length + Moment))
            (a["status"], a["day"], a["momentIndex"]) = ("APPROVED", Day, Moment);
        if (call.Method == "GET" && route == "") return Document(me);
        if (call.Method != "POST") return null;
        switch (route)
        {
            case "/meals":
                Expect(call);
                me.Meals++;
                return new JsonObject
                {
                    ["game"] = Applied(me), ["summary"] = "You ate at chow (" + Room(me.Location).shortName + "), meal " + me.Meals + " here.",
                    ["mode"] = call.Str("mode"), ["duplicate"] = false,
                };
            case "/answers":
                if (me.ActedRound == Round) throw No("action_window_already_used", "You already acted in this decision window.");
                Expect(call);
                var developed = Offered(me, call.Str("action"));
                if (!Actions.Any(a => a.key == call.Str("action")) && developed == null) throw No("action_not_offered", "That action is not offered.", 400);
                me.ActedRound = Round;
                me.ActionsTaken++;
                if (developed == null) return Applied(me);
                var receipt = new JsonObject { ["action"] = developed, ["narrative"] = Develop(me, developed) };
                var game = Applied(me);
                game["latestDevelopmentReceipt"] = receipt;
                return game;
            case "/travel":
                Expect(call);
                var exit = Room(me.Location).exits.FirstOrDefault(x => "route-" + x == call.Str("routeToken"))
                           ?? throw No("route_not_available", "That route does not leave this room.", 400);
                (me.Location, me.X, me.Y) = (exit, 0.5, 0.5);
                return new JsonObject { ["game"] = Applied(me), ["routeCompleted"] = true, ["hasPatrolStop"] = false };
            case "/room-walks":
                return Walk(call, me);
            case "/room-events/*/reactions":
                return React(call, me, id);
            case "/operations":
                return Fight(call, me);
            case "/interactions":
                return Interact(call, me);
            case "/routine":
                var keys = call.Body?["keys"]?.AsArray().Select(k => (string)k).ToArray() ?? Array.Empty<string>();
                if (keys.Any(k => !Actions.Any(a => a.key == k))) throw No("routine_choice_not_offered", "A routine holds offered actions only.", 400);
                me.Routines[call.Int("momentIndex")] = keys;
                return Applied(me);
            case "/routine/default":
                me.Defaults[call.Int("momentIndex")] = Actions.FirstOrDefault(a => a.key == call.Str("actionKey")).key
                    ?? throw No("action_not_offered", "That action is not offered.", 400);
                return Applied(me);
            case "/commissary/purchases":
                var item = Catalog.FirstOrDefault(c => c.id == call.Str("itemId"));
                if (item.id == null) throw No("item_not_listed", "The commissary does not sell that.", 404);
                if (item.price > me.Credits) throw No("insufficient_credits", "You cannot cover " + item.price + " credits.");
                me.Credits -= item.price;
                me.Items[item.id] = me.Items.GetValueOrDefault(item.id) + 1;
                Version++;
                return new JsonObject { ["economy"] = Economy(me) };
            case "/outfit":
                if (me.Items.GetValueOrDefault(call.Str("itemId") ?? "") <= 0) throw No("item_not_owned", "You do not hold that.");
                me.Outfit = call.Str("itemId");
                Version++;
                return new JsonObject { ["economy"] = Economy(me) };
            case "/assignment":
                me.Assignment = Assignments.FirstOrDefault(a => a.role == me.Role && a.id == call.Str("assignmentId")).id
                    ?? throw No("assignment_not_offered", "That assignment is not offered to you.", 400);
                Version++;
                return new JsonObject { ["career"] = Career(me) };
            case "/property-actions":
                return Property(call, me);
            case "/wardrobe":
                var garment = call.Str("garmentId");
                if (call.Str("action") == "wear" && me.Items.GetValueOrDefault(garment ?? "") > 0 && Thing(garment).category == "outfit") me.Outfit = garment;
                else if (call.Str("action") == "take-off" && me.Outfit == garment) me.Outfit = null;
                else throw No("wardrobe_not_offered", "That is not in your wardrobe now.");
                return Applied(me);
            case "/officer-life":
                return OfficerLife(call, me);
            case "/staff-conduct":
                return Staff(call, me);
            case "/hobby-craft":
                return Craft(call, me);
            case "/appointments":
                return Appointment(call, me);
            case "/searches":
                return new JsonObject { ["game"] = Applied(me), ["summary"] = "You searched the " + Room(me.Location).shortName.ToLowerInvariant() + " and found nothing hidden." };
            case "/transfers":
                return Transfer(call, me);
            case "/organizations":
            case "/organizations/*/invitations":
            case "/organizations/*/promotions":
            case "/organizations/*/leave":
            case "/invitations/*":
                Organize(call, route, id, me);
                Version++;
                return new JsonObject { ["organizations"] = Organizations(me), ["economy"] = Economy(me) };
            case "/green-lights":
                var target = Someone(call.Str("targetPlayerId"), me);
                var reward = call.Int("rewardCredits");
                if (me.Org == null || target.Org == me.Org) throw No("green_light_not_offered", "Green lights come from an organization, on someone outside it.");
                if (reward <= 0 || reward > me.Credits) throw No("insufficient_credits", "You cannot cover that reward.");
                me.Credits -= reward;
                greenLights.Add(new JsonObject
                {
                    ["id"] = Ids.New("light"), ["organizationId"] = me.Org.Id, ["targetPlayerId"] = target.Id, ["targetName"] = target.Name,
                    ["rewardCredits"] = reward, ["reason"] = call.Str("reason") ?? "", ["status"] = "active", ["createdAt"] = Clock.Iso(Clock.Now),
                });
                Version++;
                return new JsonObject { ["operations"] = Operations(me), ["economy"] = Economy(me) };
            case "/friends":
                return server.Ask(me.Account, Someone(call.Str("playerId"), me).Account);
            case "/mail":
                return Send(call, me);
            case "/mail/*/read":
            case "/mail/*/answer":
                return Letter(call, me, id, route.EndsWith("/answer"));
            case "/estate/beneficiary":
                me.Beneficiary = call.Str("beneficiaryPlayerId") == null ? null : Someone(call.Str("beneficiaryPlayerId"), me).Id;
                return Applied(me);
            case "/estate/close":
                if (me.Deceased == null) throw No("still_alive", "There is no estate while the character lives.");
                Players.Remove(me);
                me.Account.Remember("The estate at " + Name + " was closed.");
                Version++;
                return new JsonObject { ["closed"] = true };
            case "/character":
                me.Appearance = (JsonObject)call.Body.DeepClone();
                me.Account.AppearanceSet = true;
                Version++;
                return new JsonObject { ["character"] = Characters(me) };
            case "/side-hustles":
                return Hustle(call, me);
            case "/sick-call":
                if (me.SickCallDay == Day) throw No("sick_call_filed", "You already filed a slip today.");
                me.SickCallDay = Day;
                me.LastSickCall = "Your sick-call slip is in for day " + Day + ".";
                return Applied(me);
            case "/incidents/*":
                var incident = me.Incoming.FirstOrDefault(i => (string)i["id"] == id) ?? throw No("incident_not_open", "That interaction is not waiting on you.", 404);
                var response = call.Str("response");
                if (!(bool)incident["canRespond"] || !incident["responseOptions"].AsArray().Any(o => (string)o == response))
                    throw No("response_not_offered", "That answer is not open.");
                incident["response"] = response;
                incident["status"] = "answered";
                incident["canRespond"] = false;
                incident["respondedAt"] = Clock.Iso(Clock.Now);
                incident["summary"] = "You answered " + incident["actorName"] + ": " + response + ".";
                return new JsonObject { ["game"] = Applied(me), ["incident"] = incident.DeepClone() };
            case "/write-ups/*":
                var writeUp = me.WriteUps.FirstOrDefault(w => (string)w["id"] == id) ?? throw No("write_up_not_open", "No write-up with that id is open for you.", 404);
                if (!writeUp["responses"].AsArray().Any(r => (string)r == call.Str("response"))) throw No("response_not_offered", "That answer is not open.");
                writeUp["yourResponse"] = call.Str("response");
                return Applied(me);
            case "/incident-defaults":
                me.IncidentDefaults = new JsonObject
                {
                    ["lowRisk"] = call.Str("lowRisk"), ["mediumRisk"] = call.Str("mediumRisk"), ["highRisk"] = call.Str("highRisk"),
                };
                return Applied(me);
        }
        return null;
    }

    JsonObject Walk(Call call, Player me)
    {
        Expect(call);
        var target = call.Str("targetResidentId") == null ? null : Someone(call.Str("targetResidentId"), me, true);
        var from = new JsonObject { ["x"] = me.X, ["y"] = me.Y };
        (me.X, me.Y) = (Math.Clamp(call.Num("x"), 0, 1), Math.Clamp(call.Num("y"), 0, 1));
        var revision = roomRevisions[me.Location] = roomRevisions.GetValueOrDefault(me.Location) + 1;
        var walk = new JsonObject
        {
            ["id"] = call.Need("walkId"), ["locationId"] = me.Location, ["from"] = from, ["to"] = new JsonObject { ["x"] = me.X, ["y"] = me.Y },
            ["arrived"] = true, ["roomRevision"] = revision, ["targetResidentId"] = target?.Id,
            ["event"] = new JsonObject
            {
                ["id"] = Ids.New("event"), ["type"] = "room-movement", ["roomRevision"] = revision, ["occurredAt"] = Clock.Now,
                ["summary"] = me.Name + " crossed the " + Room(me.Location).shortName.ToLowerInvariant() + (target == null ? "." : " to " + target.Name + "."),
            },
        };
        var game = Applied(me);
        walk["gameVersion"] = Version;
        return new JsonObject { ["walk"] = walk, ["game"] = game };
    }

    JsonObject React(Call call, Player me, string eventId)
    {
        if (!liveEvents.TryGetValue(me.Location, out var live) || (string)live.incident["id"] != eventId)
            throw No("room_event_superseded", "That incident is no longer the one open in this room.");
        if (live.reactions.ContainsKey(me.Id)) throw No("already_reacted", "You already answered this incident.");
        var option = live.incident["options"].AsArray().FirstOrDefault(o => (string)o["id"] == call.Str("reactionId"))
                     ?? throw No("reaction_not_offered", "That reaction is not offered.", 400);
        var receipt = new JsonObject
        {
            ["id"] = Ids.New("reaction"), ["reactionId"] = (string)option["id"], ["label"] = (string)option["label"],
            ["summary"] = "You chose to " + ((string)option["label"]).ToLowerInvariant() + ": " + live.incident["summary"],
        };
        live.reactions[me.Id] = receipt;
        return new JsonObject { ["reaction"] = receipt.DeepClone(), ["game"] = Applied(me) };
    }

    /// <summary>
    /// The only operation on offer is the room fight a person action names. The one who starts it
    /// wins; the other loses half their health, and dies at none.
    /// </summary>
    JsonObject Fight(Call call, Player me)
    {
        if (call.Str("type") != "room-fight") throw No("operation_not_offered", "Only a room fight is offered here.", 400);
        var target = Someone(call.Str("targetPlayerId"), me, true);
        if (target.Deceased != null) throw No("target_not_here", target.Name + " is dead.");
        target.Health = Math.Max(0, target.Health - 50);
        if (target.Health == 0) Die(target, me);
        var result = new JsonObject
        {
            ["id"] = Ids.New("operation"), ["operationType"] = "room-fight", ["success"] = true, ["winnerPlayerId"] = me.Id, ["winnerSide"] = "attacker",
            ["summary"] = me.Name + " beat " + target.Name + (target.Deceased == null ? "." : ", who did not survive."),
            ["locationName"] = Room(me.Location).name,
            ["actorConsequence"] = new JsonObject { ["participantRef"] = me.Id, ["side"] = "attacker", ["outcome"] = "won", ["isActor"] = true, ["healthDelta"] = 0 },
            ["consequences"] = new JsonArray(
                new JsonObject { ["participantRef"] = me.Id, ["side"] = "attacker", ["outcome"] = "won", ["isActor"] = true, ["healthDelta"] = 0 },
                new JsonObject { ["participantRef"] = target.Id, ["side"] = "defender", ["outcome"] = "lost", ["isTarget"] = true, ["healthDelta"] = -50 }),
        };
        history.Add(new JsonObject
        {
            ["id"] = (string)result["id"], ["type"] = "room-fight", ["summary"] = (string)result["summary"], ["success"] = true,
            ["createdAt"] = Clock.Iso(Clock.Now), ["locationName"] = Room(me.Location).name,
            ["avatars"] = new JsonArray(new JsonObject { ["playerId"] = me.Id }, new JsonObject { ["playerId"] = target.Id }),
        });
        return new JsonObject { ["result"] = result, ["game"] = Applied(me) };
    }

    /// <summary>The estate goes to the named beneficiary while they are held here; otherwise it is disposed of.</summary>
    void Die(Player dead, Player killer)
    {
        dead.Deceased = "Killed in a fight with " + killer.Name + ".";
        var heir = Players.FirstOrDefault(p => p.Id == dead.Beneficiary && p.Deceased == null);
        if (heir != null)
        {
            heir.Credits += dead.Credits;
            foreach (var (thing, count) in dead.Items) heir.Items[thing] = heir.Items.GetValueOrDefault(thing) + count;
        }
        dead.Credits = 0;
        dead.Items.Clear();
        dead.Account.Remember(dead.Deceased);
    }

    /// <summary>
    /// Talking to someone puts an interaction in front of them and opens an incident in the room
    /// that the others there may react to; a fight's note only records it.
    /// </summary>
    JsonObject Interact(Call call, Player me)
    {
        Expect(call);
        var other = Someone(call.Str("residentId"), me, true);
        var action = call.Str("actionId") switch { "talk" => "Talk", "fight" => "Fight", _ => throw No("person_action_not_offered", "That action is not offered.", 400) };
        me.Met[other.Id] = me.Met.GetValueOrDefault(other.Id) + 1;
        other.Met[me.Id] = other.Met.GetValueOrDefault(me.Id) + 1;
        var summary = action == "Fight" ? "You fought " + other.Name + "." : "You talked to " + other.Name + ".";
        if (action == "Talk")
        {
            other.Incoming.Add(new JsonObject
            {
                ["id"] = Ids.New("incident"), ["direction"] = "incoming", ["actorPlayerId"] = me.Id, ["actorName"] = me.Name,
                ["targetPlayerId"] = other.Id, ["targetName"] = other.Name, ["counterpartPlayerId"] = me.Id, ["counterpartName"] = me.Name,
                ["locationId"] = me.Location, ["locationName"] = Room(me.Location).name, ["actionType"] = "talk", ["actionLabel"] = action,
                ["category"] = "social", ["risk"] = "LOW", ["status"] = "open", ["createdAt"] = Clock.Iso(Clock.Now), ["canRespond"] = true,
                ["responseOptions"] = Json.Strings(new[] { "accept", "refuse", "counter", "report" }),
                ["summary"] = me.Name + " wants a word with you.",
            });
            liveEvents[me.Location] = (new JsonObject
            {
                ["id"] = Ids.New("event"), ["type"] = "person-talk", ["headline"] = "WORDS IN THE ROOM", ["live"] = true,
                ["summary"] = me.Name + " is talking to " + other.Name + ".", ["occurredAt"] = Clock.Now,
                ["participants"] = new JsonArray(new JsonObject { ["residentId"] = me.Id, ["status"] = "actor" }, new JsonObject { ["residentId"] = other.Id, ["status"] = "target" }),
                ["options"] = new JsonArray(
                    new JsonObject { ["id"] = "watch", ["label"] = "Watch", ["enabled"] = true },
                    new JsonObject { ["id"] = "walk-away", ["label"] = "Walk away", ["enabled"] = true }),
            }, new Dictionary<string, JsonObject>());
        }
        var fought = history.LastOrDefault(h => (string)h["id"] == call.Str("operationResultId"));
        return new JsonObject
        {
            ["game"] = Applied(me), ["accepted"] = true, ["displayName"] = other.Name, ["actionType"] = call.Str("actionId"),
            ["summary"] = summary + (fought == null ? "" : " " + fought["summary"]),
        };
    }

    /// <summary>Each property action takes the one thing it uses, or gives the one thing it yields.</summary>
    JsonObject Property(Call call, Player me)
    {
        var type = call.Need("actionType");
        string summary;
        if (type is "inspect-fixture" or "tamper-fixture")
        {
            var fixture = me.Fixtures.FirstOrDefault(f => (string)f["fixtureId"] == call.Str("fixtureId") && (string)f["locationId"] == me.Location);
            if (fixture == null) me.Fixtures.Add(fixture = new JsonObject { ["locationId"] = me.Location, ["fixtureId"] = call.Need("fixtureId") });
            // The marks tampering leaves are found: a write-up opens on the player, answerable until that day is out.
            if (type == "tamper-fixture" && fixture["tampered"] == null) me.WriteUps.Add(new JsonObject
            {
                ["id"] = Ids.New("writeup"), ["kind"] = "cell-inspection", ["day"] = Day, ["serious"] = false, ["canSnitch"] = false,
                ["fixtures"] = new JsonArray(new JsonObject { ["label"] = call.Str("fixtureLabel"), ["damage"] = 1, ["broken"] = false }),
                ["responses"] = Json.Strings(new[] { "own-up", "silent" }), ["yourResponse"] = null,
            });
            fixture[type == "inspect-fixture" ? "searched" : "tampered"] = true;
            summary = (type == "inspect-fixture" ? "You searched " : "You tampered with ") + call.Str("fixtureLabel") + ".";
        }
        else if (type is "take-intoxicant" or "get-paraphernalia")
        {
            var itemId = call.Str("itemId");
            var (name, price) = type == "take-intoxicant"
                ? Intoxicants.Where(i => i.id == itemId).Select(i => (i.name, i.price)).FirstOrDefault()
                : Other.Where(o => o.category == "paraphernalia" && o.id == itemId).Select(o => (o.name, o.price)).FirstOrDefault();
            if (name == null) throw No("intoxicant_not_offered", "That is not offered here.", 400);
            if (price > me.Credits) throw No("insufficient_credits", "You cannot cover " + price + " credits.");
            me.Credits -= price;
            me.IntoxicantSpent += price;
            if (type == "get-paraphernalia") me.Items[itemId] = me.Items.GetValueOrDefault(itemId) + 1;
            else me.IntoxicantLog.Add("Day " + Day + ": " + name + ".");
            summary = (type == "take-intoxicant" ? "You took " : "You got ") + name + " for " + price + " credits.";
        }
        else
        {
            var uses = type switch
            {
                "drink-hooch" or "sell-hooch" => "hooch-pouch", "consume-energy-drink" => "energy-drink",
                "use-contraband-stimulant" => "contraband-stimulant", _ => null,
            };
            var yields = type == "steal-chow-fruit" ? "chow-fruit" : null;
            if (uses == null && yields == null) throw No("property_action_unsupported", "That property action is not offered.", 400);
            if (uses != null && me.Items.GetValueOrDefault(uses) <= 0) throw No("item_not_held", "You do not hold " + Thing(uses).name + ".");
            if (uses != null) me.Items[uses]--;
            if (yields != null) me.Items[yields] = me.Items.GetValueOrDefault(yields) + 1;
            summary = uses != null ? "You used " + Thing(uses).name + "." : "You came away with " + Thing(yields).name + ".";
        }
        return new JsonObject { ["game"] = Applied(me), ["summary"] = summary, ["actionType"] = type, ["attention"] = 0 };
    }

    JsonObject OfficerLife(Call call, Player me)
    {
        switch (call.Str("action"))
        {
            case "household":
                (me.HouseholdChosen, me.Together) = (true, call.Bool("married"));
                return Outcome(me, "household", "At home", me.Together ? "Somebody is waiting for you at home." : "Nobody is waiting for you at home.");
            case "morning":
                me.Departure = call.Need("departureId");
                return Outcome(me, "morning", "On the road", "You left " + me.Departure + " and drove in.");
            case "evening":
                me.Evening = call.Need("eveningId");
                return Outcome(me, "evening", "The evening", "You spent the evening: " + me.Evening + ".");
        }
        throw No("officer_life_not_offered", "That is not offered at home now.", 400);
    }

    /// <summary>An approach is recorded; what the officer makes of it is not decided here.</summary>
    JsonObject Staff(Call call, Player me)
    {
        var officer = Players.FirstOrDefault(p => p.Id == call.Str("officerId") && p.Role == "Officer" && p.Location == me.Location);
        if (call.Str("action") != "approach" || officer == null) throw No("staff_conduct_not_offered", "Nothing of the kind can be done with staff here.", 400);
        me.StaffNotice = "You tried " + call.Str("approach").ToLowerInvariant().Replace('_', ' ') + " with " + officer.Name + ".";
        me.StaffLog.Add(me.StaffNotice);
        return Outcome(me, "approach", "Staff", me.StaffNotice);
    }

    JsonObject Craft(Call call, Player me)
    {
        var action = call.Str("action");
        if (action != "enroll" && !me.Enrolled) throw No("hobby_craft_not_enrolled", "Sign up for hobby craft first.");
        JsonObject Piece() => me.Pieces.FirstOrDefault(p => (string)p["id"] == call.Str("pieceId")) ?? throw No("piece_not_held", "You do not hold that piece.");
        switch (action)
        {
            case "enroll":
                me.Enrolled = true;
                me.CraftNotice = "You signed up for hobby craft.";
                break;
            case "buy":
                var units = Math.Max(1, call.Int("units"));
                if (units * 2 > me.Credits) throw No("insufficient_credits", "You cannot cover the clay.");
                (me.Credits, me.Clay) = (me.Credits - units * 2, me.Clay + units);
                me.CraftNotice = "You bought " + units + " units of clay.";
                break;
            case "work":
                if (me.Clay <= 0) throw No("material_not_held", "You have no clay.");
                me.Clay--;
                me.Pieces.Add(new JsonObject { ["id"] = Ids.New("piece"), ["name"] = "Clay pot", ["quality"] = 50, ["qualityWord"] = "Plain", ["madeOnDay"] = Day, ["value"] = 10 });
                me.CraftNotice = "You made a clay pot.";
                break;
            case "mail":
            case "sell":
                var piece = Piece();
                me.Pieces.Remove(piece);
                if (action == "sell") Someone(call.Str("buyerId"), me, true);
                me.Credits += action == "sell" ? (int)piece["value"] : -4;
                me.CraftEarned += action == "sell" ? (int)piece["value"] : 0;
                me.CraftNotice = action == "sell" ? "You sold the " + piece["name"] + "." : "You mailed the " + piece["name"] + " home.";
                break;
            default:
                throw No("hobby_craft_not_offered", "The art room does not offer that.", 400);
        }
        return Outcome(me, action, "Hobby craft", me.CraftNotice);
    }

    /// <summary>Requests wait in the queue until a later window calls them (see Handle); one called now may be attended.</summary>
    JsonObject Appointment(Call call, Player me)
    {
        if (call.Str("action") == "attend")
        {
            var called = me.Appointments.FirstOrDefault(a => (string)a["id"] == call.Str("appointmentId") && (string)a["status"] == "APPROVED"
                && (int)a["day"] == Day && (int)a["momentIndex"] == Moment) ?? throw No("appointment_not_called", "That appointment is not being called now.");
            called["status"] = "ATTENDED";
            var attended = AppointmentKinds.First(k => k.id == (string)called["kindId"]);
            return Outcome(me, "attend", attended.name, "You went to the " + attended.room.ToLowerInvariant() + " when your name was called.");
        }
        if (call.Str("action") != "request") throw No("appointment_not_offered", "Appointments are requested or attended.", 400);
        var kind = AppointmentKinds.FirstOrDefault(k => k.id == call.Str("kindId"));
        if (kind.id == null) throw No("appointment_not_offered", "There is no such appointment.", 400);
        me.Appointments.Add(new JsonObject
        {
            ["id"] = Ids.New("appointment"), ["kindId"] = kind.id, ["status"] = "REQUESTED", ["day"] = Day, ["momentIndex"] = Moment, ["note"] = "",
        });
        return Outcome(me, "request", kind.name, "Your request is in the queue.");
    }

    JsonObject Transfer(Call call, Player me)
    {
        var to = server.Institutions.FirstOrDefault(i => i.Id == call.Str("targetMatchId") && i != this)
                 ?? throw No("transfer_not_offered", "That institution is not a transfer option.", 400);
        Leave(me);
        Players.Remove(me);
        (me.Location, me.X, me.Y, me.Rank) = (Rooms[0].id, 0.5, 0.5, 0);
        to.Players.Add(me);
        me.Account.Remember("Transferred from " + Name + " to " + to.Name + ".");
        Version++;
        to.Version++;
        return new JsonObject { ["matchId"] = to.Id };
    }

    void Leave(Player me)
    {
        var org = me.Org;
        if (org == null) return;
        me.Org = null;
        me.Rank = 0;
        var rest = Players.Where(p => p.Org == org).ToList();
        if (rest.Count == 0) organizations.Remove(org);
        else if (org.Owner == me) org.Owner = rest[0];
    }

    void Organize(Call call, string route, string id, Player me)
    {
        if (route == "/organizations")
        {
            if (me.Org != null) throw No("already_in_organization", "Leave your organization to found another.");
            me.Org = new Organization { Name = call.Need("name").Trim(), Type = me.Role == "Inmate" ? "gang" : "union", Owner = me };
            me.Rank = RankNames.Length - 1;
            organizations.Add(me.Org);
            return;
        }
        if (route == "/invitations/*")
        {
            var invitation = invitations.FirstOrDefault(i => i.id == id && i.to == me);
            if (invitation.id == null) throw No("invitation_not_open", "That invitation is not open to you.", 404);
            invitations.Remove(invitation);
            if (!call.Bool("accept")) return;
            Leave(me);
            me.Org = invitation.org;
            return;
        }
        if (me.Org == null || me.Org.Id != id) throw No("not_your_organization", "You are not in that organization.", 403);
        if (route.EndsWith("/leave")) { Leave(me); return; }
        var target = Someone(call.Str("targetPlayerId"), me);
        if (route.EndsWith("/invitations"))
        {
            if (target.Org == me.Org) throw No("already_a_member", target.Name + " is already a member.");
            if (!invitations.Any(i => i.org == me.Org && i.to == target)) invitations.Add((Ids.New("invite"), me.Org, target, me));
        }
        else
        {
            if (target.Org != me.Org) throw No("not_a_member", target.Name + " is not a member.");
            target.Rank = Math.Min(RankNames.Length - 1, target.Rank + 1);
        }
    }

    /// <summary>Instant mail spends a token and arrives at once; standard mail arrives in an hour. Letters go to friends.</summary>
    JsonObject Send(Call call, Player me)
    {
        var to = me.Account.Friends.FirstOrDefault(f => f.ProfileId == call.Str("recipientProfileId"))
                 ?? throw No("mail_not_a_contact", "That player is not on your contacts.", 400);
        var instant = call.Bool("instant");
        if (instant && me.MailTokens <= 0) throw No("mail_no_token", "Instant mail needs a token.");
        if (instant) me.MailTokens--;
        var letter = new Letter
        {
            From = me.Account, To = to, Subject = call.Need("subject"), Body = call.Need("body"), SentAt = Clock.Now,
            DeliverAt = Clock.Now + (instant ? 0 : 3_600_000L), Instant = instant, RequestCredits = Math.Max(0, call.Int("requestCredits")),
        };
        server.Letters.Add(letter);
        Version++;
        return letter.ToJson();
    }

    JsonObject Letter(Call call, Player me, string id, bool answer)
    {
        var letter = server.Letters.FirstOrDefault(l => l.Id == id && l.To == me.Account && l.Delivered)
                     ?? throw No("mail_not_delivered", "That letter has not arrived.", 404);
        if (!answer) letter.ReadAt ??= Clock.Iso(Clock.Now);
        else
        {
            if (letter.RequestCredits <= 0 || letter.Answered) throw No("mail_no_request", "That letter has no money request waiting.");
            if (call.Bool("pay"))
            {
                if (letter.RequestCredits > me.Credits) throw No("insufficient_credits", "You cannot cover " + letter.RequestCredits + " credits.");
                me.Credits -= letter.RequestCredits;
                var sender = server.PlayersOf(letter.From).Select(x => x.player).FirstOrDefault();
                if (sender != null) sender.Credits += letter.RequestCredits;
            }
            letter.Answered = true;
        }
        Version++;
        return letter.ToJson();
    }

    JsonObject Hustle(Call call, Player me)
    {
        Expect(call, "stale_version");
        var action = call.Str("action");
        int delta = 0;
        string product;
        if (action == "start")
        {
            product = Hustles.FirstOrDefault(h => h.id == call.Str("hustleId")).product ?? throw No("hustle_not_available", "There is no such side hustle.", 400);
            me.Items[product] = me.Items.GetValueOrDefault(product) + 1;
            me.Jobs++;
        }
        else if (action == "sell")
        {
            product = call.Str("productId") ?? "";
            if (me.Items.GetValueOrDefault(product) <= 0) throw No("product_not_held", "You are not holding that to sell.");
            me.Items[product]--;
            delta = Thing(product).price;
            me.Credits += delta;
            me.Earnings += delta;
        }
        else throw No("broker_not_here", "There is no broker in this room.");
        return new JsonObject
        {
            ["game"] = Applied(me), ["action"] = action, ["headline"] = action == "start" ? "Job done" : "Sold",
            ["notice"] = action == "start" ? "You finished a job: one " + Thing(product).name.ToLowerInvariant() + "." : "You sold " + Thing(product).name.ToLowerInvariant() + " for " + delta + " credits.",
            ["changes"] = new JsonArray(new JsonObject { ["label"] = action == "start" ? Thing(product).name : "Credits", ["delta"] = action == "start" ? 1 : delta }),
            ["detected"] = false, ["segregated"] = false,
        };
    }
}
