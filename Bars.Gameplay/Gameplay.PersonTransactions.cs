/*
 * Resolves one person-to-person action against a saved state, returning either a refusal that
 * carries an unchanged copy of the prior state or a new state with every consequence applied.
 * Resolve validates the context, then checks that the target is present, not already handled under
 * this command id, in the same room and within reach, before delegating to PersonInteractionRules.
 * Operations other than scald go to ConflictRules; ordinary actions and scald go to
 * PersonConsequences. Any operation then passes through EnforcementRules via Enforcement and
 * MergeEnforcement, and practice, player injury and any pending discipline occurrence are applied
 * last.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// One saved-authority boundary for a connected/local interaction. The caller
    /// supplies only the live room/world snapshot and accepted command id. Every
    /// cross-model consequence is applied to one equivalent state copy or none.
    /// </summary>
    public static class PersonTransactionRules
    {
        /// <summary>
        /// Maximum straight-line distance between player and target, in room coordinates. For
        /// example, a player at (0.5,0.5) and a target at (0.65,0.6) are sqrt(0.0325) ≈ 0.180
        /// apart, which is out of reach.
        /// </summary>
        public const float Reach = 0.17f;

        /// <summary>
        /// Rejects null, NaN or infinite coordinates, and any axis outside 0.05..0.95 inclusive, so
        /// (0.96,0.5) fails however close the other party is.
        /// </summary>
        static bool ValidPoint(RoomPoint p) => p != null && !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && p.x >= .05f && p.x <= .95f && p.y >= .05f && p.y <= .95f;
        /// <summary>
        /// True only when the room simulation belongs to the world's current location, the player
        /// position is set and valid, and the target has a valid recorded position.
        /// </summary>
        public static bool WithinReach(ConflictWorld w, string targetId)
        {
            var sim = w.roomSimulation;
            // The first matching entry wins. A resident with no entry yields null, which
            // ValidPoint rejects.
            var target = System.Linq.Enumerable.FirstOrDefault(sim.residentPositions, p => p.residentId == targetId)?.point;
            if (sim.locationId != w.locationId || !sim.hasPlayerPosition || !ValidPoint(sim.playerPosition) || !ValidPoint(target)) return false;
            float dx = sim.playerPosition.x - target.x, dy = sim.playerPosition.y - target.y;
            // Euclidean distance, compared inclusively against Reach.
            return (float)Math.Sqrt(dx * dx + dy * dy) <= Reach;
        }
        /// <summary>
        /// Returns a copy of the given state, so the caller never receives the input object, and
        /// leaves applied unset.
        /// </summary>
        static PersonTransactionResult Refuse(PersonTransactionState s, string message) => new PersonTransactionResult { state = s.Copy(), message = message };

        /// <summary>
        /// Flattens world and enforcement fields into one EnforcementWorld. Only the inventory
        /// array is cloned; every other field is assigned directly.
        /// </summary>
        internal static EnforcementWorld Enforcement(PersonTransactionState s) => new()
        {
            locationId = s.world.locationId,
            inventoryItemIds = (string[])s.world.inventoryItemIds.Clone(),
            equippedItemId = s.world.equippedItemId,
            segregationTurns = s.world.segregationTurns,
            recoveryTurns = s.world.recoveryTurns,
            actionSequence = s.world.actionSequence,
            notice = s.world.notice,
            segregationReturnLocationId = s.enforcement.segregationReturnLocationId,
            segregationReleaseAtMillis = s.enforcement.segregationReleaseAtMillis,
            pendingCameraReviewRoomId = s.enforcement.pendingCameraReviewRoomId,
            pendingCameraReviewDetail = s.enforcement.pendingCameraReviewDetail,
            pendingCameraReviewSequence = s.enforcement.pendingCameraReviewSequence,
            staffInterventions = s.enforcement.staffInterventions,
            investigationCases = s.enforcement.investigationCases,
            lastEnforcementNotice = s.enforcement.lastEnforcementNotice,
            pendingShotCode = s.enforcement.pendingShotCode,
            pendingShotEvidenceStrong = s.enforcement.pendingShotEvidenceStrong
        };
        /// <summary>
        /// Reverses Enforcement: it writes the outcome's stats, progress, vitals and world fields
        /// onto s and replaces s.enforcement with a new object. The notice is taken from o.notice,
        /// not from the world, and fields absent from EnforcementWorld, such as crew and fight
        /// counts, stay as they are.
        /// </summary>
        static void MergeEnforcement(PersonTransactionState s, EnforcementOutcome o)
        {
            var e = o.world; s.stats = o.stats; s.progress = o.progress; s.vitals = o.vitals;
            s.world.locationId = e.locationId; s.world.inventoryItemIds = e.inventoryItemIds; s.world.equippedItemId = e.equippedItemId; s.world.segregationTurns = e.segregationTurns; s.world.recoveryTurns = e.recoveryTurns; s.world.actionSequence = e.actionSequence; s.world.notice = o.notice;
            s.enforcement = new PersonEnforcementState { segregationReturnLocationId = e.segregationReturnLocationId, segregationReleaseAtMillis = e.segregationReleaseAtMillis, pendingCameraReviewRoomId = e.pendingCameraReviewRoomId, pendingCameraReviewDetail = e.pendingCameraReviewDetail, pendingCameraReviewSequence = e.pendingCameraReviewSequence, staffInterventions = e.staffInterventions, investigationCases = e.investigationCases, lastEnforcementNotice = e.lastEnforcementNotice, pendingShotCode = e.pendingShotCode, pendingShotEvidenceStrong = e.pendingShotEvidenceStrong };
        }
        public static PersonTransactionResult Resolve(GameplayCatalog game, SocialCatalog social, ConflictCatalog conflict, DevelopmentCatalog development, ConditionCatalog conditions, DisciplineCatalog discipline, PersonTransactionState before, PersonTransactionContext x, string commandId, string actionId, string targetId)
        {
            // Bad context throws rather than refusing. The rules are: role is only Inmate or
            // Officer, momentIndex is 0..5, intakeAge is 18..100, nowMillis is positive,
            // population ids are unique with no null resident or persona, and the current location
            // is a known room.
            if (before == null || x == null || !FixedClock.ValidActionId(commandId) || string.IsNullOrWhiteSpace(x.actorId) || string.IsNullOrWhiteSpace(x.worldSeed) || string.IsNullOrWhiteSpace(x.playerName) || (x.role != "Inmate" && x.role != "Officer") || x.day < 1 || x.momentIndex < 0 || x.momentIndex > 5 || x.nowMillis <= 0 || x.nowMillis > 9223372036851175807L || x.intakeAge < 18 || x.intakeAge > 100 || game.Room(before.world.locationId) == null || x.population == null || x.population.Any(r => r == null || r.persona == null) || x.population.Select(r => r.id).Distinct().Count() != x.population.Length) throw new ArgumentException("Person actions require a valid offline authority context and command identity");
            var target = System.Linq.Enumerable.FirstOrDefault(x.population, r => r.id == targetId);
            if (target == null) return Refuse(before, "That person is no longer in this room.");
            var existing = PersonInteractionRules.RelationshipFor(before.relationships, target);
            // The duplicate check runs before the room and reach checks. A replayed command is
            // therefore still reported as a duplicate after the target has moved away.
            if (existing.lastInteractionId == commandId) { var depend = Refuse(before, "This interaction was already applied."); depend.duplicate = true; return depend; }
            if (target.locationId != before.world.locationId) return Refuse(before, "That person is no longer in this room.");
            if (!WithinReach(before.world, targetId)) return Refuse(before, "Approach this person before choosing an action.");
            // A connected target keeps daily progress available even when this relationship
            // already advanced today.
            bool connected = x.connectedIds.Contains(targetId);
            // When several blocks hold, the reason is picked in this order: recovery, then
            // segregation, then the institution response. For example, recoveryTurns 2 with
            // segregationTurns 3 gives the treatment message. An ally is any resident other than
            // the target, in this location, whose display name is a crew member.
            var context = new PersonActionContext { sameRoom = true, actionsBlocked = before.world.recoveryTurns > 0 || before.world.segregationTurns > 0 || !EmergencyRules.RoomActionsAllowed(x.operations, game.Room(before.world.locationId)), blockReason = before.world.recoveryTurns > 0 ? "Complete treatment before returning to ordinary interactions." : before.world.segregationTurns > 0 ? "Serve the remaining segregation turns before returning to ordinary interactions." : "Person-to-person actions are restricted during the active institution response.", organizationActive = before.world.crew.Active, nearbyOrganizationAlly = x.population.Any(r => r.id != targetId && r.locationId == before.world.locationId && before.world.crew.members.Contains(r.displayName)), roomType = game.Room(before.world.locationId).type, onDuty = x.role == "Officer", dailyProgressAvailable = connected || existing.lastAdvancedDay < x.day };
            var interaction = PersonInteractionRules.Resolve(social, new PersonInteractionRequest { interactionId = commandId, actorId = x.actorId, actorDisplayName = x.playerName, actorRole = x.role, target = target, actionId = actionId, relationship = existing, context = context, day = x.day, connected = connected });
            if (!interaction.ok) return Refuse(before, interaction.message);
            if (interaction.requiresHumanResponse) { var dependent = Refuse(before, "A connected person must choose their own response; this offline transaction cannot grant one."); dependent.requiresHumanResponse = true; return dependent; }
            // A consequence is applied only when the interaction awarded daily progress and
            // produced an action.
            if (!interaction.dailyProgressAwarded || interaction.action == null) return Refuse(before, "This interaction cannot award another consequence.");
            var a = interaction.action; var opKind = string.IsNullOrEmpty(a.operationType) ? null : a.operationType;
            // An empty operationType counts as an ordinary action. Any unlisted operation is
            // refused before a copy is made.
            if (opKind != null && !(new[] { "room-fight", "rob", "cell-shakedown", "jump", "extort", "scald" }.Contains(opKind))) return Refuse(before, "This operation has no complete authority resolver.");
            // All changes go to this copy, and output shares it. Each later Refuse(before, ...)
            // therefore discards partial work.
            var state = before.Copy(); var output = new PersonTransactionResult { state = state, interaction = interaction };
            if (opKind == "scald")
            {
                // Picks the first owned id, in owned order, that names a catalog oil. For example,
                // owned items ["key","oilA","oilB"] yield oilA.
                var oil = System.Linq.Enumerable.FirstOrDefault(before.ownedItemIds.Select(id => System.Linq.Enumerable.FirstOrDefault(conditions.oils, o => o.id == id)), o => o != null);
                if (oil == null) return Refuse(before, "You are not carrying anything to throw.");
                GameCondition[] targetChart = System.Linq.Enumerable.FirstOrDefault(before.residentMarks, m => m.residentId == targetId)?.conditions ?? Array.Empty<GameCondition>();
                var targetBurn = ConditionRules.Burn(conditions, x.worldSeed, targetId, x.day, 40, targetChart, oil.burnHeat, oil.scarChancePercent);
                // The chart fit is checked before the oil is removed, so a refusal consumes
                // nothing.
                if (!WorldConditionRules.Complete(targetChart, targetBurn)) return Refuse(before, "The complete condition outcome cannot fit on this resident's chart. Nothing was consumed or applied.");
                output.targetBurn = targetBurn; output.consumedOwnedItemId = oil.id;
                // Every owned entry with the oil's id is removed, not just one.
                state.ownedItemIds = before.ownedItemIds.Where(id => id != oil.id).ToArray();
                // Replaces the target's chart and keeps marks sorted by ordinal resident id.
                state.residentMarks = before.residentMarks.Where(m => m.residentId != targetId).Append(new ResidentConditionChart { residentId = targetId, conditions = targetBurn.conditions }).OrderBy(m => m.residentId, StringComparer.Ordinal).ToArray();
            }
            // Keeps exactly one relationship per resident: all old entries for the target are
            // dropped and the normalized result is added.
            state.relationships = before.relationships.Where(r => r.residentId != targetId).Append(interaction.after.Normalized()).OrderBy(r => r.residentId, StringComparer.Ordinal).ToArray();
            var observed = KnowledgeRules.RecordFor(state.knowledge, target);
            // Risk HIGH passes 3 and MEDIUM passes 2; any other risk passes null.
            var newLearned = KnowledgeRules.Learn(observed, target, x.day, a.risk == "HIGH" ? 3 : a.risk == "MEDIUM" ? 2 : (int?)null);
            state.knowledge = state.knowledge.Where(k => k.residentId != targetId).Append(newLearned).OrderBy(k => k.residentId, StringComparer.Ordinal).ToArray();
            bool fracture = false;
            if (opKind != null && opKind != "scald")
            {
                // The fight callback stores the fight details on output while the conflict
                // resolves.
                var conflictOutcome = ConflictRules.Resolve(game, conflict, opKind, state.world, x.role, state.stats, state.progress, state.vitals, x.population.Select(r => new ConflictResident { id = r.id, displayName = r.displayName, role = r.role, locationId = r.locationId }).ToArray(), targetId, fought => output.fight = fought);
                state.world = conflictOutcome.world; state.stats = conflictOutcome.stats; state.progress = conflictOutcome.progress; state.vitals = conflictOutcome.vitals; fracture = conflictOutcome.handFracture;
            }
            else
            {
                // For scald, only id, category and risk are carried over, so PersonConsequences
                // sees no operationType.
                var a2 = opKind == "scald" ? new PersonAction { id = a.id, category = a.category, risk = a.risk } : a;
                var world = PersonConsequences.Resolve(x.role, a2, interaction.accepted, interaction.summary, state.world.locationId, target.locationId, target.displayName, state.world.recoveryTurns, state.world.hospitalVisits, state.world.interactions, state.world.actionSequence, state.stats, state.progress, state.vitals);
                state.stats = world.stats; state.progress = world.progress; state.vitals = world.vitals; state.world.locationId = world.locationId; state.world.recoveryTurns = world.recoveryTurns; state.world.hospitalVisits = world.hospitalVisits; state.world.interactions = world.interactions; state.world.actionSequence = world.actionSequence; state.world.notice = world.notice;
                // When a hospital visit was added, the room simulation is reset to the new
                // location with no positions.
                if (world.hospitalVisits > before.world.hospitalVisits) state.world.roomSimulation = new RoomSimulationState { locationId = world.locationId };
                // The member is added only once, with a default rank and +2 influence. The notice
                // is always rebuilt by splicing the detail after the notice's first summary-length
                // characters.
                if ((a.id == "recruit" || a.id == "recruit_unit") && interaction.accepted && state.world.crew.Active) { if (!state.world.crew.members.Contains(target.displayName)) { state.world.crew.members = state.world.crew.members.Append(target.displayName).ToArray(); state.world.crew.memberRanks = state.world.crew.memberRanks.Where(v => v.id != target.displayName).Append(new DevelopmentValue { id = target.displayName }).OrderBy(v=>v.id,StringComparer.Ordinal).ToArray(); state.world.crew.influence += 2; } string detail=" "+target.displayName+" is now a new member of "+state.world.crew.name+"."; state.world.notice = interaction.summary+detail+world.notice.Substring(interaction.summary.Length); }
            }
            // Each path must advance actionSequence by exactly one. For example, 41 must become
            // 42, or the original state is returned.
            if (state.world.actionSequence != before.world.actionSequence + 1) return Refuse(before, "The full operation did not resolve. No relationship or property change was applied.");
            // Runs for every operation, scald included, giving enforcement both the before and the
            // after snapshot.
            if (opKind != null) MergeEnforcement(state, EnforcementRules.AfterAction(game, Enforcement(before), new EnforcementOutcome { world=Enforcement(state), stats=state.stats, progress=state.progress, vitals=state.vitals, notice=state.world.notice }, x.role, x.population, x.day, x.momentIndex, opKind, x.nowMillis));
            if (opKind != null) state.world.notice += " Relationship: " + interaction.after.Label + ".";
            // Fight won and lost counts are compared as one combined total before and after the
            // action.
            var practiceActionId = DevelopmentRules.PracticeFor(before.world.fightsWon + before.world.fightsLost, state.world.fightsWon + state.world.fightsLost, before.world.jumps, state.world.jumps, before.world.robberies, state.world.robberies, before.world.shakedowns, state.world.shakedowns, before.world.extortions, state.world.extortions, 0, 0, before.world.interactions, state.world.interactions, a.label, false);
            if (practiceActionId != null) { state.development = DevelopmentRules.Practice(development, state.development, practiceActionId); output.practicedSkill = practiceActionId; }
            output.playerInjury = WorldConditionRules.AfterWorld(conditions, x.worldSeed, x.playerName, x.intakeAge, x.day, state.conditions, before.world.recoveryTurns, state.world.recoveryTurns, before.vitals.health, state.vitals.health, state.world.actionSequence, fracture);
            // A refusal here discards the working copy, so the oil, relationship and conflict
            // results are not kept.
            if (!WorldConditionRules.Complete(before.conditions, output.playerInjury)) return Refuse(before, "The complete injury outcome cannot fit on your chart. Nothing was consumed or applied.");
            state.conditions = output.playerInjury.conditions;
            // The occurrence is written for the room the player is now in. The shot code is
            // cleared whether or not the report applied, so it cannot be written twice.
            if (state.enforcement.pendingShotCode > 0)
            {
                output.report = DisciplineRules.WriteOccurrence(discipline, state.discipline, state.enforcement.pendingShotCode, x.day, x.momentIndex, game.Room(state.world.locationId).shortName, state.enforcement.pendingShotEvidenceStrong, x.worldSeed, commandId);
                if (output.report.applied) state.discipline = output.report.record;
                state.enforcement.pendingShotCode = 0;
            }
            output.applied = true; output.message = state.world.notice;
            return output;
        }
    }
}
