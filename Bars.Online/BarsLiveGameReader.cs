/*
 * Turns the server's live game document, already parsed into BarsJsonValue, into a
 * BarsLiveGameSummary. Game reads the top-level members itself. It hands each nested section
 * either to a reader in this class (Economy, Resident, Incident, Mail, Letter) or to the matching
 * reader elsewhere, such as BarsRoomReader, BarsTransferReader or BarsCareerReader. Required
 * members use the String, Int and Object accessors, and optional ones the Opt accessors with a
 * default. The Objects, Strings and Nullable helpers give every reader the same handling of absent
 * arrays, entries of the wrong kind and null strings. The class holds no fields, so each call
 * builds a fresh summary from its input alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Online
{
    /// <summary>
    /// Reads the live game document and the sections no other reader covers: economy, residents,
    /// interaction incidents and mail. Each section goes to its own reader; the document itself is
    /// kept as raw.
    /// </summary>
    public static class BarsLiveGameReader
    {
        /// <summary>
        /// A missing array is empty, and entries that are not objects are dropped.
        /// </summary>
        static IEnumerable<BarsJsonValue> Objects(BarsJsonValue array) =>
            array?.Items.Where(item => item.kind == BarsJsonKind.Object) ?? Enumerable.Empty<BarsJsonValue>();

        /// <summary>
        /// Keeps only the entries whose kind is String, in their order. For example, ["red", 3,
        /// "blue"] gives red and blue, and the 3 is dropped rather than converted. A missing array
        /// gives an empty array, never null, which is why colors and responseOptions can be walked
        /// without a check.
        /// </summary>
        static string[] Strings(BarsJsonValue array) =>
            array?.Items.Where(item => item.kind == BarsJsonKind.String).Select(item => item.AsString()).ToArray() ?? Array.Empty<string>();

        /// <summary>
        /// An explicit null and a missing member both give null.
        /// </summary>
        static string Nullable(BarsJsonValue json, string key) =>
            json.IsNullMember(key) ? null : BarsOperationReader.BlankToNull(json.OptString(key));

        /// <summary>
        /// gameId, yourPlayerId and version are required; every other section may be absent and is
        /// then empty or null as its field says. The arrays the session walks without a check
        /// (actions, movement options, residents, incidents) are never null.
        /// </summary>
        public static BarsLiveGameSummary Game(BarsJsonValue raw)
        {
            // The optional sections are fetched once so each can be tested for absence before its
            // reader runs. A missing institution, organizations, operations, life, economy or mail
            // section, or a missing yourLocation, leaves that summary field null. A missing
            // transfers section instead gives no transfer options and an empty rule. Sections read
            // inline below, such as roomSimulation, health or career, are handed to their readers
            // exactly as OptObject returns them, null included.
            var transfers = raw.OptObject("transfers");
            var institution = raw.OptObject("institution");
            var organizations = raw.OptObject("organizations");
            var operations = raw.OptObject("operations");
            // Life is read only for deceased. An explicit null or a missing deceased member leaves
            // BarsLifeState.Alive true. A missing life section leaves the whole life field null,
            // which callers must not take for alive.
            var life = raw.OptObject("life");
            var economy = raw.OptObject("economy");
            var mail = raw.OptObject("mail");
            // yourLocation is the full location object, kept apart from the yourLocationId string
            // read below. The character roster is built only when a character object exists, and
            // BarsCharacterReader.Roster is then given the whole document, not that object.
            var here = raw.OptObject("yourLocation");
            return new BarsLiveGameSummary
            {
                gameId = raw.String("gameId"),
                status = raw.OptString("status", "active"),
                yourPlayerId = raw.String("yourPlayerId"),
                yourLocationId = raw.OptString("yourLocationId"),
                prompt = raw.OptString("prompt"),
                instructions = raw.OptString("instructions"),
                deadlineAt = Nullable(raw, "deadlineAt"),
                version = raw.Int("version"),
                round = raw.OptInt("round", 1),
                maxRounds = raw.OptInt("maxRounds"),
                turnNumber = raw.OptInt("turnNumber"),
                capacity = raw.OptInt("capacity"),
                population = raw.OptInt("population"),
                day = raw.OptInt("day", 1),
                momentIndex = raw.OptInt("momentIndex"),
                turnDurationSeconds = raw.OptInt("turnDurationSeconds"),
                persistent = raw.OptBoolean("persistent"),
                yourTurn = raw.OptBoolean("yourTurn"),
                duplicate = raw.OptBoolean("duplicate"),
                actions = Objects(raw.OptArray("actions")).Select(a => new BarsLiveGameAction
                {
                    key = a.String("key"), label = a.OptString("label", a.String("key")),
                    description = a.OptString("description"), isDefault = a.OptBoolean("isDefault"),
                }).ToArray(),
                decisionWindow = BarsDecisionWindow.Parse(raw),
                raw = raw,
                movementOptions = Objects(raw.OptArray("movementOptions")).Select(BarsRoomReader.MovementOption).ToArray(),
                locations = Objects(raw.OptArray("locations")).Select(BarsRoomReader.Location).ToArray(),
                yourLocation = here == null ? null : BarsRoomReader.Location(here),
                roomSimulation = BarsRoomReader.Simulation(raw.OptObject("roomSimulation")),
                interactionIncidents = new BarsInteractionIncidents
                {
                    incoming = Objects(raw.OptObject("interactionIncidents")?.OptArray("incoming")).Select(Incident).ToArray(),
                },
                cellWriteUps = BarsCellWriteUpReader.WriteUps(raw.OptObject("cellWriteUps")),
                residentDirectory = Objects(raw.OptArray("residentDirectory")).Select(Resident).ToArray(),
                health = BarsRoutineReader.Health(raw.OptObject("health")),
                sideHustles = BarsHustleReader.Menu(raw.OptObject("sideHustles")),
                economy = economy == null ? null : Economy(economy),
                defaultActions = BarsRoutineReader.Defaults(raw.OptArray("defaultActions")),
                career = BarsCareerReader.Career(raw.OptObject("career")),
                workRequirement = BarsCareerReader.Work(raw.OptObject("workRequirement")),
                institution = institution == null ? null : BarsTransferReader.Institution(institution),
                transferOptions = transfers == null ? Array.Empty<BarsInstitution>() : BarsTransferReader.Options(transfers),
                transferRule = transfers?.OptString("rule") ?? "",
                organizations = organizations == null ? null : BarsOrganizationReader.State(organizations),
                operations = operations == null ? null : BarsOperationsReader.State(operations),
                life = life == null ? null : new BarsLifeState { deceased = Nullable(life, "deceased") },
                characters = raw.OptObject("character") == null ? null : BarsCharacterReader.Roster(raw),
                mail = mail == null ? null : Mail(mail),
            };
        }

        /// <summary>
        /// The wallet is required; item lists may be absent. An item needs its id.
        /// </summary>
        public static BarsEconomySummary Economy(BarsJsonValue economy)
        {
            // Unlike the other sections, wallet is read with the required Object accessor, so an
            // economy section must carry one. Each of the four counters inside it may still be
            // absent and then takes OptInt's default.
            var wallet = economy.Object("wallet");
            // Catalog and inventory entries go through the same Item reader, so both need an id. A
            // recipe's outputQuantity and each input's quantity default to 1 when absent, so a
            // recipe sent without counts makes one output from one of each input.
            return new BarsEconomySummary
            {
                wallet = new BarsWallet
                {
                    commissaryCredits = wallet.OptInt("commissaryCredits"), barsCoins = wallet.OptInt("barsCoins"),
                    instantMailTokens = wallet.OptInt("instantMailTokens"), lifetimeTurnPay = wallet.OptInt("lifetimeTurnPay"),
                },
                catalog = Objects(economy.OptArray("catalog")).Select(Item).ToArray(),
                inventory = Objects(economy.OptArray("inventory")).Select(Item).ToArray(),
                equippedOutfitId = Nullable(economy, "equippedOutfitId"),
                craftRecipes = Objects(economy.OptArray("craftRecipes")).Select(r => new BarsCraftRecipe
                {
                    id = r.String("id"), name = r.OptString("name"), description = r.OptString("description"),
                    outputItemId = r.OptString("outputItemId"), outputName = r.OptString("outputName"), outputQuantity = r.OptInt("outputQuantity", 1),
                    attentionRisk = r.OptInt("attentionRisk"), durationMinutes = r.OptInt("durationMinutes"),
                    minimumInputAgeMinutes = r.OptInt("minimumInputAgeMinutes"), locationRule = r.OptString("locationRule"),
                    weaponClass = Nullable(r, "weaponClass"),
                    inputs = Objects(r.OptArray("inputs")).Select(i => new BarsCraftInput
                    {
                        itemId = i.String("itemId"), itemName = i.OptString("itemName"), quantity = i.OptInt("quantity", 1),
                    }).ToArray(),
                }).ToArray(),
                fixtureStates = Objects(economy.OptArray("fixtureStates")).Select(f => new BarsFixtureState
                {
                    locationId = f.OptString("locationId"), fixtureId = f.OptString("fixtureId"),
                    searched = f.OptBoolean("searched"), tampered = f.OptBoolean("tampered"),
                }).ToArray(),
            };
        }

        /// <summary>
        /// name falls back to the id, and because the fallback argument is evaluated before
        /// OptString runs, String("id") is read even when a name is present, so the id stays
        /// required either way. currency defaults to commissaryCredits, so an item sent without one
        /// is priced in the wallet's commissary credits. foodGroup, serving, weaponClass and
        /// sourceMaterial stay null unless the server sends them.
        /// </summary>
        static BarsCatalogItem Item(BarsJsonValue i) => new BarsCatalogItem
        {
            id = i.String("id"), name = i.OptString("name", i.String("id")), description = i.OptString("description"),
            category = i.OptString("category"), foodGroup = Nullable(i, "foodGroup"), serving = Nullable(i, "serving"),
            currency = i.OptString("currency", "commissaryCredits"), weaponClass = Nullable(i, "weaponClass"),
            sourceMaterial = Nullable(i, "sourceMaterial"), mealPoints = i.OptInt("mealPoints"), lockerLimit = i.OptInt("lockerLimit"),
            price = i.OptInt("price"), quantity = i.OptInt("quantity"), combatPower = i.OptInt("combatPower"),
            detectionRisk = i.OptInt("detectionRisk"), isProtected = i.OptBoolean("isProtected"), stealable = i.OptBoolean("stealable"),
            colors = Strings(i.OptArray("colors")),
        };

        /// <summary>
        /// A resident needs an id. A person action without an operationType is not a fight.
        /// </summary>
        public static BarsKnownResident Resident(BarsJsonValue r)
        {
            // A missing relationship leaves the field null, so code reading it must check first.
            // playerId goes through Nullable, so a resident without one gets null there, which is
            // what makes BarsFriendsReader.CanAddFriend refuse a friend request to that resident.
            // Each available action's label falls back to its id and its risk to LOW, the same
            // risk default that Incident uses.
            var relationship = r.OptObject("relationship");
            // Unlike relationship, a missing appearance gives a new empty BarsVisibleBody rather
            // than null, so callers can read the body without a check.
            var body = r.OptObject("appearance");
            return new BarsKnownResident
            {
                id = r.String("id"), playerId = Nullable(r, "playerId"), kind = r.OptString("kind"),
                displayName = r.OptString("displayName"), role = r.OptString("role"), occupation = r.OptString("occupation"),
                knowledgeLabel = r.OptString("knowledgeLabel"), slot = r.OptInt("slot"), knowledgeLevel = r.OptInt("knowledgeLevel"),
                nearby = r.OptBoolean("nearby"),
                relationship = relationship == null ? null : new BarsRelationship
                {
                    npcId = relationship.OptString("npcId"), displayName = relationship.OptString("displayName"),
                    role = relationship.OptString("role"), affinity = relationship.OptInt("affinity"),
                    respect = relationship.OptInt("respect"), tension = relationship.OptInt("tension"),
                    encounters = relationship.OptInt("encounters"), lastSeenDay = relationship.OptInt("lastSeenDay"),
                    label = relationship.OptString("label"), lastMemory = relationship.OptString("lastMemory"),
                    lastActionId = relationship.OptString("lastActionId"), trust = relationship.OptInt("trust"),
                    fear = relationship.OptInt("fear"), debt = relationship.OptInt("debt"),
                },
                availableActions = Objects(r.OptArray("availableActions")).Select(a => new BarsPersonAction
                {
                    id = a.String("id"), label = a.OptString("label", a.String("id")), category = a.OptString("category"),
                    risk = a.OptString("risk", "LOW"), description = a.OptString("description"),
                    disabledReason = Nullable(a, "disabledReason"), operationType = Nullable(a, "operationType"),
                    enabled = a.OptBoolean("enabled"),
                }).ToArray(),
                appearance = body == null ? new BarsVisibleBody() : new BarsVisibleBody
                {
                    modelId = body.OptString("modelId"), sex = body.OptString("sex"), present = body.OptBoolean("present"),
                    heightCm = body.OptInt("heightCm"), weightKg = body.OptInt("weightKg"), muscle = body.OptInt("muscle"),
                    shoulderWidth = body.OptInt("shoulderWidth"), hairStyle = body.OptString("hairStyle"),
                    hairColor = body.OptString("hairColor"), skinTone = body.OptString("skinTone"), faceShape = body.OptString("faceShape"),
                },
            };
        }

        /// <summary>
        /// An incident needs an id; its answers are only the string entries of responseOptions.
        /// </summary>
        public static BarsInteractionIncident Incident(BarsJsonValue i) => new BarsInteractionIncident
        {
            id = i.String("id"), direction = i.OptString("direction"), actorPlayerId = i.OptString("actorPlayerId"),
            actorName = i.OptString("actorName"), targetPlayerId = i.OptString("targetPlayerId"), targetName = i.OptString("targetName"),
            counterpartPlayerId = i.OptString("counterpartPlayerId"), counterpartName = i.OptString("counterpartName"),
            locationId = i.OptString("locationId"), locationName = i.OptString("locationName"), actionType = i.OptString("actionType"),
            actionLabel = i.OptString("actionLabel"), category = i.OptString("category"), risk = i.OptString("risk", "LOW"),
            status = i.OptString("status"), response = Nullable(i, "response"), responseOptions = Strings(i.OptArray("responseOptions")),
            summary = i.OptString("summary"), expiresAt = Nullable(i, "expiresAt"), respondedAt = Nullable(i, "respondedAt"),
            createdAt = i.OptString("createdAt"), canRespond = i.OptBoolean("canRespond"), automatic = i.OptBoolean("automatic"),
        };

        /// <summary>
        /// Contacts are read with BarsFriendsReader.Profile, the same reader the friends list uses,
        /// so each contact needs a profileId, and a missing characterName takes OptString's
        /// default. Non-object entries in contacts or inbox are dropped by Objects, and a missing
        /// list gives an empty array.
        /// </summary>
        public static BarsMailState Mail(BarsJsonValue mail) => new BarsMailState
        {
            accountRequired = mail.OptBoolean("accountRequired"),
            contacts = Objects(mail.OptArray("contacts")).Select(BarsFriendsReader.Profile).ToArray(),
            inbox = Objects(mail.OptArray("inbox")).Select(Letter).ToArray(),
        };

        /// <summary>
        /// A letter needs its id; deliveredAt and readAt stay null until the server sets them.
        /// </summary>
        public static BarsMailMessage Letter(BarsJsonValue m) => new BarsMailMessage
        {
            id = m.String("id"), fromProfileId = m.OptString("fromProfileId"), toProfileId = m.OptString("toProfileId"),
            subject = m.OptString("subject"), body = m.OptString("body"), sentAt = m.OptString("sentAt"),
            deliveredAt = Nullable(m, "deliveredAt"), readAt = Nullable(m, "readAt"), instant = m.OptBoolean("instant"),
            requestCredits = m.OptInt("requestCredits"), canRespondToRequest = m.OptBoolean("canRespondToRequest"),
        };
    }
}
