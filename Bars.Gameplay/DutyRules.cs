using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay;

public static class DutyRules
{
    public const int CommendationPoints = 25;

    // ---- Response obligations --------------------------------------------
    public const int ObligationMoments = 2;
    public const int MaxObligations = 20;

    // Oldest entries drop off first so the ledger stays a bounded summary.
    public const int MaxHistory = 30;

    // ---- Patrol route assignments ----------------------------------------
    public const int RouteStops = 3;
    public const int RouteTicks = 4;
    public const int StopPoints = 1;
    public const int RouteBonusPoints = 3;
    public const int RouteMissedPoints = -2;

    /// <summary>
    /// Bumps the stat counter named by <i>counter</i>, books the points,
    /// appends a history row, and logs a commendation when the total crosses
    /// a multiple of <see cref="CommendationPoints"/>.
    /// </summary>
    public static DutyAward Award(DutyLedger ledger, string label, int points,
                                  int tick, string? counter = null)
    {
        DutyLedger next = ledger.Copy();

        int before = next.promotionPoints;
        // Points are clamped at zero, so a penalty larger than the balance only empties it. A
        // later gain then counts from zero rather than from a negative total.
        int after = Math.Max(0, before + points);
        // A commendation is logged only when integer division by 25 rises, that is, when the total
        // crosses a multiple of 25. Going from 24 to 26 counts, 26 to 49 does not, and a jump from
        // 20 to 80 still counts as one. Deductions never grant one.
        bool commendation = points > 0 && after / CommendationPoints >
                            before / CommendationPoints;
        next.promotionPoints = after;
        next.commendations += commendation ? 1 : 0;

        switch (counter)
        {
            case "responsesMet": next.responsesMet++; break;
            case "patrolStops": next.patrolStops++; break;
            case "searchesLogged": next.searchesLogged++; break;
            case "documented": next.documented++; break;
            case "backupRequests": next.backupRequests++; break;
            case "escorts": next.escorts++; break;
        }

        next.history = next.history
            .Concat(new[] {
                new DutyHistoryEntry {
                    label = label,
                    points = points,
                    tick = tick,
                    commendation = commendation
                }
            })
            .TakeLast(MaxHistory)
            .ToArray();
        return new DutyAward { ledger = next, commendation = commendation };
    }

    /// <summary>
    /// Which ledger stat a reaction counts toward: a response, a backup
    /// request, documentation, a search, or patrol presence. Null for any
    /// other reaction.
    /// </summary>
    public static string? CounterFor(string reaction) => reaction switch
    {
        "intervene" or "warn-both" or "separate-argument" => "responsesMet",
        "radio-backup" => "backupRequests",
        "document" => "documented",
        "search-both" => "searchesLogged",
        "hold-post" or "join-patrol" => "patrolStops",
        _ => null,
    };

    public static DutyLedger AddObligation(DutyLedger ledger,
                                           DutyObligation obligation)
    {
        DutyLedger next = ledger.Copy();
        // A duplicate id leaves the list untouched, so adding the same order twice never stacks
        // and never resets its status.
        if (next.obligations.Any(o => o.id == obligation.id))
        {
            return next;
        }
        // Keep every still-actionable order (bounded, oldest dropped first);
        // only the six latest resolved ones stay.
        next.obligations = next.obligations
            .Where(o => o.status != "OPEN")
            .TakeLast(6)
            .Concat(next.obligations.Where(o => o.status == "OPEN"))
            .Concat(new[] { obligation.Copy() })
            .TakeLast(MaxObligations)
            .ToArray();
        return next;
    }

    /// <summary>
    /// Close every open obligation tied to this room and award the points
    /// once for each.
    /// </summary>
    public static DutyObligationResult Complete(DutyLedger ledger,
                                                string locationId,
                                                string resolvedBy, int tick,
                                                int points)
    {
        DutyLedger next = ledger.Copy();
        int closed = 0;
        // These are the copy's objects, changed in place. This relies on Copy giving the new
        // ledger its own obligation objects, so the caller's ledger keeps the old statuses.
        foreach (DutyObligation o in next.obligations)
        {
            if (o.status == "OPEN" && o.locationId == locationId)
            {
                o.status = "COMPLETED";
                o.resolvedBy = resolvedBy;
                closed++;
            }
        }
        // Each closed order is awarded separately, so every award can cross a commendation
        // threshold on its own. Only the final ledger is kept, and the commendation flags of these
        // awards are not reported.
        for (int i = 0; i < closed; i++)
        {
            next = Award(next, "Response obligation closed (" + resolvedBy + ")",
                         points, tick, counter: "responsesMet").ledger;
        }
        return new DutyObligationResult { ledger = next, count = closed };
    }

