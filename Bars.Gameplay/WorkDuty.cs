using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>One point the work record has been credited for.</summary>
    [Serializable]
    public sealed class DutyHistoryEntry
    {
        public string label;
        public int points;
        public int tick;
        public bool commendation;

        public DutyHistoryEntry Copy()
        {
            return (DutyHistoryEntry)MemberwiseClone();
        }
    }

    /// <summary>One job obligation.</summary>
    [Serializable]
    public sealed class DutyObligation
    {
        public string id;
        public string kind;
        public string label;
        public string detail;
        public string locationId;
        public string locationName;
        public int createdTick;
        public int dueTick;
        public string status = "OPEN";
        public string resolvedBy = "";

        public DutyObligation Copy()
        {
            return (DutyObligation)MemberwiseClone();
        }
    }

    /// <summary>One required stop in today's assigned hall.</summary>
    [Serializable]
    public sealed class PatrolStop
    {
        public string locationId;
        public string locationName;
        public bool visited;

        public PatrolStop Copy()
        {
            return (PatrolStop)MemberwiseClone();
        }
    }

    /// <summary>Today's ordered route.</summary>
    [Serializable]
    public sealed class PatrolAssignment
    {
        public string id;
        public string label;
        public int day;
        public int createdTick;
        public int dueTick;
        public PatrolStop[] stops;
        public string status = "OPEN";
        /// <summary>
        /// -1 means the route has not been completed.
        /// </summary>
        public int completedTick = -1;

        public PatrolAssignment Copy()
        {
            var copy = (PatrolAssignment)MemberwiseClone();
            // Stops are copied one by one so that marking a stop visited on the copy leaves the
            // original route unchanged.
            copy.stops = stops.Select(s => s.Copy()).ToArray();
            return copy;
        }
    }

    /// <summary>The officer's whole job record.</summary>
    [Serializable]
    public sealed class DutyLedger
    {
        public int promotionPoints;
        public int commendations;
        public int reprimands;
        public int responsesMet;
        public int responsesMissed;
        public int patrolStops;
        public int searchesLogged;
        public int documented;
        public int backupRequests;
        public int escorts;
        public int routesCompleted;
        public int routesMissed;
        public bool hasAssignment;
        /// <summary>Today's ordered route, or null between days.</summary>
        public PatrolAssignment assignment;
        public DutyObligation[] obligations = Array.Empty<DutyObligation>();
        public DutyHistoryEntry[] history = Array.Empty<DutyHistoryEntry>();

        public DutyLedger Copy()
        {
            // The counters are copied by value. The obligations, the history and the optional
            // assignment are deep-copied, so the two ledgers share no mutable entries.
            var copy = (DutyLedger)MemberwiseClone();
            copy.obligations = obligations.Select(o => o.Copy()).ToArray();
            copy.history = history.Select(h => h.Copy()).ToArray();
            // A null assignment stays null between days.
            copy.assignment = assignment?.Copy();
            return copy;
        }
    }

    /// <summary>The recorded outcome of one credited check.</summary>
    [Serializable]
    public sealed class DutyAward
    {
        public DutyLedger ledger;
        public bool commendation;
    }

    [Serializable]
    public sealed class DutyObligationResult
    {
        public DutyLedger ledger;
        public int count;
    }

    /// <summary>The outcome of one reported stop: what was logged, and, when the stop completed
    /// the hall, how the route came out.</summary>
    [Serializable]
    public sealed class PatrolStopResult
    {
        public string stopName;
        public bool routeCompleted;
        public bool commendation;
    }

    /// <summary>One reported visit: the ledger and what the stop did.</summary>
    [Serializable]
    public sealed class PatrolVisit
    {
        public DutyLedger ledger;
        public PatrolStopResult result;
    }
}
