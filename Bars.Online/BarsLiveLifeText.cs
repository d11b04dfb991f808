/*
 * Turns a BarsLiveLife state, and the pieces it carries, into the short English strings the Life,
 * Record, Release and Family cards show. Every method is a pure function of its arguments, and
 * nothing is kept between calls. The card-level methods accept a null life and fall back to
 * neutral wording. The detail methods, such as InvestigationChip, SegregationTitle, FightLine and
 * GoalMeta, dereference their argument, so the caller checks it first. Server words in upper snake
 * case go through Words or Sentence to become readable lowercase text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bars.Online
{
    /// <summary>
    /// The words the Life page says.
    /// </summary>
    public static class BarsLiveLifeText
    {
        /// <summary>
        /// Discipline thresholds on a 0 to 10 scale: DisciplineLines quotes the first two, and the
        /// tile and title lines print the score as "n of 10".
        /// </summary>
        public const int DisciplineReview = 5;
        public const int DisciplineRestricted = 8;
        public const int DisciplineMax = 10;

        public const string FamilyTileTitle = "Family";
        public const string RecordHeading = "Your record";
        public const string RecordClear = "Nothing has been written on you.";
        public const string InForceNow = "In force right now";
        public const string FightsHeading = "Fights on your record";
        public const string ReleaseNotSent =
            "The server has not sent your long-term goals yet. Refresh the institution and try again.";

        public const string FamilyHeadline = "The people still out there.";
        public const string FamilyIntro = "Call them from a phone, see them in visitation, and keep them close. " +
            "The closer they are, the likelier it is that money comes with a call.";
        public const string FamilyNotSent = "The server has not sent your family list yet. Refresh the institution and try again.";

        public static string DisciplineLines(string role)
        {
            // Only the exact string "Officer" gets the administrative wording; any other role,
            // null included, gets the movement-restriction sentence.
            return role == "Officer"
                ? "Under review at " + DisciplineReview + ". At " + DisciplineRestricted + " it is an administrative review."
                : "Under review at " + DisciplineReview + ". At " + DisciplineRestricted + " your movement is restricted.";
        }

        /// <summary>
        /// Why an action cannot be played, in the player's words, named before the
        /// request is sent: a request the server must refuse anyway is only a slower
        /// way to hear the same thing.
        /// </summary>
        public static string ActionBlock(BarsLiveLife life)
        {
            // The checks run in priority order and the first match wins: a used window outranks
            // segregation, which outranks hospitalization, which outranks an owed meal. Null means
            // nothing blocks the action. For example, a hospitalized player who has already acted
            // sees only the window message.
            if (life == null) return null;
            if (life.actedThisWindow)
            {
                return "You have already used this action window. The next one opens on the clock at the top of the screen.";
            }
            if (life.segregation != null && life.segregation.active)
            {
                return "You are in segregation. Only the cell's own choices are open until you are released.";
            }
            // The condition is compared as an exact, case-sensitive string.
            if (life.vitals != null && life.vitals.condition == "Hospitalized")
            {
                return "Treatment comes first. Choose it on the action screen.";
            }
            if (life.mealOwed != null)
            {
                // mealOwed is placed verbatim as the subject of the sentence, so it must read as a
                // name on its own.
                return life.mealOwed + " comes first. The server takes no other action until it is eaten.";
            }
            return null;
        }

        public static string Meter(int value, int? required)
        {
            // Meter(1500, 2000) gives "1,500 / 2,000". A required value that is null, 0 or
            // negative drops the denominator, so the result is just "1,500".
            return required.HasValue && required.Value > 0
                ? Grouped(value) + " / " + Grouped(required.Value)
                : Grouped(value);
        }

        static string Grouped(int value)
        {
            // "#,0" under the invariant culture groups thousands with commas whatever the device
            // locale, and still prints zero as "0".
            return value.ToString("#,0", CultureInfo.InvariantCulture);
        }

        public static string Words(string serverWord)
        {
            // Null becomes the empty string, and "ABC_DEF" becomes "abc def".
            return (serverWord ?? "").ToLowerInvariant().Replace('_', ' ');
        }

        static string Sentence(string serverWord)
        {
            string words = Words(serverWord);
            // Only the first character is raised, so "ABC_DEF" becomes "Abc def". Empty input is
            // returned as it is, before any indexing.
            return words.Length == 0 ? words : char.ToUpperInvariant(words[0]) + words.Substring(1);
        }

        public static string LastRound(int? round, string never)
        {
            // The fallback text is returned verbatim when there is no round; the callers pass "not
            // yet" or "never".
            return round.HasValue ? "action window " + round.Value : never;
        }

        public static string Plural(int count, string one, string many = null)
        {
            // This pluralises naively by appending "s" unless a plural form is given. Zero and
            // negatives take the plural: Plural(0, "time") gives "0 times", and Plural(2,
            // "person", "people") gives "2 people".
            return count + " " + (count == 1 ? one : (many == null ? one + "s" : many));
        }

        static string Signed(int value)
        {
            // Negatives already carry their "-" and zero gets no sign, so 5 gives "+5", -3 gives
            // "-3" and 0 gives "0".
            return (value > 0 ? "+" : "") + value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The Record card's title, with the open write-ups when there are any.</summary>
        public static string RecordTileTitle(BarsLiveLife life)
        {
            // A null life, null write-ups or null open array all count as zero. Two open write-ups
            // give "Record - 2 write-ups open".
            int open = life?.cellWriteUps?.open?.Length ?? 0;
            return open == 0 ? "Record" : "Record - " + open + " write-up" + (open == 1 ? "" : "s") + " open";
        }

        /// <summary>The Record card's line.</summary>
        public static string RecordTileLine(BarsLiveLife life)
        {
            var parts = new List<string>();
            // Discipline is always shown and reads 0 when vitals are missing. A null stage and
            // "NONE" both mean no investigation. The result reads like "Discipline 3 of 10 -
            // <label> - under investigation".
            parts.Add("Discipline " + (life?.vitals?.discipline ?? 0) + " of " + DisciplineMax);
            if (life?.classificationLabel != null) parts.Add(life.classificationLabel);
            string stage = life?.investigation?.stage;
            if (stage != null && stage != "NONE") parts.Add("under investigation");
            return string.Join(" - ", parts);
        }

        /// <summary>The Release card's title: the confinement's own word for the way out.</summary>
        public static string ReleaseTileTitle(BarsLiveLife life)
        {
            // A null life reads as an inmate's.
            return life != null && life.Officer ? "Retirement" : "Release";
        }

        public static string ReleaseTileLine(BarsLiveLife life)
        {
            BarsLiveLongHorizon horizon = life != null ? life.longHorizon : null;
            bool officer = life != null && life.Officer;
            // Without longHorizon, the line describes what the card holds instead of progress. A
            // career status other than ACTIVE replaces the progress with that status in sentence
            // case. Officers see one percentage, and everyone else sees both the court-release and
            // escape percentages.
            if (horizon == null) return officer ? "Service, pension, and filing to retire" : "Court petition and escape, worked over months";
            if (horizon.careerStatus != "ACTIVE") return Sentence(horizon.careerStatus);
            return officer
                ? "Retirement " + horizon.progress + "% - service, pension, and filing"
                : "Court release " + horizon.legalReleaseProgress + "% - escape " + horizon.escapeProgress + "%";
        }

        /// <summary>The Family card's line: the closest contact, when there is one.</summary>
        public static string FamilyTileLine(BarsLiveLife life)
        {
            BarsLiveGoalsAndFamily plan = life != null ? life.goalsAndFamily : null;
            BarsLiveFamilyContact closest = null;
            // Keeps the contact with the highest relationship. The comparison is strict, so on a
            // tie the earlier contact stays. An absent plan or list loops over an empty array and
            // falls to the generic line. closest is only set when plan is non-null, and the result
            // reads plan.familySupportCredits on that basis.
            foreach (BarsLiveFamilyContact contact in plan != null ? plan.familyContacts ?? Array.Empty<BarsLiveFamilyContact>() : Array.Empty<BarsLiveFamilyContact>())
            {
                if (closest == null || contact.relationship > closest.relationship) closest = contact;
            }
            return closest != null
                ? "Closest: " + closest.label + " " + closest.relationship + " - " + plan.familySupportCredits + " CR received"
                : "Calls, visits, and the people on your list";
        }

        public static string DisciplineTitle(int discipline)
        {
            return discipline + " of " + DisciplineMax;
        }

        public static string ClassificationTitle(string label, int level)
        {
            // The level is shown against a fixed 10, not against DisciplineMax.
            return label + " - " + level + " of 10";
        }

        public static string InvestigationChip(BarsLiveInvestigation investigation)
        {
            // A stage of "NONE" shows as "None"; any other stage is lowercased with underscores
            // turned into spaces.
            return investigation.stage == "NONE" ? "None" : Words(investigation.stage);
        }

        public static string InvestigationMeta(BarsLiveInvestigation investigation)
        {
            var parts = new List<string>();
            parts.Add("Evidence " + Words(investigation.evidenceBand));
            // Gives, for example, "Evidence <band> - 1 incident reported - adjudicated"; the last
            // part appears only for an adjudicated case.
            parts.Add(Plural(investigation.reportedIncidentCount, "incident") + " reported");
            if (investigation.adjudicated) parts.Add("adjudicated");
            return string.Join(" - ", parts);
        }

        public static string SegregationTitle(BarsLiveSegregation lockup)
        {
            // An active stay reports the present; otherwise the count of visits is shown, for
            // example "3 times in segregation".
            return lockup.active ? "In segregation now" : Plural(lockup.visits, "time") + " in segregation";
        }

        public static string SegregationMeta(BarsLiveSegregation lockup)
        {
            // Morale is printed against 100 as given, with no clamping.
            return Plural(lockup.turnsRemaining, "turn") + " remaining - morale " + lockup.morale + "/100";
        }

        /// <summary>The fights that changed discipline or heat, at most five.</summary>
        public static BarsLiveFight[] RecordFights(BarsLiveLife life)
        {
            // Fights whose discipline and heat deltas are both zero, with null counting as zero,
            // are dropped. The first five that remain are kept in the order the server sent them,
            // with no sorting.
            BarsLiveFight[] fights = life != null ? life.fights ?? Array.Empty<BarsLiveFight>() : Array.Empty<BarsLiveFight>();
            return fights.Where(f => f.disciplineDelta.GetValueOrDefault() != 0 || f.heatDelta.GetValueOrDefault() != 0)
                .Take(5).ToArray();
        }

        public static string FightLine(BarsLiveFight fight)
        {
            // Any operationType other than "jump" reads as a room fight, and the outcome is
            // printed verbatim.
            return (fight.operationType == "jump" ? "Gang jump" : "Room fight")
                + (fight.locationName == null ? "" : " in " + fight.locationName)
                + ": your side " + fight.outcome;
        }

        public static string FightChanges(BarsLiveFight fight)
        {
            var parts = new List<string>();
            // Reading .Value follows from the guard, since a non-zero GetValueOrDefault implies
            // the value is present. If both deltas are zero the result is empty, but RecordFights
            // has already filtered such fights out.
            if (fight.disciplineDelta.GetValueOrDefault() != 0) parts.Add("discipline " + Signed(fight.disciplineDelta.Value));
            if (fight.heatDelta.GetValueOrDefault() != 0) parts.Add("heat " + Signed(fight.heatDelta.Value));
            return string.Join(" - ", parts);
        }

        public static string Corruption(int corruption)
        {
            return "Corruption " + corruption;
        }

        /// <summary>Nothing here to report: no bell, no colour, no word of alarm.</summary>
        public static bool Clear(BarsLiveLife life)
        {
            // A record is clear only when all six conditions hold. Any discipline point, any
            // investigation stage other than NONE, any open or recent write-up, any fight counted
            // by RecordFights, or any past segregation visit makes it not clear. A null life
            // counts as clear, because each missing piece defaults to nothing. The fight test
            // reuses RecordFights, so Clear and the fight list agree.
            return (life?.vitals?.discipline ?? 0) == 0
                && (life?.investigation == null || life.investigation.stage == "NONE")
                && (life?.cellWriteUps?.open?.Length ?? 0) == 0
                && (life?.cellWriteUps?.recent?.Length ?? 0) == 0
                && RecordFights(life).Length == 0
                && (life?.segregation?.visits ?? 0) == 0;
        }

        /// <summary>The kicker the life page names the long sentence by, for every life.</summary>
        public static string ReleaseKicker(BarsLiveLife life)
        {
            // The location falls back to "the institution" when the life or its short name is
            // missing.
            return (life != null && life.Officer ? "Retirement" : "Release") + " - " + (life?.locationShortName ?? "the institution");
        }

        /// <summary>The release page's word for its own task, for every life it serves.</summary>
        public static string ReleaseHeadline(BarsLiveLife life)
        {
            return life != null && life.Officer ? "The end of a career" : "The way out";
        }

        /// <summary>A closed career, in words.</summary>
        public static string CareerClosed(string careerStatus)
        {
            return Sentence(careerStatus);
        }

        public static string NothingOffered(BarsLiveLongHorizon horizon)
        {
            // A null horizon is treated the same way as an active career.
            return horizon == null || horizon.careerStatus == "ACTIVE"
                ? "The server offered nothing here this window."
                : "This career is closed. Nothing here moves any more.";
        }

        public static string EscapeTitle(BarsLiveLongHorizon horizon)
        {
            // The "nearly impossible" suffix is fixed whatever the percentage is.
            return horizon.escapeProgress + "% - nearly impossible";
        }

        public static bool Dangerous(BarsLiveGoalAction action)
        {
            // Matches exactly two risk words, case-sensitive.
            return action.risk == "HIGH" || action.risk == "EXTREME";
        }

        /// <summary>The chance in reach, or the danger named, in words.</summary>
        public static string GoalChip(BarsLiveGoalAction action)
        {
            // Uses chanceBand first, then risk, then goal, skipping any value that
            // BarsCareerReader.Blank rejects. The chosen word goes through Words.
            return Words(!BarsCareerReader.Blank(action.chanceBand) ? action.chanceBand
                : !BarsCareerReader.Blank(action.risk) ? action.risk : action.goal);
        }

        public static string GoalMeta(BarsLiveGoalAction action)
        {
            // The discovery clause appears only when the server sent a percentage, giving for
            // example "2 stamina - a 15% chance this is the time it is found".
            return action.staminaCost + " stamina"
                + (action.discoveryChancePercent != null ? " - a " + action.discoveryChancePercent.Value + "% chance this is the time it is found" : "");
        }

        public static string FamilyKicker(BarsLiveLife life)
        {
            // The day reads 0 when there is no life.
            return "Family - day " + (life != null ? life.day : 0);
        }

        public static string FamilyReceived(int credits)
        {
            return credits + " CR received";
        }

        public static string FamilyListed(int people)
        {
            return Plural(people, "person", "people") + " on your list";
        }

        public static string ContactMeta(BarsLiveFamilyContact contact)
        {
            // A contact never called reads "not yet", and one who never sent money reads "never".
            return "Last reached: " + LastRound(contact.lastCallRound, "not yet")
                + " - money last sent: " + LastRound(contact.lastSupportRound, "never");
        }

        public static string FamilyActionMeta(BarsLiveFamilyAction action)
        {
            var parts = new List<string>();
            parts.Add(action.staminaCost + " stamina");
            // The label is lowercased to sit mid-sentence. Gains and chances of zero or less are
            // left out, so a full line reads like "1 stamina - reaches your <label> this window -
            // closeness +2 - a 30% chance of up to 50 CR".
            if (action.contactLabel != null) parts.Add("reaches your " + action.contactLabel.ToLowerInvariant() + " this window");
            if (action.relationshipGain > 0) parts.Add("closeness +" + action.relationshipGain);
            if (action.supportChancePercent > 0)
            {
                parts.Add("a " + action.supportChancePercent + "% chance of up to " + action.possibleSupportCredits + " CR");
            }
            return string.Join(" - ", parts);
        }
    }
}
