/*
 * Describes kinship data: a catalog of ordered kin roles and acts with fixed tuning numbers, the
 * player's kin state, and the records that results and candidates are returned in. Validate checks
 * the catalog against the game catalog's source version and exact expected values, throwing
 * ArgumentException on any mismatch. KinshipState is changed by copying: its Copy duplicates each
 * member and the open request, so edits to a copy leave the original alone. Warmth and Protection
 * are worked out from the members on every read rather than stored.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>A kin role, in a small fixed set.</summary>
    [Serializable]
    public sealed class KinRoleDefinition
    {
        public string id,
            label;

        /// <summary>Position in the role order, counted from 0.</summary>
        public int seniority;
    }

    [Serializable]
    public sealed class KinActDefinition
    {
        public string id,
            label;
    }

    [Serializable]
    public sealed class KinshipCatalog
    {
        public int schemaVersion;
        public int maxMembers,
            daysBeforeAnyoneReadsYou,
            daysBetweenTakingSomebodyIn,
            affinityToBeTakenIn,
            trustToBeTakenIn,
            tensionThatRulesItOut,
            warningHeatRelief,
            steppingInHeat,
            steppingInHeatRelief;

        /// <summary>Point of reproducibility.</summary>
        public string sourceVersion;
        public string contentDigest;
        public SourceDigest[] sources;
        public KinRoleDefinition[] roles;
        public KinActDefinition[] acts;

        /// <summary>
        /// Linear search by exact id. It returns null when no role matches and needs roles to be
        /// non-null.
        /// </summary>
        public KinRoleDefinition Role(string id)
        {
            foreach (var r in roles)
                if (r.id == id)
                    return r;
            return null;
        }

        public void Validate(GameplayCatalog game)
        {
            // Order matters: roles must appear in exactly this sequence, and each role's seniority
            // must equal its index, so DAUGHTER is 0 and GRANDMOTHER is 4.
            string[] roleKeys = new[] { "DAUGHTER", "SISTER", "AUNT", "MOTHER", "GRANDMOTHER" };
            string[] actKeys = new[]
            {
                "STEPPED_IN",
                "TOOK_THE_WRITE_UP",
                "FED_YOU",
                "WARNED_YOU",
                "GOT_HURT",
                "ASKED_YOU",
            };
            // The && chain short-circuits, so the null and length checks on sources, roles and
            // acts run before any element is dereferenced. The role id sequence check also rules
            // out null entries before seniority and label are read.
            bool shaped =
                schemaVersion == 1
                && sourceVersion == game.sourceVersion
                && contentDigest?.Length == 64
                && sources?.Length == 1
                && !Array.Exists(
                    sources,
                    s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64
                )
                && maxMembers == 6
                && daysBeforeAnyoneReadsYou == 12
                && daysBetweenTakingSomebodyIn == 21
                && affinityToBeTakenIn == 3
                && trustToBeTakenIn == 3
                && tensionThatRulesItOut == 5
                && warningHeatRelief == 4
                && steppingInHeat == 25
                && steppingInHeatRelief == 7
                && roles?.Length == roleKeys.Length
                && roles.Select(r => r?.id)
                    .SequenceEqual(roleKeys)
                && !roles.Select((r, i) => r.seniority != i || string.IsNullOrWhiteSpace(r.label)).Any(bad => bad)
                && acts?.Length == actKeys.Length
                && acts.Select(a => a?.id)
                    .SequenceEqual(actKeys)
                && !Array.Exists(acts, a => string.IsNullOrWhiteSpace(a.label));
            if (!shaped)
                throw new ArgumentException("Unsupported kinship catalog");
        }
    }

    [Serializable]
    public sealed class KinMember
    {
        public string residentId,
            name,
            role;
        public int closeness = 50;
        public int joinedDay = 1;

        /// <summary>
        /// A shallow clone is a full copy here because every field is a string or an int.
        /// </summary>
        public KinMember Copy() => (KinMember)MemberwiseClone();
    }

    /// <summary>Something a member of the kin asked of the player.</summary>
    [Serializable]
    public sealed class KinRequest
    {
        public string id = "";
        public string fromResidentId = "";
        public string fromName = "";
        public string detail = "";
        public int askedDay;
        public int credits;

        public KinRequest Copy() => (KinRequest)MemberwiseClone();
    }

    [Serializable]
    public sealed class KinshipState
    {
        public KinMember[] members = Array.Empty<KinMember>();

        /// <summary>The player's role among their kin, a daughter by default.</summary>
        public string playerRole = "DAUGHTER";

        public bool hasRequest;
        /// <summary>
        /// Starts as an empty request rather than null, which KinshipState.Copy relies on when it
        /// calls openRequest.Copy().
        /// </summary>
        public KinRequest openRequest = new KinRequest();

        /// <summary>Day of the last kin act.</summary>
        public int lastActDay;

        public int interventions,
            refusals,
            kept;

        /// <summary>
        /// True as soon as there is at least one member. While it is false, Warmth is 0 and so is
        /// Protection.
        /// </summary>
        public bool Active => members.Length > 0;

        /// <summary>
        /// Integer mean of closeness, truncated: closeness 50 and 51 give 101 / 2 = 50. No members
        /// gives 0 rather than dividing by zero.
        /// </summary>
        public int Warmth => members.Length == 0 ? 0 : members.Sum((m) => m.closeness) / members.Length;

        /// <summary>What the kin's standing up for somebody is worth: warmth scaled by headcount, clamped to a
        /// percentage.</summary>
        public int Protection => FavourRules.Clamp(Warmth * members.Length / 3, 0, 100);

        /// <summary>
        /// Every field is listed by hand, so a field added to this class stays at its default in
        /// copies unless it is added here too.
        /// </summary>
        public KinshipState Copy() =>
            new KinshipState
            {
                members = members.Select((m) => m.Copy()).ToArray(),
                playerRole = playerRole,
                hasRequest = hasRequest,
                openRequest = openRequest.Copy(),
                interventions = interventions,
                refusals = refusals,
                kept = kept,
                lastActDay = lastActDay,
            };
    }

    [Serializable]
    public sealed class KinOutcome
    {
        public bool present,
            applied;
        public KinshipState kinship;
        public string headline,
            notice;
        public int creditsDelta;
        public int healthDelta,
            staminaDelta,
            heatDelta;

        public bool absorbed;

        /// <summary>Favour changes, matched by id to the residents concerned.</summary>
        public FavourChange[] changes = Array.Empty<FavourChange>();
        public string act = "";
    }

    /// <summary>Somebody who could be taken into the kin.</summary>
    [Serializable]
    public sealed class KinCandidate
    {
        public string residentId,
            displayName;
        public int warmth,
            daysIn;
    }
}
