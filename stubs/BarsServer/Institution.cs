// A stand-in for one institution on the game server: its rooms, the players held there and what they
// hold, and the live game document each of them reads. The calls that change it are in
// InstitutionCalls.cs, and the long-term slices, which follow the game's own rules, in InstitutionLife.cs.
// Nothing here is a game rule: the state moves the way each request says.
using System.Text.Json.Nodes;

namespace BarsServer;

/// <summary>One player's character in one institution.</summary>
public sealed partial class Player
{
    public readonly string Id = Ids.New("player");
    public Account Account;
    public string Role, Location = Institution.Rooms[0].id, Outfit, Assignment, Deceased, Beneficiary;
    public double X = 0.5, Y = 0.5;
    public int Credits = 100, MailTokens = 3, Health = 100, ActedRound, ActionsTaken, SickCallDay, Meals, Clay, CraftEarned, Jobs, Earnings;
    public readonly Dictionary<string, int> Items = new();
    public Organization Org;
    public int Rank;
    public readonly Dictionary<int, string[]> Routines = new();
    public readonly Dictionary<int, string> Defaults = new();
    public JsonObject Appearance = new JsonObject(), IncidentDefaults;
    public readonly List<JsonObject> Incoming = new(), Pieces = new(), Appointments = new(), Fixtures = new(), WriteUps = new();
    /// <summary>How often this player has dealt with each other player, by their id.</summary>
    public readonly Dictionary<string, int> Met = new();
    public readonly List<string> StaffLog = new(), IntoxicantLog = new();
    public int IntoxicantSpent;
    public string StaffNotice = "", CraftNotice = "", LastSickCall, Departure = "", Evening = "";
    public bool Enrolled, HouseholdChosen, Together;
    public string Name => Account.CharacterName;
}

public sealed class Organization
{
    public readonly string Id = Ids.New("org");
    public string Name, Type;
    public Player Owner;
}

public sealed partial class Institution
{
    public const int Capacity = 1000, WindowSeconds = 120;
    public static readonly (string id, string name, string shortName, string zone, string type, string[] exits)[] Rooms =
    {
        ("housing-dayroom", "Housing unit dayroom", "Dayroom", "housing", "dayroom", new[] { "services-main-chow-hall", "yard-main" }),
        ("services-main-chow-hall", "Main chow hall", "Chow hall", "services", "chow-hall", new[] { "housing-dayroom", "yard-main" }),
        ("yard-main", "Main yard", "Yard", "yard", "yard", new[] { "housing-dayroom", "services-main-chow-hall" }),
    };
    static readonly string[] Moments = { "Morning Count", "Work Call", "Yard Time", "Evening Movement", "Night Review" };
    static readonly (string key, string label)[] Actions = { ("work", "Work your assignment"), ("rest", "Rest in your cell"), ("exercise", "Exercise on the yard") };
    static readonly (string id, string name, string category, int price)[] Catalog =
    {
        ("soap", "Soap", "hygiene", 3), ("instant-noodles", "Instant noodles", "food", 2), ("energy-drink", "Energy drink", "food", 4),
        ("grey-sweats", "Grey sweats", "outfit", 25), ("work-boots", "Work boots", "outfit", 30),
    };
    /// <summary>Things held that the commissary does not sell.</summary>
    static readonly (string id, string name, string category, int price)[] Other =
    {
        ("pressed-laundry", "Pressed laundry", "hustle", 5), ("chow-fruit", "Chow-hall fruit", "food", 0), ("lighter", "Lighter", "paraphernalia", 6),
    };
    static readonly (string id, string name, string kind, int price)[] Intoxicants = { ("rolled-tobacco", "Rolled tobacco", "smoke", 4) };
    static readonly (string id, string name, string product)[] Hustles = { ("laundry-service", "Laundry service", "pressed-laundry") };
    static readonly (string id, string name, string room)[] AppointmentKinds = { ("medical", "Medical", "Clinic"), ("chapel", "Chapel", "Chapel") };
    static readonly (string role, string id, string name)[] Assignments =
    {
        ("Inmate", "kitchen", "Kitchen"), ("Inmate", "laundry", "Laundry"), ("Inmate", "library", "Library"),
        ("Officer", "housing-post", "Housing post"), ("Officer", "yard-post", "Yard post"),
    };
    static readonly string[] RankNames = { "Member", "Lieutenant", "Leader" };

