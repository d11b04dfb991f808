/*
 * Serializable data classes for side hustles. SideHustleState holds progress: skills, products,
 * projects, counters and a log. HustleContext is a snapshot of the player's situation, and
 * HustleOutcome carries many of the same fields, plus headline, change lists and a detected flag.
 * HustleAvailability reports whether a hustle can run, with one HustleInputStatus per input. The
 * Copy methods on state and context rebuild arrays so that edits to a copy's arrays do not reach
 * the source.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class SideHustleState
    {
        public DevelopmentValue[] skills = Array.Empty<DevelopmentValue>();
        public DevelopmentValue[] products = Array.Empty<DevelopmentValue>();
        public HustleProject[] projects = Array.Empty<HustleProject>();
        public int earnings;
        public int jobsCompleted;
        public int detections;
        public string[] log = Array.Empty<string>();

        /// <summary>
        /// Sums the value of every entry rather than counting entries: entries valued 3 and 2 give
        /// 5, and an empty array gives 0.
        /// </summary>
        public int ProductCount => products.Sum(p => p.value);

        /// <summary>
        /// Builds new DevelopmentValue objects for skills and products, so changing a value in the
        /// copy leaves the original unchanged. Projects go through HustleProject.Copy. Cloning the
        /// log array is enough because strings cannot be changed.
        /// </summary>
        public SideHustleState Copy() => new SideHustleState
        {
            skills = skills.Select(v => new DevelopmentValue
            { id = v.id, value = v.value }).ToArray(),
            products = products.Select(v => new DevelopmentValue
            { id = v.id, value = v.value }).ToArray(),
            projects = projects.Select(p => p.Copy()).ToArray(),
            earnings = earnings,
            jobsCompleted = jobsCompleted,
            detections = detections,
            log = (string[])log.Clone(),
        };
    }

    [Serializable]
    public sealed class HustleResident
    {
        public string id;
        public string role;
        public int slot;
        /// <summary>
        /// Residents default to ai unless a serializer or caller sets the flag to false.
        /// </summary>
        public bool ai = true;
    }

    [Serializable]
    public sealed class HustleContext
    {
        public string worldSeed;
        public string assignmentId = "";
        public string locationId;
        public string role;
        public string notice;
        public string segregationReturnLocationId;
        public string condition;
        public string[] inventoryItemIds = Array.Empty<string>();
        public string[] restrictions = Array.Empty<string>();
        public string[] ownedItemIds = Array.Empty<string>();
        public DevelopmentValue[] lockerFood = Array.Empty<DevelopmentValue>();
        public HustleResident[] residentsHere = Array.Empty<HustleResident>();
        public int actionSequence;
        public int segregationTurns;
        public int recoveryTurns;
        public int respect;
        public int heat;
        public int integrity;
        public int xp;
        public int level;
        public int credits;
        public int decisions;
        public int health;
        public int stamina;
        public int discipline;
        public int literacy;
        public int tick;
        public long segregationReleaseAtMillis;
        public long nowMillis;
        public bool jacketWorn;
        public bool observed;
        public bool officerPresent;

        public HustleContext Copy()
        {
            // MemberwiseClone copies every scalar and string, but the array fields would still
            // point at the source's arrays, so each one is replaced below.
            var copy = (HustleContext)MemberwiseClone();
            copy.inventoryItemIds = (string[])inventoryItemIds.Clone();
            copy.restrictions = (string[])restrictions.Clone();
            copy.ownedItemIds = (string[])ownedItemIds.Clone();
            // Entries are rebuilt as well, because cloning only the array would share the
            // DevelopmentValue objects.
            copy.lockerFood = lockerFood.Select(v => new DevelopmentValue
            { id = v.id, value = v.value }).ToArray();
            // Only the array is new here; the HustleResident objects are shared, so editing a
            // resident through the copy also changes the original.
            copy.residentsHere = residentsHere.ToArray();
            return copy;
        }
    }

    [Serializable]
    public sealed class HustleChange
    {
        public string label;
        /// <summary>
        /// delta means something only when hasDelta is set, which separates a missing change from a
        /// real change of zero. hasDetail does the same for detail.
        /// </summary>
        public bool hasDelta;
        public int delta;
        public bool hasDetail;
        public string detail = "";
    }

    [Serializable]
    public sealed class HustleRelationshipChange
    {
        public string residentId;
        public int affinity;
        public int trust;
        public int tension;
        public int fear;
        public int respect;
        public int debt;
    }

    [Serializable]
    public sealed class HustleOutcome
    {
        public bool applied;
        public bool detected;
        public bool segregated;
        public SideHustleState state;
        public string locationId;
        public string worldNotice;
        public string segregationReturnLocationId;
        public string condition;
        public string[] inventoryItemIds;
        public string[] restrictions;
        /// <summary>
        /// ownedItemIds, changes and relationshipChanges start as empty arrays. The state,
        /// inventoryItemIds, restrictions and lockerFood fields have no initializer and stay null
        /// until assigned.
        /// </summary>
        public string[] ownedItemIds = Array.Empty<string>();
        public DevelopmentValue[] lockerFood;
        public HustleChange[] changes = Array.Empty<HustleChange>();
        public HustleRelationshipChange[] relationshipChanges
            = Array.Empty<HustleRelationshipChange>();
        public string headline;
        public string notice;
        public int actionSequence;
        public int segregationTurns;
        public int respect;
        public int heat;
        public int integrity;
        public int xp;
        public int credits;
        public int decisions;
        public int health;
        public int stamina;
        public int discipline;
        public long segregationReleaseAtMillis;
    }

    [Serializable]
    public sealed class HustleAvailability
    {
        public string hustleId;
        public bool available;
        public string reason;
        public string actionLabel;
        public bool hasProject;
        /// <summary>
        /// Starts empty, so code that reads it can loop over it without a null check when no inputs
        /// are recorded.
        /// </summary>
        public HustleInputStatus[] inputStatus = Array.Empty<HustleInputStatus>();
        public int productCount;
        public int skill;
    }

    [Serializable]
    public sealed class HustleInputStatus
    {
        public string label;
        public bool met;
    }
}