    /// <summary>
    /// This is 64-bit FNV-1a over UTF-16 chars. Multiplication wraps modulo 2^64 in unchecked
    /// context, so the result is the same on every run and platform.
    /// </summary>
    private static ulong StableRoll(string value)
    {
        ulong hash = 1469598103934665603UL;
        foreach (char character in value)
        {
            hash ^= character;
            hash *= 1099511628211UL;
        }
        return hash;
    }

    /// <summary>
    /// Expire open obligations past their due tick. An unaddressed call is a
    /// reported lapse: a reprimand each, a promotion deduction, and a history
    /// row — so ignoring radio chatter is a real (if non-fatal) choice.
    /// </summary>
    public static DutyObligationResult ExpireObligations(DutyLedger ledger,
                                                         int tick)
    {
        DutyLedger next = ledger.Copy();
        int missed = 0;
        foreach (DutyObligation o in next.obligations)
        {
            // The check is strictly less than, so an order due at tick 7 is still open on tick 7
            // and is missed from tick 8 on.
            if (o.status == "OPEN" && o.dueTick < tick)
            {
                o.status = "MISSED";
                o.resolvedBy = "expired";
                missed++;
            }
        }
        if (missed > 0)
        {
            next.reprimands += missed;
            next.responsesMissed += missed;
            // Each missed order costs two points and makes one history row. With three missed and
            // 5 points held, the total becomes 0, not -1, although the rows still show -2 each.
            next.promotionPoints = Math.Max(0, next.promotionPoints - 2 * missed);
            next.history = next.history
                .Concat(Enumerable.Range(0, missed).Select(_ => new DutyHistoryEntry {
                    label = "Missed a response obligation",
                    points = 2 * -1,
                    tick = tick
                }))
                .TakeLast(MaxHistory).ToArray();
        }
        return new DutyObligationResult { ledger = next, count = missed };
    }

    /// <summary>
    /// The day's route for a start room, picked by a stable hash of (world
    /// seed, day, start room), so a save reload replays it exactly. The walk
    /// visits only rooms an officer may enter, never a confining room, and
    /// never a room twice. The first walk that reaches the target length
    /// wins; failing that, the longest partial walk is used.
    /// </summary>
    public static PatrolAssignment? AssignRoute(GameplayCatalog catalog,
                                                string seed, int day,
                                                string start, int tick)
    {
        // The day is clamped to at least 1 only for the route roll. The id and label below use the
        // raw day.
        int safeDay = Math.Max(1, day);
        var longest = new List<string>();
        // Walk returns null when no branch reaches RouteStops. The longest partial walk seen is
        // then used, so a dead-end start still gets a shorter route.
        List<string>? route = Walk(catalog, seed, safeDay, start, start,
                                   new List<string>(), ref longest) ?? longest;
        if (route.Count == 0)
        {
            return null;
        }
        PatrolStop[] stops = route.Select(id =>
        {
            // The ! assumes every chosen id resolves. Walk only adds rooms that pass
            // IsOfficerRoom, which needs the room to exist. The First call throws if the room's
            // zone is missing from the catalog.
            RoomDefinition room = catalog.Room(id)!;
            string zone = catalog.zones.First(z => z.id == room.zoneId).name;
            return new PatrolStop { locationId = id, locationName = zone + " - " +
                                                                   room.shortName };
        }).ToArray();
        return new PatrolAssignment {
            id = RoomEventEffectRules.HashId("route_", seed + "|" + day + "|patrol-route"),
            day = day,
            label = "Day " + day + " patrol route",
            stops = stops,
            createdTick = tick,
            dueTick = tick + RouteTicks
        };
    }

    private static bool IsOfficerRoom(GameplayCatalog catalog, string? roomId)
    {
        if (GameplayCatalog.ConfiningRoom(roomId))
        {
            return false;
        }
        RoomDefinition? room = catalog.Room(roomId);
        return room is not null &&
               (room.accessibleTo?.Contains("Officer") ?? false);
    }

