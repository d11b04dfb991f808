/*
 * Runs the career's offline population, person actions, pregnancy and property ledgers against a
 * shared CareerState and the session catalog. A person action builds a transaction state and
 * context from the career, hands them to PersonTransactionRules, rejects results that would
 * overflow bounded ledgers, then copies every changed part back into the career and may add a
 * staff sanction. The resident roster is always regenerated from the world seed and then overlaid
 * with saved lifecycle records, so PopulationRoster must run before ApplyPopulationOverlay.
 * Validators rebuild expected values from the catalog and seed to check saved checkpoints, and
 * view builders turn the same state into display models.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay;

public sealed partial class CareerSession
{
    /// <summary>
    /// Resolves one person action; the argument is "residentId|action", e.g. "offline_042|X" splits
    /// into the subject id parts[0] and the action parts[1]. Every ledger bound is checked before
    /// the career is touched, so a rejected result leaves the state unchanged.
    /// </summary>
    private CommandResult ApplyPerson(CareerState s, string id,
        string argument, CareerCommandTime time)
    {
        if (s.person == null) return Result(CommandStatus.Invalid,
            "Person actions are not available for this career.");
        // A seasonal month of 0 marks a population that has not been initialized, and the action
        // needs a positive clock value for nowMillis.
        if (s.population.seasonalMonth == 0 || time == null || time.now <= 0L)
            return Result(CommandStatus.Invalid,
            "Person actions require initialized offline authority and its clock.");
        // An argument with no '|' or with more than one splits into a number of parts other than
        // two and is rejected, as is a blank id or action.
        string[] parts = argument.Split('|');
        if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[0]) ||
            string.IsNullOrWhiteSpace(parts[1]))
            return Result(CommandStatus.Invalid,
            "Choose a present person and one of their actions.");
        PersonTransactionState source = PersonTransaction(s);
        // The context carries the overlaid roster, so the rules see the same officers off shift
        // and lifecycle locations that the views show; connectedIds is empty because an offline
        // career has no other people.
        PersonTransactionContext context = new PersonTransactionContext {
            role = s.role,
            actorId = s.careerId,
            playerName = s.name,
            worldSeed = s.worldId,
            day = s.day,
            momentIndex = s.momentIndex,
            intakeAge = s.character.intakeAge,
            nowMillis = time.now,
            operations = s.loop.operations.Copy(),
            population = ApplyPopulationOverlay(catalog, s,
                PopulationRoster(catalog, s)),
            connectedIds = System.Array.Empty<string>()
        };
        PersonTransactionResult result = PersonTransactionRules.Resolve(catalog,
            catalog.social, catalog.conflict, catalog.development,
            catalog.conditions, catalog.discipline, source, context, id,
            parts[1], parts[0]);
        // With no connected ids, any outcome that needs a human reply cannot proceed and is
        // reported as forbidden rather than applied.
        if (result.requiresHumanResponse)
            return Result(CommandStatus.Forbidden,
            "This offline career has no connected people, so a human response cannot be granted.");
        if (!result.applied) return Result(CommandStatus.Forbidden, result.message);
        PersonTransactionState after = result.state;
        ConflictWorld world = after.world;
        PersonEnforcementState enforcement = after.enforcement;
        // These limits are checked on the result before any assignment below, so the message can
        // truthfully say nothing was applied.
        if (after.residentMarks.Length > 200)
            return Result(CommandStatus.Forbidden,
                "The marks ledger already holds " + 200 +
                " residents. Nothing was consumed or applied.");
        if (world.crew.members.Length > 200 || world.crew.memberRanks.Length > 200)
            return Result(CommandStatus.Forbidden,
                "The organization roster is full. Nothing was applied.");
        if (world.greenLights.Length > MaxGreenLights ||
            after.ownedItemIds.Length > MaxOwnedItems)
            return Result(CommandStatus.Forbidden,
                "A bounded ledger is full. Nothing was applied.");
        // From here the transaction result is written back field by field; any field the rules
        // change but that is not copied here would be lost.
        s.locationId = world.locationId;
        s.world.inventoryItemIds = world.inventoryItemIds;
        s.world.actionSequence = world.actionSequence;
        s.room.equippedItemId = world.equippedItemId;
        s.room.simulation = world.roomSimulation;
        // Only the first MaxStaffLabel resident statuses are kept.
        s.room.simulation.residentStatuses =
            s.room.simulation.residentStatuses.Take(MaxStaffLabel).ToArray();
        s.loop.segregationTurns = world.segregationTurns;
        s.loop.recoveryTurns = world.recoveryTurns;
        s.loop.hospitalVisits = world.hospitalVisits;
        s.loop.segregationReturnLocationId = enforcement.segregationReturnLocationId;
        s.loop.segregationReleaseAtMillis = enforcement.segregationReleaseAtMillis;
        s.room.investigationCases = enforcement.investigationCases;
        s.room.lastEnforcementNotice = enforcement.lastEnforcementNotice;
        s.social.interactions = world.interactions;
        s.social.relationships = after.relationships;
        s.population.knowledge = after.knowledge;
        s.chart.conditions = after.conditions;
        s.meters = after.stats;
        // Progress and vitals come back as separate groups and are spread across the career's
        // top-level fields.
        s.xp = after.progress.xp; s.credits = after.progress.commissaryCredits;
        s.actionsTaken = after.progress.decisions;
        s.health = after.vitals.health; s.stamina = after.vitals.stamina;
        s.discipline = after.vitals.discipline;
        CareerPersonState person = s.person;
        person.crew = world.crew; person.greenLights = world.greenLights;
        person.jacket = world.jacket; person.fightsWon = world.fightsWon;
        person.fightsLost = world.fightsLost;
        person.fightTechnique = world.fightTechnique;
        person.extortions = world.extortions; person.robberies = world.robberies;
        person.shakedowns = world.shakedowns; person.jumps = world.jumps;
        person.ownedItemIds = after.ownedItemIds;
        person.residentMarks = after.residentMarks;
        person.discipline = after.discipline;
        person.development = after.development;
        person.pendingCameraReviewRoomId = enforcement.pendingCameraReviewRoomId;
        person.pendingCameraReviewDetail = enforcement.pendingCameraReviewDetail;
        person.pendingCameraReviewSequence = enforcement.pendingCameraReviewSequence;
        person.staffInterventions = enforcement.staffInterventions;
        person.pendingShotCode = enforcement.pendingShotCode;
        person.pendingShotEvidenceStrong = enforcement.pendingShotEvidenceStrong;
        // The location after the action is added to the discovered rooms; Distinct keeps the first
        // occurrence of each id, so a revisited room is not duplicated.
        s.discoveredRooms = s.discoveredRooms.Concat(new[] { s.locationId })
            .Distinct().ToArray();
        string message = result.message;
        // A missing or empty operation type leaves behavior null, which skips the staff-sighting
        // check below.
        string behavior = string.IsNullOrEmpty(result.interaction?.action?.operationType)
            ? null : result.interaction.action.operationType;
        OfflinePopulationResident subject = context.population
            .FirstOrDefault(r => r.id == parts[0]);
        // The enforcement view is taken from the pre-action source, so whether staff saw the
        // behavior is judged against the world as it was before the action.
        EnforcementWorld world0 = PersonTransactionRules.Enforcement(source);
        // A sanction is applied only when the action has a behavior, the subject id matches a
        // roster resident, and StaffSaw reports that staff observed it.
        if (behavior != null && subject != null &&
            EnforcementRules.StaffSaw(catalog, world0, s.role, context.population,
                s.day, s.momentIndex, behavior))
        {
            SanctionResult sanction = SanctionRules.ForPlayersFight(catalog,
                s.population.lifecycle, source.world.locationId,
                EnforcementRules.FightKey(world0, behavior), subject, context.population,
                s.day, s.momentIndex);
            // The sanction replaces the whole lifecycle state; its notices are appended to the
            // message separated by spaces.
            s.population.lifecycle = sanction.state;
            if (sanction.notices.Length != 0)
                message += " " + string.Join(" ", sanction.notices);
        }
        // A burn injury adds its name in lower case, e.g. a burn named "Scald" appends " Medical
        // chart: scald.".
        if (result.playerInjury.hasBurn) message += " Medical chart: " +
            result.playerInjury.burn.name.ToLowerInvariant() + ".";
        // An applied report adds its headline plus a statement that it changes no access.
        if (result.report != null && result.report.applied)
            message += " " + result.report.headline +
                " Hearings and sanctions are not yet connected; this report changes no access.";
        CommandResult applied = Result(CommandStatus.Applied, message);
        // The fight result is attached to the returned command result alongside the message.
        applied.fight = result.fight;
        return applied;
    }

    /// <summary>
    /// Public form that uses the session's own catalog and state.
    /// </summary>
    public ExtractionOfficer[] ShiftOfficers(string roomId) =>
        ShiftOfficers(catalog, state, roomId);

    /// <summary>
    /// Returns no officers until the population is initialized. Officers whose overlay marks them
    /// off shift have locationId "" and are dropped. Officers in the requested room sort first,
    /// then by slot: with roomId "yard", an officer in the yard at slot 9 comes before one
    /// elsewhere at slot 3. A null display name becomes "".
    /// </summary>
    internal static ExtractionOfficer[] ShiftOfficers(
        GameplayCatalog catalog, CareerState state, string roomId)
    {
        if (state.population == null || state.population.seasonalMonth == 0)
            return System.Array.Empty<ExtractionOfficer>();
        return ApplyPopulationOverlay(catalog, state, PopulationRoster(catalog, state))
            .Where(p => p != null && p.role == "Officer" &&
                !string.IsNullOrEmpty(p.id) && p.locationId != "")
            .OrderBy(p => p.locationId == roomId ? 0 : 1).ThenBy(p => p.slot)
            .Select(p => new ExtractionOfficer {
                id = p.id, name = p.displayName ?? ""
            }).ToArray();
    }

    /// <summary>
    /// Records the catalog digests that ValidatePopulation later compares, and sets
    /// lastProcessedTick to one before the current tick, the exact shape ValidatePopulation
    /// requires while seasonalMonth is still 0.
    /// </summary>
    private static CareerPopulationState CreatePopulation(
        GameplayCatalog c, CareerState s) => new CareerPopulationState {
        populationDigest = c.populationRules.contentDigest,
        personaDigest = c.personas.contentDigest,
        knowledgeDigest = c.knowledge.contentDigest,
        lifecycleDigest = c.lifecycle.contentDigest,
        startedAtRevision = s.revision,
        lifecycle = new NpcLifecycleState {
            worldSeed = s.worldId,
            lastProcessedTick = NpcLifecycleRules.TickFor(s.day,
                s.momentIndex) - 1
        }
    };

    /// <summary>
    /// The roster is rebuilt on each call from the world seed, role, month, location and action
    /// sequence, then has the career's loop operations applied to it.
    /// </summary>
    private static OfflinePopulationResident[] PopulationRoster(
        GameplayCatalog c, CareerState s)
    {
        OfflinePopulationResident[] roster = c.populationGenerator.Generate(
            s.worldId, s.role, s.population.seasonalMonth, s.locationId,
            s.world.actionSequence);
        c.populationGenerator.ApplyOperations(s.worldId, roster,
            s.loop.operations, null);
        return roster;
    }

    /// <summary>
    /// Mutates the generated residents in place and returns the same array; residents without a
    /// lifecycle record keep their generated values. ToDictionary throws if two records share a
    /// resident id.
    /// </summary>
    private static OfflinePopulationResident[] ApplyPopulationOverlay(
        GameplayCatalog c, CareerState s, OfflinePopulationResident[] generated)
    {
        var byId = s.population.lifecycle.records.ToDictionary(
            r => r.residentId, StringComparer.Ordinal);
        foreach (OfflinePopulationResident r in generated)
            if (byId.TryGetValue(r.id, out NpcLifecycleRecord life))
            {
                // An officer who did not work on the record's day gets the assignment name, an
                // empty location meaning off shift, and the saved summary, and skips the rest.
                if (r.role == "Officer" &&
                    !OfficerRosterRules.Worked(s.population.lifecycle.worldSeed,
                        r.id, life.day))
                {
                    r.occupation = c.Assignment(life.assignmentId).name;
                    r.locationId = "";
                    r.status = life.lastSummary;
                    continue;
                }
                // While an operation is active, the generated location and occupation are kept
                // instead of the lifecycle ones; the status summary is taken from the record in
                // both cases.
                if (!s.loop.operations.Active)
                {
                    r.occupation = c.Assignment(life.assignmentId).name;
                    r.locationId = life.locationId;
                }
                r.status = life.lastSummary;
            }
        return generated;
    }

    /// <summary>
    /// Sets the month first because PopulationRoster reads it, advances the lifecycle with the
    /// fresh roster, then re-overlays with the advanced lifecycle so nearby residents reflect their
    /// new locations.
    /// </summary>
    private static void RefreshPopulation(GameplayCatalog c, CareerState s,
        int month, bool outdoorClosed = false)
    {
        // Only months 1 to 12 are accepted; 0 is reserved for the uninitialized state.
        if (month < 1 || month > 12) throw new System.ArgumentException(
            "Population initialization requires the Denver seasonal month");
        s.population.seasonalMonth = month;
        OfflinePopulationResident[] roster = PopulationRoster(c, s);
        NpcLifecycleAdvance advance = new NpcLifecycleRules(c).Advance(
            s.population.lifecycle, s.worldId, roster, s.day, s.momentIndex,
            s.locationId, s.loop.operations, outdoorClosed, true, null);
        s.population.lifecycle = advance.state;
        OfflinePopulationResident[] nearby = ApplyPopulationOverlay(c, s, roster)
            .Where(r => r.locationId == s.locationId).ToArray();
        var knowledge = s.population.knowledge.ToDictionary(
            k => k.residentId, StringComparer.Ordinal);
        foreach (OfflinePopulationResident r in nearby)
        {
            // A resident seen for the first time is observed with a null prior record.
            knowledge[r.id] = KnowledgeRules.Observe(
                knowledge.TryGetValue(r.id, out ResidentKnowledgeRecord k) ? k : null,
                r, s.day, s.locationId);
        }
        // Knowledge is stored sorted by resident id with ordinal comparison, so the saved order
        // does not depend on dictionary order.
        s.population.knowledge = knowledge.Values
            .OrderBy(k => k.residentId, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// A missing population or any digest or simulation version mismatch is reported as an
    /// unsupported save; inconsistent contents under matching rules raise ArgumentException
    /// instead.
    /// </summary>
    private static void ValidatePopulation(GameplayCatalog c, CareerState s)
    {
        CareerPopulationState p = s.population;
        if (!c.HasPopulationRules || p == null ||
            p.populationDigest != c.populationRules.contentDigest ||
            p.personaDigest != c.personas.contentDigest ||
            p.knowledgeDigest != c.knowledge.contentDigest ||
            p.lifecycleDigest != c.lifecycle.contentDigest ||
            p.lifecycle == null || p.lifecycle.simulationVersion != 2)
            throw new UnsupportedSaveVersionException();
        int currentTick = NpcLifecycleRules.TickFor(s.day, s.momentIndex);
        if (p.startedAtRevision < 0 || p.startedAtRevision > s.revision ||
            p.seasonalMonth < 0 || p.seasonalMonth > 12 ||
            p.lifecycle.worldSeed != s.worldId ||
            p.lifecycle.lastProcessedTick < -1 ||
            p.lifecycle.lastProcessedTick > currentTick ||
            p.lifecycle.records == null || p.knowledge == null ||
            p.knowledge.Length > 999)
            throw new System.ArgumentException("Invalid population checkpoint");
        // An uninitialized checkpoint must match CreatePopulation exactly: no records, no
        // knowledge, tick one before current.
        if (p.seasonalMonth == 0)
        {
            if (p.lifecycle.records.Length != 0 || p.knowledge.Length != 0 ||
                p.lifecycle.lastProcessedTick != currentTick - 1)
                throw new System.ArgumentException(
                    "Uninitialized population cannot contain invented history");
            return;
        }
        // Slots run 1 to 1000 and exclude the player's slot, so 999 distinct records with distinct
        // slots account for every other resident once.
        if (p.lifecycle.records.Length != 999 ||
            p.lifecycle.records.Any(r => r == null) ||
            p.lifecycle.records.Select(r => r.residentId).Distinct().Count() != 999 ||
            p.lifecycle.records.Select(r => r.slot).Distinct().Count() != 999 ||
            p.lifecycle.lastProcessedTick != currentTick)
            throw new System.ArgumentException(
                "Population must contain exactly the 999 non-player identities at this tick");
        foreach (NpcLifecycleRecord r in p.lifecycle.records)
        {
            // Each id must be "offline_" plus the slot in at least three digits, e.g. slot 7 gives
            // "offline_007". The record's moment must be the session moment capped at 4, so
            // session moment 6 requires 4. Assignment role and room must exist in the catalog, and
            // every counter and string must sit in its stated range.
            if (r.slot < 1 || r.slot > 1000 || r.slot == s.residentSlot ||
                r.residentId != "offline_" + r.slot.ToString("D3",
                    CultureInfo.InvariantCulture) ||
                r.role != PopulationRules.RoleForSlot(r.slot) ||
                c.Assignment(r.assignmentId)?.role != r.role ||
                c.Room(r.locationId) == null || r.lastProcessedTick != currentTick ||
                r.day != s.day || r.momentIndex != System.Math.Min(4, s.momentIndex) ||
                r.mealMask < 0 || r.mealMask > 7 ||
                r.commissaryCredits < 0 || r.commissaryCredits > 999999 ||
                r.careerXp < 0 || r.careerXp > 9999999 ||
                r.fatigue < 0 || r.fatigue > 100 || r.health < 1 || r.health > 100 ||
                r.discipline < 0 || r.discipline > 99 ||
                r.shiftsCompleted < 0 || r.mealsCompleted < 0 ||
                r.lastEarnedCredits < 0 || r.lastEarnedXp < 0 ||
                r.lastMealKey == null || r.lastMealKey.Length > 32 ||
                r.organizationId == null || r.organizationId.Length > 64 ||
                r.socialTrust < -100 || r.socialTrust > 100 ||
                r.socialTension < 0 || r.socialTension > 100 ||
                r.socialIncidents < 0 || r.lastCounterpartId == null ||
                r.lastCounterpartId.Length > 96 || r.lastIncidentType == null ||
                r.lastIncidentType.Length > 48 ||
                r.lastSocialIncidentTick < -1 ||
                r.lastSocialIncidentTick > currentTick ||
                r.lastSummary == null || r.lastSummary.Length > 180)
                throw new System.ArgumentException("Invalid resident lifecycle record");
        }
        // The roster is regenerated so each knowledge record can be checked against the persona
        // this world assigns to that resident.
        OfflinePopulationResident[] generated = PopulationRoster(c, s);
        var byId = generated.ToDictionary(r => r.id, StringComparer.Ordinal);
        // Null or duplicate knowledge entries are rejected before the per-record checks.
        if (p.knowledge.Any(k => k == null) ||
            p.knowledge.Select(k => k.residentId).Distinct().Count() !=
                p.knowledge.Length)
            throw new System.ArgumentException("Duplicate or null knowledge record");
        // A record is valid only for an existing resident with the same persona, level 1 to 6,
        // last seen on a day from 1 to the current day, last advanced on a day from 0 to the
        // current day, and a known room.
        foreach (ResidentKnowledgeRecord k in p.knowledge)
            if (!byId.TryGetValue(k.residentId, out OfflinePopulationResident resident) ||
                k.personaId != resident.persona.personaId ||
                k.level < 1 || k.level > 6 || k.encounters < 0 ||
                k.lastSeenDay < 1 || k.lastSeenDay > s.day ||
                k.lastAdvancedDay < 0 || k.lastAdvancedDay > s.day ||
                c.Room(k.lastSeenLocationId) == null)
                throw new System.ArgumentException(
                    "Knowledge must remain bound to this world's resident persona and observed place");
    }

    /// <summary>
    /// Returns null without a population and a placeholder with empty lists before initialization;
    /// both report a total of 1000.
    /// </summary>
    private CareerPopulationView PopulationView()
    {
        CareerPopulationState p = state.population;
        if (p == null) return null;
        if (p.seasonalMonth == 0)
            return new CareerPopulationView {
                awaitingInitialization = true,
                totalPopulation = 1000,
                nearby = Array.Empty<KnownResidentView>(),
                remembered = Array.Empty<ResidentMemoryView>()
            };
        OfflinePopulationResident[] generated = ApplyPopulationOverlay(
            catalog, state, PopulationRoster(catalog, state));
        var knowledge = p.knowledge.ToDictionary(
            k => k.residentId, StringComparer.Ordinal);
        // Nearby residents are those at the player's location, ordered by slot; each view gets the
        // knowledge record and relationship for that resident, or null when none exists or social
        // state is absent.
        KnownResidentView[] nearby = generated
            .Where(r => r.locationId == state.locationId).OrderBy(r => r.slot)
            .Select(r => KnowledgeRules.View(catalog.knowledge,
                catalog.personas, r,
                knowledge.TryGetValue(r.id, out ResidentKnowledgeRecord record)
                    ? record : null, state.locationId,
                state.social?.relationships.FirstOrDefault(
                    relation => relation.residentId == r.id)))
            .ToArray();
        // Remembered residents are everyone with a knowledge record. Below level 2 the name and
        // last seen place are hidden: a resident with role "Officer" at slot 42 is labeled
        // "Recognized officer 042". The list is sorted by label with ordinal comparison.
        ResidentMemoryView[] remembered = generated
            .Where(r => knowledge.ContainsKey(r.id))
            .Select(r => {
                ResidentKnowledgeRecord k = knowledge[r.id];
                return new ResidentMemoryView {
                    id = r.id,
                    label = k.level >= 2 ? r.displayName : "Recognized " +
                        r.role.ToLowerInvariant() + " " + r.slot.ToString("D3"),
                    knowledgeLevel = k.level,
                    lastSeenDay = k.lastSeenDay,
                    lastSeenLocationId = k.level >= 2 ? k.lastSeenLocationId : null
                };
            })
            .OrderBy(r => r.label, StringComparer.Ordinal).ToArray();
        return new CareerPopulationView {
            totalPopulation = 1000,
            residentsHere = nearby.Length,
            knownResidents = remembered.Length,
            nearby = nearby,
            remembered = remembered
        };
    }

    /// <summary>
    /// Whether the career starts pregnant depends only on sex and world id; if so, the pregnancy
    /// begins on day 1, otherwise an empty PregnancyState is stored.
    /// </summary>
    private static CareerPregnancyState CreatePregnancy(
        GameplayCatalog c, CareerState s) => new CareerPregnancyState
    {
        pregnancyDigest = c.pregnancy.contentDigest,
        startedAtRevision = s.revision,
        pregnancy = PregnancyRules.ArrivesPregnant(
            s.character.sex, s.worldId)
            ? PregnancyRules.Begin(c.pregnancy, 1, s.worldId)
            : new PregnancyState()
    };

    /// <summary>
    /// Accepts only two shapes: a ledger that never engaged, or one consistent with the pregnancy
    /// that Begin regenerates from the world seed.
    /// </summary>
    private static void ValidatePregnancy(GameplayCatalog c, CareerState s)
    {
        CareerPregnancyState p = s.pregnancy;
        if (!c.HasPregnancyRules || p == null ||
            p.pregnancyDigest != c.pregnancy.contentDigest)
            throw new UnsupportedSaveVersionException();
        PregnancyCatalog rules = c.pregnancy;
        PregnancyState state = p.pregnancy;
        if (p.startedAtRevision < 0 || p.startedAtRevision > s.revision ||
            p.lastNotice == null ||
            p.lastNotice.Length > CareerSession.MaxCrewNotice || state == null ||
            state.nursery == null || state.childName == null)
            throw new System.ArgumentException("Invalid pregnancy ledger");
        bool arrivesPregnant = PregnancyRules.ArrivesPregnant(
            s.character.sex, s.worldId);
        // A never-engaged ledger requires a character who does not arrive pregnant and all fields
        // at their initial values.
        bool neverEngaged = !state.active && !arrivesPregnant && !state.delivered &&
            state.startDay == 0 && state.dueDay == 0 &&
            state.prenatalVisits == 0 && state.missedVisits == 0 &&
            state.nursery == "NOT_ASSESSED" && state.childName == "";
        PregnancyState generated = arrivesPregnant
            ? PregnancyRules.Begin(rules, 1, s.worldId) : null;
        // Start and due days must match the regenerated pregnancy, and recorded visits cannot
        // exceed elapsed intervals: with start day 1, day 29 and a 14-day interval, (29 - 1) / 14
        // = 2, so attended plus missed must be at most 2. Delivered ledgers need ACCEPTED or
        // SEPARATED and the child name Deliver produces; undelivered ones need no name and
        // NOT_ASSESSED, or ELIGIBLE/INELIGIBLE once within 60 days of due.
        bool generatedInProgress = state.active && generated != null &&
            state.startDay == generated.startDay &&
            state.dueDay == generated.dueDay &&
            state.prenatalVisits >= 0 && state.missedVisits >= 0 &&
            (s.day - state.startDay) / rules.visitIntervalDays >=
                state.prenatalVisits + state.missedVisits &&
            (state.delivered
                ? (state.nursery == "ACCEPTED" || state.nursery == "SEPARATED") &&
                    state.childName == PregnancyRules.Deliver(rules, generated,
                        s.day, s.worldId).pregnancy.childName
                : (state.nursery == "NOT_ASSESSED" ||
                    ((state.nursery == "ELIGIBLE" || state.nursery == "INELIGIBLE") &&
                        s.day >= state.dueDay - 60)) &&
                    state.childName == "");
        if (!neverEngaged && !generatedInProgress)
            throw new System.ArgumentException("Invalid pregnancy ledger");
    }

    /// <summary>
    /// Runs at most one pregnancy step per call and returns its headline, or "" when nothing
    /// happens.
    /// </summary>
    private string PregnancyDayTurn(CareerState s)
    {
        CareerPregnancyState p = s.pregnancy;
        if (p == null || s.person == null || !p.pregnancy.active ||
            p.pregnancy.delivered) return "";
        PregnancyCatalog c = catalog.pregnancy;
        PregnancyState state = p.pregnancy;
        // From 60 days before due the nursery is reassessed, e.g. due day 200 starts on day 140.
        // It counts guilty shots from the last 90 days and checks for any guilty shot with
        // segregation days. A changed nursery status returns at once, so delivery or a visit waits
        // for a later turn.
        if (s.day >= state.dueDay - 60)
        {
            DisciplineShot[] residentHistory = s.person.discipline.shots;
            PregnancyOutcome nurseryChange = PregnancyRules.AssessNursery(c, state, s.day,
                residentHistory.Count(shot => shot.Guilty &&
                    s.day - shot.day <= 90),
                c.nurseryReleaseWindowDays,
                residentHistory.Any(shot => shot.Guilty && shot.segregationDays > 0));
            if (nurseryChange.applied && nurseryChange.pregnancy.nursery != state.nursery)
                return MergePregnancy(s, nurseryChange);
        }
        // On or after the due day delivery is attempted, and visits are no longer considered.
        if (s.day >= state.dueDay)
        {
            PregnancyOutcome delivered = PregnancyRules.Deliver(c, state,
                s.day, s.worldId);
            return delivered.applied ? MergePregnancy(s, delivered) : "";
        }
        if (!PregnancyRules.VisitDue(c, state, s.day)) return "";
        // A due visit is missed while in segregation or during an active operation, and attended
        // otherwise, including when the loop state is null.
        PregnancyOutcome visit = s.loop != null &&
            (s.loop.segregationTurns > 0 || s.loop.operations.Active)
            ? PregnancyRules.MissVisit(state)
            : PregnancyRules.AttendVisit(c, state, s.day);
        return visit.applied ? MergePregnancy(s, visit) : "";
    }

    /// <summary>
    /// Replaces the pregnancy state, applies nonzero health and stamina changes through the role's
    /// vitals normalization, and stores the notice through CrewNotice.
    /// </summary>
    private static string MergePregnancy(CareerState s,
        PregnancyOutcome outcome)
    {
        s.pregnancy.pregnancy = outcome.pregnancy;
        if (outcome.healthDelta != 0 || outcome.staminaDelta != 0)
        {
            CareerVitals next = ShiftRules.NormalizeVitals(s.role,
                s.health + outcome.healthDelta, s.stamina + outcome.staminaDelta,
                s.discipline);
            s.health = next.health; s.stamina = next.stamina;
            s.discipline = next.discipline;
        }
        s.pregnancy.lastNotice = CrewNotice(outcome.notice);
        return outcome.headline + ".";
    }

    /// <summary>
    /// Returns null when there is no pregnancy state or no pregnancy rules. The stage shows only
    /// once the start day is reached, days to due is 0 when inactive, and the nursery status id
    /// must exist in the catalog, since First throws when nothing matches.
    /// </summary>
    private CareerPregnancyView PregnancyView()
    {
        CareerPregnancyState p = state.pregnancy;
        if (p == null || !catalog.HasPregnancyRules) return null;
        PregnancyState s = p.pregnancy;
        PregnancyCatalog c = catalog.pregnancy;
        return new CareerPregnancyView {
            active = s.active, delivered = s.delivered,
            summary = PregnancyRules.Summary(c, s, state.day),
            lastNotice = p.lastNotice,
            stage = s.active && state.day >= s.startDay
                ? PregnancyRules.Stage(c, s, state.day).label : "",
            daysToDue = s.active ? PregnancyRules.DaysToDue(s, state.day) : 0,
            nursery = c.nurseryStatuses.First(n => n.id == s.nursery).label,
            childName = s.childName, prenatalVisits = s.prenatalVisits,
            missedVisits = s.missedVisits
        };
    }

    /// <summary>
    /// Only the digest and starting revision are set; every other ledger field keeps its default.
    /// </summary>
    private static CareerPropertyState CreateProperty(
        GameplayCatalog c, CareerState s) => new CareerPropertyState
    {
        propertyDigest = c.property.contentDigest,
        startedAtRevision = s.revision
    };

    /// <summary>
    /// Key arrays must be non-null, contain only known fixture keys, and hold no duplicates; the
    /// inspection and tampering counters must equal the lengths of their key arrays.
    /// </summary>
    private static void ValidateProperty(GameplayCatalog c, CareerState s)
    {
        CareerPropertyState p = s.property;
        if (!c.HasPropertyRules || p == null ||
            p.propertyDigest != c.property.contentDigest)
            throw new UnsupportedSaveVersionException();
        bool Keys(string[] keys) => keys != null && keys.All(c.property.KnownFixtureKey) &&
            keys.Distinct(StringComparer.Ordinal).Count() == keys.Length;
        if (p.startedAtRevision < 0 || p.startedAtRevision > s.revision ||
            p.searches < 0 || p.searches > MaxCrewCounter ||
            !Keys(p.searchedFixtureKeys) || !Keys(p.tamperedFixtureKeys) ||
            p.fixtureInspections != p.searchedFixtureKeys.Length ||
            p.fixtureTampering != p.tamperedFixtureKeys.Length)
            throw new System.ArgumentException("Invalid property ledger");
    }

    /// <summary>
    /// Builds the property rules' view of the world from the career; the string arrays are cloned
    /// so changes made to them by the rules do not reach the career. The notice starts empty.
    /// </summary>
    private static PropertyWorld PropertyWorldOf(CareerState s) => new PropertyWorld
    {
        locationId = s.locationId,
        equippedItemId = s.room.equippedItemId,
        segregationReturnLocationId = s.loop.segregationReturnLocationId,
        pendingCameraReviewRoomId = s.person.pendingCameraReviewRoomId,
        pendingCameraReviewDetail = s.person.pendingCameraReviewDetail,
        notice = "",
        inventoryItemIds = (string[])s.world.inventoryItemIds.Clone(),
        searchedFixtureKeys = (string[])s.property.searchedFixtureKeys.Clone(),
        tamperedFixtureKeys = (string[])s.property.tamperedFixtureKeys.Clone(),
        itemOrigins = s.property.itemOrigins.Select(o => o.Copy()).ToArray(),
        searches = s.property.searches,
        fixtureInspections = s.property.fixtureInspections,
        fixtureTampering = s.property.fixtureTampering,
        segregationTurns = s.loop.segregationTurns,
        pendingCameraReviewSequence = s.person.pendingCameraReviewSequence,
        hospitalVisits = s.loop.hospitalVisits,
        recoveryTurns = s.loop.recoveryTurns,
        actionSequence = s.world.actionSequence,
        segregationReleaseAtMillis = s.loop.segregationReleaseAtMillis,
        roomSimulation = s.room.simulation.Copy()
    };

    /// <summary>
    /// Names the current movement mode in lower case within a fixed list of suspended and
    /// continuing activities.
    /// </summary>
    private static string SuspendedNotice(OperationStatus status) =>
        "Room searches, fights, robberies, shakedowns, jumps, and extortion are suspended during " +
        EmergencyRules.MovementLabel(status.movementMode).ToLowerInvariant() +
        ". Essential welfare, medical, count, and emergency duties continue.";
}
