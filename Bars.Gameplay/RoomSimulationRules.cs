/*
 * Advances one room's simulated state when the player walks, and later folds residents' reactions
 * into the events that walk recorded. Walk checks the request, copies the player's progress and
 * vitals, and asks ResolveEvent for one event rolled from hashes of the room, its revision, the
 * request sequence and the destination text. It then places the player, any chosen resident and
 * the event's participants on free floor spots through SpotFor. It returns a new room state with
 * that event at the front. RecordLatestReaction guards RecordReaction, which attaches a reaction
 * to a stored event and applies its tension and status changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay
{
    public static class RoomSimulationRules
    {
        /// <summary>
        /// Caps both the events a room keeps and the reactions one event keeps.
        /// </summary>
        public const int MaxRecentEvents = 8;

        /// <summary>
        /// Caps how many resident positions and statuses Walk saves into the room state.
        /// </summary>
        public const int MaxSavedResidents = 64;

        /// <summary>
        /// The spot grid is 15 columns by 11 rows, so 165 fallback points. Spot places x from 0.08
        /// to 0.92 and y from 0.10 to 0.90.
        /// </summary>
        public const int SpotColumns = 15;

        public const int SpotRows = 11;

        /// <summary>
        /// Two points collide when they are strictly closer than this. SpotTaken compares squared
        /// distances, so the real test is dx²+dy² &lt; 0.0009.
        /// </summary>
        public const float SpotTakenDistance = 0.03f;

        /// <summary>
        /// Every event in the room with a matching id swaps the resident's earlier reaction for
        /// this record, placed last. Records are kept up to MaxRecentEvents. If eight other
        /// residents have already reacted, the new record is cut off, which RecordLatestReaction
        /// prevents. Tension and statuses are changed on both the matching event and the room.
        /// </summary>
        public static RoomSimulationState RecordReaction(
            RoomSimulationState state,
            string locationId,
            string eventId,
            RoomReactionRecord record,
            RoomReactionOutcome outcome)
        {
            var result = state.ForRoom(locationId);
            foreach (var ev in
                     result.recentEvents.Where(e => e.id == eventId))
            {
                ev.reactions = ev.reactions.Where(r => r.residentId != record.residentId)
                                 .Concat(new[] { record }).Take(MaxRecentEvents)
                                 .Select(r => r.Copy()).ToArray();
                if (outcome.staffOutcomeOverride != null)
                    ev.staffOutcome = outcome.staffOutcomeOverride;
                foreach (var status in ev.participantStatuses)
                {
                    // LastOrDefault lets the last entry win when the outcome lists one resident
                    // twice. Only residents already on the event are updated here. The room-level
                    // list below also adds new residents.
                    var change = outcome.participantStatuses.LastOrDefault(
                        s => s.residentId == status.residentId);
                    if (change != null) status.status = change.value;
                }
                // The delta is recomputed from the fixed starting tension, so repeated reactions
                // add up. Example: before 6, after 9, outcome +3 gives after 10 (clamped) and
                // delta 4.
                ev.roomTensionAfter = Clamp(
                    ev.roomTensionAfter + outcome.roomTensionDelta, 0, 10);
                ev.roomTensionDelta = ev.roomTensionAfter - ev.roomTensionBefore;
            }
            // Room tension is clamped on its own, so it can end up different from the event's
            // roomTensionAfter.
            result.tension = Clamp(result.tension + outcome.roomTensionDelta, 0, 10);
            // Works on a list copy so missing residents can be appended, then writes the array
            // back. Existing entries are updated in place.
            var statuses = result.residentStatuses.ToList();
            foreach (var change in outcome.participantStatuses)
            {
                var existing = statuses.FirstOrDefault(s => s.residentId == change.residentId);
                if (existing != null) existing.status = change.value;
                else statuses.Add(new RoomParticipantStatus { residentId = change.residentId, status = change.value });
            }
            result.residentStatuses = statuses.ToArray();
            return result;
        }

        /// <summary>
        /// Accepts a reaction only to the room's newest event, which is index 0 because Walk puts
        /// new events first. Each resident may react once, and only while fewer than
        /// MaxRecentEvents reactions exist. A state for another location gives a null latest event
        /// and throws.
        /// </summary>
        public static RoomSimulationState RecordLatestReaction(
            RoomSimulationState state,
            string locationId,
            string eventId,
            RoomReactionRecord record,
            RoomReactionOutcome outcome)
        {
            var latest = state.locationId == locationId
                       ? state.recentEvents.FirstOrDefault() : null;
            if (latest == null || latest.id != eventId ||
                latest.reactions.Any(r => r.residentId == record.residentId) ||
                latest.reactions.Length >= MaxRecentEvents)
                throw new ArgumentException("The latest incident cannot accept this reaction");
            return RecordReaction(state, locationId, eventId, record, outcome);
        }

        private static int Clamp(int n, int min, int max) { return Math.Max(min, Math.Min(max, n)); }

        private static float Clamp(float n, float min, float max) { return Math.Max(min, Math.Min(max, n)); }

        /// <summary>
        /// The text must be non-empty, because text[0] throws on an empty string. Every caller
        /// passes a fixed, non-empty reason sentence.
        /// </summary>
        private static string Cap(string text)
        {
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Turns a coordinate into the shortest invariant-culture decimal that parses back to the
        /// same float, trying 1 to 9 decimals. Example: 0.5f gives "0.5" on the first try. The
        /// bounds match Walk's floor check. The text feeds the event hash, so the same point always
        /// hashes the same way.
        /// </summary>
        public static string CoordinateText(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) ||
                value < 0.05f || value > 0.95f)
                throw new ArgumentException("Invalid room coordinate");
            for (var decimals = 1; decimals <= 9; decimals++)
            {
                var text = Math.Round(value, decimals, MidpointRounding.ToEven)
                               .ToString("0.0########", CultureInfo.InvariantCulture);
                if (float.Parse(text, CultureInfo.InvariantCulture) == value) return text;
            }
            throw new ArgumentException("Room coordinate cannot be represented exactly");
        }

        /// <summary>
        /// Gives a fallback player position when the room has none stored. For a non-negative hash,
        /// x is 0.38 plus 0 to 0.24 and y is 0.73 plus 0 to 0.12, so the point lands in the lower
        /// middle of the floor.
        /// </summary>
        public static RoomPoint DefaultPlayerPoint(string roomId)
        {
            var basis = RoomActivityRules.StableHash(roomId + "|offline-player-position");
            return new RoomPoint(RoomFloat.Add(0.38f, RoomFloat.Divide(basis % 25L, 100f)),
                               RoomFloat.Add(0.73f, RoomFloat.Divide((basis / 31L) % 13L, 100f)));
        }

        /// <summary>
        /// Example: column 2, row 3 gives (0.08+0.12, 0.10+0.24) = (0.20, 0.34).
        /// </summary>
        public static RoomPoint Spot(int column, int row)
        {
            return new RoomPoint(RoomFloat.Add(0.08f, RoomFloat.Multiply(column, 0.06f)),
                               RoomFloat.Add(0.10f, RoomFloat.Multiply(row, 0.08f)));
        }

        /// <summary>
        /// An empty standing list means nothing is taken. The grid spacing is at least 0.06 and the
        /// test is strict, so one standing point can block at most one grid spot.
        /// </summary>
        public static bool SpotTaken(RoomPoint point, List<RoomPoint> standing)
        {
            return standing.Any(other =>
            {
                var dx = RoomFloat.Subtract(point.x, other.x);
                var dy = RoomFloat.Subtract(point.y, other.y);
                return RoomFloat.Add(RoomFloat.Multiply(dx, dx),
                                   RoomFloat.Multiply(dy, dy)) <
                       RoomFloat.Multiply(SpotTakenDistance, SpotTakenDistance);
            });
        }

        /// <summary>
        /// Returns the intended point if it is free. Otherwise it scans the grid row by row for the
        /// nearest free spot by squared distance. The strict &lt; keeps the first spot found on
        /// ties, which means the lowest row, then the lowest column. If all 165 spots are taken, it
        /// returns the intended point even though it collides.
        /// </summary>
        public static RoomPoint SpotFor(RoomPoint intended, List<RoomPoint> standing)
        {
            if (!SpotTaken(intended, standing)) return intended;
            RoomPoint best = null;
            var bestDistance = float.MaxValue;
            for (var row = 0; row < SpotRows; row++)
                for (var column = 0; column < SpotColumns; column++)
                {
                    var candidate = Spot(column, row);
                    if (SpotTaken(candidate, standing)) continue;
                    var dx = RoomFloat.Subtract(candidate.x, intended.x);
                    var dy = RoomFloat.Subtract(candidate.y, intended.y);
                    var distance = RoomFloat.Add(
                        RoomFloat.Multiply(dx, dx), RoomFloat.Multiply(dy, dy));
                    if (distance < bestDistance)
                    {
                        best = candidate;
                        bestDistance = distance;
                    }
                }
            return best ?? intended;
        }

        /// <summary>
        /// Even indexes go left and odd ones right, each a little further out (0.055 +
        /// 0.008·index). The y offset cycles -0.04, 0, +0.04. Example: index 0 gives (cx-0.055,
        /// cy-0.04), and index 1 gives (cx+0.063, cy). Both are clamped to 0.07–0.93.
        /// </summary>
        private static RoomPoint EventPosition(RoomPoint center, int index)
        {
            var side = index % 2 == 0 ? -1f : 1f;
            return new RoomPoint(
                Clamp(RoomFloat.Add(center.x, RoomFloat.Multiply(side, RoomFloat.Add(
                    0.055f, RoomFloat.Multiply(index, 0.008f)))), 0.07f, 0.93f),
                Clamp(RoomFloat.Add(center.y, RoomFloat.Multiply((index % 3) - 1, 0.04f)),
                    0.07f, 0.93f));
        }

        /// <summary>
        /// The result starts as a copy of the request. Each early return keeps the room, sequence
        /// and decisions unchanged and only sets a notice. The checks run in order: floor bounds,
        /// medical recovery, segregation, then target presence.
        /// </summary>
        public static RoomWalkOutcome Walk(
            GameplayCatalog catalog, RoomWalkRequest r)
        {
            var result = new RoomWalkOutcome
            {
                locationId = r.locationId,
                sequence = r.sequence,
                room = r.room.Copy(),
                stats = r.stats.Copy(),
                progress = new ShiftProgress
                {
                    xp = r.progress.xp,
                    commissaryCredits = r.progress.commissaryCredits,
                    decisions = r.progress.decisions
                },
                vitals = new CareerVitals
                {
                    health = r.vitals.health,
                    stamina = r.vitals.stamina,
                    discipline = r.vitals.discipline,
                    condition = r.vitals.condition,
                    restrictions = (string[])r.vitals.restrictions.Clone()
                }
            };
            var destination = r.destination;
            // These bounds match CoordinateText's, so a destination that passes here cannot make
            // ResolveEvent throw when it formats the coordinates.
            if (destination == null || float.IsNaN(destination.x) ||
                float.IsNaN(destination.y) || float.IsInfinity(destination.x) ||
                float.IsInfinity(destination.y) || destination.x < 0.05f ||
                destination.x > 0.95f || destination.y < 0.05f ||
                destination.y > 0.95f)
            {
                result.notice = "That point is outside the walkable room floor.";
                return result;
            }
            if (r.recoveryTurns > 0)
            {
                result.notice =
                    "Medical movement restrictions prevent you from crossing the room right now.";
                return result;
            }
            if (r.segregationTurns > 0)
            {
                result.notice =
                    "The segregation cell is locked. Use a restricted-housing action instead of crossing the room.";
                return result;
            }
            // A target counts only if that resident is listed at this same location.
            var target = string.IsNullOrEmpty(r.targetResidentId) ? null :
                         r.population.FirstOrDefault(p =>
                             p.id == r.targetResidentId && p.locationId == r.locationId);
            if (!string.IsNullOrEmpty(r.targetResidentId) && target == null)
            {
                result.notice = "That person moved away. Refresh the room before approaching them.";
                return result;
            }
            var before = r.room.ForRoom(r.locationId);
            var from = before.hasPlayerPosition ? before.playerPosition : DefaultPlayerPoint(r.locationId);
            var displaceMagnitude = RoomFloat.Distance(destination, from);
            // The cast cuts off the fraction. Example: a distance of 0.4 costs 1+1 = 2, and a
            // distance of 0.8 costs 1+3 = 4. Any walk costs at least 1 and at most 4.
            var staminaCost = Clamp(1 + (int)RoomFloat.Multiply(displaceMagnitude, 4f), 1, 4);
            // The event is rolled against the room as it was before this walk, using the old
            // revision and tension.
            var ev = ResolveEvent(catalog.Room(r.locationId), catalog.Exposure(r.locationId),
                                  before.revision, before.tension, r);
            var roomRevision = before.revision + 1;
            // The id hashes the location, the new revision, the event type and the sequence, then
            // prints the result in lowercase hex.
            ev.id = "offline_room_" + RoomActivityRules.StableHash(
                        r.locationId + "|" + roomRevision + "|" + ev.type + "|" + r.sequence)
                    .ToString("x", CultureInfo.InvariantCulture);
            ev.roomRevision = roomRevision;
            ev.playerAffected = ev.targetedAtYou;
            ev.playerVitalsChanged = false;
            ev.roomTensionBefore = before.tension;
            ev.roomTensionDelta = ev.roomTensionAfter - before.tension;
            ev.occurredAtMillis = r.activity.nowMillis;
            ev.day = r.activity.day;
            ev.momentIndex = r.activity.momentIndex;
            // Copies are edited, so the positions in the earlier state stay as they were.
            var positions = before.residentPositions.Select(p => p.Copy()).ToList();
            // Replaces the resident's position if it is already saved, otherwise appends it.
            void Save(string id, RoomPoint p)
            {
                var index = positions.FindIndex(v => v.residentId == id);
                var value = new RoomResidentPosition { residentId = id, point = p };
                if (index < 0) positions.Add(value); else positions[index] = value;
            }
            var present = new HashSet<string>(
                r.population.Where(p => p.locationId == r.locationId).Select(p => p.id),
                StringComparer.Ordinal);
            // Residents about to be moved are left out of standing, so their old spots do not
            // block where they are placed.
            var moving = new HashSet<string>(
                ev.participantStatuses.Select(p => p.residentId), StringComparer.Ordinal);
            if (target != null) moving.Add(target.id);
            var standing = positions.Where(p =>
                                 present.Contains(p.residentId) && !moving.Contains(p.residentId))
                                 .Select(p => p.point).ToList();
            // Placement order matters: player, then target, then participants. Each chosen point
            // joins standing, so later placements avoid it.
            var playerPoint = SpotFor(destination, standing);
            standing.Add(playerPoint);
            // A target who is also a participant is placed by the loop below. Otherwise the target
            // goes just right of and above the player. If that spot is taken, the target goes to
            // the free spot nearest the player.
            if (target != null && !ev.participantStatuses.Any(p => p.residentId == target.id))
            {
                var intended = new RoomPoint(
                    Clamp(RoomFloat.Add(playerPoint.x, 0.055f), 0.07f, 0.93f),
                    Clamp(RoomFloat.Subtract(playerPoint.y, 0.035f), 0.07f, 0.93f));
                var targetPoint = SpotTaken(intended, standing) ? SpotFor(playerPoint, standing) : intended;
                standing.Add(targetPoint);
                Save(target.id, targetPoint);
            }
            for (var i = 0; i < ev.participantStatuses.Length; i++)
            {
                // Participants spread around the destination, not around the adjusted player
                // point. When the event targets the player, the index is shifted by one, so the
                // lone targeted resident sits level on the right side.
                var point = SpotFor(EventPosition(destination, ev.targetedAtYou ? i + 1 : i), standing);
                standing.Add(point);
                Save(ev.participantStatuses[i].residentId, point);
            }
            // Copies old statuses, then replaces or appends each participant's new status.
            var statuses = before.residentStatuses.Select(s => s.Copy()).ToList();
            foreach (var status in ev.participantStatuses)
            {
                var index = statuses.FindIndex(s => s.residentId == status.residentId);
                if (index < 0) statuses.Add(status.Copy()); else statuses[index] = status.Copy();
            }
            var here = new HashSet<string>(
                r.population.Where(p => p.locationId == r.locationId).Select(p => p.id),
                StringComparer.Ordinal);
            // Residents no longer at this location are dropped. The rest are capped at
            // MaxSavedResidents in list order, with earlier entries ahead of those appended this
            // walk. The new event goes first, and events past MaxRecentEvents are dropped.
            result.room = new RoomSimulationState
            {
                locationId = before.locationId,
                revision = ev.roomRevision,
                tension = ev.roomTensionAfter,
                hasPlayerPosition = true,
                playerPosition = playerPoint.Copy(),
                residentPositions = positions.Where(p => here.Contains(p.residentId))
                                             .Take(MaxSavedResidents).ToArray(),
                residentStatuses = statuses.Where(s => here.Contains(s.residentId))
                                           .Take(MaxSavedResidents).ToArray(),
                recentEvents = new[] { ev }.Concat(before.recentEvents).Take(MaxRecentEvents).ToArray()
            };
            // The sequence and decision count advance only on a completed walk.
            result.sequence++;
            result.progress.decisions++;
            result.vitals = ShiftRules.NormalizeVitals(
                r.role, r.vitals.health, r.vitals.stamina - staminaCost, r.vitals.discipline);
            // A targeted event's player-facing summary is used when present. Otherwise the general
            // summary is used.
            result.notice = (target != null ? "You reach the person you selected."
                             : "You reach the selected part of the room.") + " " +
                            (ev.targetSummary ?? ev.summary) + " Walking costs " +
                            staminaCost + " stamina.";
            return result;
        }

        /// <summary>
        /// Picks one room event. A targeted event aimed at the player is tried first. If none is
        /// chosen, a 0–9999 roll picks an event type from banded thresholds. Participants are then
        /// chosen by hashing the same basis string.
        /// </summary>
        private static RoomSimulationEvent ResolveEvent(
            RoomDefinition room, RoomExposure exposure, int revision, int tension,
            RoomWalkRequest r)
        {
            var activity = r.activity;
            // Keeps one entry per id, drops connected residents, and sorts by ordinal id. Hashed
            // picks then depend only on who is present, not on input order.
            var population = r.population
                .Where(p => p.locationId == room.id && !activity.connectedIds.Contains(p.id))
                .GroupBy(p => p.id).Select(g => g.First())
                .OrderBy(p => p.id, StringComparer.Ordinal).ToArray();
            var inmates = population.Where(p => p.role == "Inmate").ToArray();
            var officers = population.Where(p => p.role == "Officer").ToArray();
            // ToDictionary throws on a duplicate key, so lifecycle records and relationships must
            // have unique resident ids.
            var records = activity.lifecycle.records.ToDictionary(v => v.residentId, StringComparer.Ordinal);
            var grudges = activity.relationships.ToDictionary(v => v.residentId, StringComparer.Ordinal);
            var basis = room.id + "|" + revision + "|" + r.sequence + "|" + CoordinateText(r.destination.x) + "|" + CoordinateText(r.destination.y) + "|room-walk";
            var dice = (int)(RoomActivityRules.StableHash(basis) % 10000L);
            // Any officer in the room makes staff available, and available staff also counts as
            // observed.
            var staffAvailable = officers.Length != 0 || activity.officerPresent;
            var observed = staffAvailable || activity.observed;
            var fight = RoomActivityRules.RankedPair(inmates, basis,
                (a, b) => RoomActivityRules.Friction(a, b, records));
            var fightFriction = fight.Length == 2 ? RoomActivityRules.Friction(fight[0], fight[1], records) : 0;
            // Example: violence 100%, tension 5, friction 70 and crowd trouble 2 give
            // 550+300+360+200 = 1410. That is about a 14% fight chance out of 10000. With fewer
            // than two inmates, the chance is 0.
            var violenceThreshold = 550 * exposure.violencePercent / 100;
            var fightChance = inmates.Length < 2 ? 0 :
                Clamp(violenceThreshold + Clamp(tension, 0, 10) * 60 +
                      Clamp((fightFriction - 40) * 12, -300, 1600) +
                      Clamp(activity.crowdTrouble, 0, 30) * 100, 120, 3000);
            string fightReason = inmates.Length >= 2 && fightFriction >= 60
                ? "two tired or hostile residents were already close to a fight" : null;
            // Each candidate takes a permille band in order, and the first band that covers the
            // roll wins. Example: chances 50 then 30 with a roll of 65 pick the second candidate.
            // If the bands add up to no more than the roll, this falls through to ordinary events.
            var targetedRoll = (int)(RoomActivityRules.StableHash(basis + "|targeted") % 1000L);
            var targetedCumulative = 0;
            var place = RoomPhrase(room);
            foreach (var candidate in RoomActivityRules.TargetedCandidates(
                         r.role, r.stats, population, grudges, staffAvailable, activity.blocked))
            {
                targetedCumulative += candidate.chancePermille;
                if (targetedRoll >= targetedCumulative) continue;
                var targetedParticipants = candidate.resident == null ? Array.Empty<RoomParticipantStatus>()
                    : new[] { new RoomParticipantStatus {
                        residentId = candidate.resident.id,
                        status = candidate.type == "confrontation" ? "squaring_up" : "searching" } };
                if (candidate.type == "confrontation")
                {
                    // A confrontation candidate must carry a resident, because its id is read here
                    // without a null check.
                    grudges.TryGetValue(candidate.resident.id, out var relationship);
                    // Reasons are checked in a fixed order: snitch memory, then backing down, then
                    // debt, then the general reason.
                    var reason = (relationship?.memorySnitch ?? 0) >= 2
                        ? "they watched you call staff on people before"
                        : (relationship?.memoryWeak ?? 0) >= 3
                        ? "they have watched you back away too many times"
                        : (relationship?.debt ?? 0) <= -3 ? "the resident believes you still owe them"
                        : "the resident's tension with you has stayed high";
                    var staff = observed ? "Staff can see the stare-down but have not stepped in."
                        : "No officer is close enough to notice.";
                    return new RoomSimulationEvent { type = "confrontation", severity = "WATCH",
                        roomTensionAfter = Clamp(tension + 1, 0, 10),
                        summary = "While people cross " + room.shortName +
                        ", one resident squares up to another " + place + ". " + staff,
                        participantStatuses = targetedParticipants, targetedAtYou = true, reasons = new[] { reason },
                        staffOutcome = observed ? "WATCHING" : "NOT_SEEN",
                        targetSummary = "A resident squares up to you " + place + " in " + room.shortName +
                        ". " + Cap(reason) + ". " + staff + " You have two minutes to answer it." };
                }
                return new RoomSimulationEvent { type = "staff-search",
                    severity = "WATCH", roomTensionAfter = Clamp(tension, 0, 10),
                    summary = "An officer stops a resident " + place + " in " + room.shortName +
                    " for a pat search. The officer orders a pat search on the spot.",
                    participantStatuses = targetedParticipants, targetedAtYou = true,
                    reasons = new[] { "your recent attention level made a search likely" },
                    staffOutcome = "SEARCH_STARTED",
                    targetSummary = "An officer stops you " + place + " in " + room.shortName +
                    " and orders a pat search. Your recent attention level made a search likely. You have two minutes to answer it." };
            }
            // Event types take adjacent bands. Example: with fightChance 1410, two or more
            // inmates, and a room that is not a work or janitor room, fights are below 1410.
            // Arguments are below 3160, conversations below 5360, and trades below 6660. Crowd
            // reactions are below 7660 and room movement below 8760. Anything higher is a patrol.
            var npcFightEnd = fightChance + (inmates.Length >= 2 ? 1750 : 1100);
            var argumentEnd = npcFightEnd + (population.Length >= 2 ? 2200 : 900);
            var conversationEnd = argumentEnd + (inmates.Length >= 2 ? 1300 : 0);
            var workEnd = conversationEnd + (room.type == "work" || Contains(room.shortName, "janitor") ? 1100 : 0);
            var type = dice < fightChance ? "npc-fight"
                : dice < npcFightEnd ? "argument"
                : dice < argumentEnd ? "conversation"
                : dice < conversationEnd ? "trade"
                : dice < workEnd ? "work-task"
                : dice < workEnd + 1000 ? "crowd-reaction"
                : dice < workEnd + 2100 ? "room-movement"
                : "staff-patrol";
            // Arguments reuse the fight pair. A patrol picks the officer with the highest
            // discipline minus half of their fatigue, using integer division, with ties broken by
            // ordinal id. Work, crowd and movement events have no preferred residents.
            var preferred = type == "npc-fight" || type == "argument"
                ? fight
                : type == "conversation"
                ? RoomActivityRules.RankedPair(population, basis, RoomActivityRules.Warmth)
                : type == "trade"
                ? RoomActivityRules.RankedPair(inmates, basis, RoomActivityRules.Deal)
                : type == "staff-patrol"
                ? officers.OrderByDescending(p => p.persona.behaviorWeights.discipline -
                        (records.TryGetValue(p.id, out var v) ? v.fatigue : 0) / 2)
                    .ThenBy(p => p.id, StringComparer.Ordinal).Take(1).ToArray()
                : Array.Empty<OfflinePopulationResident>();
            var reasons = new List<string>();
            if (type == "npc-fight" && fightReason != null) reasons.Add(fightReason);
            // If the pair's last counterpart matches, the grievance reason comes first. Otherwise
            // the fight reason is used.
            if (type == "argument" && fight.Length == 2 &&
                records.TryGetValue(fight[0].id, out var grievance) &&
                grievance.lastCounterpartId == fight[1].id)
                reasons.Add("an old grievance between two residents resurfaced");
            else if (type == "argument" && fightReason != null)
                reasons.Add(fightReason);
            if (type == "trade" && preferred.Length == 2 &&
                preferred[0].persona.behaviorWeights.honesty < 40)
                reasons.Add("one trader has never cared much for the rules");
            if (type == "staff-patrol" && preferred.Length != 0 &&
                records.TryGetValue(preferred[0].id, out var officerStrain) && officerStrain.fatigue >= 60)
                reasons.Add("the patrolling officer is visibly tired");
            var candidates = type == "npc-fight" ||
                             type == "argument" ||
                             type == "trade"
                ? inmates : type == "staff-patrol" && officers.Length != 0
                ? officers : population;
            var count = Math.Min(candidates.Length,
                type == "crowd-reaction" ? 3 :
                type == "staff-patrol" ? 1 : 2);
            // Each fill pick hashes a new index into what is left and removes it, so no one is
            // picked twice. Example: filling 3 from 5 takes hash%5, then hash%4, then hash%3.
            var remaining = candidates.Where(p => !preferred.Any(f => f.id == p.id)).ToList();
            var selected = new List<OfflinePopulationResident>(preferred);
            var fill = Math.Min(Math.Max(0, count - preferred.Length), remaining.Count);
            for (var i = 0; i < fill; i++)
            {
                var index = (int)(RoomActivityRules.StableHash(basis + "|" + type + "|" + i) % remaining.Count);
                selected.Add(remaining[index]);
                remaining.RemoveAt(index);
            }
            // Take trims preferred residents who exceed the count for this type.
            var participants = selected.Take(count).ToArray();
            // A paired type with fewer than two participants becomes room movement.
            var safeType = (type == "npc-fight" ||
                            type == "argument" ||
                            type == "conversation" ||
                            type == "trade") && participants.Length < 2
                ? "room-movement" : type;
            // A fight adds 2 and an argument adds 1. Conversation, work and patrol events lower
            // tension by 1 only when it is above 0. Example: a fight at tension 9 ends at 10.
            var delta = safeType == "npc-fight" ? 2
                : safeType == "argument" ? 1
                : safeType == "conversation" || safeType == "work-task"
                || safeType == "staff-patrol" ? (tension > 0 ? -1 : 0) : 0;
            var after = Clamp(tension + delta, 0, 10);
            // In a fight, the first participant is marked separated and the second is sent for a
            // medical check. Any type not listed, such as a patrol, gets holding_position.
            var participantStatuses = participants.Select((p, i) => new RoomParticipantStatus {
                residentId = p.id,
                status = safeType == "npc-fight" ? (i == 0 ? "separated_after_fight" : "medical_check")
                         : safeType == "argument" ? "arguing"
                         : safeType == "conversation" ? "talking"
                         : safeType == "trade" ? "trading"
                         : safeType == "work-task" ? "working"
                         : safeType == "crowd-reaction" ? "reacting"
                         : safeType == "room-movement" ? "moving" : "holding_position"
            }).ToArray();
            // Only the first reason is shown in the summary text.
            var reasonText = reasons.Count > 0 ? " " + Cap(reasons[0]) + "." : "";
            // A fight ranges from intervention to a radio response to going unseen, depending on
            // staff availability and observation. An argument ranges from a warning to watching to
            // no response. Other types depend only on whether the room is observed.
            var staffOutcome = safeType == "npc-fight"
                ? staffAvailable ? "INTERVENED" : observed ? "RADIO_RESPONSE" : "NOT_SEEN"
                : safeType == "argument"
                ? staffAvailable ? "WARNING_GIVEN" : observed ? "WATCHING" : "NO_RESPONSE"
                : safeType == "staff-patrol" ? "PATROL_ARRIVED"
                : observed ? "OBSERVED" : "NO_RESPONSE";
            // A patrol rolled with no officer in the room falls back to the footsteps text.
            var summary = safeType == "npc-fight"
                ? "A fight breaks out between two nearby inmates " + place + "." + reasonText +
                  (staffAvailable ? " An officer moves in, separates them, and calls for a medical check."
                   : observed ? " It is seen from a fixed post, and a radio call brings staff toward the room."
                   : " They break apart before an officer arrives.") +
                  " Room tension changes from " + tension + " to " + after + "."
                : safeType == "argument"
                ? "An argument sharpens " + place + "." + reasonText +
                  " Other people make space while both sides keep pressing, and room tension changes from " +
                  tension + " to " + after + "."
                : safeType == "conversation"
                ? "Two nearby residents close the distance " + place +
                  " and trade a quiet piece of news. The exchange is saved in the room record" +
                  (after < tension ? ", and tension eases to " + after + "." : ".")
                : safeType == "trade"
                ? "Two inmates complete a quiet trade " + place + "." + reasonText +
                  " One leaves with a small wrapped item while the other checks who noticed."
                : safeType == "work-task"
                ? "A work crew shifts supplies " + place + ". The aisle opens as the task moves to its next station" +
                  (after < tension ? ", easing room tension to " + after + "." : ".")
                : safeType == "crowd-reaction"
                ? "Several residents turn toward a sharp noise " + place +
                  ". Conversations stop, then restart after nothing else follows."
                : safeType == "room-movement"
                ? (participants.Length == 1
                    ? "One nearby resident changes position " + place + " and briefly opens the route. That movement is saved in the room state."
                    : "Two residents change positions " + place + ", opening one route and crowding another. Their new positions and activity are saved in the room state.")
                : officers.Length != 0
                ? "A patrolling officer enters, checks the room, and clears the route" +
                  (after < tension ? ", lowering room tension to " + after + "." : ".") + reasonText
                : "People hold their positions as footsteps pass outside, then movement resumes.";
            return new RoomSimulationEvent { type = safeType,
                severity = safeType == "npc-fight" ? "DANGER"
                    : safeType == "argument" || safeType == "staff-patrol" ? "WATCH" : "CALM",
                roomTensionAfter = after, summary = summary, participantStatuses = participantStatuses,
                reasons = reasons.ToArray(), staffOutcome = staffOutcome };
        }

        /// <summary>
        /// Ordinal, case-insensitive substring test.
        /// </summary>
        private static bool Contains(string text, string part)
        {
            return text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The first match wins. The "chow" name check comes before the type checks, and the
        /// "janitor" check comes after them, so a janitor room of type work gets the work-aisle
        /// phrase.
        /// </summary>
        private static string RoomPhrase(RoomDefinition room)
        {
            return Contains(room.shortName, "chow") ? "between the tables" :
                   room.type == "housing" ? "along the tier walkway" :
                   room.type == "recreation" ? "near the open yard line" :
                   room.type == "medical" ? "beside the waiting area" :
                   room.type == "work" ? "beside the work aisle" :
                   room.type == "social" ? "near the marked visit lane" :
                   Contains(room.shortName, "janitor") ? "outside the narrow supply aisle" :
                   "near the open route across " + room.shortName;
        }

    }
}