    /// <summary>
    /// Depth-first extension of the current partial route: solved the moment
    /// it reaches <see cref="RouteStops"/>.
    /// </summary>
    private static List<string>? Walk(GameplayCatalog catalog, string seed,
                                      int safeDay, string start, string cursor,
                                      List<string> chosen,
                                      ref List<string> longest)
    {
        // This stores the list by reference. That is safe only because every recursive call gets a
        // fresh list, and chosen is never changed after the call.
        if (chosen.Count > longest.Count)
        {
            longest = chosen;
        }
        if (chosen.Count >= RouteStops)
        {
            return chosen;
        }
        RoomDefinition? room = catalog.Room(cursor);
        if (room is null)
        {
            return null;
        }
        string[] exits = room.connectedLocationIds
            .Distinct()
            .Where(id => id != start && !chosen.Contains(id) &&
                         IsOfficerRoom(catalog, id))
            .OrderBy(id => id, StringComparer.Ordinal)
            .ToArray();
        if (exits.Length == 0)
        {
            return null;
        }
        // The roll depends on seed, day and depth, not on the current room. It only rotates the
        // order of tries, and the loop still backtracks through every exit. For example, with 3
        // exits and a roll of 7 mod 3 = 1, the order is exits 1, 2, 0.
        int offset = (int)(StableRoll(seed + "|" + safeDay + "|route|" +
                                      chosen.Count.ToString()) %
                           (ulong)exits.Length);
        for (int i = 0; i < exits.Length; i++)
        {
            string next = exits[(offset + i) % exits.Length];
            List<string>? route = Walk(catalog, seed, safeDay, start, next,
                                       new List<string>(chosen) { next },
                                       ref longest);
            if (route is not null)
            {
                return route;
            }
        }
        return null;
    }

    /// <summary>
    /// Make sure this shift has a route: assigns a fresh one when there is
    /// none or the current one belongs to another day.
    /// </summary>
    public static DutyLedger EnsureAssignment(GameplayCatalog c,
                                              DutyLedger ledger,
                                              string seed, int day,
                                              string start, int tick)
    {
        DutyLedger next = ledger.Copy();
        // The ! is safe because hasAssignment is checked first. A route from a past day is
        // replaced even when it is still open, so it is never expired or counted as missed here.
        if (!next.hasAssignment || next.assignment!.day != day)
        {
            next.assignment = AssignRoute(c, seed, day, start, tick);
            // A failed assignment clears the flag, which keeps hasAssignment and a null assignment
            // in step.
            next.hasAssignment = next.assignment is not null;
        }
        return next;
    }

    /// <summary>
    /// Record an officer stopping at a room. A stop on the assigned route
    /// awards <see cref="StopPoints"/>; finishing every stop awards the
    /// route bonus too and logs the completion.
    /// </summary>
    public static PatrolVisit Visit(DutyLedger ledger, string locationId,
                                    int tick)
    {
        DutyLedger next = ledger.Copy();
        PatrolVisit none = new PatrolVisit { ledger = next };
        if (!next.hasAssignment || next.assignment!.status != "OPEN")
        {
            return none;
        }
        PatrolStop? stop = next.assignment.stops.FirstOrDefault(
            s => s.locationId == locationId && !s.visited);
        if (stop is null)
        {
            return none;
        }
        // Every stop with this room id is marked, so a room listed twice is satisfied by one
        // visit. Only one stop point is still awarded.
        foreach (PatrolStop s in next.assignment.stops)
        {
            if (s.locationId == locationId)
            {
                s.visited = true;
            }
        }
        bool complete = next.assignment.stops.All(s => s.visited);
        next.patrolStops++;
        next.assignment.status = complete ? "COMPLETED" : "OPEN";
        next.assignment.completedTick = complete ? tick : -1;

        // The stop award carries no counter, because patrolStops was already counted above.
        // Passing "patrolStops" here would count it twice.
        DutyAward award = Award(next, "Patrol stop: " + stop.locationName,
                                StopPoints, tick);
        next = award.ledger;
        bool commendation = award.commendation;
        if (complete)
        {
            next.routesCompleted++;
            DutyAward bonus = Award(next, "Patrol route completed",
                                    RouteBonusPoints, tick);
            next = bonus.ledger;
            commendation |= bonus.commendation;
        }
        return new PatrolVisit {
            ledger = next,
            result = new PatrolStopResult {
                stopName = stop.locationName,
                routeCompleted = complete,
                commendation = commendation
            }
        };
    }

