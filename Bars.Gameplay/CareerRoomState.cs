/*
 * Keeps the room layer of a career: a catalog header tying room rules to the gameplay, reaction
 * and geometry catalogs, the saved per-prisoner room state, and the view shapes handed to the
 * surface. Validate throws ArgumentException unless each digest and version matches its catalog,
 * so room tables read against a different gameplay, reaction or geometry catalog are refused.
 * CareerRoomState is the serializable part, and its Copy clones the nested simulation and incident
 * log so that changes to a copy leave the original alone.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// Fine-grained room order: persistent authored room layers.
    /// Digests pin the tables so they may not silently change.
    /// </summary>
    [Serializable]
    public sealed class RoomAuthorityCatalog
    {
        public int schemaVersion;
        public string sourceVersion;
        public string contentDigest;
        public string gameplayDigest;
        public string reactionDigest;
        public string geometryDigest;
        public SourceDigest[] sources;

        public void Validate(GameplayCatalog c, RoomReactionCatalog reactions,
            RoomGeometryCatalog geometry)
        {
            // Rejects unless schemaVersion is 1, contentDigest has 64 characters, and the source
            // version and the three cross digests equal those of the catalogs passed in. It also
            // needs exactly 10 sources, each with a non-blank path, a 64-character sha256 and no
            // repeated path. A null sources array makes the ?. length test yield null, which is
            // not 10, so the check fails there and the later Any never runs on null.
            if (schemaVersion != 1 || sourceVersion != c.sourceVersion ||
                contentDigest?.Length != 64 || gameplayDigest != c.contentDigest ||
                reactionDigest != reactions.contentDigest ||
                geometryDigest != geometry.contentDigest ||
                sources?.Length != 10 ||
                sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) ||
                    s.sha256?.Length != 64) ||
                sources.Select(s => s.path).Distinct().Count() != sources.Length)
                throw new ArgumentException(
                    "Unsupported or unbound room authority catalog");
        }
    }

    [Serializable]
    public sealed class CareerRoomState
    {
        public RoomSimulationState simulation = new RoomSimulationState();
        public RoomIncidentLogEntry[] incidents = Array.Empty<RoomIncidentLogEntry>();
        public string equippedItemId = "";
        public string lastEnforcementNotice = "";
        public string authorityDigest;
        public string geometryDigest;
        public long startedAtRevision;
        public int investigationCases;

        /// <summary>
        /// Builds a new object: simulation and each incident go through their own Copy, while the
        /// strings and numbers are assigned across.
        /// </summary>
        public CareerRoomState Copy() => new CareerRoomState
        {
            authorityDigest = authorityDigest,
            geometryDigest = geometryDigest,
            startedAtRevision = startedAtRevision,
            simulation = simulation.Copy(),
            incidents = incidents.Select(i => i.Copy()).ToArray(),
            equippedItemId = equippedItemId,
            lastEnforcementNotice = lastEnforcementNotice,
            investigationCases = investigationCases
        };
    }

    public sealed class CareerRoomIncidentView
    {
        public string id;
        public string type;
        public string headline;
        public string summary;
        public string severity;
        public string response;
        public bool answered;
        public bool targetedAtYou;
        public long deadline;
    }

    public sealed class CareerRoomLogView
    {
        public string locationId;
        public string label;
        public string detail;
        public string staffOutcome;
        public int day;
        public int momentIndex;
    }

    public sealed class CareerRoomView
    {
        public RoomPoint position;
        public string geometryDigest;
        public string equippedItemId;
        public string lastEnforcementNotice;
        public int tension;
        public int investigationCases;
        /// <summary>
        /// Holds a single incident rather than an array; history carries the resolved ones.
        /// </summary>
        public CareerRoomIncidentView incident;
        /// <summary>
        /// Last resolved incidents with the outcome the institution read
        /// on its side.
        /// </summary>
        public CareerRoomLogView[] history;
        /// <summary>
        /// Residents placed in the room where the prisoner is standing.
        /// </summary>
        public RoomResidentPosition[] residents;
    }
}
