/*
 * Defines the serializable records for character development. These are a catalog of actions,
 * skills, books, courses and family contacts, a per-character state, the request and host context
 * for one action, and the receipt, result and availability reports that come back.
 * DevelopmentCatalog.Validate checks a loaded catalog against fixed counts and cross-references
 * before its lookups are used. DevelopmentState and DevelopmentReceipt copy themselves into new
 * arrays holding new element objects, so a copy can be edited without touching the original's
 * lists.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// Validate requires both id and wireName to be unique across the ten actions and requires a
    /// non-blank label.
    /// </summary>
    [Serializable] public sealed class DevelopmentAction
    {
        public string id, wireName, label, roleExclusive;
    }

    /// <summary>
    /// cap is the highest value the skill may reach. Validate keeps it within 1 to 100.
    /// </summary>
    [Serializable] public sealed class DevelopmentSkill
    {
        public string id, wireName, label;
        public int cap;
    }

    /// <summary>
    /// primarySkill must name a catalog skill for Validate to pass.
    /// </summary>
    [Serializable] public sealed class DevelopmentBook
    {
        public string id, title, primarySkill;
    }

    /// <summary>
    /// requiredSteps must be at least 1, and primarySkill must name a catalog skill.
    /// </summary>
    [Serializable] public sealed class DevelopmentCourse
    {
        public string id, title, primarySkill;
        public int requiredSteps;
    }

    [Serializable] public sealed class DevelopmentContact
    {
        public string id, label;
    }

    /// <summary>
    /// Serves as one entry of an id-to-value map that is held as an array.
    /// </summary>
    [Serializable] public sealed class DevelopmentValue
    {
        public string id;
        public int value;
    }

    /// <summary>
    /// Same shape with a long value, used for moments such as the end of a cooldown.
    /// </summary>
    [Serializable] public sealed class DevelopmentMoment
    {
        public string id;
        public long value;
    }

    [Serializable] public sealed class DevelopmentCatalog
    {
        public int schemaVersion;
        public string sourceVersion;
        /// <summary>
        /// Validate requires exactly 64 characters.
        /// </summary>
        public string contentDigest;
        public SourceDigest[] sources;
        public DevelopmentAction[] actions;
        public DevelopmentSkill[] skills;
        public DevelopmentBook[] books;
        public DevelopmentCourse[] courses;
        public DevelopmentContact[] familyContacts;
        /// <summary>
        /// Action and Skill use Single, so an unknown or repeated id throws. Book and Course return
        /// null for an unknown id instead.
        /// </summary>
        public DevelopmentAction Action(string id) => actions.Single(a => a.id == id);
        public DevelopmentSkill Skill(string id) => skills.Single(s => s.id == id);
        public DevelopmentBook Book(string id) => books.FirstOrDefault(b => b.id == id);
        public DevelopmentCourse Course(string id) => courses.FirstOrDefault(c => c.id == id);
        /// <summary>
        /// Throws on the first broken rule. It requires schema 1 and a source version, plus four
        /// sources with distinct non-blank paths and 64-character hashes. It requires exactly 10
        /// actions, 7 skills, 4 books, 4 courses and 3 family contacts, unique ids in each list and
        /// unique action wire names. It also requires skill caps of 1 to 100, and every book and
        /// course must point at an existing skill.
        /// </summary>
        public void Validate()
        {
            if (schemaVersion != 1 || string.IsNullOrEmpty(sourceVersion) ||
                contentDigest?.Length != 64 || sources?.Length != 4 ||
                sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64) ||
                sources.Select(s => s.path).Distinct().Count() != 4 ||
                actions?.Length != 10 || skills?.Length != 7 || books?.Length != 4 ||
                courses?.Length != 4 || familyContacts?.Length != 3 ||
                actions.Any(a => a == null || string.IsNullOrWhiteSpace(a.id) ||
                    string.IsNullOrWhiteSpace(a.wireName) || string.IsNullOrWhiteSpace(a.label)) ||
                skills.Any(s => s == null || s.cap < 1 || s.cap > 100 || string.IsNullOrWhiteSpace(s.label)) ||
                actions.Select(a => a.id).Distinct().Count() != 10 ||
                actions.Select(a => a.wireName).Distinct().Count() != 10 ||
                skills.Select(s => s.id).Distinct().Count() != 7 ||
                books.Select(b => b.id).Distinct().Count() != 4 ||
                courses.Select(c => c.id).Distinct().Count() != 4 ||
                familyContacts.Select(f => f.id).Distinct().Count() != 3 ||
                books.Any(b => !skills.Any(s => s.id == b.primarySkill)) ||
                courses.Any(c => c.requiredSteps < 1 || !skills.Any(s => s.id == c.primarySkill)))
                throw new ArgumentException("Unsupported development catalog");
        }
    }

    [Serializable] public sealed class DevelopmentState
    {
        /// <summary>
        /// Defaults to 2, the version Normalize writes on every pass.
        /// </summary>
        public int schemaVersion = 2;
        /// <summary>
        /// Rises by one for each applied change, and requests must quote it as expectedRevision.
        /// </summary>
        public long revision;
        public DevelopmentValue[] skills = Array.Empty<DevelopmentValue>();
        public DevelopmentValue[] bookReadCounts = Array.Empty<DevelopmentValue>();
        public DevelopmentValue[] courseProgress = Array.Empty<DevelopmentValue>();
        public DevelopmentValue[] familyRelationships = Array.Empty<DevelopmentValue>();
        /// <summary>
        /// The checkout rules hold this to at most three entries.
        /// </summary>
        public string[] checkedOutBookIds = Array.Empty<string>();
        public string[] completedCourseIds = Array.Empty<string>();
        /// <summary>
        /// For each action, the moment from which that action may run again. An action with no
        /// entry reads as 0, so it has no cooldown.
        /// </summary>
        public DevelopmentMoment[] cooldownUntilMoment = Array.Empty<DevelopmentMoment>();
        /// <summary>
        /// -1 means family support has never arrived.
        /// </summary>
        public long lastFamilySupportMoment = -1;
        /// <summary>
        /// Recent applied receipts, oldest first, used to answer a repeated action id.
        /// </summary>
        public DevelopmentReceipt[] receipts = Array.Empty<DevelopmentReceipt>();
        /// <summary>
        /// Builds new arrays and new element objects for every list, so edits to the copy's entries
        /// leave this state alone. Strings are shared because they are immutable.
        /// </summary>
        public DevelopmentState Copy() => new DevelopmentState
        {
            schemaVersion = schemaVersion, revision = revision,
            skills = CopyValues(skills), bookReadCounts = CopyValues(bookReadCounts),
            courseProgress = CopyValues(courseProgress), familyRelationships = CopyValues(familyRelationships),
            checkedOutBookIds = (string[])checkedOutBookIds.Clone(), completedCourseIds = (string[])completedCourseIds.Clone(),
            cooldownUntilMoment = cooldownUntilMoment.Select(v => new DevelopmentMoment { id = v.id, value = v.value }).ToArray(),
            lastFamilySupportMoment = lastFamilySupportMoment, receipts = receipts.Select(r => r.Copy()).ToArray(),
        };
        public static DevelopmentValue[] CopyValues(DevelopmentValue[] values) =>
            values.Select(v => new DevelopmentValue { id = v.id, value = v.value }).ToArray();
    }

    /// <summary>
    /// actionId is a caller-chosen key that lets a retried request replay its first receipt. action
    /// names the catalog action, and expectedRevision must equal the state's current revision.
    /// </summary>
    [Serializable] public sealed class DevelopmentRequest
    {
        public string actionId, action;
        public long expectedRevision;
        public string subjectId = "";
    }

    /// <summary>
    /// Holds host-supplied facts about where and when an action happens. role defaults to "Inmate",
    /// and the rules accept only Inmate or Officer in any letter case.
    /// </summary>
    [Serializable] public sealed class DevelopmentContext
    {
        public string authoritySeed, participantId, institutionId, roomId, roomName, locationKind,
            role = "Inmate";
        public long moment;
        public int stamina, spendableCredits;
    }

    [Serializable] public sealed class DevelopmentReceipt
    {
        public string actionId, action, subjectId, status, headline, narrative;
        public long revisionAfter, moment;
        public DevelopmentValue[] skillDeltas = Array.Empty<DevelopmentValue>();
        public int staminaDelta, creditCost, supportCredits, relationshipDelta,
            courseStepAfter, courseStepsRequired;
        /// <summary>
        /// Example: a call that costs 2 and brings 3 support credits gives +1.
        /// </summary>
        public int CreditDelta => supportCredits - creditCost;
        public DevelopmentReceipt Copy() => new DevelopmentReceipt
        {
            actionId = actionId, action = action, subjectId = subjectId, status = status,
            headline = headline, narrative = narrative, revisionAfter = revisionAfter, moment = moment,
            skillDeltas = DevelopmentState.CopyValues(skillDeltas), staminaDelta = staminaDelta,
            creditCost = creditCost, supportCredits = supportCredits, relationshipDelta = relationshipDelta,
            courseStepAfter = courseStepAfter, courseStepsRequired = courseStepsRequired,
        };
    }

    [Serializable] public sealed class DevelopmentResult
    {
        public DevelopmentState state;
        public string status;
        public DevelopmentReceipt receipt;
        public bool duplicate;
        /// <summary>
        /// True only for the "APPLIED" status. A replayed duplicate has status "DUPLICATE" and
        /// reads false here.
        /// </summary>
        public bool Applied => status == "APPLIED";
    }

    [Serializable] public sealed class DevelopmentAvailability
    {
        public string action, reason;
        public bool available;
        public int staminaCost, creditCost;
        public long cooldownRemaining;
        /// <summary>
        /// Ids the action could target right now. The list is empty for actions without a subject.
        /// </summary>
        public string[] subjectIds;
    }

    [Serializable] public sealed class CombatDevelopmentModifier
    {
        public int conditioningBonus, techniqueBonus;
        /// <summary>
        /// Combat keeps conditioning at most 3 and technique at most 4, so Total is at most 7.
        /// </summary>
        public int Total => conditioningBonus + techniqueBonus;
    }
}