    /// <summary>
    /// Time out an overdue route into a miss: a reprimand and a promotion
    /// deduction of <see cref="RouteMissedPoints"/>.
    /// </summary>
    public static DutyLedger ExpireAssignment(DutyLedger ledger, int tick)
    {
        DutyLedger next = ledger.Copy();
        // The route is due at dueTick and missed only once the tick has passed it, which matches
        // how obligations expire.
        if (!next.hasAssignment || next.assignment!.status != "OPEN" ||
            next.assignment!.dueTick >= tick)
        {
            return next;
        }
        int remaining = next.assignment.stops.Count(s => !s.visited);
        next.assignment.status = "MISSED";
        next.assignment.completedTick = tick;
        next.routesMissed++;
        next.reprimands++;
        // The deduction is floored at zero like every other change to the point total.
        next.promotionPoints = Math.Max(0, next.promotionPoints +
                                           RouteMissedPoints);
        next.history = next.history
            .Concat(new[] {
                new DutyHistoryEntry {
                    label = "Route left unfinished: " + remaining + " stop" +
                            (remaining == 1 ? "" : "s") + " missed",
                    points = RouteMissedPoints,
                    tick = tick
                }
            })
            .TakeLast(MaxHistory).ToArray();
        return next;
    }

    // ---- The "what now" cue ----------------------------------------------

    /// <summary>
    /// The single most pressing thing for an officer to do this minute.
    /// A pending meal outranks patrol rounds; <see cref="DutyNow.None"/> when
    /// nothing is pending.
    /// </summary>
    public static DutyNow Now(MealRequirement? pendingMeal,
                              PatrolAssignment? route)
    {
        if (pendingMeal is not null)
        {
            return DutyNow.Meal;
        }
        if (route is not null && route.status == "OPEN" &&
            route.stops.Any(stop => !stop.visited))
        {
            return DutyNow.Rounds;
        }
        return DutyNow.None;
    }

    /// <summary>
    /// The next unvisited stop on the assignment — the direct room option.
    /// Null when there is no open route assignment.
    /// </summary>
    public static PatrolStop? NextStop(PatrolAssignment? route)
    {
        if (route is null || route.status != "OPEN")
        {
            return null;
        }
        return route.stops.FirstOrDefault(stop => !stop.visited);
    }

    /// <summary>
    /// The full rule in one line, for the walk summary and board text.
    /// </summary>
    public static string RouteRule() =>
        "Reach each stop before the route window closes. Every stop logs " +
        StopPoints + " promotion point, the full route adds " +
        RouteBonusPoints + ", and a route left unfinished after " +
        RouteTicks + " windows costs " + (-RouteMissedPoints) +
        " and a reprimand.";

    /// <summary>
    /// A response obligation from the lifecycle: an argument or gang friction
    /// in another room on the previous tick. The pick is a pure function of
    /// its inputs.
    /// </summary>
    public static DutyObligation? FromLifecycle(GameplayCatalog catalog,
                                                NpcLifecycleState lifecycle,
                                                OfflinePopulationResident[] population,
                                                string locationId, int tick,
                                                string seed)
    {
        NpcLifecycleRecord[] drama = lifecycle.records
            .Where(r =>
                r.lastSocialIncidentTick == tick - 1 &&
                (r.lastIncidentType == "argument" ||
                 r.lastIncidentType == "gang-friction") &&
                r.locationId != locationId)
            .OrderBy(r => r.residentId, StringComparer.Ordinal)
            .ToArray();
        if (drama.Length == 0)
        {
            return null;
        }
        // The candidates are sorted by resident id before the hashed index, so the same seed and
        // tick pick the same record whatever order the records arrive in.
        NpcLifecycleRecord record = drama[RoomActivityRules.StableHash(
            seed + "|obligation|" + tick) % (uint)drama.Length];
        // If the incident room is unknown, the first catalog room stands in for it, so the order
        // always names a room. This throws if the catalog has no rooms.
        RoomDefinition room = catalog.Room(record.locationId) ?? catalog.rooms[0];
        OfflinePopulationResident? other = population.FirstOrDefault(
            p => p.id == record.lastCounterpartId);
        string incident = record.lastIncidentType.Replace('-', ' ');
        // This assumes the incident type is not empty. The filter above lets only the two named
        // types through.
        incident = char.ToUpperInvariant(incident[0]) + incident.Substring(1);
        return new DutyObligation {
            id = RoomEventEffectRules.HashId("duty_", seed + "|" + tick + "|" +
                                             record.residentId),
            kind = "respond",
            label = record.lastIncidentType == "gang-friction"
                ? "Respond to gang friction"
                : "Respond to an argument",
            detail = incident + " between residents in " + room.shortName +
                     (other is null ? "" : " involving " + other.displayName) +
                     ". Reach the room within " + ObligationMoments +
                     " moments to log a response.",
            locationId = room.id,
            locationName = room.shortName,
            createdTick = tick,
            dueTick = tick + ObligationMoments
        };
    }
}

