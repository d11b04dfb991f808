/*
 * Replays 7055 recorded native hobby craft cases through HobbyCraftRules. Each row runs the rule
 * its operation names and compares the result with the recorded one, judging complex values as
 * equal when encode turns them into the same text. For rows that pass in a state, the state's
 * encoding is taken before the call and compared after it, so a rule that changes its input fails.
 * Each branch a row takes adds a tag to a set, and a fixed list of tags must all be present at the
 * end. That proves the fixture covers every outcome and not only that the cases it has agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bars.Gameplay;

namespace Bars
{
    /// <summary>
    /// A single fixture row. Each operation reads only the fields it needs, and the rest keep their
    /// defaults.
    /// </summary>
    [Serializable] public sealed class HobbyCraftNativeCase
    {
        public string operation, disciplineId = "", seasonId = "", materialId = "", commissionId = "",
            pieceId = "", buyerId = "", buyerName = "", seed = "",
            expectedText = "", expectedAccess = "", expectedFloat = "", grade = "STANDARD", studentName = "";
        public string[] parts, expectedNotices;
        public int units, credits, day, moment, stamina, expectedInt, recordIndex, studentSkill;
        public bool isInmate, inTheRoom, expectedFlag, expectedAccessFlag;
        public CraftPiece piece;
        public HobbyCraftState state, expectedState;
        public DisciplineRecord record;
        public CraftCandidate[] candidates;
        public CraftOutcome expectedOutcome;
    }
    [Serializable] public sealed class HobbyCraftNativeCases
    {
        public int schemaVersion;
        public SourceDigest[] sources;
        public HobbyCraftNativeCase[] cases;
    }

    public static class BarsHobbyCraftVerification
    {
        /// <summary>
        /// The log is called with no null test, so callers must supply one.
        /// </summary>
        public static int Validate(GameplayCatalog game, DisciplineCatalog discipline, HobbyCraftCatalog catalog,
            HobbyCraftNativeCases data, Func<object, string> encode, Action<string> log)
        {
            int checks = 0;
            void check(bool ok, string label) { checks++; if (!ok) throw new InvalidOperationException("Native hobby craft mismatch: " + label); }
            // The catalog is validated against the gameplay catalog before any row runs, and that
            // call is not counted.
            catalog.Validate(game);
            check(data.schemaVersion == 1 && data.cases.Length == 7055, "fixture shape");
            // The set compares tags by ordinal, so tags that differ only in case are kept apart.
            var reached = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < data.cases.Length; i++)
            {
                // The label joins the operation with the row index, as in "buy #12", so a failure
                // points to its row.
                var row = data.cases[i]; string label = row.operation + " #" + i;
                // Roll, season and value rows have no state to check, so they skip the snapshot.
                string originalJson = row.operation == "roll" || row.operation == "season" || row.operation == "value" ? null : encode(row.state);
                switch (row.operation)
                {
                    case "roll":
                        check(HobbyCraftRules.Roll(row.parts) == row.expectedInt, label); break;
                    case "season":
                        // The multiplier is compared with exact float equality against the parsed
                        // text.
                        check(HobbyCraftRules.SeasonMultiplier(row.disciplineId, row.seasonId) == float.Parse(row.expectedFloat, CultureInfo.InvariantCulture) &&
                              HobbyCraftRules.ShowOpen(row.seasonId) == row.expectedFlag, label); break;
                    case "value":
                        check(HobbyCraftRules.PieceValue(catalog, row.piece, row.seasonId) == row.expectedInt &&
                              HobbyCraftRules.QualityWord(row.piece.quality) == row.expectedText, label);
                        reached.Add("word-" + row.expectedText); break;
                    case "block":
                        var enrollmentWhy = HobbyCraftRules.EnrollmentBlock(row.state, row.record, row.isInmate, row.day);
                        var accessWhy = HobbyCraftRules.AccessBlock(row.state, row.record, row.isInmate, row.day, row.inTheRoom);
                        // A null reason means open. It is compared as an empty string plus a flag,
                        // so null and an empty reason stay distinct.
                        check((enrollmentWhy ?? "") == row.expectedText && (enrollmentWhy != null) == row.expectedFlag &&
                              (accessWhy ?? "") == row.expectedAccess && (accessWhy != null) == row.expectedAccessFlag, label);
                        // Only the reason's first word is tagged, so a reason starting "You" adds
                        // "enrollment-You".
                        reached.Add("enrollment-" + (enrollmentWhy == null ? "open" : enrollmentWhy.Split(' ')[0]));
                        reached.Add("access-" + (accessWhy == null ? "open" : accessWhy.Split(' ')[0])); break;
                    case "enroll":
                        Check(HobbyCraftRules.Enroll(catalog, row.state, row.day)); break;
                    case "buy":
                        Check(HobbyCraftRules.BuyMaterial(catalog, row.state, row.materialId, row.units, row.credits, row.day, row.grade)); break;
                    case "teach":
                        // The taught level is checked on its own before the teaching outcome, and
                        // it gets its own label.
                        check(HobbyCraftRules.TaughtLevel(row.state, row.disciplineId, row.studentSkill) == row.expectedInt, label + " taught level");
                        Check(HobbyCraftRules.Teach(catalog, row.state, row.disciplineId, row.studentSkill, row.studentName, row.day)); break;
                    case "work":
                        var worked = HobbyCraftRules.Work(catalog, row.state, row.disciplineId, row.commissionId, row.day, row.moment, row.stamina, row.seed);
                        Check(worked);
                        // A finished piece is tagged by its name, or as "commissioned" when its
                        // commission id is not empty.
                        if (worked.hasFinishedPiece) reached.Add("piece-" + (worked.finishedPiece.commissionId == "" ? worked.finishedPiece.name : "commissioned"));
                        break;
                    case "mail":
                        Check(HobbyCraftRules.MailHome(catalog, row.state, row.pieceId, row.credits, row.day)); break;
                    case "sell":
                        Check(HobbyCraftRules.SellInside(catalog, row.state, row.pieceId, row.buyerId, row.buyerName, row.seasonId, row.day)); break;
                    case "deliver":
                        var delivered = HobbyCraftRules.DeliverCommission(catalog, row.state, row.pieceId, row.day);
                        Check(delivered);
                        // A delivery counts as late only when its detail contains this exact
                        // phrase.
                        if (delivered.detail.Contains(" and they noticed.")) reached.Add("deliver-late");
                        break;
                    case "show":
                        Check(HobbyCraftRules.EnterShow(catalog, row.state, row.pieceId, row.seasonId, row.day, row.seed)); break;
                    case "day":
                        var day = HobbyCraftRules.AdvanceDay(catalog, discipline, row.state, row.day, row.record, row.candidates, row.seed);
                        // The new state is compared by encoding, and the notices must match in
                        // order.
                        check(encode(day.state) == encode(row.expectedState) && day.notices.SequenceEqual(row.expectedNotices), label);
                        // The tag is chosen in order: "idle" if not enrolled before, "barred" if
                        // enrolled before but not after, "commissioned" if there are more
                        // commissions after than commissions still due before, "cold" if missed
                        // commissions rose, and otherwise "quiet". Example: on day 5, commissions
                        // due on days 3 and 8 leave one still due, so two commissions after the
                        // step gives "commissioned".
                        reached.Add("day-" + (!row.state.enrolled ? "idle" : !day.state.enrolled ? "barred" :
                            day.state.commissions.Length > row.state.commissions.Count(x => row.day <= x.dueDay) ? "commissioned" :
                            day.state.commissionsMissed > row.state.commissionsMissed ? "cold" : "quiet")); break;
                    case "summary":
                        var summary = HobbyCraftRules.Summary(catalog, row.state, row.day);
                        check(summary == row.expectedText, label);
                        // The tag takes the summary's last space-separated word.
                        reached.Add("summary-" + summary.Split(' ').Last()); break;
                    // An unknown operation throws at once instead of being skipped.
                    default: throw new InvalidOperationException("Native hobby craft mismatch: unknown operation " + row.operation);
                }
                // The state is encoded again after the rule has run, and it must match the
                // snapshot.
                if (originalJson != null) check(encode(row.state) == originalJson, label + " leaves its input unchanged");
                // This helper uses the current row and label. It compares the encoded outcome with
                // the expected one, then tags the operation with the headline text before the
                // first colon.
                void Check(CraftOutcome actual) { check(encode(actual) == encode(row.expectedOutcome), label); reached.Add(row.operation + "-" + actual.headline.Split(':')[0]); }
            }
            // Every listed tag must have been reached, and each one counts as a check.
            foreach (string r in new[] { "word-Show piece", "word-Good work", "word-Solid", "word-Rough", "word-Barely finished",
                "enrollment-open", "enrollment-Hobby", "enrollment-You", "enrollment-Programs", "enrollment-Recreation",
                "access-open", "access-Hobby", "access-You", "access-Programs", "access-Recreation", "access-The",
                "enroll-On the hobby craft list", "enroll-Already on the list",
                "buy-Ordered from the hobby shop", "buy-Over the property limit", "buy-Not enough on the books", "buy-The shop does not carry that",
                "work-Session at the bench", "work-Finished", "work-Not a craft", "work-Something else is on the bench", "work-Finished work is stacking up", "work-Too tired for the bench", "work-No material for it",
                "piece-Tooled leather wallet", "piece-Cut leather belt", "piece-Canvas portrait", "piece-Painted canvas board",
                "piece-Beaded medallion", "piece-Beaded keychain", "piece-Hand-painted card", "piece-Hand-drawn card", "piece-Carved model",
                "piece-Carved blank", "piece-commissioned",
                "mail-Mailed out", "mail-No postage", "mail-Somebody paid for that", "mail-Nothing to mail",
                "sell-Sold on the compound", "sell-That one is spoken for", "deliver-Commission filled", "deliver-Delivered, barely", "deliver-No commission", "deliver-late",
                "show-Placed in the craft sale", "show-Sold at the craft sale", "show-Not up to the table", "show-The sale is not open", "show-That one is spoken for",
                "day-idle", "day-barred", "day-commissioned", "day-cold", "day-quiet", "summary-days", "summary-up", "summary-waiting", "summary-move", "summary-clear" })
                check(reached.Contains(r), "fixture reaches " + r);
            log("[BarsHobbyCraftVerification] PASS " + checks + " checks; " + data.cases.Length + " native hobby craft cases; detached rules only");
            return checks;
        }
    }
}