    readonly GameServer server;
    public readonly string Id = Ids.New("match"), Name, Security;
    public long Started = Clock.Now;
    public int Version = 1;
    public readonly List<Player> Players = new();
    readonly Dictionary<string, int> roomRevisions = new();
    /// <summary>The open incident of each room, and each player's reaction to it by player id.</summary>
    readonly Dictionary<string, (JsonObject incident, Dictionary<string, JsonObject> reactions)> liveEvents = new();
    readonly List<Organization> organizations = new();
    readonly List<(string id, Organization org, Player to, Player from)> invitations = new();
    readonly List<JsonObject> greenLights = new(), history = new();

    public Institution(GameServer server, string name, string security)
    {
        this.server = server;
        Name = name;
        Security = security;
    }

    /// <summary>Decision windows follow the clock from the institution's start: window n opens at (n-1) times its length.</summary>
    public int Round => 1 + (int)((Clock.Now - Started) / (WindowSeconds * 1000L));
    public int Day => 1 + (Round - 1) / Moments.Length;
    public int Moment => (Round - 1) % Moments.Length;

    public Player Join(Account account, string role)
    {
        var player = Players.FirstOrDefault(p => p.Account == account);
        if (player != null) return player;
        player = new Player { Account = account, Role = role, TurnedDay = Day };
        Players.Add(player);
        account.Remember("Arrived at " + Name + " as " + (role == "Inmate" ? "an inmate" : "an officer") + ".");
        return player;
    }

    static (string id, string name, string category, int price) Thing(string id) =>
        Catalog.Concat(Other).FirstOrDefault(t => t.id == id) is var t && t.id != null ? t : (id, id, "", 0);

    static (string id, string name, string shortName, string zone, string type, string[] exits) Room(string id) => Rooms.First(r => r.id == id);

    JsonObject Location((string id, string name, string shortName, string zone, string type, string[] exits) room) => new JsonObject
    {
        ["id"] = room.id, ["name"] = room.name, ["shortName"] = room.shortName, ["zone"] = room.zone, ["zoneId"] = room.zone, ["type"] = room.type,
        ["security"] = Security, ["favoredAxis"] = "social", ["travelMinutes"] = 5, ["connectedLocationIds"] = Json.Strings(room.exits),
    };

    JsonObject Summary() => new JsonObject
    {
        ["matchId"] = Id, ["name"] = Name, ["type"] = "prison", ["region"] = "Stand-in county", ["security"] = Security,
        ["population"] = Players.Count, ["capacity"] = Capacity,
    };

