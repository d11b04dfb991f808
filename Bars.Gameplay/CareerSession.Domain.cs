/*
 * Builds the player's person-level panels, checks a saved person ledger, and copies career state
 * into working objects for person actions and for answering disciplinary reports. PersonView
 * assembles the people in the current room and the report list, and calls OrganizationView for the
 * crew panel. Both views only read state, and room-level detail appears only once the population
 * has a nonzero seasonalMonth. ValidatePerson first requires the ledger's content digests to match
 * the loaded catalog, then checks bounds and uniqueness, then checks resident ids against the
 * population, then re-normalizes every saved condition. ApplyReportAnswer changes the passed
 * CareerState in place: the discipline record, location, segregation timers and assignment.
 */
using System;
using System.Collections.Generic;

namespace Bars.Gameplay;

public sealed partial class CareerSession
{
    /// <summary>
    /// Returns null when there is no person ledger or the catalog has no organization rules.
    /// Otherwise it fills a crew panel from the crew, the role and the XP level.
    /// </summary>
    private CareerOrganizationView OrganizationView()
    {
        CareerPersonState p = state.person;
        OrganizationCatalog rules = catalog.organization;
        // The rules value is read before this check but not used until after it.
        if (p is null || !catalog.HasOrganizationRules) return null;
        ConflictCrew crew = p.crew;
        // The level comes from accumulated XP and drives both canJoin and canCreate. For example,
        // with crewJoinLevel 3 and level 4, canJoin is true only while the crew is inactive.
        int level = catalog.LevelForXp(state.xp);
        // The ranks list always holds five names, for indexes 0 to 4. The two rule arrays are
        // cloned so that changes to the view's arrays do not touch the catalog's arrays. Members
        // are sorted ordinally. The green-light list shows at most the first five unclaimed
        // entries, in stored order.
        var view = new CareerOrganizationView
        {
            crewLabel = OrganizationRules.CrewLabel(state.role), active = crew.Active, name = crew.name,
            playerFounded = crew.playerFounded, influence = crew.influence,
            playerRankIndex = crew.playerRankIndex,
            playerRank = OrganizationRules.Rank(rules, state.role, crew.playerRankIndex),
            level = level, joinLevel = rules.crewJoinLevel, createLevel = rules.gangCreationLevel,
            canJoin = !crew.Active && level >= rules.crewJoinLevel, canCreate = !crew.Active && level >= rules.gangCreationLevel,
            credits = state.credits,
            ranks = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Range(0, 5),
                index => OrganizationRules.Rank(rules, state.role, index))),
            rankLevels = (int[])rules.organizationRankLevels.Clone(),
            greenLightRewards = (int[])GreenLightRewards.Clone(),
            recruitLabel = "", greenLightTargets = Array.Empty<CareerGreenLightTargetView>(),
            members = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.OrderBy(crew.members, m => m, StringComparer.Ordinal), OrganizationMember)),
            greenLights = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Take(System.Linq.Enumerable.Where(p.greenLights, g => !g.claimed), 5),
                g => new CareerGreenLightView { targetResidentId = g.targetResidentId,
                    targetName = g.targetName, reason = g.reason, rewardCredits = g.rewardCredits }))
        };
        // An inactive crew, or a population not yet positioned, keeps the empty recruit label and
        // the empty target list set above.
        if (!crew.Active || state.population.seasonalMonth == 0) return view;
        OfflinePopulationResident[] roster = OrganizationRoster(catalog, state);
        ConflictResident[] people = Conflict(roster);
        // ToDictionary throws if two knowledge records share a resident id.
        var knowledge = System.Linq.Enumerable.ToDictionary(state.population.knowledge, k => k.residentId, StringComparer.Ordinal);
        // The name a roster entry goes by to the player, as far as the player knows them.
        string Public(OfflinePopulationResident r) => KnowledgeRules.View(catalog.knowledge, catalog.personas, r,
            knowledge.GetValueOrDefault(r.id), state.locationId,
            System.Linq.Enumerable.FirstOrDefault(state.social.relationships, x => x.residentId == r.id)).label;
        // This stamp changes whenever the crew grows or the player interacts, which shifts the
        // recruit and target picks. For example, 3 members and 10 interactions give 53.
        int stamp = crew.members.Length + state.social.interactions + 40;
        var candidate = ConflictRules.ResidentAt(people, state.locationId, stamp);
        // When no conflict resident is found, the label comes from PersonAt. Otherwise the
        // matching roster entry must exist, because First throws if it does not.
        view.recruitLabel = candidate is null
            ? ConflictRules.PersonAt(catalog.conflict, people, state.locationId, stamp)
            : Public(System.Linq.Enumerable.First(roster, r => r.id == candidate.id));
        // Only inmates get green-light targets: the roster entries the conflict rules allow to be
        // marked at this location and stamp.
        if (state.role == "Inmate")
        {
            view.greenLightTargets = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(roster, r => ConflictRules.CanMark(catalog.conflict, people, r.id, state.locationId, stamp)),
                r => new CareerGreenLightTargetView { id = r.id, label = Public(r) }));
        }
        return view;
        // A member's row, with whether the promote rule would take him one rank up now.
        CareerOrganizationMemberView OrganizationMember(string name)
        {
            // A member with no rank entry counts as rank 0.
            int rankIndex = System.Linq.Enumerable.FirstOrDefault(crew.memberRanks, r => r.id == name)?.value ?? 0;
            int promoted = rankIndex + 1;
            // Promotion needs the player at rank 3 or above, the next rank strictly below the
            // player's rank and below 4, and influence of at least 8 + 6 × the next rank. For
            // example, a rank-1 member under a rank-4 player needs influence 20. A rank-2 member
            // under a rank-3 player cannot be promoted, because 3 is not below 3.
            return new CareerOrganizationMemberView { name = name, rankIndex = rankIndex,
                rank = OrganizationRules.Rank(rules, state.role, rankIndex),
                promoteEnabled = crew.playerRankIndex >= 3 && promoted < crew.playerRankIndex && promoted < 4
                    && crew.influence >= 8 + promoted * 6 };
        }
    }
    /// <summary>
    /// A new ledger records the current catalog digests and the save revision, which ValidatePerson
    /// later checks. Its development state is normalized from an empty one.
    /// </summary>
    private static CareerPersonState CreatePerson(GameplayCatalog c, CareerState s) => new()
    {
        conflictDigest = c.conflict.contentDigest,
        developmentDigest = c.development.contentDigest,
        disciplineDigest = c.discipline.contentDigest,
        startedAtRevision = s.revision,
        development = DevelopmentRules.Normalize(c.development, new DevelopmentState())
    };
    /// <summary>
    /// Throws UnsupportedSaveVersionException when person rules are missing or the ledger was made
    /// under different conflict, development or discipline content. Throws ArgumentException for
    /// any structural or cross-reference fault.
    /// </summary>
    private static void ValidatePerson(GameplayCatalog c, CareerState s)
    {
        CareerPersonState p = s.person;
        // A missing ledger counts as a version mismatch, not as invalid data.
        if (!c.HasPersonRules || p is null || p.conflictDigest != c.conflict.contentDigest
            || p.developmentDigest != c.development.contentDigest
            || p.disciplineDigest != c.discipline.contentDigest)
            throw new UnsupportedSaveVersionException();
        // The structural checks cover size caps on every list, bounded text, and no negative
        // counters. They require ids to be unique within crew members, member ranks, owned items,
        // charts and shots. Owned items must exist in the world rules or the commissary, and shot
        // codes, the pending shot code and a pending review room must exist in the catalog. Shot
        // days must fall between 1 and the current day. A pendingCameraReviewSequence of -1 is the
        // lowest allowed value. PersonView treats 0 or above as a pending review.
        if (p.startedAtRevision < 0 || p.startedAtRevision > s.revision || p.crew is null
            || !BoundedText(p.crew.name, 80, false) || p.crew.members is null || p.crew.members.Length > 200
            || System.Linq.Enumerable.Any(p.crew.members, m => !BoundedText(m, 160)) || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(p.crew.members)) != p.crew.members.Length
            || p.crew.memberRanks is null || p.crew.memberRanks.Length > 200
            || System.Linq.Enumerable.Any(p.crew.memberRanks, r => r is null || !BoundedText(r.id, 160))
            || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(p.crew.memberRanks, r => r.id))) != p.crew.memberRanks.Length
            || p.crew.playerRankIndex < 0
            || p.greenLights is null || p.greenLights.Length > MaxGreenLights
            || System.Linq.Enumerable.Any(p.greenLights, g => g is null || !BoundedText(g.targetResidentId, 160, false)
                || !BoundedText(g.targetName, 160, false) || !BoundedText(g.reason, MaxCrewNotice, false) || g.rewardCredits < 0)
            || p.jacket is null || p.jacket.issuedOnDay < 0 || p.jacket.issuedOnDay > s.day || p.jacket.hitsBlunted < 0
            || p.jacket.damagePrevented < 0 || p.fightsWon < 0 || p.fightsLost < 0 || p.fightTechnique < 0
            || p.extortions < 0 || p.robberies < 0 || p.shakedowns < 0 || p.jumps < 0
            || p.ownedItemIds is null || p.ownedItemIds.Length > MaxOwnedItems
            || System.Linq.Enumerable.Any(p.ownedItemIds, id => c.worldRules.Item(id) is null && c.commissary?.Item(id) is null)
            || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(p.ownedItemIds)) != p.ownedItemIds.Length
            // At most one chart exists for a resident id and its condition ids are unique.
            || p.residentMarks is null || p.residentMarks.Length > 200
            || System.Linq.Enumerable.Any(p.residentMarks, m => m is null || !BoundedText(m.residentId, 160)
                || m.conditions is null || m.conditions.Length == 0 || m.conditions.Length > c.conditions.conditions.Length
                || System.Linq.Enumerable.Any(m.conditions, v => v is null)
                || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(m.conditions, v => v.id))) != m.conditions.Length)
            || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(p.residentMarks, m => m.residentId))) != p.residentMarks.Length
            || p.discipline is null || p.discipline.shots is null || p.discipline.shots.Length > 40
            || p.discipline.goodTimeDaysLost < 0
            || System.Linq.Enumerable.Any(p.discipline.shots, sh => sh is null || !BoundedText(sh.id, 320) || c.discipline.Code(sh.code) is null
                || sh.day < 1 || sh.day > s.day || sh.momentIndex < 0 || sh.momentIndex > 5 || !BoundedText(sh.locationName, 180, false)
                || !BoundedText(sh.stage, 32) || !BoundedText(sh.finding, MaxCrewNotice, false) || !BoundedText(sh.nativeId, 160, false)
                || sh.privilegesLost is null || sh.privilegesLost.Length > 16 || sh.sanctionUntilDay < 0
                || sh.segregationDays < 0 || sh.goodTimeDaysLost < 0)
            || System.Linq.Enumerable.Count(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(p.discipline.shots, sh => sh.id))) != p.discipline.shots.Length
            || p.development is null
            || !BoundedText(p.pendingCameraReviewRoomId, 160, false)
            || !BoundedText(p.pendingCameraReviewDetail, MaxCrewNotice, false)
            || p.pendingCameraReviewSequence < -1
            || p.staffInterventions < 0
            || p.pendingShotCode < 0
            || (p.pendingShotCode != 0 && c.discipline.Code(p.pendingShotCode) is null)
            || (p.pendingCameraReviewRoomId != "" && c.Room(p.pendingCameraReviewRoomId) is null))
            throw new ArgumentException("Invalid protected person ledger");
        // A parked population has no settled residents. A mint before the first
        // examination can neither hold nor name a protected person. Once a
        // population is positioned, only an actual resident or none may appear.
        if (s.population.seasonalMonth == 0)
        { if (p.residentMarks.Length != 0 || p.greenLights.Length != 0) throw new ArgumentException("Uninitialized population cannot carry marks or green lights"); }
        else
        {
            // The resident ids that actually exist, compared ordinally, come from the population's
            // lifecycle records.
            HashSet<string> ids = System.Linq.Enumerable.ToHashSet(System.Linq.Enumerable.Select(s.population.lifecycle.records, r => r.residentId), StringComparer.Ordinal);
            // A green light with an empty target id is allowed. Every chart must name a real
            // resident.
            if (System.Linq.Enumerable.Any(p.residentMarks, m => !ids.Contains(m.residentId))
                || System.Linq.Enumerable.Any(p.greenLights,
                    g => g.targetResidentId != "" && !ids.Contains(g.targetResidentId)))
                throw new ArgumentException("Marks and green lights must name actual residents of this institution");
        }
        foreach (ResidentConditionChart m in p.residentMarks)
        {
            // Each saved condition is rebuilt from its stored inputs through the catalog rules. It
            // must match the saved derived fields exactly, so a condition that no longer agrees
            // with the catalog rejects the whole ledger.
            foreach (GameCondition v in m.conditions)
            {
                GameCondition normalized = ConditionRules.NormalizeCondition(
                    c.conditions, v.id, v.startedOnDay, v.daysRemaining, v.severity,
                    v.treated, v.source ?? "");
                // A condition that starts after the current day would look
                // active too early, so it fails closed.
                if (normalized is null || v.startedOnDay > s.day || normalized.name != v.name || normalized.kind != v.kind
                    || normalized.contagious != v.contagious || normalized.symptoms != v.symptoms
                    || normalized.startedOnDay != v.startedOnDay || normalized.daysRemaining != v.daysRemaining
                    || normalized.severity != v.severity || normalized.source != v.source)
                    throw new ArgumentException("Invalid saved resident mark");
            }
        }
        // Runs only after every ledger check above has passed. Its return value is not used.
        DevelopmentRules.Normalize(c.development, p.development);
    }
    /// <summary>
    /// Collects the fields the conflict rules work on from several state sections. Arrays are
    /// cloned and nested objects go through Copy, and the notice starts empty. The state must
    /// already hold a person ledger.
    /// </summary>
    private static ConflictWorld PersonWorld(CareerState s) => new()
    {
        locationId = s.locationId, equippedItemId = s.room.equippedItemId, notice = "",
        inventoryItemIds = (string[])s.world.inventoryItemIds.Clone(), jacket = s.person.jacket.Copy(),
        crew = s.person.crew.Copy(), greenLights = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(s.person.greenLights, g => g.Copy())),
        segregationTurns = s.loop.segregationTurns, interactions = s.social.interactions,
        fightsWon = s.person.fightsWon, fightsLost = s.person.fightsLost, fightTechnique = s.person.fightTechnique,
        extortions = s.person.extortions, robberies = s.person.robberies, shakedowns = s.person.shakedowns,
        jumps = s.person.jumps, hospitalVisits = s.loop.hospitalVisits, recoveryTurns = s.loop.recoveryTurns,
        actionSequence = s.world.actionSequence, roomSimulation = s.room.simulation.Copy()
    };
    /// <summary>
    /// Wraps PersonWorld with enforcement fields, owned items, meters, relationships, knowledge,
    /// development, conditions, charts and discipline. XP, credits and actionsTaken map to xp,
    /// commissaryCredits and decisions. Vitals are normalized for the role first.
    /// </summary>
    private static PersonTransactionState PersonTransaction(CareerState s) => new()
    {
        world = PersonWorld(s),
        enforcement = new PersonEnforcementState
        {
            segregationReturnLocationId = s.loop.segregationReturnLocationId, segregationReleaseAtMillis = s.loop.segregationReleaseAtMillis,
            pendingCameraReviewRoomId = s.person.pendingCameraReviewRoomId, pendingCameraReviewDetail = s.person.pendingCameraReviewDetail,
            pendingCameraReviewSequence = s.person.pendingCameraReviewSequence, staffInterventions = s.person.staffInterventions,
            investigationCases = s.room.investigationCases, lastEnforcementNotice = s.room.lastEnforcementNotice,
            pendingShotCode = s.person.pendingShotCode, pendingShotEvidenceStrong = s.person.pendingShotEvidenceStrong
        },
        ownedItemIds = (string[])s.person.ownedItemIds.Clone(),
        stats = s.meters.Copy(), progress = new ShiftProgress { xp = s.xp, commissaryCredits = s.credits, decisions = s.actionsTaken },
        vitals = ShiftRules.NormalizeVitals(s.role, s.health, s.stamina, s.discipline),
        relationships = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(s.social.relationships, r => r.Copy())),
        knowledge = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(s.population.knowledge, k => k.Copy())),
        development = s.person.development.Copy(),
        conditions = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(s.chart.conditions, v => v.Copy())),
        residentMarks = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(s.person.residentMarks, m => m.Copy())),
        discipline = s.person.discipline.Copy()
    };
    /// <summary>
    /// Returns null when there is no person ledger. The people list stays empty until the
    /// population has a nonzero seasonalMonth, while the report and crew fields are always filled.
    /// </summary>
    private CareerPersonView PersonView()
    {
        CareerPersonState p = state.person;
        if (p is null) return null;
        var choices = System.Array.Empty<PersonChoiceView>();
        if (state.population.seasonalMonth != 0)
        {
            // The population overlay is applied to the roster, unlike in OrganizationView, so room
            // presence reflects current positions.
            OfflinePopulationResident[] roster = ApplyPopulationOverlay(catalog, state, PopulationRoster(catalog, state));
            RoomDefinition room = catalog.Room(state.locationId);
            var known = System.Linq.Enumerable.ToDictionary(state.population.knowledge, k => k.residentId, StringComparer.Ordinal);
            ConflictWorld world = PersonWorld(state);
            // Actions are blocked by recovery, by segregation, or by an emergency operation that
            // forbids room actions.
            bool blocked = state.loop.recoveryTurns > 0 || state.loop.segregationTurns > 0 ||
                !EmergencyRules.RoomActionsAllowed(state.loop.operations, room);
            // The reason follows the same order as the checks, so recovery wins over segregation,
            // which wins over the emergency message. It is computed even when nothing is blocked.
            string blockReason = state.loop.recoveryTurns > 0
                ? "Complete treatment before returning to ordinary interactions."
                : state.loop.segregationTurns > 0
                ? "Serve the remaining segregation turns before returning to ordinary interactions."
                : "Person-to-person actions are restricted during the active institution response.";
            // Only residents in the player's current location are listed, ordered by slot.
            choices = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(roster, r => r.locationId == state.locationId), r => r.slot),
                r => {
                    KnownResidentView view = KnowledgeRules.View(catalog.knowledge, catalog.personas, r,
                        known.TryGetValue(r.id, out ResidentKnowledgeRecord note) ? note : null, state.locationId,
                        System.Linq.Enumerable.FirstOrDefault(state.social.relationships, x => x.residentId == r.id));
                    ResidentRelationship rel = PersonInteractionRules.RelationshipFor(state.social.relationships, r);
                    // A nearby ally is another resident in this room whose displayName appears in
                    // the crew member list, which holds names, not ids. onDuty is true only for
                    // officers. Daily progress is available once per prison day, when the
                    // relationship last advanced before today.
                    PersonActionContext personContext = new PersonActionContext
                    {
                        sameRoom = true, actionsBlocked = blocked, blockReason = blockReason,
                        organizationActive = p.crew.Active,
                        nearbyOrganizationAlly = System.Linq.Enumerable.Any(roster, o => o.id != r.id && o.locationId == state.locationId
                            && System.Linq.Enumerable.Contains(p.crew.members, o.displayName)),
                        roomType = room.type, onDuty = state.role == "Officer",
                        dailyProgressAvailable = rel.lastAdvancedDay < state.day,
                        dailyProgressReason = "You already completed a progression-bearing interaction with "
                            + view.label + " on prison day " + state.day + "."
                    };
                    // An action is enabled only if the rules enable it and the resident is within
                    // reach. Out of reach, ApproachReason replaces the rule's own reason.
                    bool reach = PersonTransactionRules.WithinReach(world, r.id);
                    // A resident with no chart shows no marks.
                    GameCondition[] marks = System.Linq.Enumerable.FirstOrDefault(p.residentMarks, m => m.residentId == r.id)?.conditions ?? Array.Empty<GameCondition>();
                    // Only burn-scarring and scald-burn conditions show as visible marks, by
                    // condition name.
                    return new PersonChoiceView {
                        id = r.id, label = view.label, relationshipLabel = rel.Label,
                        withinReach = reach, affinity = rel.affinity, respect = rel.respect,
                        tension = rel.tension, trust = rel.trust, fear = rel.fear, debt = rel.debt, encounters = rel.encounters,
                        visibleMarks = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(marks,
                            v => v.id == "burn-scarring" || v.id == "scald-burn"), v => v.name)),
                        actions = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                            PersonInteractionRules.Available(catalog.social, state.role, r.role, personContext),
                            a => new PersonActionView { id = a.action.id, label = a.action.label,
                                category = a.action.category, risk = a.action.risk, description = a.action.description,
                                operationType = a.action.operationType ?? "", enabled = a.enabled && reach,
                                disabledReason = reach ? a.disabledReason : ApproachReason }))
                    };
                }));
        }
        // Reports are listed newest first, assuming shots are appended in order. A code missing
        // from the catalog gives empty title, severity and language. Severity decides whether the
        // hearing officer or the unit committee handles the report.
        var reports = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Reverse(p.discipline.shots), sh =>
        {
            DisciplineCode code = catalog.discipline.Code(sh.code);
            return new CareerReportView { id = sh.id, code = sh.code, title = code?.title ?? "", severity = code?.severity ?? "",
                reportLanguage = code?.reportLanguage ?? "", locationName = sh.locationName,
                stage = sh.stage, finding = sh.finding,
                forum = DisciplineRules.GoesToHearing(sh.Severity(catalog.discipline)) ? "the hearing officer" : "the unit committee",
                day = sh.day, momentIndex = sh.momentIndex, sanctionUntilDay = sh.sanctionUntilDay,
                segregationDays = sh.segregationDays, goodTimeDaysLost = sh.goodTimeDaysLost, open = sh.Open,
                contested = sh.contested, staffRepresentative = sh.staffRepresentative,
                lostJob = sh.lostJob, extraDuty = sh.extraDuty, privilegesLost = (string[])sh.privilegesLost.Clone() };
        }));
        // A camera review counts as pending if either the sequence or the room id is set.
        // Suspended privileges keep one reason per privilege that the discipline rules currently
        // restrict, and drop the rest.
        return new CareerPersonView
        {
            organizationActive = p.crew.Active, organizationName = p.crew.name, organizationMembers = p.crew.members.Length,
            influence = p.crew.influence, treasury = p.crew.treasury, playerRankIndex = p.crew.playerRankIndex, playerFounded = p.crew.playerFounded,
            jacketIssued = p.jacket.issued, jacketWorn = p.jacket.worn,
            fightsWon = p.fightsWon, fightsLost = p.fightsLost, extortions = p.extortions,
            robberies = p.robberies, shakedowns = p.shakedowns, jumps = p.jumps,
            staffInterventions = p.staffInterventions,
            cameraReviewPending = p.pendingCameraReviewSequence >= 0 || p.pendingCameraReviewRoomId != "",
            openReports = System.Linq.Enumerable.Count(p.discipline.shots, sh => sh.Open),
            disciplineSummary = DisciplineRules.Summary(p.discipline, state.day),
            markedResidents = p.residentMarks.Length, goodTimeDaysLost = p.discipline.goodTimeDaysLost, reports = reports,
            privilegesSuspended = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(Privileges,
                pr => DisciplineRules.RestrictionReason(p.discipline, pr, state.day)), reason => reason != null)),
            ownedItemIds = (string[])p.ownedItemIds.Clone(),
            skills = DevelopmentState.CopyValues(p.development.skills),
            people = choices, organization = OrganizationView()
        };
    }
    // Accepts or contests an open report on the player's record and applies
    // the resulting sanctions.
    private CommandResult ApplyReportAnswer(CareerState s, string argument, CareerCommandTime time)
    {
        // Both guards return Invalid before the argument is parsed or any state is read.
        if (s.person is null) return Result(CommandStatus.Invalid, "Disciplinary records are not available for this career.");
        if (time is null || time.now <= 0) return Result(CommandStatus.Invalid, "Answering a report requires the authority clock.");
        // The argument is parsed from the right: "R-7|accept", "R-7|contest", or
        // "R-7|contest|representative". For the last one, the first split gives "representative"
        // and "R-7|contest", and the second split gives "contest" and "R-7". Splitting on the last
        // bar lets report ids contain bars.
        int split = argument.LastIndexOf('|');
        string modifier = split < 0 ? "" : argument[(split + 1)..];
        string reportId = split < 0 ? "" : argument[..split];
        bool representative = modifier == "representative";
        if (representative)
        {
            split = reportId.LastIndexOf('|');
            modifier = split < 0 ? "" : reportId[(split + 1)..];
            reportId = split < 0 ? "" : reportId[..split];
            // A representative is allowed only with contest. For example,
            // "R-7|accept|representative" clears the modifier and falls through to the Invalid
            // message.
            if (modifier != "contest") modifier = "";
        }
        if (string.IsNullOrWhiteSpace(reportId) || modifier != "accept" && modifier != "contest")
            return Result(CommandStatus.Invalid, "Choose a report and answer it: accept, contest, or contest with a staff representative.");
        DisciplineRecord current = s.person.discipline;
        // The id must match exactly, and an unknown id is Forbidden, not Invalid.
        DisciplineShot report = System.Linq.Enumerable.FirstOrDefault(current.shots, x => x.id == reportId);
        if (report is null) return Result(CommandStatus.Forbidden, "That report is not on your record.");
        if (!report.Open) return Result(CommandStatus.Forbidden, "That report is already finished.");
        // Contesting weighs the LITERACY skill, the integrity meter and whether a representative
        // was asked for. Accepting uses only the record, the day and the world id.
        DisciplineOutcome outcome = modifier == "accept" ? DisciplineRules.Accept(catalog.discipline, current, report.id, s.day, s.worldId)
            : DisciplineRules.Contest(catalog.discipline, current, report.id, s.day, DevelopmentRules.Value(s.person.development.skills, "LITERACY"), s.meters.integrity, representative, s.worldId);
        // A refused outcome returns its notice and leaves the state unchanged.
        if (!outcome.applied) return Result(CommandStatus.Forbidden, outcome.notice);
        s.person.discipline = outcome.record;
        if (outcome.segregationDays > 0)
        {
            // The player is taken to a segregation range and returns to the room held before it
            // once segregation ends; a player already held keeps the room held before.
            if (s.loop.segregationTurns == 0)
            {
                s.loop.segregationReturnLocationId = s.locationId;
                // The segregation range is picked from the ranges by a hash of the report id. The
                // same report therefore sends the player to the same range.
                s.locationId = GameplayCatalog.SegregationRange(EnforcementRules.SegregationRanges, WorldRules.StableHash(report.id));
                // The segregation range is added to the discovered rooms without duplicates.
                s.discoveredRooms = s.discoveredRooms.Concat(new[] { s.locationId }).Distinct().ToArray();
            }
            // The remaining turns are replaced, not added to. For example, 2 turns left and a
            // 5-day outcome leave 5 turns.
            s.loop.segregationTurns = outcome.segregationDays;
            // The release time is one SegregationDuration after the authority clock. The checked
            // block throws on overflow instead of wrapping.
            s.loop.segregationReleaseAtMillis = checked(time.now + SegregationDuration);
        }
        // Losing the job resets the assignment to the role's default.
        if (outcome.lostJob) s.assignmentId = catalog.DefaultAssignment(s.role);
        return Result(CommandStatus.Applied, outcome.headline + ". " + outcome.notice);
    }
}
