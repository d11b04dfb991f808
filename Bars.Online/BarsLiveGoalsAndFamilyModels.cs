/*
 * Plain data holders for goal and family actions, family contacts and goal requirements, gathered
 * under BarsLiveGoalsAndFamily with a family support credit count. Only BarsLiveGoalRequirements
 * has logic. Its three lookups return null when a field is absent from the matching table, so a
 * missing requirement stays distinct from a requirement of zero.
 */
using System;
using System.Collections.Generic;

namespace Bars.Online
{
    public sealed class BarsLiveGoalAction
    {
        public string key = "";
        public string label = "";
        public string description = "";
        public string goal = "";
        public bool enabled;
        public int staminaCost;
        public string risk = "";
        /// <summary>
        /// Nullable, so an action with no excavation figures leaves them null instead of reporting
        /// zero.
        /// </summary>
        public int? excavation;
        public int? excavationComplete;
        public int? discoveryChancePercent;
        public string chanceBand = "";
        public string disabledReason = "";
    }

    public sealed class BarsLiveFamilyContact
    {
        public string id = "";
        public string label = "";
        public int relationship;
        public int? lastCallRound;
        public int? lastSupportRound;
    }

    public sealed class BarsLiveFamilyAction
    {
        public string key = "";
        public string label = "";
        public string description = "";
        /// <summary>
        /// Unlike the other text fields, this one has no initializer and starts null.
        /// </summary>
        public string contactLabel;
        public bool enabled;
        public string disabledReason = "";
        public int staminaCost;
        public int relationshipGain;
        public int supportChancePercent;
        public int possibleSupportCredits;
    }

    public sealed class BarsLiveGoalRequirements
    {
        /// <summary>
        /// Each table maps a requirement field name to its value. All three start empty, so every
        /// lookup returns null until entries are added.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, int> legalRelease =
            new System.Collections.Generic.Dictionary<string, int>();

        public System.Collections.Generic.Dictionary<string, int> escape =
            new System.Collections.Generic.Dictionary<string, int>();

        public System.Collections.Generic.Dictionary<string, int> retirement =
            new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>
        /// With legalRelease holding a single key "credits" set to 40, Legal("credits") returns 40
        /// and Legal("Credits") returns null, because the dictionary uses the default
        /// case-sensitive string comparer.
        /// </summary>
        public int? Legal(string field) =>
            legalRelease.TryGetValue(field, out var value) ? value : (int?)null;

        public int? Escape(string field) =>
            escape.TryGetValue(field, out var value) ? value : (int?)null;

        public int? Retirement(string field) =>
            retirement.TryGetValue(field, out var value) ? value : (int?)null;
    }

    public sealed class BarsLiveGoalsAndFamily
    {
        public BarsLiveGoalAction[] goalActions = Array.Empty<BarsLiveGoalAction>();
        public BarsLiveFamilyAction[] familyActions = Array.Empty<BarsLiveFamilyAction>();
        public BarsLiveFamilyContact[] familyContacts = Array.Empty<BarsLiveFamilyContact>();
        public int familySupportCredits;
        public BarsLiveGoalRequirements requirements = new BarsLiveGoalRequirements();
    }
}