/// <summary>
/// A shift operation: its phase, movement mode, affected services, closed or
/// relocated rooms, and the officer's duty while it runs.
/// </summary>
[System.Serializable]
public sealed class OperationStatus
{
    public string eventType = "";
    public string title = "Normal operations";
    public string rarity = "";
    public string phase = "NORMAL OPERATIONS";
    public string movementMode = "NORMAL";
    public string[] affectedServices = System.Array.Empty<string>();
    public string[] closedRoomTypes = System.Array.Empty<string>();
    public string[] closedRoomIds = System.Array.Empty<string>();
    public string[] relocateFromRoomTypes = System.Array.Empty<string>();
    public string[] relocateFromRoomIds = System.Array.Empty<string>();
    public string inmateImpact = "Routine movement and services are available.";
    public string officerDuty = "Follow the assigned post order and normal reporting chain.";
    public int turnsRemaining;
    public int totalTurns;
    public bool emergencyMealDelivery;
    public bool relocateAll;
    public bool transferRequired;

    /// <summary>
    /// An operation is active only while it has a type and turns remain, so the default "Normal
    /// operations" instance is never active.
    /// </summary>
    public bool Active =>
        !string.IsNullOrWhiteSpace(eventType) && turnsRemaining > 0;

    /// <summary>
    /// The arrays are cloned so that changing the copy's lists leaves the original alone. Strings
    /// are immutable, so a shallow copy of them is enough.
    /// </summary>
    public OperationStatus Copy()
    {
        OperationStatus copy = (OperationStatus)MemberwiseClone();
        copy.affectedServices = (string[])affectedServices.Clone();
        copy.closedRoomTypes = (string[])closedRoomTypes.Clone();
        copy.closedRoomIds = (string[])closedRoomIds.Clone();
        copy.relocateFromRoomTypes = (string[])relocateFromRoomTypes.Clone();
        copy.relocateFromRoomIds = (string[])relocateFromRoomIds.Clone();
        return copy;
    }

    /// <summary>
    /// Arrays are compared element by element in order. A null array on this side makes the result
    /// false, while a null array on the other side makes SequenceEqual throw.
    /// </summary>
    public bool SameAs(OperationStatus other) =>
        eventType == other.eventType &&
        title == other.title &&
        rarity == other.rarity &&
        phase == other.phase &&
        movementMode == other.movementMode &&
        turnsRemaining == other.turnsRemaining &&
        totalTurns == other.totalTurns &&
        inmateImpact == other.inmateImpact &&
        officerDuty == other.officerDuty &&
        emergencyMealDelivery == other.emergencyMealDelivery &&
        relocateAll == other.relocateAll &&
        transferRequired == other.transferRequired &&
        affectedServices != null &&
            System.Linq.Enumerable.SequenceEqual(affectedServices, other.affectedServices) &&
        closedRoomTypes != null &&
            System.Linq.Enumerable.SequenceEqual(closedRoomTypes, other.closedRoomTypes) &&
        closedRoomIds != null &&
            System.Linq.Enumerable.SequenceEqual(closedRoomIds, other.closedRoomIds) &&
        relocateFromRoomTypes != null &&
            System.Linq.Enumerable.SequenceEqual(
                relocateFromRoomTypes, other.relocateFromRoomTypes) &&
        relocateFromRoomIds != null &&
            System.Linq.Enumerable.SequenceEqual(
                relocateFromRoomIds, other.relocateFromRoomIds);
}
