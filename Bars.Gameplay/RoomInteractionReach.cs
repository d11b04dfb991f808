/*
 * Defines the serializable data for a 2D room simulation: points, resident positions and statuses,
 * reaction records, simulation events and the per-room state that holds them, plus the request and
 * outcome of a walk within a room and the activity context around it. The Copy methods build deep
 * copies, so a copied state shares no point, entry or array with its source. ForRoom returns such
 * a copy only when the location matches and otherwise starts a blank state. RoomInteractionReach
 * holds the one distance threshold that decides whether a player is close enough to a target.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class RoomPoint
    {
        public float x;
        public float y;

        public RoomPoint() { }
        public RoomPoint(float x, float y) { this.x = x; this.y = y; }
        public RoomPoint Copy() => new RoomPoint(x, y);
    }

    [Serializable]
    public sealed class RoomResidentPosition
    {
        public string residentId;
        public RoomPoint point;
        /// <summary>
        /// The point is copied as well, so moving the copy's point leaves the original untouched; a
        /// null point makes this throw.
        /// </summary>
        public RoomResidentPosition Copy()
            => new RoomResidentPosition { residentId = residentId, point = point.Copy() };
    }

    [Serializable]
    public sealed class RoomParticipantStatus
    {
        public string residentId;
        public string status;
        /// <summary>
        /// All fields are strings, which are immutable, so a memberwise clone is already
        /// independent of the source.
        /// </summary>
        public RoomParticipantStatus Copy() => (RoomParticipantStatus)MemberwiseClone();
    }

    [Serializable]
    public sealed class RoomReactionRecord
    {
        public string residentId;
        public string reactionId;
        public string label;
        public string summary;
        public bool hasResponse;
        public bool success;
        public bool automatic;
        public RoomReactionRecord Copy() => (RoomReactionRecord)MemberwiseClone();
    }

    [Serializable]
    public sealed class RoomSimulationEvent
    {
        public string id;
        public string type;
        public string severity;
        public string summary;
        public string targetSummary;
        /// <summary>
        /// Defaults to empty rather than null so the event starts with a non-null outcome.
        /// </summary>
        public string staffOutcome = "";
        public int roomRevision;
        public int roomTensionBefore;
        public int roomTensionDelta;
        public int roomTensionAfter;
        public int momentIndex;
        public int day = 1;
        public bool playerAffected;
        public bool playerVitalsChanged;
        public bool targetedAtYou;
        public long occurredAtMillis;
        public string[] reasons = Array.Empty<string>();
        public RoomParticipantStatus[] participantStatuses = Array.Empty<RoomParticipantStatus>();
        public RoomReactionRecord[] reactions = Array.Empty<RoomReactionRecord>();

        public RoomSimulationEvent Copy()
        {
            // MemberwiseClone copies the scalar and string fields, but the three arrays would
            // still be shared, so each one is replaced below.
            var result = (RoomSimulationEvent)MemberwiseClone();
            // A shallow array clone is enough here because the elements are immutable strings; a
            // null array makes this throw.
            result.reasons = (string[])reasons.Clone();
            result.participantStatuses = participantStatuses
                .Select(r => r.Copy()).ToArray();
            result.reactions = reactions
                .Select(r => r.Copy()).ToArray();
            return result;
        }
    }

    [Serializable]
    public sealed class RoomSimulationState
    {
        public string locationId = "";
        public int revision;
        public int tension;
        public RoomPoint playerPosition = new RoomPoint();
        /// <summary>
        /// Without this flag, playerPosition cannot tell a real position of (0,0) apart from one
        /// that was never set, since the point is created at (0,0) by default.
        /// </summary>
        public bool hasPlayerPosition;
        public RoomResidentPosition[] residentPositions = Array.Empty<RoomResidentPosition>();
        public RoomParticipantStatus[] residentStatuses = Array.Empty<RoomParticipantStatus>();
        public RoomSimulationEvent[] recentEvents = Array.Empty<RoomSimulationEvent>();

        public RoomSimulationState Copy()
            => new RoomSimulationState
            {
                locationId = locationId,
                revision = revision,
                tension = tension,
                hasPlayerPosition = hasPlayerPosition,
                playerPosition = playerPosition.Copy(),
                residentPositions = residentPositions
                    .Select(r => r.Copy()).ToArray(),
                residentStatuses = residentStatuses
                    .Select(r => r.Copy()).ToArray(),
                recentEvents = recentEvents
                    .Select(r => r.Copy()).ToArray()
            };

        /// <summary>
        /// Matching uses ordinal string equality: a state for "cellA" asked for "cellA" is
        /// deep-copied, while asking for "yard" gives an empty state with revision 0, tension 0 and
        /// no positions, statuses or events.
        /// </summary>
        public RoomSimulationState ForRoom(string roomId)
            => locationId == roomId
                ? Copy() : new RoomSimulationState { locationId = roomId };
    }

    public sealed class RoomActivityContext
    {
        public bool blocked;
        public bool officerPresent;
        public bool observed;
        public int momentIndex;
        public int crowdTrouble;
        public int day = 1;
        public long nowMillis;
        public ResidentRelationship[] relationships = Array.Empty<ResidentRelationship>();
        public NpcLifecycleState lifecycle = new NpcLifecycleState();
        /// <summary>
        /// The ordinal comparer makes id lookups case-sensitive with no culture rules.
        /// </summary>
        public System.Collections.Generic.HashSet<string> connectedIds =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
    }

    public sealed class RoomWalkRequest
    {
        public string locationId;
        public string role;
        public string targetResidentId;
        public int sequence;
        public int recoveryTurns;
        public int segregationTurns;
        public RoomPoint destination;
        /// <summary>
        /// room and activity start non-null, while stats, progress, vitals and population stay null
        /// until a caller sets them.
        /// </summary>
        public RoomSimulationState room = new RoomSimulationState();
        public CareerMeters stats;
        public ShiftProgress progress;
        public CareerVitals vitals;
        public OfflinePopulationResident[] population;
        public RoomActivityContext activity = new RoomActivityContext();
    }

    [Serializable]
    public sealed class RoomWalkOutcome
    {
        public string locationId;
        public string notice;
        public int sequence;
        public RoomSimulationState room;
        public CareerMeters stats;
        public ShiftProgress progress;
        public CareerVitals vitals;
    }

    /// <summary>One rule for "close enough to use" in 2D rooms.</summary>
    public static class RoomInteractionReach
    {
        public const float MaxDistance = 0.17f;
        /// <summary>
        /// A null point on either side gives false before any distance is computed, and a distance
        /// of exactly MaxDistance still counts as within reach.
        /// </summary>
        public static bool Within(RoomPoint player, RoomPoint target)
            => player != null && target != null
               && RoomFloat.Distance(player, target) <= MaxDistance;
    }
}
