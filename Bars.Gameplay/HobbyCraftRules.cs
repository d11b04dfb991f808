/*
 * Pure rule functions for an inmate hobby-craft program: each call takes a catalog and the current
 * HobbyCraftState and returns a new state inside a CraftOutcome or CraftDay, plus deltas for
 * credits, stamina, respect, heat and resident relations that the caller applies elsewhere. An
 * inmate signs up, orders graded material, works a piece over several bench sessions, then mails,
 * sells, delivers or enters the finished piece. AdvanceDay runs once a day to remove the inmate
 * after a serious report, expire overdue commissions and sometimes add a new one. Randomness comes
 * only from Roll, which hashes a world seed with day and context strings, so the same inputs
 * always give the same result. Every state change goes through Copy so the caller's state object
 * is not modified.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Bars.Gameplay
{
    // Hobby craft: the Recreation Department hobby shop. Inmates sign up, order
    // material, work pieces at the bench over several sessions, and then mail them
    // home, sell them, deliver them against a commission, or enter them in the sale.
    public static class HobbyCraftRules
    {
        /// <summary>
        /// Skill at or above this marks a master; IsMaster, Teach and TaughtLevel all compare
        /// against it.
        /// </summary>
        public const int MasterSkill = 80;

        /// <summary>
        /// Formats with the invariant culture so day numbers and credits read the same in every
        /// locale.
        /// </summary>
        static string N(int value) { return value.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Appends an entry and keeps only the newest c.logKept entries; with logKept 3 and four
        /// entries, the oldest is skipped. A logKept of zero or less leaves the log empty.
        /// </summary>
        static string[] Log(HobbyCraftCatalog c, string[] log, string entry)
        {
            var all = log.Append(entry).ToArray();
            return all.Skip(Math.Max(0, all.Length - c.logKept)).ToArray();
        }

        /// <summary>
        /// Missing ids count as 0, so a skill or material never recorded reads as none; with
        /// duplicate ids the first one wins.
        /// </summary>
        static int Get(DevelopmentValue[] values, string id)
        {
            return values.FirstOrDefault(v => v.id == id)?.value ?? 0;
        }

        /// <summary>
        /// Looks up the stored grade for a material and normalises it through CraftGrade.Named,
        /// which also receives null when nothing is stored.
        /// </summary>
        public static string GradeHeld(HobbyCraftState state, string materialId)
        {
            return CraftGrade.Named(state.materialGrades.FirstOrDefault(g => g.id == materialId)?.grade);
        }

        public static bool IsMaster(HobbyCraftState state, string disciplineId)
        {
            return Skill(state, disciplineId) >= MasterSkill;
        }

        /// <summary>
        /// Integer division drops a point every three skill levels: skill 30 with no grade penalty
        /// gives 26 - 10 = 16 percent, and skill 78 or more brings the base to zero before the
        /// grade penalty. The result is held to 0..60.
        /// </summary>
        public static int SpoilChance(int skillLevel, string grade)
        {
            return FavourRules.Clamp(26 - skillLevel / 3 + CraftGrade.SpoilPenalty(grade), 0, 60);
        }

        /// <summary>
        /// Returns a new array: appends the id when absent, otherwise rebuilds every entry with the
        /// new value on the matching id.
        /// </summary>
        static DevelopmentValue[] Put(DevelopmentValue[] values, string id, int value)
        {
            if (!values.Any(v => v.id == id))
                return values.Append(new DevelopmentValue { id = id, value = value }).ToArray();
            return values.Select(v => new DevelopmentValue { id = v.id, value = v.id == id ? value : v.value }).ToArray();
        }

        /// <summary>
        /// Works on Copy() results, then either changes the first matching grade or appends a new
        /// entry.
        /// </summary>
        static CraftGradeHeld[] PutGrade(CraftGradeHeld[] values, string id, string grade)
        {
            var all = values.Select(v => v.Copy()).ToArray();
            var existing = all.FirstOrDefault(v => v.id == id);
            if (existing != null) { existing.grade = grade; return all; }
            return all.Append(new CraftGradeHeld { id = id, grade = grade }).ToArray();
        }

        /// <summary>
        /// Failure or no-op reply: the state comes back as an unchanged copy, and success defaults
        /// to an empty string, which is neither "true" nor "false".
        /// </summary>
        static CraftOutcome Result(HobbyCraftState state, string headline, string detail, string success = "")
        {
            return new CraftOutcome { state = state.Copy(), headline = headline, detail = detail, success = success };
        }

        // Deterministic roll, 0..99.
        public static int Roll(params string[] parts)
        {
            using (var sha = SHA256.Create())
            {
                // Joining with "|" keeps part boundaries in the hashed text, so ("ab","c") and
                // ("a","bc") hash differently.
                var data = sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("|", parts)));
                int value = 0;
                // Packs the first four hash bytes big-endian into an int, which may come out
                // negative.
                for (int i = 0; i < 4; i++) value = (value << 8) | data[i];
                // The unsigned shift clears the sign bit so the modulo always yields 0..99.
                return (value >>> 1) % 100;
            }
        }

        // The bench, the tools, and the cupboards are in one room.
        public static bool BenchIsHere(HobbyCraftCatalog c, string roomId)
        {
            // Plain id comparison; AccessBlock takes the result of this test as its inTheRoom
            // flag.
            return roomId == c.benchRoomId;
        }

        // Seasonal multiplier: cards sell in the autumn and for the holidays, leather
        // in the autumn and summer, painting and beadwork in the winter.
        public static float SeasonMultiplier(string disciplineId, string seasonId)
        {
            // Season matching ignores case and treats null as empty, which falls to the default of
            // 1; discipline ids must match exactly.
            switch ((seasonId ?? "").ToLowerInvariant())
            {
                case "autumn": case "fall":
                    if (disciplineId == "cards") return 1.5f;
                    if (disciplineId == "leather") return 1.1f;
                    return 1f;
                case "winter":
                    if (disciplineId == "cards") return 2.4f;
                    if (disciplineId == "painting") return 1.3f;
                    if (disciplineId == "beadwork") return 1.15f;
                    return 1f;
                case "summer":
                    if (disciplineId == "leather") return 1.1f;
                    return 1f;
                default: return 1f;
            }
        }

        /// <summary>
        /// The craft sale is open only in autumn (or "fall") and winter, case-insensitively;
        /// EnterShow refuses entries otherwise.
        /// </summary>
        public static bool ShowOpen(string seasonId)
        {
            string id = (seasonId ?? "").ToLowerInvariant();
            return id == "autumn" || id == "fall" || id == "winter";
        }

        public static int Skill(HobbyCraftState state, string disciplineId)
        {
            return Get(state.skills, disciplineId);
        }

        // What a finished piece is worth: the craft's base value scaled by quality
        // and by the season.
        public static int PieceValue(HobbyCraftCatalog c, CraftPiece piece, string seasonId)
        {
            // An unknown discipline falls back to a base value of 10 rather than failing.
            var craft = c.Discipline(piece.disciplineId);
            int @base = craft != null ? craft.baseValue : 10;
            // Quality 0 gives 0.45 of base and quality 100 gives 1.45, so quality 55 sells at
            // exactly base.
            float quality = 0.45f + piece.quality / 100f;
            float value = @base * quality;
            value *= SeasonMultiplier(piece.disciplineId, seasonId);
            // Truncates and never returns less than 1. Example: base 30, quality 50 gives 30 *
            // 0.95 = 28.5; winter painting multiplies by 1.3 to 37.05, which truncates to 37.
            return Math.Max(1, (int)value);
        }

        /// <summary>
        /// Bands: 85 and up, 70 to 84, 50 to 69, 35 to 49, and below 35. The 70 cut also decides
        /// good piece names, respect on finishing and respect on a sale.
        /// </summary>
        public static string QualityWord(int quality)
        {
            if (quality >= 85) return "Show piece";
            if (quality >= 70) return "Good work";
            if (quality >= 50) return "Solid";
            if (quality >= 35) return "Rough";
            return "Barely finished";
        }

        // ---- The program itself --------------------------------------------------

        public static string EnrollmentBlock(HobbyCraftState state, DisciplineRecord record, bool isInmate, int day)
        {
            // Returns null when signing up is allowed, otherwise the reason text. An already
            // enrolled inmate gets null before the bar and restriction checks run.
            if (!isInmate) return "Hobby craft is an inmate program. You run the tool count, you do not sit at the bench.";
            if (state.enrolled) return null;
            // Example: barred until day 20 and it is day 14, so the message says 6 days; from day
            // 20 on the bar no longer applies.
            if (day < state.barredUntilDay)
                return "You were removed from the hobby craft list. You can sign up again in " + N(state.barredUntilDay - day) + " days.";
            // A PROGRAMS restriction is checked before RECREATION, so when both apply the PROGRAMS
            // reason is the one shown.
            string blocked = DisciplineRules.RestrictionReason(record, "PROGRAMS", day);
            if (blocked != null) return blocked;
            string rec = DisciplineRules.RestrictionReason(record, "RECREATION", day);
            if (rec != null) return rec;
            return null;
        }

        // What stops an enrolled inmate from actually reaching the bench, from the
        // material cupboard, or from picking up a tool.
        public static string AccessBlock(HobbyCraftState state, DisciplineRecord record, bool isInmate, int day, bool inTheRoom)
        {
            // Same restriction order as EnrollmentBlock but no bar check, since removal also
            // clears enrolled; the room test comes last so a restriction reason wins over
            // location.
            if (!isInmate) return "Hobby craft is an inmate program.";
            if (!state.enrolled) return "You are not signed up for hobby craft.";
            string blocked = DisciplineRules.RestrictionReason(record, "PROGRAMS", day);
            if (blocked != null) return blocked;
            string rec = DisciplineRules.RestrictionReason(record, "RECREATION", day);
            if (rec != null) return rec;
            if (!inTheRoom) return "The bench, the tools, and your craft locker are in the Education Center vocational shop. You have to be standing there to work.";
            return null;
        }

        /// <summary>
        /// Enroll does not check eligibility itself; EnrollmentBlock holds those checks.
        /// </summary>
        public static CraftOutcome Enroll(HobbyCraftCatalog c, HobbyCraftState state, int day)
        {
            if (state.enrolled) return Result(state, "Already on the list", "You signed up on day " + N(state.enrolledOnDay) + ".");
            var next = state.Copy();
            next.enrolled = true;
            next.enrolledOnDay = day;
            // Signing up clears any earlier bar day.
            next.barredUntilDay = 0;
            next.log = Log(c, state.log, "Day " + N(day) + ": signed up for hobby craft.");
            return new CraftOutcome
            {
                state = next,
                headline = "On the hobby craft list",
                detail = "Recreation put your name down and issued you a locker number. Materials come from the hobby shop, tools are counted in and out, and a serious report takes it all back.",
                success = "true"
            };
        }

        // ---- The hobby shop: order forms, not a rigged machine ------------------

        // The grade sets the price. Adding to material already held of a lower grade
        // keeps the lower grade for the whole box.
        public static CraftOutcome BuyMaterial(HobbyCraftCatalog c, HobbyCraftState state, string materialId, int units, int credits, int day, string grade = "STANDARD")
        {
            var material = c.Material(materialId);
            if (material == null) return Result(state, "The shop does not carry that", "Nothing on the order form matches.");
            // Zero or negative units are treated as an order of one.
            int n = Math.Max(1, units);
            // The cap counts everything already held across all materials plus this order.
            if (state.MaterialUnits + n > c.materialLimit)
                return Result(state, "Over the property limit", "Hobby craft material is capped at " + N(c.materialLimit) + " units and you have room for " + N(Math.Max(0, c.materialLimit - state.MaterialUnits)) + ". Finish something before you order more.", "false");
            grade = CraftGrade.Named(grade);
            // Integer ceiling of price * units * scale / 100. Example: price 7, 3 units, scale 120
            // gives 2520 + 99 = 2619, divided by 100 is 26 credits rather than 25.
            int cost = (material.price * n * CraftGrade.PriceScale(grade) + 99) / 100;
            // Only the credits passed in are checked; the balance itself lives with the caller,
            // who applies creditsDelta.
            if (cost > credits) return Result(state, "Not enough on the books", material.name + " in " + CraftGrade.Label(grade).ToLowerInvariant() + " runs " + N(cost) + " credits for " + N(n) + " and you have " + N(credits) + ".", "false");
            int held = Get(state.materials, materialId);
            string heldGrade = GradeHeld(state, materialId);
            // When material is already held, the box takes the lower-ranked of the held and
            // ordered grades; with an empty box the ordered grade replaces whatever was stored.
            string next = held > 0 && CraftGrade.Rank(heldGrade) < CraftGrade.Rank(grade) ? heldGrade : grade;
            var nextState = state.Copy();
            nextState.materials = Put(state.materials, materialId, held + n);
            nextState.creditsSpent = state.creditsSpent + cost;
            nextState.materialGrades = PutGrade(state.materialGrades, materialId, next);
            nextState.log = Log(c, state.log, "Day " + N(day) + ": ordered " + N(n) + " " + material.name + " (" + CraftGrade.Label(grade).ToLowerInvariant() + ").");
            // The receipt text names the ordered grade, and this note explains when the stored
            // grade differs.
            string note = next != grade ? " You already had " + CraftGrade.Label(heldGrade).ToLowerInvariant() + " in the box, and the box is only as good as what is in it." : "";
            return new CraftOutcome
            {
                state = nextState,
                headline = "Ordered from the hobby shop",
                detail = N(n) + " of " + material.name + ", " + CraftGrade.Label(grade).ToLowerInvariant() + ", for " + N(cost) + " credits. It goes on the property card in your name." + note,
                creditsDelta = -cost,
                success = "true"
            };
        }

        // One bench session. Starting a piece uses up material; each session adds to
        // the piece's quality, and a spoiled session loses the piece but still teaches
        // a little. After the craft's number of sessions the piece is finished.
        public static CraftOutcome Work(HobbyCraftCatalog c, HobbyCraftState state, string disciplineId, string commissionId, int day, int momentIndex, int stamina, string worldSeed)
        {
            // Checks run in a set order: known craft, no other craft on the bench, room for
            // another piece when starting, stamina, then material when starting.
            var craft = c.Discipline(disciplineId);
            if (craft == null) return Result(state, "Not a craft", "That is not on the hobby craft list.");
            // hasProject is the flag for an active piece; project is reset to an empty
            // CraftProject rather than null when nothing is on the bench.
            var project = state.hasProject ? state.project : null;
            if (project != null && project.disciplineId != disciplineId)
                return Result(state, "Something else is on the bench", "You have " + (c.Discipline(project.disciplineId)?.name ?? project.disciplineId) + " part-finished. The room does not let you keep two lockers going.", "false");
            // The piece limit only blocks starting a new piece; a piece already on the bench can
            // still be finished past it.
            if (project == null && state.pieces.Length >= c.pieceLimit)
                return Result(state, "Finished work is stacking up", "You are holding " + N(state.pieces.Length) + " pieces and the limit is " + N(c.pieceLimit) + ". Mail something home, sell it, or enter it before they issue you tools again.", "false");
            if (stamina < craft.staminaCost)
                return Result(state, "Too tired for the bench", craft.name + " takes " + N(craft.staminaCost) + " stamina and you have " + N(stamina) + ". Rushed work at the bench is worse than no work.", "false");

            var material = c.Material(craft.materialId);
            int held = Get(state.materials, craft.materialId);
            bool starting = project == null;
            // Material is consumed only on the first session: unitsPerPiece units, or one unit
            // when the material is not in the catalog.
            if (starting && held < (material != null ? material.unitsPerPiece : 1))
                return Result(state, "No material for it", craft.name + " starts with " + (material?.name ?? craft.materialId) + ". The hobby shop takes orders.", "false");

            int skill = Skill(state, disciplineId);
            int session = project != null ? project.sessionsDone : 0;
            // The session index is part of the key, so a second session on the same day and moment
            // rolls differently from the first.
            int roll = Roll(worldSeed, disciplineId, "session", N(day), N(momentIndex), N(session));
            // The grade is fixed when a piece is started and stored on the project, so buying
            // different material mid-piece does not change it.
            string held2 = project != null ? CraftGrade.Named(project.materialGrade) : GradeHeld(state, craft.materialId);
            // Example: skill 40, grade offset 0 and roll 71 give 71 % 34 = 3, so 28 + 20 + 3 = 51;
            // the roll adds 0 to 33.
            int quality = FavourRules.Clamp(28 + skill / 2 + CraftGrade.QualityOffset(held2) + roll % 34, 0, 100);
            // A continuing session copies the material list unchanged; a starting one writes the
            // reduced count.
            DevelopmentValue[] materials = starting
                ? Put(state.materials, craft.materialId, Math.Max(0, held - (material != null ? material.unitsPerPiece : 1)))
                : state.materials.Select(m => new DevelopmentValue { id = m.id, value = m.value }).ToArray();

            // Spoilage: lower with skill, higher with poorer material.
            int spoilChance = SpoilChance(skill, held2);
            // The spoil check uses its own "spoil" roll, separate from the quality roll.
            if (Roll(worldSeed, disciplineId, "spoil", N(day), N(momentIndex), N(session)) % 100 < spoilChance)
            {
                // A spoiled piece loses its material and all sessions so far, while stamina is
                // still charged and skill rises by one, capped at 100.
                var ruined = state.Copy();
                ruined.materials = materials;
                ruined.hasProject = false;
                ruined.project = new CraftProject();
                ruined.skills = Put(state.skills, disciplineId, Math.Min(100, skill + 1));
                ruined.piecesSpoiled = state.piecesSpoiled + 1;
                ruined.log = Log(c, state.log, "Day " + N(day) + ": ruined a " + craft.name.ToLowerInvariant() + " piece at the bench.");
                return new CraftOutcome
                {
                    state = ruined,
                    headline = "Ruined it",
                    detail = "The " + craft.name.ToLowerInvariant() + " went wrong and there is no saving it. The " + (material?.name ?? craft.materialId).ToLowerInvariant() + " is gone with it. You know one more thing than you did this morning, which is the only thing you got out of it.",
                    staminaCost = craft.staminaCost,
                    success = "false"
                };
            }

            // Quality accumulates as a sum across sessions and is averaged only when the piece is
            // finished.
            var next = new CraftProject
            {
                disciplineId = disciplineId,
                materialGrade = held2,
                sessionsDone = (project != null ? project.sessionsDone : 0) + 1,
                qualityPoints = (project != null ? project.qualityPoints : 0) + quality,
                commissionId = string.IsNullOrWhiteSpace(project?.commissionId) ? commissionId : project.commissionId,
                startedDay = project != null ? project.startedDay : day
            };

            // With fewer sessions done than the craft needs, the updated project is stored and no
            // piece is made.
            if (next.sessionsDone < craft.sessions)
            {
                var n = state.Copy();
                n.materials = materials;
                n.hasProject = true;
                n.project = next;
                n.log = Log(c, state.log, "Day " + N(day) + ": bench session on " + craft.name + ".");
                return new CraftOutcome
                {
                    state = n,
                    headline = "Session at the bench",
                    detail = craft.name + ", " + N(next.sessionsDone) + " of " + N(craft.sessions) + ". " + N(craft.sessions - next.sessionsDone) + " more and it is finished. The " + craft.toolLabel + " goes back in the count before you leave.",
                    staminaCost = craft.staminaCost,
                    success = "true"
                };
            }

            // Example: a three-session craft scoring 51, 62 and 70 totals 183, and 183 / 3 gives a
            // final quality of 61.
            int final = FavourRules.Clamp(next.qualityPoints / craft.sessions, 0, 100);
            // Looks up the commission in the current list; when none matches, PieceName falls back
            // to a generic name.
            var commission = state.commissions.FirstOrDefault(x => x.id == next.commissionId);
            var piece = new CraftPiece
            {
                id = "piece-" + N(day) + "-" + N(momentIndex) + "-" + N(state.piecesFinished + 1),
                disciplineId = disciplineId,
                name = PieceName(craft, commission, final),
                quality = final,
                commissionId = next.commissionId,
                madeOnDay = day
            };
            var done = state.Copy();
            done.materials = materials;
            done.hasProject = false;
            done.project = new CraftProject();
            done.pieces = state.pieces.Select(p => p.Copy()).Append(piece).ToArray();
            // Finishing teaches more than spoiling: +4 skill at final quality 60 or above,
            // otherwise +2, capped at 100.
            done.skills = Put(state.skills, disciplineId, Math.Min(100, skill + (final >= 60 ? 4 : 2)));
            done.piecesFinished = state.piecesFinished + 1;
            done.log = Log(c, state.log, "Day " + N(day) + ": finished " + piece.name + " (" + QualityWord(final) + ").");
            return new CraftOutcome
            {
                state = done,
                headline = "Finished: " + piece.name,
                detail = QualityWord(final) + ". " + (commission != null ? commission.residentName + " is waiting on it." : "It is yours to mail home, sell, or enter in the craft sale."),
                staminaCost = craft.staminaCost,
                respectDelta = final >= 70 ? 1 : 0,
                success = "true",
                hasFinishedPiece = true,
                finishedPiece = piece.Copy()
            };
        }

        // Teaching, one on one. Only a master can teach, and nobody can be taught
        // past the teacher's own level.
        public static CraftOutcome Teach(HobbyCraftCatalog c, HobbyCraftState state, string disciplineId, int studentSkill, string studentName, int day)
        {
            // The teacher's own skill and state counters change only by pay and lesson count; the
            // student's new level is returned in the text for the caller to apply.
            var craft = c.Discipline(disciplineId);
            if (craft == null) return Result(state, "Not a craft", "That is not on the hobby craft list.");
            int skill = Skill(state, disciplineId);
            if (skill < MasterSkill)
                return Result(state, "Not yours to teach", craft.name + " is taught by people who are at " + N(MasterSkill) + " and you are at " + N(skill) + ". Showing somebody what you half know is how two people end up doing it wrong.", "false");
            // The student level is clamped to 0..100 before comparing with the teacher's skill.
            int student = FavourRules.Clamp(studentSkill, 0, 100);
            if (student >= skill)
                return Result(state, "Nothing left to show them", studentName + " is at " + N(student) + " in " + craft.name.ToLowerInvariant() + " and you are at " + N(skill) + ". You cannot teach past what you know.", "false");
            // TaughtLevel repeats the same master and gap checks, which pass here.
            int newStudent = TaughtLevel(state, disciplineId, studentSkill);
            // Integer pay: a craft with base value 40 pays 6 + 5 = 11 credits.
            int pay = 6 + craft.baseValue / 8;
            var next = state.Copy();
            next.creditsEarned = state.creditsEarned + pay;
            next.lessonsGiven = state.lessonsGiven + 1;
            next.log = Log(c, state.log, "Day " + N(day) + ": taught " + studentName + " " + craft.name.ToLowerInvariant() + ".");
            return new CraftOutcome
            {
                state = next,
                headline = "Taught " + craft.name.ToLowerInvariant(),
                detail = studentName + " went from " + N(student) + " to " + N(newStudent) + ". They paid you " + N(pay) + " credits for the bench time, which is the going rate for somebody who can actually do it.",
                creditsDelta = pay,
                respectDelta = 1,
                success = "true"
            };
        }

        // The student's level after a lesson: a third of the gap to the teacher, at
        // least one point, never past the teacher.
        public static int TaughtLevel(HobbyCraftState state, string disciplineId, int studentSkill)
        {
            int skill = Skill(state, disciplineId);
            int student = FavourRules.Clamp(studentSkill, 0, 100);
            // Non-masters and students already at or above the teacher come back unchanged,
            // clamped to 0..100.
            if (skill < MasterSkill || student >= skill) return student;
            // Example: teacher 85 and student 40 gives a gap of 45 and a third of 15, so 55. A
            // student at 84 has a third of 0, raised to the minimum of 1, and reaches 85 but never
            // passes it.
            return Math.Min(skill, student + Math.Max(1, (skill - student) / 3));
        }

        static string PieceName(CraftDiscipline craft, CraftCommission commission, int quality)
        {
            // A commissioned piece takes the commission's subject as its name regardless of
            // quality.
            if (commission != null) return commission.subject;
            bool good = quality >= 70;
            // Quality 70 or more picks the finer name; an unknown craft id uses the carved names.
            switch (craft.id)
            {
                case "leather": return good ? "Tooled leather wallet" : "Cut leather belt";
                case "painting": return good ? "Canvas portrait" : "Painted canvas board";
                case "beadwork": return good ? "Beaded medallion" : "Beaded keychain";
                case "cards": return good ? "Hand-painted card" : "Hand-drawn card";
                default: return good ? "Carved model" : "Carved blank";
            }
        }

        public static CraftOutcome MailHome(HobbyCraftCatalog c, HobbyCraftState state, string pieceId, int credits, int day)
        {
            var piece = state.pieces.FirstOrDefault(p => p.id == pieceId);
            if (piece == null) return Result(state, "Nothing to mail", "That piece is not in your locker.");
            // Commissioned pieces can only leave through DeliverCommission.
            if (!string.IsNullOrWhiteSpace(piece.commissionId)) return Result(state, "Somebody paid for that", "That piece is against a commission. It goes to the person who asked for it.", "false");
            // Postage is checked against the credits passed in and is charged through a negative
            // creditsDelta.
            if (credits < c.postage) return Result(state, "No postage", "Mailing a piece out runs " + N(c.postage) + " credits.", "false");
            var next = state.Copy();
            next.pieces = next.pieces.Where(p => p.id != pieceId).ToArray();
            next.piecesMailedHome = state.piecesMailedHome + 1;
            next.log = Log(c, state.log, "Day " + N(day) + ": mailed " + piece.name + " home.");
            return new CraftOutcome
            {
                state = next,
                headline = "Mailed out",
                detail = piece.name + " is boxed, inspected, and on its way. Recreation logged it against your name.",
                creditsDelta = -c.postage,
                staffReputationDelta = 1,
                success = "true"
            };
        }

        public static CraftOutcome SellInside(HobbyCraftCatalog c, HobbyCraftState state, string pieceId, string buyerId, string buyerName, string seasonId, int day)
        {
            var piece = state.pieces.FirstOrDefault(p => p.id == pieceId);
            if (piece == null) return Result(state, "Nothing to sell", "That piece is not in your locker.");
            if (!string.IsNullOrWhiteSpace(piece.commissionId)) return Result(state, "That one is spoken for", "Selling a commissioned piece to somebody else is how people get hurt.", "false");
            // The sale price is PieceValue with the current season's multiplier; no credits check
            // is needed since the seller is paid.
            int credits = PieceValue(c, piece, seasonId);
            var next = state.Copy();
            next.pieces = next.pieces.Where(p => p.id != pieceId).ToArray();
            next.piecesSold = state.piecesSold + 1;
            next.creditsEarned = state.creditsEarned + credits;
            next.log = Log(c, state.log, "Day " + N(day) + ": sold " + piece.name + " for " + N(credits) + ".");
            // Selling adds heat and improves standing with the buyer, whose id is returned in
            // residentId for the caller to apply.
            return new CraftOutcome
            {
                state = next,
                headline = "Sold on the compound",
                detail = buyerName + " took " + piece.name + " for " + N(credits) + " credits. Business between residents is not supposed to happen, so keep it off the tier.",
                creditsDelta = credits,
                heatDelta = 2,
                respectDelta = piece.quality >= 70 ? 1 : 0,
                residentId = buyerId,
                affinityDelta = 2,
                success = "true"
            };
        }

        // Commissioned work pays the agreed price: a third of it for poor work, two
        // thirds if it is late, and the resident remembers either way.
        public static CraftOutcome DeliverCommission(HobbyCraftCatalog c, HobbyCraftState state, string pieceId, int day)
        {
            var piece = state.pieces.FirstOrDefault(p => p.id == pieceId);
            if (piece == null) return Result(state, "Nothing to deliver", "That piece is not in your locker.");
            var commission = state.commissions.FirstOrDefault(x => x.id == piece.commissionId);
            if (commission == null) return Result(state, "No commission", "Nobody is waiting on that piece.");
            // Delivering on the due day itself is on time. AdvanceDay drops a commission once the
            // day passes dueDay, so the late branch only applies while an overdue commission is
            // still in the list.
            bool late = day > commission.dueDay;
            bool poor = piece.quality < 40;
            // Poor work is checked first, so poor and late pays a third, not a third of two
            // thirds. Example with agreed price 25: poor 8, late 16, on time 25.
            int paid = poor ? commission.agreedPrice / 3 : late ? commission.agreedPrice * 2 / 3 : commission.agreedPrice;
            var next = state.Copy();
            next.pieces = next.pieces.Where(p => p.id != pieceId).ToArray();
            next.commissions = next.commissions.Where(x => x.id != commission.id).ToArray();
            next.commissionsFilled = state.commissionsFilled + 1;
            next.creditsEarned = state.creditsEarned + paid;
            next.log = Log(c, state.log, "Day " + N(day) + ": delivered " + piece.name + " to " + commission.residentName + ".");
            return new CraftOutcome
            {
                state = next,
                headline = poor ? "Delivered, barely" : "Commission filled",
                detail = poor
                    ? commission.residentName + " looked at it for a long moment and paid " + N(paid) + " of " + N(commission.agreedPrice) + ". They are not going to say anything, which is worse."
                    : late
                        ? commission.residentName + " paid " + N(paid) + ". It was due on day " + N(commission.dueDay) + " and they noticed."
                        : commission.residentName + " paid the full " + N(commission.agreedPrice) + " and showed it to three people before the move was called.",
                creditsDelta = paid,
                respectDelta = poor ? 0 : 2,
                residentId = commission.residentId,
                affinityDelta = poor ? -2 : 5,
                trustDelta = poor ? -1 : 3,
                tensionDelta = poor ? 3 : 0,
                success = poor ? "false" : "true"
            };
        }

        // The craft sale. Seasonal, judged by Recreation; a placing pays more and
        // counts for more with staff than a plain sale off the table.
        public static CraftOutcome EnterShow(HobbyCraftCatalog c, HobbyCraftState state, string pieceId, string seasonId, int day, string worldSeed)
        {
            // Checks run in order: piece held, sale open, not commissioned, then minimum quality.
            var piece = state.pieces.FirstOrDefault(p => p.id == pieceId);
            if (piece == null) return Result(state, "Nothing to enter", "That piece is not in your locker.");
            if (!ShowOpen(seasonId)) return Result(state, "The sale is not open", "The craft sale runs in the autumn and again before the holidays. Hold the piece.", "false");
            if (!string.IsNullOrWhiteSpace(piece.commissionId)) return Result(state, "That one is spoken for", "A commission cannot be entered. It belongs to the person who asked for it.", "false");
            if (piece.quality < c.showMinimumQuality) return Result(state, "Not up to the table", "Recreation looks at everything before it goes out. " + QualityWord(piece.quality) + " does not make the table; it needs " + N(c.showMinimumQuality) + " and this is " + N(piece.quality) + ".", "false");
            int roll = Roll(worldSeed, "show", piece.id, N(day));
            // roll / 4 adds 0 to 24, so quality below 64 never places and quality 88 or more
            // always places.
            bool placed = piece.quality + roll / 4 >= 88;
            // Truncates after scaling. Example: a piece worth 37 pays 77 when placed (77.7) and 51
            // when not (51.8).
            int sold = (int)(PieceValue(c, piece, seasonId) * (placed ? 2.1f : 1.4f));
            var next = state.Copy();
            next.pieces = next.pieces.Where(p => p.id != pieceId).ToArray();
            next.showEntries = state.showEntries + 1;
            next.showPlacings = state.showPlacings + (placed ? 1 : 0);
            next.creditsEarned = state.creditsEarned + sold;
            next.log = Log(c, state.log, "Day " + N(day) + ": " + (placed ? "placed in" : "sold at") + " the craft sale.");
            return new CraftOutcome
            {
                state = next,
                headline = placed ? "Placed in the craft sale" : "Sold at the craft sale",
                detail = placed
                    ? piece.name + " took a placing. It paid " + N(sold) + " credits and the program officer put a note in your file, which is the part that matters at a hearing."
                    : piece.name + " sold off the table for " + N(sold) + " credits. No placing, but it went out clean.",
                creditsDelta = sold,
                respectDelta = placed ? 2 : 1,
                staffReputationDelta = placed ? 3 : 1,
                success = "true"
            };
        }

        // Daily: a serious report takes you off the program, overdue commissions go
        // cold, and a new commission may come in.
        public static CraftDay AdvanceDay(HobbyCraftCatalog c, DisciplineCatalog discipline, HobbyCraftState state, int day, DisciplineRecord record, CraftCandidate[] candidates, string worldSeed)
        {
            // A state that is not enrolled comes back as a copy with notices left unset.
            if (!state.enrolled) return new CraftDay { state = state.Copy() };
            var notices = new List<string>();
            var next = state.Copy();

            // A recent guilty finding of Series 200 or worse removes you from the list.
            if (record.shots.Any(shot => shot.Guilty && shot.day >= day - 1 && (Series(shot.Severity(discipline)) <= 200)))
            {
                // Series 200 or lower means HIGH or GREATEST severity, and only findings dated
                // yesterday or later count, so older reports do not remove the inmate again.
                next.enrolled = false;
                next.barredUntilDay = day + c.barDays;
                next.hasProject = false;
                next.project = new CraftProject();
                // Material and open commissions are cleared without counting toward
                // commissionsMissed; finished pieces stay in the locker.
                next.materials = Array.Empty<DevelopmentValue>();
                next.commissions = Array.Empty<CraftCommission>();
                next.log = Log(c, next.log, "Day " + N(day) + ": removed from hobby craft after a serious report.");
                notices.Add("Recreation pulled you off the hobby craft list. Your material went to property and the tools are signed back in. You can sign up again in " + N(c.barDays) + " days.");
                // Removal returns at once, so no commissions expire and no new one is offered that
                // day.
                return new CraftDay { state = next, notices = notices.ToArray() };
            }

            // Commissions past their due day are dropped and each one counts as missed.
            var overdue = next.commissions.Where(x => day > x.dueDay).ToArray();
            if (overdue.Length > 0)
            {
                next.commissions = next.commissions.Where(x => day <= x.dueDay).ToArray();
                next.commissionsMissed += overdue.Length;
                next.log = Log(c, next.log, "Day " + N(day) + ": " + N(overdue.Length) + " commission(s) went cold.");
                foreach (var c1 in overdue)
                    notices.Add(c1.residentName + " stopped asking about " + c1.subject + ". That is remembered.");
            }

            // At most one new commission per day, and only while fewer than three are open.
            int newRoll = Roll(worldSeed, "commission", N(day));
            // Each finished piece adds 3 to the roll, up to 24. With no finished pieces the roll
            // must be 79 or more (21 in 100); with eight or more, 55 or more is enough (45 in
            // 100).
            int chance = Math.Min(24, next.piecesFinished * 3);
            if (candidates.Length > 0 && next.commissions.Length < 3 && newRoll + chance > 78)
            {
                // The resident, the craft and the price each use their own roll keyed on the day,
                // so they vary independently.
                var who = candidates[Roll(worldSeed, "who", N(day)) % candidates.Length];
                var craft = c.disciplines[Roll(worldSeed, "what", N(day)) % c.disciplines.Length];
                string subject = CommissionSubject(craft.id, worldSeed, day);
                // The factor runs from 0.80 to 1.29 of base value; base 40 with roll % 50 = 20
                // gives 40, and the agreed price is never below 6.
                float price = craft.baseValue * (0.8f + Roll(worldSeed, "price", N(day)) % 50 / 100f);
                var c2 = new CraftCommission
                {
                    id = "commission-" + N(day) + "-" + who.id,
                    disciplineId = craft.id,
                    residentId = who.id,
                    residentName = who.name,
                    subject = subject,
                    agreedPrice = Math.Max(6, (int)price),
                    dueDay = day + 6 + craft.sessions
                };
                next.commissions = next.commissions.Append(c2).ToArray();
                next.log = Log(c, next.log, "Day " + N(day) + ": " + who.name + " asked for " + subject + ".");
                notices.Add(who.name + " caught you at the move and asked for " + subject + ". They will pay " + N(c2.agreedPrice) + " and they want it by day " + N(c2.dueDay) + ".");
            }

            return new CraftDay { state = next, notices = notices.ToArray() };
        }

        // Report series by severity: Series 100 is the most serious.
        static int Series(string severity)
        {
            // A lower series number is more serious; an unknown or null severity maps to 400, the
            // least serious.
            switch (severity)
            {
                case "GREATEST": return 100;
                case "HIGH": return 200;
                case "MODERATE": return 300;
                default: return 400;
            }
        }

        /// <summary>
        /// Each discipline has three possible subjects, and an unknown discipline uses the carved
        /// list.
        /// </summary>
        static string CommissionSubject(string disciplineId, string worldSeed, int day)
        {
            string[] options;
            switch (disciplineId)
            {
                case "leather": options = new[] { "a tooled wallet with his daughter's name on it", "a belt for his brother's release", "a folio for her paperwork" }; break;
                case "painting": options = new[] { "a portrait from a photograph of his mother", "a painting of the street he grew up on", "a portrait of her son at six years old" }; break;
                case "beadwork": options = new[] { "a beaded medallion in his colours", "a keychain for his kid's birthday", "a lanyard for her sister" }; break;
                case "cards": options = new[] { "a card for his daughter's birthday", "a Mother's Day card he cannot buy anywhere", "a card for the anniversary he is going to miss" }; break;
                default: options = new[] { "a carved box for his wife", "a model of the truck he used to drive", "a cross for her father" }; break;
            }
            // The roll is keyed on discipline and day, so the subject does not depend on the
            // resident picked.
            return options[Roll(worldSeed, "subject", disciplineId, N(day)) % options.Length];
        }

        public static string Summary(HobbyCraftCatalog c, HobbyCraftState state, int day)
        {
            // The checks run in order: barred, not signed up, piece on the bench, waiting
            // commissions, pieces to move, so only the first that applies is shown.
            if (!state.enrolled && day < state.barredUntilDay) return "Off the list for " + N(state.barredUntilDay - day) + " days";
            if (!state.enrolled) return "Not signed up";
            if (state.hasProject)
            {
                var craft = c.Discipline(state.project.disciplineId);
                // A project whose craft is missing from the catalog shows as "A piece" with 0
                // total sessions.
                return (craft?.name ?? "A piece") + " on the bench, " + N(state.project.sessionsDone) + " of " + N(craft?.sessions ?? 0);
            }
            if (state.commissions.Length > 0) return N(state.commissions.Length) + " commission" + (state.commissions.Length == 1 ? "" : "s") + " waiting";
            if (state.pieces.Length > 0) return N(state.pieces.Length) + " finished piece" + (state.pieces.Length == 1 ? "" : "s") + " to move";
            return "Bench is clear";
        }
    }
}