    /// <summary>The live game document as the given player reads it.</summary>
    public JsonObject Document(Player me)
    {
        var round = Round;
        var deadline = Started + round * WindowSeconds * 1000L;
        var acted = me.ActedRound == round;
        var here = Players.Where(p => p != me && p.Location == me.Location).ToList();
        var live = liveEvents.TryGetValue(me.Location, out var e) ? e : default;
        var incident = live.incident?.DeepClone() as JsonObject;
        if (incident != null && live.reactions.TryGetValue(me.Id, out var mine))
        {
            incident["yourReaction"] = mine.DeepClone();
            foreach (var option in incident["options"].AsArray()) option["enabled"] = false;
        }
        return new JsonObject
        {
            ["gameId"] = Id, ["status"] = "active", ["yourPlayerId"] = me.Id, ["yourLocationId"] = me.Location,
            ["prompt"] = "Day " + Day + ", " + Moments[Moment].ToLowerInvariant() + ": what do you do?",
            ["instructions"] = "One action counts in each decision window.",
            ["version"] = Version, ["round"] = round, ["turnNumber"] = round, ["capacity"] = Capacity, ["population"] = Players.Count,
            ["day"] = Day, ["momentIndex"] = Moment, ["turnDurationSeconds"] = WindowSeconds, ["persistent"] = true, ["yourTurn"] = !acted,
            ["actions"] = Json.Array(Actions.Select(a => new JsonObject
            {
                ["key"] = a.key, ["label"] = a.label, ["isDefault"] = me.Defaults.GetValueOrDefault(Moment) == a.key,
            })),
            ["decisionWindow"] = new JsonObject
            {
                ["actionWindowId"] = "window-" + round, ["roundNumber"] = round, ["deadlineAt"] = Clock.Iso(deadline),
                ["deadlineEpochMillis"] = deadline, ["durationSeconds"] = WindowSeconds, ["status"] = acted ? "ACTED" : "OPEN",
                ["actedThisWindow"] = acted, ["simultaneous"] = true,
            },
            ["vitals"] = new JsonObject
            {
                ["health"] = me.Health, ["stamina"] = 100, ["discipline"] = 0, ["role"] = me.Role,
                ["condition"] = me.Deceased != null ? "Deceased" : "Ready",
            },
            ["movementOptions"] = Json.Array(Room(me.Location).exits.Select(Room).Select(r => new JsonObject
            {
                ["routeToken"] = "route-" + r.id, ["locationId"] = r.id, ["name"] = r.name, ["shortName"] = r.shortName, ["zone"] = r.zone,
                ["type"] = r.type, ["security"] = Security, ["favoredAxis"] = "social", ["discovered"] = true, ["travelMinutes"] = 5,
            })),
            ["locations"] = Json.Array(Rooms.Select(Location)),
            ["yourLocation"] = Location(Room(me.Location)),
            ["roomSimulation"] = new JsonObject
            {
                ["locationId"] = me.Location, ["revision"] = roomRevisions.GetValueOrDefault(me.Location), ["tension"] = 0,
                ["yourPosition"] = new JsonObject { ["residentId"] = me.Id, ["x"] = me.X, ["y"] = me.Y },
                ["residentPositions"] = Json.Array(here.Select(p => new JsonObject { ["residentId"] = p.Id, ["x"] = p.X, ["y"] = p.Y })),
                ["liveEvent"] = incident,
            },
            ["interactionIncidents"] = new JsonObject { ["incoming"] = Json.Array(me.Incoming.Select(i => i.DeepClone())) },
            ["interactionDefaults"] = me.IncidentDefaults?.DeepClone(),
            ["cellWriteUps"] = new JsonObject
            {
                ["open"] = Json.Array(me.WriteUps.Select(w =>
                {
                    var open = (JsonObject)w.DeepClone();
                    open["momentsLeft"] = Math.Max(0, (int)w["day"] * Moments.Length - round + 1);
                    return open;
                })),
            },
            ["residentDirectory"] = Json.Array(here.Select(p => Resident(me, p))),
            ["health"] = new JsonObject
            {
                ["clinic"] = new JsonObject { ["medicalDemand"] = 5, ["rule"] = "One sick-call slip a day." },
                ["sickCall"] = new JsonObject { ["available"] = me.SickCallDay != Day, ["filedToday"] = me.SickCallDay == Day, ["lastOutcome"] = me.LastSickCall },
            },
            ["sideHustles"] = new JsonObject
            {
                ["available"] = true, ["roomName"] = Room(me.Location).name, ["earnings"] = me.Earnings, ["jobsCompleted"] = me.Jobs,
                ["summary"] = me.Jobs + " jobs done, " + me.Earnings + " credits earned.",
                ["hustles"] = Json.Array(Hustles.Select(h => new JsonObject
                {
                    ["id"] = h.id, ["name"] = h.name, ["available"] = true, ["productItemId"] = h.product, ["productName"] = Thing(h.product).name,
                })),
                ["products"] = Json.Array(Hustles.Where(h => me.Items.GetValueOrDefault(h.product) > 0).Select(h => new JsonObject
                {
                    ["id"] = h.product, ["name"] = Thing(h.product).name, ["quantity"] = me.Items[h.product], ["tradeValue"] = Thing(h.product).price,
                })),
            },
            ["economy"] = Economy(me),
            ["defaultActions"] = Json.Array(Enumerable.Range(0, Moments.Length).Select(m => new JsonObject
            {
                ["momentIndex"] = m, ["prompt"] = Moments[m], ["depth"] = 4,
                ["choices"] = Json.Array(Actions.Select(a => new JsonObject { ["key"] = a.key, ["label"] = a.label })),
                ["routine"] = Json.Array(me.Routines.GetValueOrDefault(m, Array.Empty<string>()).Select(k => new JsonObject
                {
                    ["key"] = k, ["label"] = Actions.First(a => a.key == k).label,
                })),
                ["action"] = me.Defaults.TryGetValue(m, out var key)
                    ? new JsonObject { ["key"] = key, ["label"] = Actions.First(a => a.key == key).label } : null,
            })),
            ["career"] = Career(me),
            ["institution"] = Summary(),
            ["transfers"] = new JsonObject
            {
                ["available"] = Json.Array(server.Institutions.Where(i => i != this).Select(i => i.Summary())),
                ["rule"] = "A transfer moves you and what you hold.",
            },
            ["organizations"] = Organizations(me),
            ["operations"] = Operations(me),
            ["life"] = new JsonObject { ["deceased"] = me.Deceased, ["beneficiaryPlayerId"] = me.Beneficiary },
            ["character"] = Characters(me),
            ["mail"] = new JsonObject
            {
                ["accountRequired"] = false, ["contacts"] = Json.Array(me.Account.Friends.Select(f => f.Card())),
                ["inbox"] = Json.Array(server.Letters.Where(l => l.To == me.Account).Select(l => l.ToJson())),
            },
            ["staffConduct"] = StaffConduct(me),
            ["hobbyCraft"] = HobbyCraft(me),
            ["appointments"] = new JsonObject
            {
                ["visible"] = me.Role == "Inmate",
                ["catalog"] = new JsonObject
                {
                    ["maxOpen"] = 6, ["momentTitles"] = Json.Strings(Moments),
                    ["kinds"] = Json.Array(AppointmentKinds.Select(k => new JsonObject
                    {
                        ["id"] = k.id, ["name"] = k.name, ["roomId"] = k.id, ["roomName"] = k.room, ["moments"] = new JsonArray(0, 1, 2),
                        ["approvalPercent"] = 100, ["creditCost"] = 0, ["staminaCost"] = 3,
                    })),
                },
                ["queue"] = Json.Array(me.Appointments.Select(a => a.DeepClone())),
            },
            ["wardrobe"] = new JsonObject
            {
                ["summary"] = me.Outfit == null ? "Wearing issue clothing." : "Wearing " + Thing(me.Outfit).name + ".",
                ["garments"] = Json.Array(me.Items.Where(i => i.Value > 0 && Thing(i.Key).category == "outfit").Select(i => new JsonObject
                {
                    ["id"] = i.Key, ["name"] = Thing(i.Key).name, ["slot"] = "body", ["worn"] = me.Outfit == i.Key,
                })),
            },
            ["intoxicants"] = new JsonObject
            {
                ["visible"] = me.Role == "Inmate", ["timesUsed"] = me.IntoxicantLog.Count, ["creditsSpent"] = me.IntoxicantSpent,
                ["summary"] = me.IntoxicantLog.Count == 0 ? "Clean" : "Used " + me.IntoxicantLog.Count + " times",
                ["log"] = Json.Strings(me.IntoxicantLog),
                ["catalog"] = new JsonObject
                {
                    ["types"] = new JsonArray(new JsonObject { ["id"] = "smoke", ["label"] = "Smoke", ["singular"] = "smoke" }),
                    ["items"] = Json.Array(Intoxicants.Select(i => new JsonObject { ["id"] = i.id, ["name"] = i.name, ["kind"] = i.kind, ["price"] = i.price })),
                    ["paraphernalia"] = Json.Array(Other.Where(o => o.category == "paraphernalia").Select(t => new JsonObject
                    {
                        ["id"] = t.id, ["name"] = t.name, ["kind"] = "smoke", ["price"] = t.price,
                    })),
                },
            },
            ["officerOutside"] = me.Role != "Officer" ? null : OfficerOutside(me),
            ["longHorizon"] = LongHorizon(me),
            ["developmentActions"] = DevelopmentActions(me),
            ["development"] = Development(me),
            ["officerLife"] = me.Role != "Officer" ? null : OfficerWeek(me),
        };
    }

