using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// The thresholds each lifetime ending needs, the actions and what they cost, and one row for
    /// every room of the gameplay catalog.
    /// </summary>
    [Serializable]
    public sealed class LongHorizonCatalog
    {
        public int schemaVersion;
        public string sourceVersion, contentDigest;
        public SourceDigest[] sources;
        public int excavationComplete;
        public int escapeReadinessRequired, escapeOpportunityRequired, escapeSecrecyRequired;
        public int legalKnowledgeRequired, casePreparationRequired, conductRequired, outsideSupportRequired, filingsRequired;
        public int serviceCreditsRequired, pensionStandingRequired, financialReserveRequired, cleanRecordRequired;
        public LongHorizonActionDefinition[] actions;
        public LongHorizonRoom[] rooms;

        /// <summary>Null for an id the catalog does not hold.</summary>
        public LongHorizonActionDefinition Action(string id) => actions.FirstOrDefault(a => a.id == id);
        public LongHorizonRoom Room(string id) => rooms.FirstOrDefault(r => r.id == id);

        /// <summary>
        /// The view asks for every room the player can stand in and every action the rules name,
        /// so each must have exactly one row here; the meter thresholds lie within the meters'
        /// 0..100.
        /// </summary>
        public void Validate(GameplayCatalog game)
        {
            bool Meter(int v) => v >= 1 && v <= 100;
            var named = LongHorizonRules.InmateActions.Concat(LongHorizonRules.OfficerActions).ToArray();
            if (schemaVersion != 1 || sourceVersion != game.sourceVersion || contentDigest?.Length != 64
                || sources == null || sources.Length == 0
                || sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64)
                || excavationComplete < 1
                || !new[] { escapeReadinessRequired, escapeOpportunityRequired, escapeSecrecyRequired, legalKnowledgeRequired,
                    casePreparationRequired, conductRequired, outsideSupportRequired, pensionStandingRequired,
                    cleanRecordRequired }.All(Meter)
                || filingsRequired < 1 || serviceCreditsRequired < 0 || financialReserveRequired < 0
                || actions == null || actions.Any(a => a == null || string.IsNullOrWhiteSpace(a.label)
                    || string.IsNullOrWhiteSpace(a.risk) || a.staminaCost < 0)
                || !actions.Select(a => a.id).OrderBy(id => id, StringComparer.Ordinal)
                    .SequenceEqual(named.OrderBy(id => id, StringComparer.Ordinal))
                || rooms == null || rooms.Any(r => r == null)
                || !rooms.Select(r => r.id).OrderBy(id => id, StringComparer.Ordinal)
                    .SequenceEqual(game.rooms.Select(r => r.id).OrderBy(id => id, StringComparer.Ordinal)))
                throw new ArgumentException("Unsupported or unbound lifetime catalog");
        }
    }
}
