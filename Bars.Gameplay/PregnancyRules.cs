/*
 * Answers pregnancy questions for one resident, and works only from a PregnancyState, a
 * PregnancyCatalog, the current day and a world seed. Begin sets the start and due days. VisitDue,
 * AttendVisit and MissVisit keep the visit counts. AssessNursery writes ELIGIBLE or INELIGIBLE
 * into the nursery field, and Deliver reads that value and replaces it with ACCEPTED or SEPARATED,
 * which Summary then branches on. Each action returns a PregnancyOutcome carrying p.Copy() plus
 * its text and deltas. Anything picked by chance comes from FamilyRules.Hash over the world seed
 * and a fixed label, so the same world gets the same result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// Pregnancy: whether it is there on arrival, its stages and restrictions, prenatal
    /// transports, the nursery assessment and delivery.
    /// </summary>
    public static class PregnancyRules
    {
        /// <summary>
        /// Deliver picks one of these eight by hash modulo the array length.
        /// </summary>
        static readonly string[] ChildNames = { "Ruth", "Elena", "Marcus", "Nia", "Theo", "Cora", "Ezra", "Simone" };

        /// <summary>
        /// Invariant culture keeps numbers in notices and summaries the same under any locale.
        /// </summary>
        static string N(int value) { return value.ToString(System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// A refusal leaves applied false, with no changes and no deltas, so callers can tell
        /// nothing happened.
        /// </summary>
        static PregnancyOutcome Refused(PregnancyState p, string headline, string notice)
        {
            return new PregnancyOutcome { pregnancy = p.Copy(), headline = headline, notice = notice };
        }

        /// <summary>Seeded, rare, and only where the sheet says female.</summary>
        public static bool ArrivesPregnant(string sex, string worldSeed)
        {
            // Null or any value other than "Female", in any letter case, returns false before
            // hashing.
            if (!string.Equals(sex, "Female", StringComparison.OrdinalIgnoreCase)) return false;
            // A hash remainder of 0 through 6 out of 100 passes, and the fixed label gives the
            // same answer for the same seed every time.
            return FamilyRules.Hash(worldSeed, "arrives-pregnant") % 100 < 7;
        }

        /// <summary>How far along a pregnancy begins.</summary>
        public static PregnancyState Begin(PregnancyCatalog c, int day, string worldSeed)
        {
            // weeksIn runs from 0 to 19 and moves startDay back. For example, on day 100 with
            // weeksIn 5, startDay is 65 and dueDay is 65 plus termDays.
            int weeksIn = FamilyRules.Hash(worldSeed, "weeks-in") % 20;
            return new PregnancyState { active = true, startDay = day - weeksIn * 7, dueDay = day - weeksIn * 7 + c.termDays };
        }

        public static PregnancyStageDefinition Stage(PregnancyCatalog c, PregnancyState p, int day)
        {
            // Takes the last stage whose fromDay has been reached, which assumes the stages are
            // listed in rising fromDay order. Last throws if no stage has been reached. With
            // stages at 0 and 84, elapsed day 40 gives the first stage.
            return c.stages.Last(s => day - p.startDay >= s.fromDay);
        }

        public static int DaysToDue(PregnancyState p, int day)
        {
            // Once the due day has passed this stays at zero and does not go negative.
            return Math.Max(0, p.dueDay - day);
        }

        /// <summary>The restrictions the clinic writes, which is what a work
        /// assignment answers to rather than anything so abstract as risk.</summary>
        public static string[] Restrictions(PregnancyCatalog c, PregnancyState p, int day)
        {
            // No pregnancy, or one already delivered, carries no restrictions.
            if (!p.active || p.delivered) return new string[0];
            var stage = Stage(c, p, day);
            // Any stage id other than the three listed yields no restrictions.
            switch (stage.id)
            {
                case "FIRST": return new[] { "No heavy work assignment" };
                case "SECOND": return new[] { "No heavy work assignment", "No fight practice", "Reduced yard" };
                case "THIRD": return new[] { "No work assignment", "No fight practice", "No yard", "Lower bunk required" };
                default: return new string[0];
            }
        }

        /// <summary>Whether the next scheduled visit has gone undone.</summary>
        public static bool VisitDue(PregnancyCatalog c, PregnancyState p, int day)
        {
            if (!p.active || p.delivered) return false;
            // Integer division counts the whole intervals elapsed. With a 28-day interval and 60
            // days elapsed, owed is 2. One attended visit and no missed ones leaves one visit due.
            long owed = (day - p.startDay) / c.visitIntervalDays;
            // Attended and missed visits both settle an owed interval.
            return owed > p.prenatalVisits + p.missedVisits;
        }

        public static PregnancyOutcome AttendVisit(PregnancyCatalog c, PregnancyState p, int day)
        {
            // Refusing when nothing is owed stops extra visits from adding health or inflating the
            // count.
            if (!VisitDue(c, p, day)) return Refused(p, "Nothing scheduled", "No prenatal visit is owed yet.");
            var next = p.Copy();
            next.prenatalVisits++;
            return new PregnancyOutcome
            {
                applied = true,
                pregnancy = next,
                headline = "Prenatal visit",
                notice = "There is no obstetric care in the institution, so a prenatal visit means transport: "
                    + "restraints at the gate, a van, a waiting room where everyone can see what you are, and the "
                    + "same journey back. The appointment itself takes eleven minutes.",
                changes = new[]
                {
                    FavourRules.Change("Prenatal visits", next.prenatalVisits, null),
                    FavourRules.Change("Health", 4, null)
                },
                healthDelta = 4,
                staminaDelta = -8
            };
        }

        /// <summary>Missing a transport is recorded as refused, and that count is
        /// what a later nursery assessment reads back at you.</summary>
        public static PregnancyOutcome MissVisit(PregnancyState p)
        {
            var next = p.Copy();
            // The missed count both settles an interval for VisitDue and is later compared with
            // missedVisitsHeldAgainst.
            next.missedVisits++;
            return new PregnancyOutcome
            {
                applied = true,
                pregnancy = next,
                headline = "Visit missed",
                notice = "The transport went without you. It is recorded as refused rather than missed, which "
                    + "is not the same word and not the same consequence.",
                changes = new[]
                {
                    FavourRules.Change("Missed visits", next.missedVisits, "Recorded as refused"),
                    FavourRules.Change("Health", -5, null)
                },
                healthDelta = -5
            };
        }

        /// <summary>The eligibility committee, which reads the record rather than
        /// the woman. The reasons this returns are specific, because the point of
        /// writing the file down properly is that a decision later can be explained.</summary>
        public static PregnancyOutcome AssessNursery(PregnancyCatalog c, PregnancyState p, int day,
            int recentGuiltyShots, int daysLeftOnSentence, bool segregationHistory)
        {
            if (!p.active || p.delivered) return Refused(p, "Nothing to assess", "There is no pregnancy on file.");
            var against = new List<string>();
            // Every criterion is checked, not just the first failure, so the notice can name each
            // reason.
            if (daysLeftOnSentence > c.nurseryReleaseWindowDays)
                against.Add("your release date is too far out");
            // recentGuiltyShots comes from the caller, and two or more findings count against the
            // resident.
            if (recentGuiltyShots >= 2)
                against.Add("you have " + N(recentGuiltyShots) + " findings against you in the last ninety days");
            if (segregationHistory)
                against.Add("you have been in disciplinary segregation this term");
            if (p.missedVisits >= c.missedVisitsHeldAgainst)
                against.Add(N(p.missedVisits) + " prenatal transports are on file as refused");

            // The resident is eligible only when no reason was collected.
            bool eligible = against.Count == 0;
            var next = p.Copy();
            // Deliver reads this field, and only the exact value ELIGIBLE leads to placement.
            next.nursery = eligible ? "ELIGIBLE" : "INELIGIBLE";
            return new PregnancyOutcome
            {
                applied = true,
                pregnancy = next,
                headline = eligible ? "Nursery: eligible" : "Nursery: not eligible",
                notice = eligible
                    ? "The committee assessed you for the nursery program and you meet the criteria: your date is "
                        + "close enough, your classification allows it, and your record is clean enough. If nothing "
                        + "changes between now and delivery, the baby stays with you."
                    : "The committee assessed you for the nursery program and you do not meet the criteria, because "
                        + string.Join(" and ", against.ToArray()) + ". Nothing about that decision is about whether "
                        + "you would be a good mother. It is the file.",
                changes = new[] { FavourRules.Change("Nursery", default(int?), eligible ? "Eligible" : against[0]) }
            };
        }

        /// <summary>Delivery happens at an outside hospital, and the nursery answer
        /// is the one settled before it rather than afterwards.</summary>
        public static PregnancyOutcome Deliver(PregnancyCatalog c, PregnancyState p, int day, string worldSeed)
        {
            if (!p.active || p.delivered) return Refused(p, "Nothing to deliver", "There is no pregnancy on file.");
            // startDay is part of the hash input, so pregnancies that start on different days in
            // the same world can give different names.
            string child = ChildNames[FamilyRules.Hash(worldSeed, "child", p.startDay) % ChildNames.Length];
            // INELIGIBLE, or a pregnancy never assessed, both lead to separation.
            bool accepted = p.nursery == "ELIGIBLE";
            var next = p.Copy();
            next.delivered = true;
            next.childName = child;
            // The assessment value is overwritten with the result, which is what Summary checks
            // after delivery.
            next.nursery = accepted ? "ACCEPTED" : "SEPARATED";
            return new PregnancyOutcome
            {
                applied = true,
                pregnancy = next,
                headline = accepted ? child + " stays" : "Twenty-four hours",
                notice = accepted
                    ? "You had " + child + " at the hospital and came back with her. The nursery is a wing with cribs in it "
                        + "and a schedule taped to the wall, and it is nothing like a home, and she is here. You will be "
                        + "woken at count with everybody else, and she will be in the room."
                    : "You had " + child + " at the hospital and they gave you twenty-four hours. Somebody came for her "
                        + "at the end of it and you were driven back the same afternoon. The transport is quiet on the way "
                        + "out and quiet on the way back and nobody on the van asks you anything.",
                changes = new[]
                {
                    FavourRules.Change("Delivered", default(int?), child),
                    FavourRules.Change("Nursery", default(int?), accepted ? "Placed" : "Separated")
                },
                healthDelta = accepted ? -12 : -18,
                staminaDelta = -30
            };
        }

        public static string Summary(PregnancyCatalog c, PregnancyState p, int day)
        {
            // An inactive pregnancy gives an empty summary.
            if (!p.active) return "";
            if (p.delivered && p.nursery == "ACCEPTED") return p.childName + " is with you";
            if (p.delivered) return "Separated from " + p.childName;
            // p.nursery must match the id of an entry in nurseryStatuses, otherwise First throws.
            string nursery = c.nurseryStatuses.First(n => n.id == p.nursery).label.ToLowerInvariant();
            // Reads as, for example, the stage label, then "• 40 days • nursery eligible".
            return Stage(c, p, day).label + " • " + N(DaysToDue(p, day)) + " days • nursery " + nursery;
        }
    }
}