    JsonObject Resident(Player me, Player other)
    {
        var met = me.Met.GetValueOrDefault(other.Id);
        return new JsonObject
        {
            ["id"] = other.Id, ["playerId"] = other.Id, ["kind"] = "player", ["displayName"] = other.Name, ["role"] = other.Role,
            ["nearby"] = true, ["knowledgeLevel"] = Math.Min(3, met), ["knowledgeLabel"] = met == 0 ? "Stranger" : "Met " + met + " times",
            ["relationship"] = new JsonObject { ["npcId"] = other.Id, ["displayName"] = other.Name, ["role"] = other.Role, ["encounters"] = met },
            ["availableActions"] = new JsonArray(
                new JsonObject { ["id"] = "talk", ["label"] = "Talk", ["category"] = "social", ["risk"] = "LOW", ["enabled"] = other.Deceased == null },
                new JsonObject
                {
                    ["id"] = "fight", ["label"] = "Fight", ["category"] = "violence", ["risk"] = "HIGH", ["operationType"] = "room-fight",
                    ["enabled"] = other.Deceased == null,
                }),
            ["appearance"] = Character(other),
        };
    }

    JsonObject Character(Player p)
    {
        var character = (JsonObject)p.Appearance.DeepClone();
        character["playerId"] = p.Id;
        character["displayName"] = p.Name;
        character["characterName"] = p.Name;
        character["present"] = true;
        return character;
    }

