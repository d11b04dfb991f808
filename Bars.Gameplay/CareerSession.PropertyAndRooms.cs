/*
 * Applies property actions (room searches, fixture inspection or tampering, weapon crafting,
 * equipping) and room actions (walking, reacting to an incident, silence resolution) to a career
 * state, and builds the read-only views of both. Each apply method checks its argument, passes a
 * snapshot of the state to a rules class, and copies the returned fields back onto the career
 * state only when the rules report success. It then adds the resulting location to the discovered
 * rooms. ValidateRoom checks a loaded room ledger against catalog digests, bounds and the resident
 * roster, and throws on any mismatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace Bars.Gameplay
{
    public sealed partial class CareerSession
    {
        /// <summary>
        /// The argument is either "search" alone or "subject|target", where subject is inspect,
        /// tamper, CraftCommand or equip; "tamper|vent" splits into two parts and sets
        /// fixtureAction.
        /// </summary>
        private CommandResult ApplyProperty(CareerState s, string argument, CareerCommandTime time)
        {
            // Every sub-state the write-back below touches must exist, so a career without
            // property rules or with a missing ledger is refused before any parsing.
            if (!catalog.HasPropertyRules || s.property == null || s.person == null || s.world == null || s.loop == null || s.room == null)
                return Result(CommandStatus.Invalid, "Property actions are not available for this career.");
            var propertyCatalog = catalog.property;
            var parts = argument.Split('|');
            var subject = parts[0];
            // Target is empty for a one-part argument, and an argument with three or more parts
            // matches no action flag.
            var target = parts.Length == 2 ? parts[1] : "";
            var search = parts.Length == 1 && subject == "search";
            var fixtureAction = parts.Length == 2 && (subject == "inspect" || subject == "tamper");
            var craft = parts.Length == 2 && subject == CraftCommand;
            var equip = parts.Length == 2 && subject == "equip";
            // A two-part argument needs a target of 1 to 160 characters, and "search" is only
            // accepted with no target, so "search|bed" and "a|b|c" are both rejected here.
            if ((!search && !fixtureAction && !craft && !equip) || (parts.Length == 2 && (target.Length == 0 || target.Length > 160)))
                return Result(CommandStatus.Invalid, "Search the room, search or tamper with a fixture here, start a weapon project, or equip an item.");
            var room = catalog.Room(s.locationId);
            var world = PropertyWorldOf(s);
            // Progress and vitals are snapshots handed to the rules; the new values come back in
            // the outcome and are written at the end.
            var progress = new ShiftProgress { xp = s.xp, commissaryCredits = s.credits, decisions = s.actionsTaken };
            var vitals = ShiftRules.NormalizeVitals(s.role, s.health, s.stamina, s.discipline);
            PropertyOutcome outcome;
            bool applied;
            if (search || fixtureAction)
            {
                PropertyFixture fixture = null;
                if (fixtureAction)
                {
                    // Only fixture actions need the authority clock, because time.now is passed to
                    // PropertyRules.Fixture; a plain search runs without it.
                    if (time == null || time.now <= 0L)
                        return Result(CommandStatus.Invalid, "Fixture actions require the authority clock.");
                    // The lookup is keyed by the current location, so naming a fixture from
                    // another room yields null and Forbidden.
                    fixture = propertyCatalog.Fixture(s.locationId, target);
                    if (fixture == null)
                        return Result(CommandStatus.Forbidden, "That fixture is not in this room.");
                }
                // The emergency restriction is checked only when neither recovery nor segregation
                // turns are running; with either counter above zero this check is skipped.
                if (s.loop.recoveryTurns == 0 && s.loop.segregationTurns == 0 && !EmergencyRules.RoomActionsAllowed(s.loop.operations, room))
                    return Result(CommandStatus.Forbidden, SuspendedNotice(s.loop.operations));
                outcome = search
                    ? PropertyRules.Search(catalog, propertyCatalog, world, s.role, s.meters, progress, vitals)
                    : PropertyRules.Fixture(catalog, propertyCatalog, world, s.role, s.meters, progress, vitals, fixture.id, fixture.label, fixture.kind, subject == "tamper", time.now);
                // Success is inferred from counters rather than a flag: a search must raise
                // searches, and a fixture action must raise the sum of inspections and tampering.
                // If the rules refuse, the counters stay equal and their notice is returned.
                applied = search ? outcome.world.searches > world.searches : outcome.world.fixtureInspections + outcome.world.fixtureTampering > world.fixtureInspections + world.fixtureTampering;
            }
            else if (craft)
            {
                outcome = PropertyRules.Craft(catalog, propertyCatalog, world, s.role, s.meters, progress, vitals, target);
                // A craft counts as applied only when the action sequence advanced.
                applied = outcome.world.actionSequence > world.actionSequence;
            }
            else
            {
                // Equipping is limited to inmates; every other role gets the officer evidence
                // notice.
                if (s.role != "Inmate")
                    return Result(CommandStatus.Forbidden, OfficerEvidenceNotice);
                // This is rejected up front because an unchanged result with the same equipped id
                // would already pass the success test below.
                if (target == s.room.equippedItemId)
                    return Result(CommandStatus.Forbidden, "That item is already equipped.");
                outcome = PropertyRules.Equip(catalog, propertyCatalog, world, s.role, s.meters, progress, vitals, target);
                // Equip succeeds when the returned world has the requested item equipped.
                applied = outcome.world.equippedItemId == target;
            }
            // On refusal nothing on s has been changed yet, so the command leaves the career
            // untouched.
            if (!applied)
                return Result(CommandStatus.Forbidden, outcome.notice);
            // The rules may move the player, so locationId is taken from the result and later used
            // for the discovered-rooms update.
            var result = outcome.world;
            s.locationId = result.locationId;
            s.world.inventoryItemIds = result.inventoryItemIds;
            s.world.actionSequence = result.actionSequence;
            s.room.simulation = result.roomSimulation;
            // An equipped id that is no longer in the inventory is cleared to "", keeping the rule
            // ValidateRoom enforces that the equipped item is empty or held.
            s.room.equippedItemId = result.inventoryItemIds.Contains(result.equippedItemId) ? result.equippedItemId : "";
            s.loop.segregationTurns = result.segregationTurns;
            s.loop.segregationReleaseAtMillis = result.segregationReleaseAtMillis;
            s.loop.segregationReturnLocationId = result.segregationReturnLocationId;
            s.loop.recoveryTurns = result.recoveryTurns;
            s.loop.hospitalVisits = result.hospitalVisits;
            s.person.pendingCameraReviewRoomId = result.pendingCameraReviewRoomId;
            s.person.pendingCameraReviewDetail = result.pendingCameraReviewDetail;
            s.person.pendingCameraReviewSequence = result.pendingCameraReviewSequence;
            s.property.searches = result.searches;
            s.property.fixtureInspections = result.fixtureInspections;
            s.property.fixtureTampering = result.fixtureTampering;
            s.property.searchedFixtureKeys = result.searchedFixtureKeys;
            s.property.tamperedFixtureKeys = result.tamperedFixtureKeys;
            s.property.itemOrigins = result.itemOrigins;
            // Meters, progress and vitals come from the outcome itself, not from outcome.world.
            s.meters = outcome.stats;
            s.xp = outcome.progress.xp;
            s.credits = outcome.progress.commissaryCredits;
            s.actionsTaken = outcome.progress.decisions;
            s.health = outcome.vitals.health;
            s.stamina = outcome.vitals.stamina;
            s.discipline = outcome.vitals.discipline;
            // Appends the current location and removes duplicates, so a revisited room stays
            // listed once in its first position.
            s.discoveredRooms = s.discoveredRooms.Concat(new[] { s.locationId }).Distinct().ToArray();
            // Only searches practise the OBSERVATION development track; fixture, craft and equip
            // actions do not.
            if (search)
                s.person.development = DevelopmentRules.Practice(catalog.development, s.person.development, "OBSERVATION");
            return Result(CommandStatus.Applied, outcome.notice);
        }

        /// <summary>
        /// Returns null when property rules or any needed sub-state are missing, so callers must
        /// handle an absent panel.
        /// </summary>
        private CareerPropertyView PropertyView()
        {
            var propertyState = state.property;
            if (propertyState == null || !catalog.HasPropertyRules || state.world == null || state.loop == null || state.room == null)
                return null;
            var propertyCatalog = catalog.property;
            var room = catalog.Room(state.locationId);
            var inmate = state.role == "Inmate";
            // Unlike ApplyProperty, the view treats any active recovery or segregation as
            // disallowing actions, so buttons are disabled in those states.
            var allowed = state.loop.recoveryTurns == 0 && state.loop.segregationTurns == 0 && EmergencyRules.RoomActionsAllowed(state.loop.operations, room);
            var held = state.world.inventoryItemIds;
            return new CareerPropertyView
            {
                inmate = inmate,
                canSearch = allowed,
                roomName = room.shortName,
                equippedItemId = state.room.equippedItemId,
                suspendedNotice = state.loop.recoveryTurns == 0 && state.loop.operations.Active && !allowed ? SuspendedNotice(state.loop.operations) : "",
                searches = propertyState.searches,
                fixtureInspections = propertyState.fixtureInspections,
                fixtureTampering = propertyState.fixtureTampering,
                fixtures = propertyCatalog.Fixtures(state.locationId).Select(fixture =>
                {
                    // The key combines location and fixture id, which is how the searched and
                    // tampered key sets record fixtures across rooms.
                    var key = PropertyCatalog.FixtureKey(state.locationId, fixture.id);
                    // Being searched and being tampered are tracked independently, giving four
                    // display states below.
                    bool searched = propertyState.searchedFixtureKeys.Contains(key), tampered = propertyState.tamperedFixtureKeys.Contains(key);
                    return new PropertyFixtureView
                    {
                        id = fixture.id,
                        label = fixture.label,
                        kind = fixture.kind,
                        state = searched && tampered ? FixtureSearchedAndTampered : searched ? FixtureSearched : tampered ? FixtureTampered : FixtureUntouched,
                        searchPrompt = fixture.searchPrompt,
                        possibleFinds = fixture.possibleFinds,
                        tamperPrompt = fixture.tamperPrompt,
                        riskLabel = fixture.riskLabel,
                        canSearch = allowed && !searched,
                        canTamper = allowed && inmate && !tampered
                    };
                }).ToArray(),
                items = held.OrderBy(id => id, StringComparer.Ordinal).Select(catalog.worldRules.Item).Select(item => new PropertyItemView
                {
                    id = item.id,
                    name = item.name,
                    category = item.category,
                    description = item.description,
                    combatPower = item.combatPower,
                    tradeValue = item.tradeValue,
                    detectionRisk = item.detectionRisk,
                    space = item.space,
                    equipped = item.id == state.room.equippedItemId
                }).ToArray(),
                recipes = !inmate ? Array.Empty<PropertyRecipeView>() : propertyCatalog.recipes.Select(recipe =>
                {
                    var weapon = catalog.worldRules.Item(recipe.outputItemId);
                    return new PropertyRecipeView
                    {
                        id = recipe.id,
                        name = recipe.name,
                        description = recipe.description,
                        weaponClass = recipe.weaponClass,
                        weaponName = weapon.name,
                        durationMinutes = recipe.durationMinutes,
                        attentionRisk = recipe.attentionRisk,
                        combatPower = weapon.combatPower,
                        detectionRisk = weapon.detectionRisk,
                        ready = recipe.requiredItemIds.All(held.Contains),
                        requirements = recipe.requiredItemIds.Select(id => new PropertyRequirementView
                        {
                            itemId = id,
                            name = catalog.worldRules.Item(id).name,
                            held = held.Contains(id)
                        }).ToArray()
                    };
                }).ToArray()
            };
        }

        /// <summary>
        /// The catalog digests are stamped into the room state so ValidateRoom can later reject a
        /// save made against different room content; the room starts at the current revision with
        /// the player at the location's entry.
        /// </summary>
        private static CareerRoomState CreateRoom(GameplayCatalog c, CareerState s)
            => new CareerRoomState { authorityDigest = c.roomAuthority.contentDigest, geometryDigest = c.roomGeometry.contentDigest, startedAtRevision = s.revision, simulation = EntryRoom(c, s.locationId) };
        /// <summary>
        /// A fresh simulation for a location, with the player placed at the geometry's entry point.
        /// </summary>
        private static RoomSimulationState EntryRoom(GameplayCatalog c, string id)
            => new RoomSimulationState { locationId = id, hasPlayerPosition = true, playerPosition = c.roomGeometry.Room(id).entry.Copy() };
        /// <summary>
        /// When the saved simulation belongs to another location or lacks a position, the whole
        /// simulation is replaced, not just the position; a null room is left alone.
        /// </summary>
        private static void EnsureRoomPosition(GameplayCatalog c, CareerState s)
        {
            if (s.room != null && (s.room.simulation.locationId != s.locationId || !s.room.simulation.hasPlayerPosition))
                s.room.simulation = EntryRoom(c, s.locationId);
        }
        /// <summary>
        /// Coordinates are normalized and must keep a 0.05 margin from each edge, so (0.5, 0.95) is
        /// valid and (0.5, 0.04) is not.
        /// </summary>
        private static bool PointValid(RoomPoint p)
            => p != null && !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y)
               && p.x >= 0.05f && p.x <= 0.95f
               && p.y >= 0.05f && p.y <= 0.95f;
        /// <summary>
        /// Missing room rules or a digest mismatch throw UnsupportedSaveVersionException,
        /// separating content-version mismatches from malformed data, which throws
        /// ArgumentException.
        /// </summary>
        private static void ValidateRoom(GameplayCatalog c, CareerState s)
        {
            var r = s.room;
            if (!c.HasRoomRules || r == null || r.authorityDigest != c.roomAuthority.contentDigest || r.geometryDigest != c.roomGeometry.contentDigest)
                throw new UnsupportedSaveVersionException();
            var sim = r.simulation;
            // Structural bounds: startedAtRevision between 0 and the career revision, tension 0 to
            // 10, an equipped item that is empty or held, at most 60 incidents with unique ids,
            // resident positions and statuses capped at MaxStaffLabel and unique per resident, and
            // at most 8 recent events with unique ids.
            if (r.startedAtRevision < 0L || r.startedAtRevision > s.revision || sim == null || sim.locationId != s.locationId
               || !sim.hasPlayerPosition || !PointValid(sim.playerPosition) || sim.revision < 0 || sim.tension < 0 || sim.tension > 10 || r.investigationCases < 0
               || !BoundedText(r.equippedItemId, 160, false) || (r.equippedItemId != "" && !s.world.inventoryItemIds.Contains(r.equippedItemId))
               || !BoundedText(r.lastEnforcementNotice, MaxCrewNotice, false)
               || r.incidents == null || r.incidents.Length > 60 || r.incidents.Any(i => i == null) || r.incidents.Select(i => i.id).Distinct().Count() != r.incidents.Length
               || sim.residentPositions == null || sim.residentPositions.Length > MaxStaffLabel
               || sim.residentPositions.Any(p => p == null || !PointValid(p.point)) || sim.residentPositions.Select(p => p.residentId).Distinct().Count() != sim.residentPositions.Length
               || sim.residentStatuses == null || sim.residentStatuses.Length > MaxStaffLabel
               || sim.residentStatuses.Any(p => p == null || !BoundedText(p.status, 160, true)) || sim.residentStatuses.Select(p => p.residentId).Distinct().Count() != sim.residentStatuses.Length
               || sim.recentEvents == null || sim.recentEvents.Length > 8 || sim.recentEvents.Any(e => e == null)
               || sim.recentEvents.Select(e => e.id).Distinct().Count() != sim.recentEvents.Length)
                throw new ArgumentException("Invalid protected room ledger");
            // Every resident id referenced by positions, statuses, participants and incidents must
            // appear in the population lifecycle records.
            var ids = s.population.lifecycle.records.Select(p => p.residentId).ToHashSet(StringComparer.Ordinal);
            if (sim.residentPositions.Any(p => !ids.Contains(p.residentId)) || sim.residentStatuses.Any(p => !ids.Contains(p.residentId)))
                throw new ArgumentException("Room records must name actual residents of this institution");
            foreach (var e in sim.recentEvents)
            {
                // An event passes only if every clause holds, otherwise the loop throws. It may
                // not lie in the future: with s.day 4 and momentIndex 2, an event on day 4 at
                // moment 3 fails. occurredAtMillis is capped at long.MaxValue minus 120000 so
                // adding the 120000 ms reaction window elsewhere cannot overflow. The tension
                // delta must match, so before 3 and after 7 requires 4. Reactions may only come
                // from "you", once, using an action listed for the event type.
                if (BoundedText(e.id, 160, true) && c.roomReactions.For(e.type) != null && BoundedText(e.severity, 48, true) && BoundedText(e.summary, 2048, true)
                    && (e.targetSummary == null || e.targetSummary.Length <= 2048) && BoundedText(e.staffOutcome, 160, false)
                    && e.roomRevision >= 1 && e.roomRevision <= sim.revision && e.day >= 1 && e.day <= s.day && e.momentIndex >= 0 && e.momentIndex <= 5
                    && (e.day != s.day || e.momentIndex <= s.momentIndex) && e.occurredAtMillis > 0 && e.occurredAtMillis <= long.MaxValue - 120000L
                    && e.roomTensionBefore >= 0 && e.roomTensionBefore <= 10
                    && e.roomTensionAfter >= 0 && e.roomTensionAfter <= 10
                    && e.roomTensionDelta == e.roomTensionAfter - e.roomTensionBefore && e.reasons != null && e.reasons.Length <= 16
                    && !e.reasons.Any(reason => !BoundedText(reason, MaxOrganizationArgument, false))
                    && e.participantStatuses != null && e.participantStatuses.Length <= 8
                    && !e.participantStatuses.Any(p => p == null || !ids.Contains(p.residentId) || !BoundedText(p.status, 160, true))
                    && e.participantStatuses.Select(p => p.residentId).Distinct().Count() == e.participantStatuses.Length
                    && e.reactions != null && e.reactions.Length <= 8
                    && !e.reactions.Any(a => a == null || a.residentId != "you"
                        || !BoundedText(a.label, 160, true) || !BoundedText(a.summary, 2048, true)
                        || !c.roomReactions.For(e.type).actions.Any(choice => choice.id == a.reactionId))
                    && e.reactions.Select(a => a.residentId).Distinct().Count() == e.reactions.Length)
                    continue;
                throw new ArgumentException("Invalid saved room incident or reaction");
            }
            foreach (var i in r.incidents)
            {
                // Stored incidents get the same not-in-the-future rule and id bounds, plus a known
                // location, a known reaction type and at most 8 participants who are actual
                // residents.
                if (!BoundedText(i.id, 160, true) || c.Room(i.locationId) == null || !BoundedText(i.locationName, 180, true)
                    || c.roomReactions.For(i.type) == null || !BoundedText(i.label, 180, true) || !BoundedText(i.detail, 2048, true)
                    || !BoundedText(i.severity, 48, true) || !BoundedText(i.staffOutcome, 160, false)
                    || i.day < 1 || i.day > s.day || i.momentIndex < 0 || i.momentIndex > 5
                    || (i.day == s.day && i.momentIndex > s.momentIndex) || i.participantIds == null || i.participantIds.Length > 8
                    || i.participantIds.Any(id => !ids.Contains(id)))
                    throw new ArgumentException("Invalid saved room incident history");
            }
        }
        /// <summary>
        /// Snapshot of every field the room rules may change, passed as "before"; ApplyRoom later
        /// reads before.progress for the medical fee, so it must reflect credits prior to the
        /// action.
        /// </summary>
        private RoomTransactionState RoomTransaction(CareerState s)
            => new RoomTransactionState
            {
                locationId = s.locationId,
                equippedItemId = s.room.equippedItemId,
                lastEnforcementNotice = s.room.lastEnforcementNotice,
                actionSequence = s.world.actionSequence,
                hospitalVisits = s.loop.hospitalVisits,
                recoveryTurns = s.loop.recoveryTurns,
                segregationTurns = s.loop.segregationTurns,
                segregationReleaseAtMillis = s.loop.segregationReleaseAtMillis,
                segregationReturnLocationId = s.loop.segregationReturnLocationId,
                staffInterventions = s.person.staffInterventions,
                investigationCases = s.room.investigationCases,
                room = s.room.simulation.Copy(),
                inventoryItemIds = (string[])s.world.inventoryItemIds.Clone(),
                relationships = s.social.relationships.Select(r => r.Copy()).ToArray(),
                knowledge = s.population.knowledge.Select(k => k.Copy()).ToArray(),
                lifecycle = s.population.lifecycle.Copy(),
                duty = s.institution.duty.Copy(),
                rumors = s.institution.rumors.Select(r => r.Copy()).ToArray(),
                incidents = s.room.incidents.Select(i => i.Copy()).ToArray(),
                stats = s.meters.Copy(),
                progress = new ShiftProgress { xp = s.xp, commissaryCredits = s.credits, decisions = s.actionsTaken },
                vitals = ShiftRules.NormalizeVitals(s.role, s.health, s.stamina, s.discipline)
            };
        /// <summary>
        /// The roster includes the population overlay, and crowd trouble is derived from how many
        /// residents share the player's location.
        /// </summary>
        private RoomTransactionContext RoomContext(CareerState s, CareerCommandTime time)
        {
            var population = ApplyPopulationOverlay(catalog, s, PopulationRoster(catalog, s));
            return new RoomTransactionContext
            {
                role = s.role, playerName = s.name, day = s.day, momentIndex = s.momentIndex,
                nowMillis = time.now, operations = s.loop.operations.Copy(), population = population,
                crowdTrouble = RoomCrowdTrouble(s, population.Count(p => p.locationId == s.locationId))
            };
        }
        /// <summary>
        /// Any kind other than walk-room or react-room is handled as silence resolution. A zero
        /// seasonalMonth or a missing or non-positive clock refuses the command before any snapshot
        /// is taken.
        /// </summary>
        private CommandResult ApplyRoom(CareerState s, string id, string kind, string argument, CareerCommandTime time)
        {
            if (s.room == null || s.population.seasonalMonth == 0 || time == null || time.now <= 0)
                return Result(CommandStatus.Invalid, "Room actions require initialized offline authority and its clock.");
            var before = RoomTransaction(s);
            var context = RoomContext(s, time);
            RoomTransactionResult result;
            if (kind == "walk-room")
            {
                var parts = argument.Split('|');
                // Coordinates use the invariant culture, so "0.4|0.6" parses while "0,4|0,6" fails
                // because thousands separators are not allowed in NumberStyles.Float.
                if (parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                    return Result(CommandStatus.Invalid, "Invalid room coordinates.");
                result = RoomTransactionRules.Walk(catalog, before, context, new RoomPoint(x, y));
            }
            else if (kind == "react-room")
            {
                var parts = argument.Split('|');
                if (parts.Length != 2)
                    return Result(CommandStatus.Invalid, "Choose the current incident and its reaction.");
                // The first part names the incident and the second the chosen reaction, both
                // checked by the rules.
                result = RoomTransactionRules.React(catalog, catalog.roomReactions, before, context, parts[0], parts[1]);
            }
            else
            {
                // Silence resolution takes no argument, so any text is refused rather than
                // ignored.
                if (argument != "")
                    return Result(CommandStatus.Invalid, "Silence resolution does not accept an invented choice.");
                result = RoomTransactionRules.Silence(catalog, catalog.roomReactions, before, context);
            }
            // On refusal the career state is untouched because the rules worked on the snapshot.
            if (!result.applied)
                return Result(CommandStatus.Forbidden, result.message);
            var applied = result.state;
            s.locationId = applied.locationId;
            s.world.actionSequence = applied.actionSequence;
            s.world.inventoryItemIds = applied.inventoryItemIds;
            s.loop.hospitalVisits = applied.hospitalVisits;
            s.loop.recoveryTurns = applied.recoveryTurns;
            s.loop.segregationTurns = applied.segregationTurns;
            s.loop.segregationReleaseAtMillis = applied.segregationReleaseAtMillis;
            s.loop.segregationReturnLocationId = applied.segregationReturnLocationId;
            s.person.staffInterventions = applied.staffInterventions;
            s.room.simulation = applied.room;
            s.room.incidents = applied.incidents;
            s.room.equippedItemId = applied.equippedItemId;
            s.room.investigationCases = applied.investigationCases;
            s.room.lastEnforcementNotice = applied.lastEnforcementNotice;
            // Resident statuses are truncated to the MaxStaffLabel cap that ValidateRoom enforces,
            // so a longer result cannot make the next load fail.
            s.room.simulation.residentStatuses = s.room.simulation.residentStatuses.Take(MaxStaffLabel).ToArray();
            s.social.relationships = applied.relationships;
            s.population.knowledge = applied.knowledge;
            s.population.lifecycle = applied.lifecycle;
            s.institution.duty = applied.duty;
            s.institution.rumors = applied.rumors;
            s.meters = applied.stats;
            s.health = applied.vitals.health;
            s.stamina = applied.vitals.stamina;
            s.discipline = applied.vitals.discipline;
            s.xp = applied.progress.xp;
            s.credits = applied.progress.commissaryCredits;
            s.actionsTaken = applied.progress.decisions;
            s.discoveredRooms = s.discoveredRooms.Concat(new[] { s.locationId }).Distinct().ToArray();
            var notice = result.message;
            // The fee shown is the smaller of 25 and the pre-action credits plus the reaction's
            // credits: 10 plus 5 shows 15, and 40 plus 5 shows 25. This only changes the notice;
            // credits come from applied.progress.
            if (result.admitted)
                notice += $" Medical fee: {Math.Min(25, before.progress.commissaryCredits + result.reaction.credits)} credits.";
            // A positive pending code writes a discipline occurrence naming the room the player
            // ended up in, with the command id and world id; the headline is appended only when
            // the discipline rules apply it.
            if (applied.pendingShotCode > 0)
            {
                var cited = DisciplineRules.WriteOccurrence(catalog.discipline, s.person.discipline, applied.pendingShotCode,
                    s.day, s.momentIndex, catalog.Room(s.locationId).shortName, applied.pendingShotEvidenceStrong, s.worldId, id);
                    if (cited.applied) { s.person.discipline = cited.record; notice += " " + cited.headline + "."; }
            }
            return Result(CommandStatus.Applied, notice);
        }
        /// <summary>
        /// Returns an empty array rather than null when there is no room or simulation.
        /// </summary>
        public RoomSimulationEvent[] RoomEvents() => state.room?.simulation?.recentEvents ?? Array.Empty<RoomSimulationEvent>();
        /// <summary>
        /// The first recent event is treated as the current incident; recovery, segregation or an
        /// emergency block mark the choices as restricted with a fixed reason rather than hiding
        /// them.
        /// </summary>
        public RoomReactionChoice[] RoomChoices(CareerCommandTime time)
        {
            var incident = state.room?.simulation.recentEvents.FirstOrDefault();
            if (incident == null || time == null) return Array.Empty<RoomReactionChoice>();
            var restricted = state.loop.recoveryTurns > 0 || state.loop.segregationTurns > 0
                || !EmergencyRules.RoomActionsAllowed(state.loop.operations, catalog.Room(state.locationId));
            return RoomReactionRules.Choices(catalog.roomReactions, incident, state.role,
                ShiftRules.NormalizeVitals(state.role, state.health, state.stamina, state.discipline), restricted,
                "Medical, custody or emergency orders prevent a reaction.", time.now);
        }
        /// <summary>
        /// Silence becomes due only for an inmate targeted by the current incident who has not
        /// answered, when the type defines a default reaction, 120000 ms after the incident, and
        /// while no recovery, segregation or emergency block applies. An incident at 1,000,000
        /// becomes due at 1,120,000.
        /// </summary>
        private bool PendingRoomSilence(CareerState s, CareerCommandTime time)
        {
            var incident = s.room?.simulation.recentEvents.FirstOrDefault();
            return time != null && incident != null && s.role == "Inmate" && incident.targetedAtYou
                && !incident.reactions.Any(r => r.residentId == "you")
                && !string.IsNullOrWhiteSpace(catalog.roomReactions.For(incident.type)?.defaultReactionId)
                && time.now >= incident.occurredAtMillis + 120000L
                && s.loop.recoveryTurns == 0 && s.loop.segregationTurns == 0
                && EmergencyRules.RoomActionsAllowed(s.loop.operations, catalog.Room(s.locationId));
        }
        /// <summary>
        /// Returns null without a room. The incident prefers the summary written for the target,
        /// its deadline uses the same 120000 ms window as silence resolution, and history is
        /// reversed to list the newest incident first.
        /// </summary>
        private CareerRoomView RoomView()
        {
            var r = state.room;
            if (r == null) return null;
            var current = r.simulation.recentEvents.FirstOrDefault();
            var answer = current?.reactions.FirstOrDefault(a => a.residentId == "you");
            return new CareerRoomView
            {
                position = r.simulation.playerPosition.Copy(), geometryDigest = r.geometryDigest,
                equippedItemId = r.equippedItemId, lastEnforcementNotice = r.lastEnforcementNotice,
                tension = r.simulation.tension, investigationCases = r.investigationCases,
                incident = current == null ? null : new CareerRoomIncidentView
                {
                    id = current.id, type = current.type, headline = catalog.roomReactions.For(current.type).headline,
                    summary = string.IsNullOrEmpty(current.targetSummary) ? current.summary : current.targetSummary,
                    severity = current.severity, targetedAtYou = current.targetedAtYou, answered = answer != null,
                    response = answer?.summary, deadline = current.occurredAtMillis + 120000L
                },
                history = r.incidents.Reverse().Select(i => new CareerRoomLogView
                {
                    locationId = i.locationId, label = i.label, detail = i.detail,
                    staffOutcome = i.staffOutcome, day = i.day, momentIndex = i.momentIndex
                }).ToArray(),
                residents = r.simulation.residentPositions.Select(p => p.Copy()).ToArray()
            };
        }

        /// <summary>
        /// A new routine records the routines catalog digest and starts its meal tracking on the
        /// given day.
        /// </summary>
        private static CareerRoutineState CreateRoutine(GameplayCatalog c, int day)
            => new CareerRoutineState { catalogDigest = c.routines.contentDigest, mealDay = day };

        /// <summary>
        /// Maps food ids to quantities with ordinal keys; a duplicate id in r.food makes
        /// ToDictionary throw.
        /// </summary>
        private static Dictionary<string, int> FoodInventory(CareerRoutineState r)
            => r.food.ToDictionary(f => f.id, f => f.quantity, StringComparer.Ordinal);
    }

}
