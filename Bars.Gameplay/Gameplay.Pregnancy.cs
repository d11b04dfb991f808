/*
 * Defines the serializable pregnancy data: a catalog of stages and nursery statuses, per-person
 * pregnancy state, and the shape of a pregnancy outcome. Validate accepts exactly one catalog
 * shape and throws on anything else.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable] public sealed class PregnancyStageDefinition { public string id; public string label; public int fromDay; }
    [Serializable] public sealed class NurseryStatusDefinition { public string id; public string label; }
    [Serializable] public sealed class PregnancyCatalog
    {
        public int schemaVersion; public int termDays; public int nurseryReleaseWindowDays; public int visitIntervalDays; public int missedVisitsHeldAgainst; public string sourceVersion; public string contentDigest; public SourceDigest[] sources;
        public PregnancyStageDefinition[] stages; public NurseryStatusDefinition[] nurseryStatuses;
        public void Validate(GameplayCatalog game)
        {
            // Requires term 270, release window 1080, visit interval 21 and 2 missed visits.
            // Stages must be FIRST, SECOND, THIRD and DELIVERED starting on days 0, 90, 180 and
            // 270, and the five statuses must come in this order. Every label must be non-blank,
            // and there must be one source with a 64-character hash.
            if (schemaVersion != 1 || sourceVersion != game.sourceVersion || contentDigest?.Length != 64 || sources?.Length != 1 || sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64) || termDays != 270 || nurseryReleaseWindowDays != 1080 || visitIntervalDays != 21 || missedVisitsHeldAgainst != 2 || stages?.Length != 4 || !stages.Select(s=>s?.id).SequenceEqual(new[]{"FIRST","SECOND","THIRD","DELIVERED"}) || !stages.Select(s=>s.fromDay).SequenceEqual(new[]{0,90,180,270}) || stages.Any(s=>string.IsNullOrWhiteSpace(s.label)) || nurseryStatuses?.Length != 5 || !nurseryStatuses.Select(n=>n?.id).SequenceEqual(new[]{"NOT_ASSESSED","ELIGIBLE","INELIGIBLE","ACCEPTED","SEPARATED"}) || nurseryStatuses.Any(n=>string.IsNullOrWhiteSpace(n.label))) throw new ArgumentException("Unsupported pregnancy catalog");
        }
    }
    [Serializable] public sealed class PregnancyState
    {
        public bool active; public bool delivered; public int startDay; public int dueDay; public int prenatalVisits; public int missedVisits; public string nursery = "NOT_ASSESSED"; public string childName = "";
        /// <summary>
        /// A memberwise copy is independent here because every field is a value type or an
        /// immutable string.
        /// </summary>
        public PregnancyState Copy() => (PregnancyState)MemberwiseClone();
    }
    /// <summary>
    /// changes and restrictions default to empty arrays rather than null.
    /// </summary>
    [Serializable] public sealed class PregnancyOutcome { public bool applied; public PregnancyState pregnancy; public string headline; public string notice; public int healthDelta; public int staminaDelta; public FavourChange[] changes = Array.Empty<FavourChange>(); public string[] restrictions = Array.Empty<string>(); }
}