    JsonObject Characters(Player me) => new JsonObject { ["yours"] = Character(me), ["roster"] = Json.Array(Players.Select(Character)) };

    public JsonObject Economy(Player me) => new JsonObject
    {
        ["wallet"] = new JsonObject { ["commissaryCredits"] = me.Credits, ["barsCoins"] = 0, ["instantMailTokens"] = me.MailTokens },
        ["catalog"] = Json.Array(Catalog.Select(c => new JsonObject
        {
            ["id"] = c.id, ["name"] = c.name, ["category"] = c.category, ["price"] = c.price, ["currency"] = "commissaryCredits",
        })),
        ["inventory"] = Json.Array(me.Items.Where(i => i.Value > 0).Select(i => new JsonObject
        {
            ["id"] = i.Key, ["name"] = Thing(i.Key).name, ["category"] = Thing(i.Key).category, ["quantity"] = i.Value,
        })),
        ["equippedOutfitId"] = me.Outfit,
        ["fixtureStates"] = Json.Array(me.Fixtures.Select(f => f.DeepClone())),
    };

    public JsonObject Career(Player me)
    {
        var offered = Assignments.Where(a => a.role == me.Role).Select(a => new JsonObject
        {
            ["id"] = a.id, ["name"] = a.name, ["kind"] = "Assignment", ["selected"] = a.id == me.Assignment, ["eligible"] = true,
        }).ToList();
        return new JsonObject
        {
            ["role"] = me.Role, ["xp"] = 0, ["level"] = 1, ["formalRank"] = me.Role == "Officer" ? "Officer" : "Resident",
            ["corruption"] = 0, ["actionsTaken"] = me.ActionsTaken,
            ["assignment"] = offered.FirstOrDefault(a => (bool)a["selected"])?.DeepClone(),
            ["assignments"] = Json.Array(offered),
        };
    }

