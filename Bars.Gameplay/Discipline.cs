/*
 * Models prison discipline as pure functions over immutable-style data: a validated code catalog,
 * incident reports ("shots") and an officer's record. Each DisciplineRules operation copies the
 * record it is given, changes only the copy and returns it in a DisciplineOutcome with a headline,
 * notice and change lines, so callers keep their old record until they adopt the new one. A report
 * is filed with Write or WriteOccurrence, then resolved once by Accept (reduced sanction) or
 * Contest (expunged, or full sanction through Sanction). Every random choice is a deterministic
 * FNV-1a hash of the seed and the report's first-filed id, so repeating a call repeats its result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>One entry from the disciplinary code list.</summary>
    [Serializable]
    public sealed class DisciplineCode
    {
        /// <summary>
        /// Number that Code looks up and that reports store; Validate requires all 23 to differ.
        /// </summary>
        public int code;
        /// <summary>
        /// Must be GREATEST, HIGH, MODERATE or LOW after Validate, which is why Write can
        /// lower-case it without a null check.
        /// </summary>
        public string severity;
        /// <summary>
        /// Shown as the detail of the change line that Write emits.
        /// </summary>
        public string title;
        /// <summary>
        /// Quoted at the start of Write's notice; Validate does not check it.
        /// </summary>
        public string reportLanguage;
    }

    /// <summary>The code list the committee votes from — number, severity and title.</summary>
    [Serializable]
    public sealed class DisciplineCatalog
    {
        /// <summary>
        /// Validate accepts only version 1.
        /// </summary>
        public int schemaVersion;
        public string sourceVersion;
        /// <summary>
        /// Only its length is checked: exactly 64 characters.
        /// </summary>
        public string contentDigest;
        /// <summary>
        /// Validate requires exactly one entry.
        /// </summary>
        public SourceDigest[] sources;
        /// <summary>
        /// Validate requires exactly 23 non-null entries with distinct codes.
        /// </summary>
        public DisciplineCode[] codes;

        /// <summary>
        /// Linear search that returns null for an unknown number; every caller treats null as "no
        /// charge" rather than failing.
        /// </summary>
        public DisciplineCode Code(int code)
        {
            return codes.FirstOrDefault(c => c.code == code);
        }

        public void Validate()
        {
            // The null-conditional comparisons make a null digest, source list or code list fail,
            // because null != 64 is true. The codes length test comes before codes.Any, so a null
            // list is rejected before it is enumerated.
            if (schemaVersion != 1
                || contentDigest?.Length != 64
                || sources?.Length != 1
                || codes?.Length != 23
                || codes.Any(c => c == null)
                || codes.Select(c => c.code).Distinct().Count() != 23
                || codes.Any(c => !new[] { "GREATEST", "HIGH", "MODERATE", "LOW" }.Contains(c.severity)))
            {
                // Throws rather than returning false, so a catalog that gets past Validate can be
                // used without further shape checks.
                throw new ArgumentException("Unsupported disciplinary code catalog");
            }
        }
    }

    /// <summary>One incident report.</summary>
    [Serializable]
    public sealed class DisciplineShot
    {
        /// <summary>Unique for each filed occurrence.</summary>
        public string id;
        /// <summary>The report id from which this occurrence was filed.</summary>
        public string nativeId = "";
        /// <summary>
        /// Built into Write's notice when the report is filed.
        /// </summary>
        public string locationName;
        public int code;
        /// <summary>
        /// The day the report was filed; the ninety-day repeat and recent-finding windows measure
        /// from it.
        /// </summary>
        public int day;
        /// <summary>
        /// Feeds the id, so reports on the same day at different moments get different ids.
        /// </summary>
        public int momentIndex;

        /// <summary>
        /// Open treats WRITTEN, UDC and DHO as unanswered; Sanction sets SANCTIONED and a winning
        /// Contest sets EXPUNGED, which is neither open nor found.
        /// </summary>
        public string stage = "WRITTEN";
        public string finding = "Delivered. You have not answered it yet.";
        /// <summary>
        /// Exclusive end: privileges stay lost while the current day is below this value.
        /// </summary>
        public int sanctionUntilDay;
        public int segregationDays;
        public int goodTimeDaysLost;
        /// <summary>
        /// Defaults to strong; weak evidence raises ContestOdds' base from 12 to 46.
        /// </summary>
        public bool evidenceStrong = true;
        public bool contested;
        public bool staffRepresentative;
        /// <summary>
        /// Starts as an empty array so Copy's Clone and the SelectMany in DisciplineRecord never
        /// meet null.
        /// </summary>
        public string[] privilegesLost = Array.Empty<string>();
        public bool lostJob;
        public bool extraDuty;

        public bool Open => stage == "WRITTEN"
                            || stage == "UDC"
                            || stage == "DHO";
        public bool Guilty => stage == "SANCTIONED";

        /// <summary>
        /// Falls back to MODERATE when the code is no longer in the catalog, so severity counts
        /// still work.
        /// </summary>
        public string Severity(DisciplineCatalog c) => c.Code(code)?.severity ?? "MODERATE";

        public DisciplineShot Copy()
        {
            // MemberwiseClone copies value fields and string references, and strings cannot
            // change.
            var copy = (DisciplineShot)MemberwiseClone();
            // The array is cloned so that changing the copy's privileges leaves the original
            // report untouched.
            copy.privilegesLost = (string[])privilegesLost.Clone();
            return copy;
        }
    }

    /// <summary>The whole of what the officer is remembered for here.</summary>
    [Serializable]
    public sealed class DisciplineRecord
    {
        /// <summary>
        /// Write keeps only the newest MaxShots entries, dropping the oldest first.
        /// </summary>
        public DisciplineShot[] shots = Array.Empty<DisciplineShot>();
        /// <summary>Days of good conduct time already lost.</summary>
        public int goodTimeDaysLost;

        /// <summary>
        /// Deep copy: each shot is copied too, which lets the rule methods change the copy freely.
        /// </summary>
        public DisciplineRecord Copy()
        {
            return new DisciplineRecord
            {
                shots = shots.Select(s => s.Copy()).ToArray(),
                goodTimeDaysLost = goodTimeDaysLost,
            };
        }

        /// <summary>
        /// Returns only the first open report; Summary uses it to decide whether an answer is
        /// pending.
        /// </summary>
        public DisciplineShot OpenShot => shots.FirstOrDefault(s => s.Open);
        /// <summary>
        /// Counts every found report, however old, and never counts expunged ones.
        /// </summary>
        public int GuiltyCount => shots.Count(s => s.Guilty);
        /// <summary>Found reports within the last ninety days.</summary>
        public DisciplineShot[] RecentGuilty(int day) => shots.Where(s => s.Guilty && day - s.day <= 90).ToArray();
        /// <summary>
        /// Union of privileges from sanctions still running on this day. Distinct lists a privilege
        /// once even when two sanctions overlap. A sanction until day 20 counts on day 19 but not
        /// on day 20.
        /// </summary>
        public string[] PrivilegesLostOn(int day)
        {
            return shots.Where(s => s.Guilty && day < s.sanctionUntilDay)
                        .SelectMany(s => s.privilegesLost)
                        .Distinct()
                        .ToArray();
        }
        /// <summary>
        /// Longest remaining sanction, or 0 when none is running. Sanctions until days 25 and 30,
        /// seen on day 22, give max(3, 8) = 8.
        /// </summary>
        public int SanctionDaysRemaining(int day)
        {
            return shots.Where(s => s.Guilty && day < s.sanctionUntilDay)
                        .Select(s => s.sanctionUntilDay - day)
                        .DefaultIfEmpty(0)
                        .Max();
        }
    }

    /// <summary>
    /// One display line of an outcome; delta is read only when hasDelta is set, and lines without
    /// it carry just a label and detail.
    /// </summary>
    [Serializable]
    public sealed class DisciplineChange
    {
        public string label;
        public string detail;
        public int delta;
        public bool hasDelta;
    }

    /// <summary>
    /// When applied is false the record is an unchanged copy, so a caller can adopt it either way.
    /// </summary>
    [Serializable]
    public sealed class DisciplineOutcome
    {
        public bool applied;
        public DisciplineRecord record;
        public string headline;
        public string notice;
        /// <summary>
        /// Only Sanction sets this and lostJob; other outcomes leave them at zero and false.
        /// </summary>
        public int segregationDays;
        public bool lostJob;
        public DisciplineChange[] changes = Array.Empty<DisciplineChange>();
    }

    /// <summary>
    /// All methods are static. Each returns fresh records and never changes the record passed in.
    /// </summary>
    public static class DisciplineRules
    {
        /// <summary>
        /// Cap on stored reports; the 41st filing drops the oldest.
        /// </summary>
        public const int MaxShots = 40;
        /// <summary>
        /// Default chance, out of 100, that a HIGH finding also brings segregation.
        /// </summary>
        public const int HighSegregationPercent = 60;
        public const int HighSegregationDays = 3;
        /// <summary>
        /// The charge code treated as a killing: always full segregation, plus the prosecution
        /// lines.
        /// </summary>
        public const int Killing = 100;
        public const int GreatestSegregationDays = 6;
        public const int GreatestSegregationDaysReduced = 4;
        public const int GreatestGoodTimeLost = 41;
        public const int GreatestGoodTimeLostReduced = 27;
        public const string KillingReferredLine =
            "The killing has been referred for prosecution.";
        public const string KillingConvictionLine =
            "The prosecution ended in a conviction for murder: life imprisonment without parole.";
        /// <summary>
        /// Charges whose HIGH segregation chance is raised to 95.
        /// </summary>
        public static readonly int[] FightingCharges = { 201, 224 };

        /// <summary>
        /// Code 201 gives 95, so a sanction roll of 0 to 94 segregates; a code not in the list
        /// gives 60.
        /// </summary>
        public static int HighSegregationPercentFor(int code)
        {
            return Array.IndexOf(FightingCharges, code) < 0 ? HighSegregationPercent : 95;
        }

        /// <summary>Greatest and High charges go to a hearing officer; everything else the
        /// committee votes on itself.</summary>
        public static bool GoesToHearing(string severity) => severity == "GREATEST" || severity == "HIGH";

        /// <summary>
        /// Parts are turned into invariant-culture text and chained with no separator, so ("ab",
        /// "c") hashes the same as ("a", "bc"); a null part becomes the text "null".
        /// </summary>
        private static int Hash(params object[] parts)
        {
            unchecked
            {
                // FNV-1a: start from the offset basis, then for each character XOR it in and
                // multiply by the prime, with unchecked letting the multiply wrap.
                uint hash = 2166136261;
                foreach (var part in parts)
                {
                    var text = Convert.ToString(part, CultureInfo.InvariantCulture) ?? "null";
                    foreach (var c in text)
                    {
                        hash = (hash ^ c) * 16777619;
                    }
                }
                // Masking the sign bit keeps the result non-negative, so % 100 gives 0 to 99 and %
                // 100000 gives 0 to 99999.
                return (int)(hash & int.MaxValue);
            }
        }

        /// <summary>
        /// A refusal: applied stays false and there are no change lines, but the record is still a
        /// copy.
        /// </summary>
        private static DisciplineOutcome No(DisciplineRecord record, string headline, string notice)
        {
            return new DisciplineOutcome { record = record.Copy(), headline = headline, notice = notice };
        }

        /// <summary>The officer is written up. Nothing is found yet: the report waits to be
        /// accepted or contested.</summary>
        public static DisciplineOutcome Write(DisciplineCatalog c, DisciplineRecord record,
                                               int code, int day, int moment, string locationName,
                                               bool strong, string seed)
        {
            var catalogue = c.Code(code);
            // An unknown code files nothing and leaves the record as it was.
            if (catalogue == null)
            {
                return No(record, "No charge", "Nothing chargeable happened.");
            }
            // The id is "shot_{day}_{moment}_{hash}"; the same seed, code, day and moment always
            // produce the same id, which WriteOccurrence relies on.
            var shot = new DisciplineShot
            {
                id = "shot_" + day + "_" + moment + "_" + Hash(seed, code, day, moment) % 100000,
                code = code,
                day = day,
                momentIndex = moment,
                locationName = locationName,
                evidenceStrong = strong,
                finding = "Delivered. Answer it before the committee meets.",
            };
            // Appending and then taking the last MaxShots means a full record loses its oldest
            // report, even if that report is still open.
            var updated = record.Copy();
            updated.shots = updated.shots.Concat(new[] { shot })
                                         .TakeLast(MaxShots)
                                         .ToArray();
            // The notice names the hearing officer or the committee by severity, and adds the
            // referral line for a killing.
            return new DisciplineOutcome
            {
                applied = true,
                record = updated,
                headline = "Incident report " + catalogue.code,
                notice = "\"" + catalogue.reportLanguage + "\" That is what the paper says about what "
                         + "happened in " + locationName + ". It is a " + catalogue.severity.ToLowerInvariant()
                         + "-level charge. You can accept it and take what comes, or contest it and put your own "
                         + "account in front of " + (GoesToHearing(catalogue.severity) ? "a hearing officer" : "the unit committee")
                         + "." + (code == Killing ? " " + KillingReferredLine : ""),
                changes = new[]
                {
                    new DisciplineChange { label = "Shot", delta = code, hasDelta = true, detail = catalogue.title },
                },
            };
        }

        /// <summary>The same report as one occurrence, identified by the command that filed it,
        /// so the same command cannot file it twice.</summary>
        public static DisciplineOutcome WriteOccurrence(DisciplineCatalog c, DisciplineRecord record,
                                                         int code, int day, int moment, string locationName,
                                                         bool strong, string seed, string commandId)
        {
            // The command identity is checked before anything is filed.
            if (!FixedClock.ValidActionId(commandId))
            {
                throw new ArgumentException("A report occurrence requires a valid command identity");
            }
            // Write does the filing; a refusal passes through unchanged.
            var filed = Write(c, record, code, day, moment, locationName, strong, seed);
            if (!filed.applied)
            {
                return filed;
            }
            // Write appends, so the last shot is the one just filed.
            var shot = filed.record.shots.Last();
            var native = shot.id;
            // Tying the id to the command means a repeat of the same command makes the same id,
            // while another command makes a new one.
            var unique = native + "|" + commandId;
            // The check runs against the record as it was before this filing; a duplicate returns
            // a copy of that record, with nothing added.
            if (record.shots.Any(s => s.id == unique))
            {
                return No(record, "Report already recorded",
                          "This incident report is already on the record.");
            }
            // The shot belongs to the fresh copy in filed.record, so changing it in place touches
            // no caller's data. The nativeId keeps the rolls tied to the hash-based id.
            shot.nativeId = native;
            shot.id = unique;
            return filed;
        }

        /// <summary>The chance, in percent, that contesting the report gets it expunged.</summary>
        public static int ContestOdds(DisciplineCatalog c, DisciplineShot shot, DisciplineRecord record,
                                      int literacy, int integrity, bool representative, int day)
        {
            // Weak evidence, literacy 60 (capped at 18), integrity 5 (+10), a representative (+14)
            // and two recent findings (-12) give 46 + 18 + 10 + 14 - 12 = 76; a GREATEST charge
            // brings it to 64.
            var odds = shot.evidenceStrong ? 12 : 46;
            odds += Math.Min(literacy / 3, 18);
            odds += Math.Min(integrity * 2, 16);
            if (representative)
            {
                odds += 14;
            }
            odds -= record.RecentGuilty(day).Length * 6;
            if (shot.Severity(c) == "GREATEST")
            {
                odds -= 12;
            }
            // Clamped so that contesting never wins with certainty and never has no chance at all.
            return Math.Max(2, Math.Min(88, odds));
        }

        /// <summary>The officer accepts the report and takes the reduced sanction.</summary>
        public static DisciplineOutcome Accept(DisciplineCatalog c, DisciplineRecord record, string id,
                                               int day, string seed)
        {
            // Only an open report with this exact id can be answered; a finished or unknown one
            // gets the same refusal.
            var shot = record.shots.FirstOrDefault(s => s.id == id && s.Open);
            // Accepting uses the 70% sanction window and the reduced segregation and good-time
            // amounts.
            return shot == null ? No(record, "Nothing to answer", "That report is already finished.") : Sanction(c, record, shot, day, seed, reduced: true, contested: false);
        }

        /// <summary>The officer contests the report: it is expunged if the roll beats the odds,
        /// otherwise the full sanction applies.</summary>
        public static DisciplineOutcome Contest(DisciplineCatalog c, DisciplineRecord record, string id,
                                                int day, int literacy, int integrity, bool representative, string seed)
        {
            var shot = record.shots.FirstOrDefault(s => s.id == id && s.Open);
            if (shot == null)
            {
                return No(record, "Nothing to answer", "That report is already finished.");
            }
            // Even when the charge has left the catalog, the report stays open and the refusal
            // changes nothing.
            var entry = c.Code(shot.code);
            if (entry == null)
            {
                return No(record, "No charge", "That charge is not on the list.");
            }
            var odds = ContestOdds(c, shot, record, literacy, integrity, representative, day);
            // The roll is 0 to 99 and the report is expunged when the roll is below the odds, so
            // odds of 64 win on rolls 0 to 63. Because the roll depends only on the seed and the
            // original id, retrying gives the same result.
            var roll = Hash(seed, RollId(shot), "contest") % 100;
            var who = GoesToHearing(entry.severity) ? "The hearing officer" : "The committee";
            if (roll < odds)
            {
                // The change is made on a copy, and the report is swapped into a copied record by
                // id, so the record passed in is not altered.
                var overturned = shot.Copy();
                overturned.stage = "EXPUNGED";
                overturned.contested = true;
                overturned.staffRepresentative = representative;
                overturned.finding = "Expunged. " + who + " found the report did not hold.";
                var exonerated = record.Copy();
                exonerated.shots = exonerated.shots.Select(
                    s => s.id == shot.id ? overturned.Copy() : s).ToArray();
                return new DisciplineOutcome
                {
                    applied = true,
                    record = exonerated,
                    headline = "Report expunged",
                    notice = who + " read your statement" + (representative ? ", heard your staff representative," : "")
                             + " and found the report did not hold. Incident report " + entry.code
                             + " comes off as expunged. It stays on the list, marked, because "
                             + "nothing here is ever really deleted.",
                    changes = new[]
                    {
                        new DisciplineChange { label = "Shot " + entry.code, detail = "Expunged" },
                    },
                };
            }
            // A lost contest gets the full sanction and is marked contested; the representative
            // flag is kept on the finding.
            var notGuilty = shot.Copy();
            notGuilty.staffRepresentative = representative;
            return Sanction(c, record, notGuilty, day, seed, reduced: false, contested: true);
        }

        /// <summary>Rolls stay tied to the report as it was first filed.</summary>
        private static string RollId(DisciplineShot shot)
        {
            // Shots from WriteOccurrence have a nativeId; shots written directly use their own id.
            return string.IsNullOrEmpty(shot.nativeId) ? shot.id : shot.nativeId;
        }

        /// <summary>The finding: privileges lost, days segregated, good time taken. An accepted
        /// report takes the reduced sanction; a contested finding runs at full weight. A second
        /// finding at the same severity inside ninety days lengthens the sanction.</summary>
        private static DisciplineOutcome Sanction(DisciplineCatalog c, DisciplineRecord record, DisciplineShot shot,
                                                  int day, string seed, bool reduced, bool contested)
        {
            var entry = c.Code(shot.code);
            if (entry == null)
            {
                return No(record, "No charge", "That charge is not on the list.");
            }
            // The "sanction" salt makes this roll independent of the contest roll. This one roll
            // drives the segregation, good-time and work-assignment chances.
            var roll = Hash(seed, RollId(shot), "sanction") % 100;
            // Counts earlier findings at the same severity within ninety days. The report being
            // found is still open, so it is not counted.
            var repeat = record.shots.Count(s => s.Guilty
                                                 && s.Severity(c) == entry.severity
                                                 && day - s.day <= 90);
            int severityDays;
            switch (entry.severity)
            {
                case "GREATEST": severityDays = 30; break;
                case "HIGH": severityDays = 18; break;
                case "MODERATE": severityDays = 9; break;
                default: severityDays = 4; break;
            }
            // A HIGH charge with one repeat gives 18 + 5 = 23 days; accepted, that is 23 * 70 /
            // 100 = 16, since integer division rounds down.
            var inWindow = (severityDays + repeat * 5) * (reduced ? 70 : 100) / 100;
            string[] privileges;
            switch (entry.severity)
            {
                case "GREATEST": privileges = new[] { "COMMISSARY", "VISITS", "PHONE", "RECREATION", "PROGRAMS" }; break;
                case "HIGH": privileges = new[] { "COMMISSARY", "VISITS", "RECREATION" }; break;
                case "MODERATE": privileges = new[] { "COMMISSARY", "RECREATION" }; break;
                default: privileges = new[] { "RECREATION" }; break;
            }
            // A killing always gets 6 segregation windows, even when accepted. GREATEST gets 4 or
            // 6. HIGH gets 2 or 3 only when the roll is below its percent, and other severities
            // get none.
            var segregation = entry.code == Killing
                ? GreatestSegregationDays
                : (entry.severity == "GREATEST" ? (reduced ? GreatestSegregationDaysReduced : GreatestSegregationDays)
                : (entry.severity == "HIGH" && roll < HighSegregationPercentFor(entry.code)
                    ? (reduced ? 2 : HighSegregationDays) : 0));
            // Good time lost: GREATEST 27 or 41, HIGH 14 or 21. MODERATE loses 7 whenever the roll
            // is under 40, accepted or not, and LOW loses none.
            var taken = entry.severity == "GREATEST"
                ? (reduced ? GreatestGoodTimeLostReduced : GreatestGoodTimeLost)
                : (entry.severity == "HIGH"
                    ? (reduced ? 14 : 21)
                    : (entry.severity == "MODERATE" && roll < 40 ? 7 : 0));
            // The roll is always below 100 and never below 0, so the job is lost exactly when the
            // condition holds: any GREATEST charge, HIGH with a roll under 45, or code 219 with a
            // roll under 70.
            var lost = roll < (entry.severity == "GREATEST" || (entry.severity == "HIGH" && roll < 45) || (entry.code == 219 && roll < 70)
                               ? 100 : 0);
            var extra = entry.severity == "MODERATE" || entry.severity == "LOW";

            var sanctioned = shot.Copy();
            sanctioned.stage = "SANCTIONED";
            sanctioned.contested = contested;
            // Privileges come back on day + inWindow; Allows and RestrictionReason compare against
            // this value.
            sanctioned.sanctionUntilDay = day + inWindow;
            sanctioned.privilegesLost = privileges;
            sanctioned.segregationDays = segregation;
            sanctioned.goodTimeDaysLost = taken;
            sanctioned.lostJob = lost;
            sanctioned.extraDuty = extra;
            sanctioned.finding = contested
                ? "Found. You contested it and the finding went against you, so nothing was shaved off."
                : "Found. You accepted it, and the sanction was reduced for not contesting.";
            // The report is replaced by id in a copied record, and the running good-time total
            // grows. Dropping the report later under MaxShots does not reduce that total.
            var updated = record.Copy();
            updated.shots = updated.shots.Select(s => s.id == shot.id ? sanctioned.Copy() : s).ToArray();
            updated.goodTimeDaysLost += taken;

            var who = GoesToHearing(entry.severity) ? "The hearing officer" : "The committee";
            // Every privilege comes from the switch above, so PrivilegeLabel never throws here.
            var losing = string.Join(", ", privileges.Select(p => PrivilegeLabel(p).ToLowerInvariant()));
            var changes = new System.Collections.Generic.List<DisciplineChange>
            {
                new DisciplineChange { label = "Privileges lost", delta = inWindow, hasDelta = true, detail = losing },
            };
            // The good-time line carries a negative delta, unlike the privilege and segregation
            // lines.
            if (taken > 0)
            {
                changes.Add(new DisciplineChange
                {
                    label = "Good time lost", delta = -taken, hasDelta = true,
                    detail = entry.code == Killing ? "No date left to move" : "Days added to your sentence",
                });
            }
            if (segregation > 0)
            {
                changes.Add(new DisciplineChange { label = "Segregation", delta = segregation, hasDelta = true, detail = "Action windows" });
            }
            if (lost)
            {
                changes.Add(new DisciplineChange { label = "Work assignment", detail = "Taken" });
            }
            if (entry.code == Killing)
            {
                changes.Add(new DisciplineChange { label = "Prosecution", detail = "Life without parole" });
            }
            // The notice adds a sentence for each sanction part that applies, the repeat sentence
            // when repeat is above zero, and the conviction line for a killing.
            return new DisciplineOutcome
            {
                applied = true,
                record = updated,
                headline = "Found on " + entry.code,
                notice = who + " found the charge. You lose " + losing + " for " + inWindow + " days."
                         + (segregation > 0 ? " You go to segregation." : "")
                         + (taken > 0 ? " " + taken + (entry.code == Killing ? " days of good conduct time are gone." : " days of good conduct time are gone, which moves your date.") : "")
                         + (lost ? " Your work assignment is taken." : "")
                         + (extra ? " Extra duty is added to your week." : "")
                         + (repeat > 0 ? " It is not your first at this level in ninety days, so the sanction is longer than it would have been." : "")
                         + (entry.code == Killing ? " " + KillingConvictionLine : ""),
                segregationDays = segregation,
                lostJob = lost,
                changes = changes.ToArray(),
            };
        }

        /// <summary>
        /// Maps the five stored privilege keys to display labels and throws on any other key.
        /// </summary>
        public static string PrivilegeLabel(string privilege)
        {
            switch (privilege)
            {
                case "COMMISSARY": return "Commissary";
                case "VISITS": return "Visits";
                case "PHONE": return "Phone";
                case "RECREATION": return "Recreation";
                case "PROGRAMS": return "Programs";
                default: throw new ArgumentException("Unknown privilege");
            }
        }

        /// <summary>
        /// A privilege is allowed unless some running sanction lists it.
        /// </summary>
        public static bool Allows(DisciplineRecord record, string privilege, int day)
        {
            return !record.PrivilegesLostOn(day).Contains(privilege);
        }

        public static string RestrictionReason(DisciplineRecord record, string privilege, int day)
        {
            // When several running sanctions cover the privilege, the one that ends last is cited.
            // A sanction until day 13, seen on day 10, reads "3 more days".
            var shot = record.shots
                .Where(s => s.Guilty && day < s.sanctionUntilDay && s.privilegesLost.Contains(privilege))
                .OrderByDescending(s => s.sanctionUntilDay)
                .FirstOrDefault();
            if (shot == null)
            {
                // Null, not an empty string, means the privilege is not suspended.
                return null;
            }
            var days = shot.sanctionUntilDay - day;
            return PrivilegeLabel(privilege) + " is suspended for " + days + " more day"
                   + (days == 1 ? "" : "s") + " on incident report " + shot.code + ".";
        }

        public static string Summary(DisciplineRecord record, int day)
        {
            // Checks run in order: empty record, then a pending report, then suspended privileges.
            if (record.shots.Length == 0)
            {
                return "Clear record";
            }
            // Any open report gives this line, and open reports are not counted.
            if (record.OpenShot != null)
            {
                return "1 report waiting on your answer";
            }
            var suspended = record.PrivilegesLostOn(day).Length;
            // With suspensions the line shows the count of suspended privileges and findings;
            // otherwise it shows findings and total good time lost.
            return suspended > 0
                ? suspended + " privilege" + (suspended == 1 ? "" : "s") + " suspended • "
                  + record.GuiltyCount + " found"
                : record.GuiltyCount + " found • " + record.goodTimeDaysLost + " days good time lost";
        }
    }
}
