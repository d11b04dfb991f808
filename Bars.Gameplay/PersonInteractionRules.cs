/*
 * Decides which person-to-person actions an actor may use on a resident, and turns a chosen action
 * into a relationship change. Resolve first normalizes the stored relationship and screens out a
 * missing or repeated interaction ID. It then reuses Available, which filters catalog actions by
 * role pair and asks DisabledReason for the first blocking rule. A connected target gets a waiting
 * result instead of a roll. Otherwise a once-per-day gate applies, Score turns persona weights and
 * relationship into a 5–95 chance, and a hash of the request gives a repeatable 0–99 roll that
 * Delta and Response turn into the outcome.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    public static class PersonInteractionRules
    {
        /// <summary>
        /// Uses the ledger entry only when its persona ID is non-blank and matches the resident's
        /// current persona. Otherwise it returns a new record for the resident, so a resident whose
        /// persona changed does not inherit the old values.
        /// </summary>
        public static ResidentRelationship RelationshipFor(ResidentRelationship[] ledger, OfflinePopulationResident resident)
        {
            var found = ledger.FirstOrDefault(r => r.residentId == resident.id)?.Normalized();
            return found != null && found.personaId == resident.persona.personaId && !string.IsNullOrWhiteSpace(found.personaId)
                ? found
                : new ResidentRelationship { residentId = resident.id, personaId = resident.persona.personaId };
        }

        /// <summary>
        /// Checks run in a fixed order and the first failing one supplies the message, so a player
        /// in another room sees the room message even if later rules would also fail. A null result
        /// means enabled, and the daily-progress check, which comes last, applies to every action.
        /// </summary>
        static string DisabledReason(PersonAction a, PersonActionContext c)
        {
            if (!c.sameRoom) return "You must be in the same room.";
            if (c.actionsBlocked) return string.IsNullOrWhiteSpace(c.blockReason) ? "Ordinary person-to-person actions are suspended here." : c.blockReason;
            if (a.organizationRequired && !c.organizationActive) return "Join or create an organization first.";
            if (a.nearbyAllyRequired && !c.nearbyOrganizationAlly) return "Another organization member must be physically present.";
            if (a.housingRequired && c.roomType != "housing") return "This action is available only in a housing area.";
            if (a.authorityRequired && !c.onDuty) return "You must be on duty to use this authority.";
            return c.dailyProgressAvailable ? null : string.IsNullOrWhiteSpace(c.dailyProgressReason) ? "This relationship has already received progression today." : c.dailyProgressReason;
        }

        /// <summary>
        /// Yields one entry per action matching the actor and target roles. Disabled actions are
        /// kept with their reason rather than dropped.
        /// </summary>
        public static PersonActionAvailability[] Available(SocialCatalog c, string actorRole, string targetRole, PersonActionContext context)
            => c.actions.Where(a => a.actorRole == actorRole && a.targetRole == targetRole).Select(a => { var reason = DisabledReason(a, context); return new PersonActionAvailability { action = a, enabled = reason == null, disabledReason = reason }; }).ToArray();

        public static PersonInteractionResult Resolve(SocialCatalog c, PersonInteractionRequest r)
        {
            // A missing relationship becomes a blank record, and residentId is then overwritten
            // with the target's ID even when the passed record named someone else.
            var before = (r.relationship ?? new ResidentRelationship { residentId = r.target.id }).Normalized();
            before.residentId = r.target.id;
            if (string.IsNullOrWhiteSpace(r.interactionId)) return Rejected("invalid_interaction_id", "An interaction ID is required.", before);
            // Replaying an interaction ID returns ok with the stored memory and an unchanged
            // state, so a retry never applies a delta twice. The action is looked up again and
            // comes back null if the role pair no longer matches.
            if (before.lastInteractionId == r.interactionId) return new PersonInteractionResult { ok = true, code = "duplicate_interaction", message = "This interaction was already applied.", action = c.actions.FirstOrDefault(a => a.id == before.lastActionId && a.actorRole == r.actorRole && a.targetRole == r.target.role), before = before, after = before, memory = before.lastMemory, summary = before.lastMemory, duplicate = true };
            // An unknown action ID and an action for another role pair both end as null here.
            var available = Available(c, r.actorRole, r.target.role, r.context).FirstOrDefault(a => a.action.id == r.actionId);
            if (available == null) return Rejected("action_role_mismatch", "That action is not available for this role relationship.", before);
            if (!available.enabled) return Rejected("action_unavailable", available.disabledReason, before, available.action);
            var action = available.action;
            // For a connected target nothing is rolled or changed: after equals before, and the
            // other player must answer.
            if (r.connected)
            {
                var awaiting = $"{r.actorDisplayName} requested {action.label.ToLowerInvariant()} with {r.target.displayName}. The nearby player must choose their own response.";
                return new PersonInteractionResult { ok = true, code = "human_response_required", message = "Waiting for the nearby player to respond.", action = action, before = before, after = before, memory = awaiting, summary = awaiting, requiresHumanResponse = true };
            }
            // Day is clamped to at least 1, so day 0 counts as day 1. Because the gate uses >=, a
            // record that advanced on day 5 also blocks requests claiming day 3.
            var day = Math.Max(1, r.day);
            if (before.lastAdvancedDay >= day) return Rejected("daily_progress_used", $"You already completed a progression-bearing interaction with {r.target.displayName} on prison day {day}. Try another resident or wait for the next prison day.", before, action);
            var score = Score(action, r.target.persona.behaviorWeights, before);
            // The same IDs always give the same roll. The remainder is negative when the hash is
            // negative, so the next line shifts it, turning -37 into 63. This keeps the roll in
            // 0–99, and with roll < score a score of 95 accepts 95 of the 100 possible rolls.
            var hashed = PersonaRules.Hash(r.interactionId + "|" + r.actorId + "|" + r.target.id + "|" + action.id) % 100L;
            var roll = (int)(hashed < 0L ? hashed + 100L : hashed);
            var accepted = roll < score;
            var delta = Delta(action, accepted);
            var response = Response(r.target, action, accepted);
            var memory = $"{r.actorDisplayName} used {action.label.ToLowerInvariant()} with {r.target.displayName}. {response}";
            var after = before.Normalized();
            after.affinity += delta.affinity; after.respect += delta.respect; after.tension += delta.tension; after.trust += delta.trust;
            after.fear += delta.fear; after.debt += delta.debt; after.encounters++;
            after.lastMemory = memory; after.lastActionId = action.id; after.lastInteractionId = r.interactionId;
            // Setting lastAdvancedDay here arms the daily gate above for the rest of this day.
            after.lastSeenDay = after.lastAdvancedDay = day;
            after = after.Normalized();
            return new PersonInteractionResult
            {
                ok = true, code = "resolved", message = response, action = action, hasResponse = true,
                accepted = accepted, responseScore = score, responseRoll = roll, before = before, after = after,
                appliedDelta = delta, memory = memory,
                summary = $"{action.label} • {r.target.displayName} • {after.Label}. {response}",
                dailyProgressAwarded = true
            };
        }

        /// <summary>
        /// Leaves ok false, sets after to before and reuses the message as the summary.
        /// </summary>
        static PersonInteractionResult Rejected(string code, string message, ResidentRelationship before, PersonAction action = null)
            => new PersonInteractionResult { code = code, message = message, before = before, after = before, action = action, summary = message };

        /// <summary>
        /// The basis is an integer average of persona weights chosen by category, and an unknown
        /// category throws. For coercion with resilience 40, aggression 30 and risk 30 it is
        /// (300-100)/3 = 66. The relationship term then favors fear for coercion and force, debt
        /// for corruption, and affinity and trust minus tension otherwise. For example, basis 50,
        /// affinity 10, trust 5 and tension 20 give 50+20+15-40 = 45. The clamp keeps every action
        /// between 5 and 95.
        /// </summary>
        static int Score(PersonAction a, NpcBehavior w, ResidentRelationship r)
        {
            var basis = a.category switch
            {
                "SOCIAL" or "CAREER" or "RELATIONSHIP" or "COMMUNICATION" or "SUPPORT" => (w.cooperation + w.sociability + w.empathy + w.patience) / 4,
                "PROPERTY" => (w.honesty + w.cooperation + w.patience) / 3,
                "ORGANIZATION" => (w.loyalty + w.ambition + w.sociability) / 3,
                "INFORMATION" => (w.honesty + w.curiosity + w.cooperation) / 3,
                "MOVEMENT" or "AUTHORITY" => (w.discipline + w.cooperation + w.patience) / 3,
                "ACCOUNTABILITY" => (w.honesty + w.resilience + w.discipline) / 3,
                "SAFETY" => (w.cooperation + w.empathy + w.discipline) / 3,
                "CORRUPTION" => (100 - w.honesty + w.riskTolerance + w.ambition) / 3,
                "COERCION" or "FORCE" => (300 - w.resilience - w.aggression - w.riskTolerance) / 3,
                "CONFLICT" => (w.aggression + w.riskTolerance + w.resilience) / 3,
                _ => throw new ArgumentException("Unknown social category")
            };
            var relationship = a.category == "COERCION" || a.category == "FORCE" ? r.fear * 4 - r.tension : a.category == "CORRUPTION" ? r.debt * 2 + r.fear - r.trust : r.affinity * 2 + r.trust * 3 - r.tension * 2;
            return Math.Max(5, Math.Min(95, basis + relationship));
        }

        static RelationshipDelta Delta(PersonAction a, bool accepted)
        {
            var d = a.relationshipDelta;
            if (accepted) return new RelationshipDelta { affinity = d.affinity, respect = d.respect, tension = d.tension, trust = d.trust, fear = d.fear, debt = d.debt };
            // On refusal, force and coercion keep full magnitudes while other categories are
            // halved with integer division. Positive affinity and trust are cut to 0, and tension
            // gains 1. For example, affinity 5 and tension 3 become affinity 0 and tension 2.
            var damp = a.category == "FORCE" || a.category == "COERCION" ? 1 : 2;
            return new RelationshipDelta { affinity = Math.Min(0, d.affinity / damp), trust = Math.Min(0, d.trust / damp), respect = d.respect / damp, tension = d.tension / damp + 1, fear = d.fear / damp, debt = d.debt / damp };
        }

        static string Response(OfflinePopulationResident target, PersonAction action, bool accepted)
        {
            var w = target.persona.behaviorWeights;
            // Takes the first weight of at least 70 in this order, falling back to guarded. The
            // tone only shows in force and coercion messages and in accepted ones.
            var name = w.aggression >= 70 ? "forceful" : w.cooperation >= 70 ? "cooperative" : w.patience >= 70 ? "measured" : w.sociability >= 70 ? "open" : w.resilience >= 70 ? "steady" : "guarded";
            if (action.category == "FORCE" || action.category == "COERCION") return $"{target.displayName} reacts in a {name}" + (accepted ? " way and yields for now, but the pressure becomes part of the relationship." : " way and resists. The failed pressure raises tension instead of creating trust.");
            return accepted ? $"{target.displayName} responds in a {name} way and engages with the request." : $"{target.displayName} listens but does not agree. Their priorities outweigh this approach right now.";
        }
    }
}