    public JsonObject Organizations(Player me)
    {
        JsonArray Track() => Json.Array(RankNames.Select((name, i) => new JsonObject
        {
            ["index"] = i, ["name"] = name, ["minimumCareerLevel"] = 1, ["leadership"] = i > 0, ["topRank"] = i == RankNames.Length - 1,
        }));
        JsonObject Card(Organization o) => new JsonObject
        {
            ["id"] = o.Id, ["name"] = o.Name, ["type"] = o.Type, ["ownerPlayerId"] = o.Owner.Id, ["ownerName"] = o.Owner.Name,
            ["memberCount"] = Players.Count(p => p.Org == o), ["youAreMember"] = me.Org == o,
        };
        JsonObject yours = null;
        if (me.Org != null)
        {
            yours = Card(me.Org);
            yours["yourRank"] = RankNames[me.Rank];
            yours["rankTrack"] = Track();
            yours["members"] = Json.Array(Players.Where(p => p.Org == me.Org).Select(p => new JsonObject
            {
                ["playerId"] = p.Id, ["displayName"] = p.Name, ["level"] = 1, ["formalRank"] = p.Role, ["organizationRank"] = RankNames[p.Rank],
                ["rankIndex"] = p.Rank, ["you"] = p == me, ["owner"] = p == me.Org.Owner,
            }));
        }
        return new JsonObject
        {
            ["founderLevel"] = 1, ["canFound"] = me.Org == null,
            ["founderRequirement"] = me.Org == null ? "Anyone outside an organization may found one." : "Leave your organization to found another.",
            ["yourOrganization"] = yours,
            ["organizationRankTrack"] = Track(),
            ["organizations"] = Json.Array(organizations.Select(Card)),
            ["invitations"] = Json.Array(invitations.Where(i => i.to == me).Select(i => new JsonObject
            {
                ["id"] = i.id, ["organizationId"] = i.org.Id, ["organizationName"] = i.org.Name, ["organizationType"] = i.org.Type,
                ["senderName"] = i.from.Name,
            })),
            ["recruitable"] = Json.Array(Players.Where(p => p != me && (me.Org == null || p.Org != me.Org)).Select(p => new JsonObject
            {
                ["playerId"] = p.Id, ["displayName"] = p.Name, ["role"] = p.Role, ["level"] = 1, ["formalRank"] = p.Role, ["online"] = true,
            })),
        };
    }

    public JsonObject Operations(Player me) => new JsonObject
    {
        ["targetOptions"] = Json.Array(Players.Where(p => p != me && p.Deceased == null).Select(p => new JsonObject
        {
            ["playerId"] = p.Id, ["profileId"] = p.Account.ProfileId, ["displayName"] = p.Name, ["role"] = p.Role,
            ["organizationId"] = p.Org?.Id, ["organizationName"] = p.Org?.Name, ["locationId"] = p.Location,
            ["locationName"] = Room(p.Location).name, ["online"] = true, ["nearby"] = p.Location == me.Location,
            ["avatar"] = new JsonObject { ["playerId"] = p.Id, ["displayName"] = p.Name },
        })),
        ["history"] = Json.Array(history.Select(h => h.DeepClone())),
        ["greenLights"] = Json.Array(greenLights.Select(g =>
        {
            var light = (JsonObject)g.DeepClone();
            light["postedByYourOrganization"] = me.Org != null && (string)g["organizationId"] == me.Org.Id;
            return light;
        })),
        ["rules"] = new JsonObject { ["protectedCreditFloor"] = 25 },
    };

