/*
 * Plain data holders for the player's vitals, investigation state and segregation state, starting
 * from defaults such as health, stamina and morale at 100, role "Inmate", and stage and evidence
 * band "NONE".
 */
using System;

namespace Bars.Online
{
    public sealed class BarsLiveVitals
    {
        public int health = 100;
        public int stamina = 100;
        public int discipline;
        public string condition = "Ready";
        public string role = "Inmate";
        public string[] restrictions = Array.Empty<string>();
    }

    public sealed class BarsLiveInvestigation
    {
        public string role = "Inmate";
        public int reportedIncidentCount;
        public string stage = "NONE";
        public string evidenceBand = "NONE";
        public bool adjudicated;
        public string latestNotice = "";
        public string rule = "";
    }

    public sealed class BarsLiveSegregation
    {
        public bool active;
        public int turnsRemaining;
        public int visits;
        public int morale = 100;
    }
}
