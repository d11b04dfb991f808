using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>The orders a crew hands its members, how long they run, and the debrief stages.</summary>
    [Serializable]
    public sealed class CrewDisciplineCatalog
    {
        public int schemaVersion;
        public string sourceVersion, contentDigest;
        public SourceDigest[] sources;
        public int orderTermDays, duesCredits;
        public CrewOrderKindInfo[] kinds;
        public CrewLabelInfo[] debriefStages;

        /// <summary>Null for an id the catalog does not hold.</summary>
        public CrewOrderKindInfo Kind(string id) => kinds.FirstOrDefault(k => k.id == id);

        public string DebriefLabel(string stage) => debriefStages.First(d => d.id == stage).label;

        /// <summary>
        /// Dues must be one of the kinds, as the save's order check names it, and the debrief
        /// stages are exactly the four a standing can be in, in order.
        /// </summary>
        public void Validate()
        {
            if (schemaVersion != 1 || contentDigest?.Length != 64
                || sources == null || sources.Length == 0
                || sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64)
                || orderTermDays < 1 || duesCredits < 1
                || kinds == null || kinds.Length == 0 || kinds.Any(k => k == null || string.IsNullOrWhiteSpace(k.id)
                    || string.IsNullOrWhiteSpace(k.label) || !new[] { "LIGHT", "MEDIUM", "HEAVY" }.Contains(k.infractionIfRefused))
                || kinds.Select(k => k.id).Distinct().Count() != kinds.Length || Kind("DUES") == null
                || debriefStages == null || debriefStages.Any(d => d == null || string.IsNullOrWhiteSpace(d.label))
                || !debriefStages.Select(d => d.id).SequenceEqual(new[] { "NONE", "APPROACHED", "COMPLETE", "ABANDONED" }))
                throw new ArgumentException("Unsupported crew discipline catalog");
        }
    }
}