    /// <summary>Staff in the room are the officers held here who stand in it.</summary>
    JsonObject StaffConduct(Player me)
    {
        var officer = Players.FirstOrDefault(p => p != me && p.Role == "Officer" && p.Location == me.Location && p.Deceased == null);
        return new JsonObject
        {
            ["visible"] = me.Role == "Inmate",
            ["summary"] = officer == null ? "No officer is in the room." : officer.Name + " is on the floor.",
            ["presence"] = officer == null ? null : new JsonObject
            {
                ["officerId"] = officer.Id, ["officerName"] = officer.Name,
                ["approaches"] = Json.Array(new[] { ("SMALL_FAVOUR", "Ask a small favour"), ("COMPROMISE", "Lean on them"), ("CASH", "Offer cash") }
                    .Select(a => new JsonObject { ["approach"] = a.Item1, ["label"] = a.Item2, ["odds"] = 50 })),
            },
            ["log"] = Json.Strings(me.StaffLog),
            ["lastNotice"] = me.StaffNotice,
        };
    }

    JsonObject HobbyCraft(Player me) => new JsonObject
    {
        ["visible"] = me.Role == "Inmate", ["enrolled"] = me.Enrolled, ["day"] = Day,
        ["summary"] = me.Enrolled ? "Enrolled in hobby craft: " + me.Pieces.Count + " pieces made." : "Hobby craft is open for sign-up.",
        ["benchRoomName"] = "Art room", ["materialUnits"] = me.Clay, ["pieceCount"] = me.Pieces.Count, ["postage"] = 4,
        ["creditsEarned"] = me.CraftEarned, ["lastNotice"] = me.CraftNotice,
        ["materials"] = new JsonArray(new JsonObject { ["id"] = "clay", ["name"] = "Clay", ["price"] = 2, ["held"] = me.Clay }),
        ["disciplines"] = new JsonArray(new JsonObject
        {
            ["id"] = "pottery", ["name"] = "Pottery", ["materialName"] = "Clay", ["held"] = me.Clay, ["sessions"] = 1, ["onTheBench"] = me.Enrolled,
        }),
        ["pieces"] = Json.Array(me.Pieces.Select(p => p.DeepClone())),
        ["buyers"] = Json.Array(Players.Where(p => p != me && p.Location == me.Location).Select(p => new JsonObject { ["id"] = p.Id, ["name"] = p.Name })),
    };

    static JsonObject OfficerOutside(Player me) => new JsonObject
    {
        ["householdChosen"] = me.HouseholdChosen, ["together"] = me.Together, ["canDriveIn"] = me.Departure == "",
        ["householdChoices"] = new JsonArray(
            new JsonObject { ["married"] = true, ["label"] = "Somebody is at home", ["detail"] = "A partner waits for you after shifts." },
            new JsonObject { ["married"] = false, ["label"] = "Nobody is at home", ["detail"] = "You go home to an empty house." }),
        ["windowOpen"] = me.Departure == "",
        ["windowLine"] = me.Departure == "" ? "The morning before the count is yours." : "You drove in (" + me.Departure + ").",
        ["departures"] = me.Departure != "" ? new JsonArray() : new JsonArray(
            new JsonObject { ["id"] = "early", ["label"] = "Leave early", ["leaveMinutesBefore"] = 60 },
            new JsonObject { ["id"] = "on-time", ["label"] = "Leave on time", ["leaveMinutesBefore"] = 30 }),
        ["evenings"] = Json.Array(new[] { ("gym", "Go to the gym"), ("home", "Stay home") }.Select(e => new JsonObject
        {
            ["id"] = e.Item1, ["label"] = e.Item2, ["chosen"] = me.Evening == e.Item1,
        })),
        ["summary"] = me.HouseholdChosen ? (me.Together ? "Somebody is at home." : "Nobody is at home.") : "Before your first shift.",
    };
}
