using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// Live institutional population, knowledge, and lifecycle
    /// simulation. Lives next to the ledger because the ledger's rule
    /// bag may not name new state classes.
    /// </summary>
    [Serializable]
    public sealed class CareerPopulationState
    {
        public NpcLifecycleState lifecycle = new NpcLifecycleState();
        public ResidentKnowledgeRecord[] knowledge = Array.Empty<ResidentKnowledgeRecord>();
        /// <summary>
        /// Carried over with the rest on Copy, so a duplicate keeps the same seasonal month.
        /// </summary>
        public int seasonalMonth;
        public string populationDigest;
        public string personaDigest;
        public string knowledgeDigest;
        public string lifecycleDigest;
        public long startedAtRevision;

        public CareerPopulationState Copy() => new CareerPopulationState
        {
            populationDigest = populationDigest,
            personaDigest = personaDigest,
            knowledgeDigest = knowledgeDigest,
            lifecycleDigest = lifecycleDigest,
            startedAtRevision = startedAtRevision,
            seasonalMonth = seasonalMonth,
            lifecycle = lifecycle.Copy(),
            knowledge = knowledge.Select(k => k.Copy()).ToArray()
        };
    }

    public sealed class ResidentMemoryView
    {
        public string id;
        public string label;
        public string lastSeenLocationId;
        public int knowledgeLevel;
        public int lastSeenDay;
    }

    public sealed class CareerPopulationView
    {
        public KnownResidentView[] nearby;
        public ResidentMemoryView[] remembered;
        /// <summary>Total body count, and how many of them share this
        /// prisoner's post.</summary>
        public int totalPopulation;
        public int residentsHere;
        /// <summary>Names this prisoner knows.</summary>
        public int knownResidents;
        /// <summary>The simulation has not started yet, so the snapshot
        /// comes back empty.</summary>
        public bool awaitingInitialization;
    }
}
