/*
 * Decides whether the yard runs at a given moment and what a weight-pile session yields. Period
 * checks lockdown, then the scheduled moment, then the weather. It returns a YardPeriod whose open
 * flag and crowd drive the cover, trouble and summary helpers. LiftWeights reads that period plus
 * the caller's stamina and conditioning and returns a WorkoutOutcome; it changes nothing itself,
 * leaving the caller to apply the gain and costs.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable] public sealed class YardCatalog
    {
        public int schemaVersion;
        public int thinCrowd;
        public int officersOnTheYard;
        public int weightsStamina;
        public int weightsBaseGain;
        public int yardMoment;
        public int coldThatClosesTheYardF;
        public int conditioningCap;
        public string sourceVersion;
        public string contentDigest;
        public string yardRoomId;
        public string weightRoomId;
        public SourceDigest[] sources;

        /// <summary>
        /// Pins the yard tuning: schema 1, the game's sourceVersion, and one source with a path and
        /// a 64-character sha256. Both rooms must exist, and the crowd, officer, weights, moment,
        /// cold and cap values are fixed; anything else throws.
        /// </summary>
        public void Validate(GameplayCatalog game) {
            if (schemaVersion != 1 || sourceVersion != game.sourceVersion ||
                contentDigest?.Length != 64 || sources?.Length != 1 ||
                sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64) ||
                game.Room(yardRoomId) == null || game.Room(weightRoomId) == null ||
                thinCrowd != 60 || officersOnTheYard != 2 ||
                weightsStamina != 26 || weightsBaseGain != 7 ||
                yardMoment != 2 || coldThatClosesTheYardF != 10 ||
                conditioningCap != 75)
                throw new ArgumentException("Unsupported yard catalog");
        }
    }

    [Serializable] public sealed class YardPeriod
    {
        public int crowd;
        public int officers;
        public bool open;
        public string closedReason = "";
    }

    [Serializable] public sealed class WorkoutOutcome
    {
        public bool applied;
        public string headline;
        public string notice;
        public int conditioningGain;
        public int staminaCost;
        public int healthCost;
        public int respectDelta;
    }

    public static class YardRules
    {
        public static bool IsYard(YardCatalog c, string roomId) =>
            roomId == c.yardRoomId || roomId == c.weightRoomId;

        /// <summary>
        /// An inactive status never closes the yard. An active one closes it on recall, shelter or
        /// evacuation modes, a closed recreation room type, or this room's id.
        /// </summary>
        public static bool ClosedByInstitution(OperationStatus status, string roomId) {
            if (!status.Active) return false;
            return status.movementMode == "SECURE_RECALL" ||
                   status.movementMode == "SHELTER_IN_PLACE" ||
                   status.movementMode == "EVACUATION" ||
                   status.closedRoomTypes.Contains("recreation") ||
                   status.closedRoomIds.Contains(roomId);
        }

        public static string ClosedByWeather(YardCatalog c, int? temperatureF,
                                             string weatherClassification) {
            string weather = (weatherClassification ?? "").ToLowerInvariant();
            // A missing temperature is taken as 55 F. Storm or thunder closes the yard at any
            // temperature; otherwise 10 F or colder closes it with the reading in the message,
            // e.g. "Yard is closed. 10 degrees.", and null means open.
            int f = temperatureF ?? 55;
            if (weather.Contains("storm") || weather.Contains("thunder")) return "Yard is closed for weather.";
            return f <= c.coldThatClosesTheYardF ? "Yard is closed. " + f + " degrees." : null;
        }

        public static YardPeriod Period(YardCatalog c, int momentIndex, int? temperatureF,
                                        string weatherClassification, bool lockdown,
                                        int crowdPresent) {
            // Lockdown wins over schedule and weather. Closed periods still report the officers
            // but leave crowd at 0 and open false.
            if (lockdown) return new YardPeriod { officers = c.officersOnTheYard,
                closedReason = "The institution is locked down. No yard." };
            // Away from the yard moment, moments 0 and 4 are count, 1 is work call, and every
            // other moment gets the earlier-yard message.
            if (momentIndex != c.yardMoment) {
                return new YardPeriod { officers = c.officersOnTheYard,
                    closedReason = momentIndex == 0 || momentIndex == 4 ? "Yard does not run at count."
                        : momentIndex == 1 ? "Work call. The yard opens after it." : "Yard was earlier. This is afternoon movement." };
            }
            string weather = ClosedByWeather(c, temperatureF, weatherClassification);
            return weather == null
                ? new YardPeriod { crowd = Math.Max(0, crowdPresent), officers = c.officersOnTheYard, open = true }
                : new YardPeriod { officers = c.officersOnTheYard, closedReason = weather };
        }

        /// <summary>
        /// Cover by crowd: closed gives 0, 160 or more gives 22, 100 to 159 gives 16, under
        /// thinCrowd (60) gives 3, and the rest gives 9.
        /// </summary>
        public static int CrowdCover(YardCatalog c, YardPeriod p) => !p.open ? 0
            : p.crowd >= 160 ? 22 : p.crowd >= 100 ? 16
            : p.crowd < c.thinCrowd ? 3 : 9;

        /// <summary>
        /// Integer division: 120 out with heat 30 gives 4 + 2 = 6, and a closed yard gives 0.
        /// </summary>
        public static int CrowdTrouble(YardPeriod p, int heat) =>
            p.open ? p.crowd / 25 + heat / 12 : 0;

        /// <summary>
        /// Uses the same crowd bands as CrowdCover; the top band's text names two officers, the
        /// count Validate requires.
        /// </summary>
        public static string CrowdSummary(YardCatalog c, YardPeriod p) => !p.open ? p.closedReason
            : p.crowd >= 160 ? p.crowd + " on the yard and two officers. You could do anything out here."
            : p.crowd >= 100 ? p.crowd + " out. Busy enough that nobody is watching one person."
            : p.crowd < c.thinCrowd ? p.crowd + " out. On a yard this empty an officer sees everything."
            : p.crowd + " out. Enough for a game, thin enough to be noticed.";

        public static WorkoutOutcome LiftWeights(YardCatalog c, YardPeriod period, string roomId,
                                                 int stamina, int conditioning,
                                                 int conditioningCap, int momentsRested) {
            // Checks run in this order, so the room, then the open yard, then stamina, then the
            // cap decide which refusal is shown; refusals leave applied false and every number at
            // 0.
            if (!IsYard(c, roomId))
                return new WorkoutOutcome { headline = "Not the weight pile", notice = "The weights are on the yard." };
            if (!period.open) return new WorkoutOutcome { headline = "Yard is closed", notice = period.closedReason };
            if (stamina < c.weightsStamina)
                return new WorkoutOutcome { headline = "Nothing left to lift with",
                    notice = "The pile takes " + c.weightsStamina + " stamina and you have " + stamina + ". Lifting on empty is how people get hurt out here." };
            if (conditioning >= conditioningCap)
                return new WorkoutOutcome { headline = "Nothing more to gain",
                    notice = "Conditioning is at its safe cap. More weight now is wear, not progress." };
            // Gain shrinks with the headroom below the caller's cap: cap 75 and conditioning 30
            // give 7 * 0.6 = 4.2, truncated to 4. Near the cap the gain never drops below 1.
            float headroom = (float)(conditioningCap - conditioning) / conditioningCap;
            int gain = Math.Max(1,
                                (int)(c.weightsBaseGain * headroom));
            // Fewer than two rested moments costs 4 + 26 / 8 = 7 health at the validated stamina
            // cost.
            bool overTraining = momentsRested < 2;
            int healthCost = overTraining
                ? 4 + c.weightsStamina / 8 : 0;
            // Respect rises by 1 only when conditioning before the session is above 40.
            return new WorkoutOutcome { applied = true,
                headline = overTraining ? "Back on the pile too soon" : "Session on the weight pile",
                notice = overTraining
                    ? "You went again before you had recovered. Conditioning still rose " + gain + ", and it cost you " + healthCost + " health you did not have to spend."
                    : "Free weights and a crowd waiting for the bench. Conditioning rose " + gain + ", and it took " + c.weightsStamina + " out of you - about twice what a cell workout costs.",
                conditioningGain = gain, staminaCost = c.weightsStamina, healthCost = healthCost,
                respectDelta = conditioning > 40 ? 1 : 0 };
        }
    }
}
