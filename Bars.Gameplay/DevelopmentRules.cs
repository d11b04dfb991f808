/*
 * Applies character-development actions to a DevelopmentState as pure functions. Each call
 * normalizes the incoming state against the catalog, works on copies and returns a new state.
 * Resolve checks receipt replay, action id format, expected revision, context, cooldown, location
 * and then the action's own limits, in that order. On failure it returns the state unchanged with
 * a rejection receipt; on success it raises the revision, records a cooldown and appends a
 * receipt. Availability runs similar checks without changing anything. Other helpers seed starting
 * skills, infer a location kind from room text, pick a skill to practice from counters and derive
 * combat bonuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Bars.Gameplay;

public static class DevelopmentRules
{
    /// <summary>
    /// Action ids are 8 to 64 characters: a letter or digit, then 7 to 63 characters drawn from
    /// letters, digits, dot, underscore, colon and hyphen.
    /// </summary>
    private static readonly Regex ActionId = new("\\A[A-Za-z0-9][A-Za-z0-9._:-]{7,63}\\z");
    /// <summary>
    /// Identities are 1 to 64 characters from the same set plus @, starting with a letter or digit.
    /// </summary>
    private static readonly Regex Identity = new("\\A[A-Za-z0-9][A-Za-z0-9._:@-]{0,63}\\z");
    /// <summary>
    /// Normalize keeps at most this many receipts, dropping the oldest first.
    /// </summary>
    public const int MaxRecentReceipts = 256;
    /// <summary>
    /// Equals long.MaxValue minus 1000. Moments are held at or below it, so adding a cooldown of at
    /// most 4 to a valid moment cannot overflow.
    /// </summary>
    public const long MaxSafeMoment = 9_223_372_036_854_774_807L;

    private static int Clamp(int n, int lo, int hi) => Math.Max(lo, Math.Min(hi, n));
    private static long Clamp(long n, long lo, long hi) => Math.Max(lo, Math.Min(hi, n));
    private static string Take(string s, int n) => s.Length <= n ? s : s[..n];
    /// <summary>
    /// Subjects are compared trimmed, lower-cased and cut to 64 characters, so " Book-1 " and
    /// "book-1" name the same subject.
    /// </summary>
    private static string Subject(string s) => Take(s.Trim().ToLowerInvariant(), 64);
    /// <summary>
    /// Returns null when the normalized text fails the Identity pattern, for example when it
    /// contains an inner space.
    /// </summary>
    private static string? NormalizeIdentity(string s)
    {
        var normalized = s.Trim().ToLowerInvariant();
        return Identity.IsMatch(normalized) ? normalized : null;
    }
    /// <summary>
    /// A missing id reads as 0, which is why dropping zero entries from a list never changes a
    /// lookup.
    /// </summary>
    public static int Value(DevelopmentValue[] values, string id) => values.FirstOrDefault(v => v.id == id)?.value ?? 0;
    private static long Moment(DevelopmentMoment[] values, string id) => values.FirstOrDefault(v => v.id == id)?.value ?? 0;
    /// <summary>
    /// Output is ordered by ordinal key, giving a stable order for the same content.
    /// </summary>
    private static DevelopmentValue[] Values(IEnumerable<KeyValuePair<string, int>> map) => map.OrderBy(v => v.Key, StringComparer.Ordinal).Select(v => new DevelopmentValue { id = v.Key, value = v.Value }).ToArray();
    /// <summary>
    /// Replaces or adds one entry and re-sorts the list. Every existing entry with that id is
    /// removed first, including duplicates.
    /// </summary>
    private static DevelopmentValue[] Set(DevelopmentValue[] values, string id, int value) => values.Where(v => v.id != id).Append(new DevelopmentValue { id = id, value = value }).OrderBy(v => v.id, StringComparer.Ordinal).ToArray();
    /// <summary>
    /// Does the same replace-and-sort as Set, but assigns the result to the state's cooldown list.
    /// </summary>
    private static void Cooldown(DevelopmentState s, string action, long until) => s.cooldownUntilMoment = s.cooldownUntilMoment.Where(v => v.id != action).Append(new DevelopmentMoment { id = action, value = until }).OrderBy(v => v.id, StringComparer.Ordinal).ToArray();
    private static string[] Sorted(IEnumerable<string> values) => values.Distinct().OrderBy(v => v, StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Each attribute above 3 earns skill points. Example: strength 8, agility 6, awareness 5 and
    /// presence 4 give CONDITIONING 10, FIGHT_TECHNIQUE 8, LITERACY 2, ACADEMICS 2, PERSUASION 2,
    /// THEFT 6 and OBSERVATION 4. Catalog caps are not applied here; Normalize applies them.
    /// </summary>
    public static DevelopmentState Starting(int strength, int agility, int awareness, int presence) => new()
    {
        skills = Values(new Dictionary<string, int> {
            ["CONDITIONING"] = Clamp((strength - 3) * 2, 0, 24), ["FIGHT_TECHNIQUE"] = Clamp(strength + agility - 6, 0, 24),
            ["LITERACY"] = Clamp(awareness - 3, 0, 15), ["ACADEMICS"] = Clamp(awareness - 3, 0, 15),
            ["PERSUASION"] = Clamp((presence - 3) * 2, 0, 24), ["THEFT"] = Clamp((agility - 3) * 2, 0, 24),
            ["OBSERVATION"] = Clamp((awareness - 3) * 2, 0, 24)})
    };

    /// <summary>
    /// Brings a stored state into the shape the rules expect and leaves raw untouched. Each public
    /// rule below calls it on its input, and Applied calls it again on the output.
    /// </summary>
    public static DevelopmentState Normalize(DevelopmentCatalog c, DevelopmentState raw)
    {
        // A negative revision throws rather than being clamped.
        if (raw.revision < 0) throw new ArgumentException("Development revision cannot be negative");
        var s = raw.Copy();
        s.schemaVersion = 2;
        // Skills are rebuilt from the catalog's skill list, so unknown skill ids disappear. Each
        // value is clamped to 0..cap, and zero entries are dropped.
        s.skills = c.skills.Select(k => new DevelopmentValue { id = k.id, value = Clamp(Value(s.skills, k.id), 0, k.cap) }).Where(v => v.value > 0).OrderBy(v => v.id, StringComparer.Ordinal).ToArray();
        // Read counts are kept only for catalog books and are clamped to 0..5, where five reads
        // mean a finished book.
        s.bookReadCounts = s.bookReadCounts.Where(v => c.Book(v.id) is not null).Select(v => new DevelopmentValue { id = v.id, value = Clamp(v.value, 0, 5) }).Where(v => v.value > 0).OrderBy(v => v.id, StringComparer.Ordinal).ToArray();
        // Runs after read counts are clamped, so a book read five times cannot stay checked out.
        s.checkedOutBookIds = Sorted(s.checkedOutBookIds.Where(id => c.Book(id) is not null && Value(s.bookReadCounts, id) < 5));
        // Progress is clamped to the course's requiredSteps. Unlike skills, zero entries are kept
        // here.
        s.courseProgress = s.courseProgress.Where(v => c.Course(v.id) is not null).Select(v => new DevelopmentValue { id = v.id, value = Clamp(v.value, 0, c.Course(v.id)!.requiredSteps) }).OrderBy(v => v.id, StringComparer.Ordinal).ToArray();
        // A catalog course counts as completed if it was already listed or its progress has
        // reached requiredSteps. Ids that are not in the catalog drop out.
        s.completedCourseIds = Sorted(c.courses.Where(course => s.completedCourseIds.Contains(course.id) || Value(s.courseProgress, course.id) >= course.requiredSteps).Select(course => course.id));
        var relationships = new Dictionary<string,int>(StringComparer.Ordinal);
        // Contact ids are normalized, and entries whose ids fail the Identity pattern are dropped.
        // When two ids normalize alike, the later value wins, and every value is clamped to
        // 0..100.
        foreach (var v in s.familyRelationships) { var id = NormalizeIdentity(v.id); if (id is not null) relationships[id] = Clamp(v.value, 0, 100); }
        // Catalog contacts are seeded at 25 only when no valid contact survives. They are never
        // merged into a non-empty list.
        if (relationships.Count == 0) foreach (var c0 in c.familyContacts) relationships[c0.id] = 25;
        s.familyRelationships = Values(relationships);
        s.cooldownUntilMoment = s.cooldownUntilMoment.Select(v => new DevelopmentMoment { id = v.id, value = Clamp(v.value, 0, MaxSafeMoment) }).OrderBy(v => v.id, StringComparer.Ordinal).ToArray();
        s.lastFamilySupportMoment = Clamp(s.lastFamilySupportMoment, -1, MaxSafeMoment);
        var seen = new HashSet<string>();
        // Receipts are walked newest first, so the newest receipt for each action id is the one
        // seen. Then only receipts with a well-formed id and a revisionAfter between 1 and the
        // current revision remain. The newest 256 are kept, and the final Reverse restores
        // oldest-first order. The HashSet records an id before the format filter runs.
        s.receipts = s.receipts.Reverse().Select(r => NormalizeReceipt(c, r)).Where(r => seen.Add(r.actionId)).Where(r => ActionId.IsMatch(r.actionId) && r.revisionAfter >= 1 && r.revisionAfter <= s.revision).Take(MaxRecentReceipts).Reverse().ToArray();
        return s;
    }

    /// <summary>
    /// Copies a stored receipt, sets its status to APPLIED and forces each field into a fixed
    /// range. A skill delta naming a skill outside the catalog makes Skill throw.
    /// </summary>
    private static DevelopmentReceipt NormalizeReceipt(DevelopmentCatalog c, DevelopmentReceipt raw)
    {
        var r = raw.Copy();
        r.actionId = Take(r.actionId.Trim(), 64);
        r.subjectId = Subject(r.subjectId);
        r.status = "APPLIED";
        r.revisionAfter = Math.Max(1, r.revisionAfter);
        r.moment = Math.Max(0, r.moment);
        r.skillDeltas = r.skillDeltas.Select(v => new DevelopmentValue { id = v.id, value = Clamp(v.value, 0, c.Skill(v.id).cap) }).Where(v => v.value > 0).OrderBy(v => v.id, StringComparer.Ordinal).ToArray();
        // Numeric fields are clamped to fixed ranges, and the texts are trimmed and cut to 80 and
        // 500 characters.
        r.staminaDelta = Clamp(r.staminaDelta, -100, 100);
        r.creditCost = Clamp(r.creditCost, 0, 100);
        r.supportCredits = Clamp(r.supportCredits, 0, 5);
        r.relationshipDelta = Clamp(r.relationshipDelta, 0, 3);
        r.courseStepAfter = Clamp(r.courseStepAfter, 0, 20);
        r.courseStepsRequired = Clamp(r.courseStepsRequired, 0, 20);
        r.headline = Take(r.headline.Trim(), 80);
        r.narrative = Take(r.narrative.Trim(), 500);
        return r;
    }

    /// <summary>
    /// Adds one point, up to the cap, and raises the revision. At the cap it returns the normalized
    /// state with the revision unchanged.
    /// </summary>
    public static DevelopmentState Practice(DevelopmentCatalog c, DevelopmentState raw, string skill) { var s = Normalize(c, raw); var old = Value(s.skills, skill); var next = Math.Min(old + 1, c.Skill(skill).cap); if (next == old) return s; s.skills = Set(s.skills, skill, next); s.revision++; return Normalize(c, s); }
    /// <summary>
    /// A negative gain counts as zero and the total stops at the cap. Unlike Practice, this does
    /// not raise the revision.
    /// </summary>
    public static DevelopmentState AddSkill(DevelopmentCatalog c, DevelopmentState raw, string skill, int gain) { var s = Normalize(c, raw); s.skills = Set(s.skills, skill, Math.Min(Value(s.skills, skill) + Math.Max(0, gain), c.Skill(skill).cap)); return Normalize(c, s); }
    /// <summary>
    /// Example: CONDITIONING 60 and FIGHT_TECHNIQUE 40 give bonuses of 2 and 2. The maximum bonuses
    /// of 3 and 4 need 75 conditioning and 60 technique.
    /// </summary>
    public static CombatDevelopmentModifier Combat(DevelopmentCatalog c, DevelopmentState raw) { var s = Normalize(c, raw); return new() { conditioningBonus = Math.Min(3, Value(s.skills, "CONDITIONING") / 25), techniqueBonus = Math.Min(4, Value(s.skills, "FIGHT_TECHNIQUE") / 15) }; }

    /// <summary>
    /// Compares before and after counters to pick one skill to practice, and the first match wins.
    /// The order is fights or jumps, then robberies or shakedowns, then extortions, then searches
    /// or a label containing question, rumor or intelligence in any case, then any interaction.
    /// Returns null when localStar is set or when nothing increased.
    /// </summary>
    public static string? PracticeFor(int fightsBefore, int fightsAfter, int jumpsBefore, int jumpsAfter, int robberiesBefore, int robberiesAfter, int shakedownsBefore, int shakedownsAfter, int extortionsBefore, int extortionsAfter, int searchesBefore, int searchesAfter, int interactionsBefore, int interactionsAfter, string actionLabel, bool localStar)
    {
        if (localStar) return null;
        if (fightsAfter > fightsBefore || jumpsAfter > jumpsBefore) return "FIGHT_TECHNIQUE";
        if (robberiesAfter > robberiesBefore || shakedownsAfter > shakedownsBefore) return "THEFT";
        if (extortionsAfter > extortionsBefore) return "PERSUASION";
        if (searchesAfter > searchesBefore || new[] { "question", "rumor", "intelligence" }.Any(word => actionLabel.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)) return "OBSERVATION";
        return interactionsAfter > interactionsBefore ? "PERSUASION" : null;
    }

    /// <summary>
    /// Joins the id, name and type with spaces, lower-cases the text and tests substrings group by
    /// group, so an earlier group wins. For example, a room with id "unit-library" and type
    /// "housing" is LIBRARY, not HOUSING.
    /// </summary>
    public static string InferLocation(string roomId, string roomName = "", string roomType = "")
    {
        var text = (roomId + " " + roomName + " " + roomType).ToLowerInvariant();
        if (Any(["law-library","unit-library","library","reading-corner"])) return "LIBRARY";
        if (Any(["phone-wall","phone-room","video-visit","call-room","telephone"])) return "PHONE";
        if (Any(["visitation","family-booth","visitor"])) return "VISITATION";
        if (Any(["staff-briefing","break-area","staff relief"])) return "STAFF_RELIEF";
        if (Any(["weight-cage","indoor-gym","gymnasium","fitness"])) return "GYM";
        if (Any(["main-yard","recreation-yard","running-track","basketball-court","handball"])) return "YARD";
        if (Any(["education","classroom","study-hall","ged-lab","computer-lab"])) return "EDUCATION";
        // The bare word "cell" matches only when the whole trimmed text is cell, such as id "cell"
        // with an empty name and type. The substring "cell-" matches anywhere in the text.
        if (Any(["assigned-cell","cell-"]) || text.Trim() == "cell") return "CELL";
        if (Any(["housing","lower-tier","upper-tier","dayroom"])) return "HOUSING";
        return "OTHER";
        bool Any(string[] words) => words.Any(text.Contains);
    }

    private static bool IsOfficer(string role) => role.Equals("Officer", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Unknown actions throw. SLEEP_REST depends on role: officers need STAFF_RELIEF, and everyone
    /// else needs a cell or housing. FAMILY_VISIT and INMATE_WANDER require the Inmate role,
    /// compared without case.
    /// </summary>
    private static bool LocationAllows(string action, string location, string role = "Inmate") => action switch {
        "PHYSICAL_EXERCISE" or "FIGHT_PRACTICE" => location is "YARD" or "GYM",
        "LIBRARY_CHECKOUT" => location == "LIBRARY",
        "CELL_READING" => location is "CELL" or "HOUSING",
        "CORRESPONDENCE_COURSE" => location is "CELL" or "HOUSING" or "LIBRARY" or "EDUCATION",
        "FAMILY_CALL" => location is "PHONE" or "VISITATION",
        "SLEEP_REST" => IsOfficer(role) ? location == "STAFF_RELIEF" : location is "CELL" or "HOUSING",
        "OFFICER_PATROL" => IsOfficer(role),
        "FAMILY_VISIT" => role.Equals("Inmate", StringComparison.OrdinalIgnoreCase) && location == "VISITATION",
        "INMATE_WANDER" => role.Equals("Inmate", StringComparison.OrdinalIgnoreCase),
        _ => throw new ArgumentException("Unknown development action")
    };
    /// <summary>
    /// Gives the text shown when LocationAllows refuses, so it must cover the same action names.
    /// </summary>
    private static string LocationReason(string action) => action switch {
        "PHYSICAL_EXERCISE" => "Exercise is available in the yard or gym.",
        "FIGHT_PRACTICE" => "Controlled fight practice is available in the yard or gym.",
        "LIBRARY_CHECKOUT" => "Books must be checked out at a library.",
        "CELL_READING" => "Checked-out books can be read in a cell or housing area.",
        "CORRESPONDENCE_COURSE" => "Course work is available in housing, a cell, the library, or education.",
        "FAMILY_CALL" => "Family calls require a phone area, video-visit station, or visitation booth.",
        "SLEEP_REST" => "Inmates sleep in housing; officers sleep only during authorized relief in Staff Briefing or a staff Break Area.",
        "OFFICER_PATROL" => "Patrol routes are an officer duty.",
        "FAMILY_VISIT" => "Family visits require an inmate in the Visitation Center.",
        "INMATE_WANDER" => "Wandering is how inmates move without a destination; officers patrol.",
        _ => throw new ArgumentException("Unknown development action")
    };
    /// <summary>
    /// Actions not listed, such as LIBRARY_CHECKOUT and SLEEP_REST, cost no stamina.
    /// </summary>
    private static int StaminaCost(string action) => action switch {
        "PHYSICAL_EXERCISE" => 12,
        "FIGHT_PRACTICE" => 16,
        "OFFICER_PATROL" or "CELL_READING" => 4,
        "CORRESPONDENCE_COURSE" => 7,
        "FAMILY_VISIT" or "FAMILY_CALL" => 2,
        "INMATE_WANDER" => 3,
        _ => 0
    };

    /// <summary>
    /// The first step of a course costs 4 credits and each later step costs 1. A family call costs
    /// 2.
    /// </summary>
    private static int CreditCost(DevelopmentState s, string action, string subject) => action switch
    {
        "CORRESPONDENCE_COURSE" => Value(s.courseProgress, subject) == 0 ? 4 : 1,
        "FAMILY_CALL" => 2,
        _ => 0
    };

    /// <summary>
    /// Applies diminishing returns. A skill at half its cap or more loses 1 from the request, and
    /// at three quarters or more it loses 2. Any gain below the cap is at least 1 and never passes
    /// the cap. Example with cap 24 and request 3: the gain is 3 at 10, 2 at 12, 1 at 18, 1 at 23
    /// and 0 at 24.
    /// </summary>
    private static int Gain(int current, int cap, int requested)
    {
        if (current >= cap || requested <= 0) return 0;
        int friction = current >= cap * 3 / 4 ? 2 : current >= cap / 2 ? 1 : 0;
        return Math.Min(Math.Max(1, requested - friction), cap - current);
    }
    /// <summary>
    /// Maps text to 0..99 by hashing it with SHA-256, reading the first four bytes as a big-endian
    /// unsigned number and taking it mod 100. The same text always gives the same roll.
    /// </summary>
    private static int Percent(string text) { using var sha = SHA256.Create(); var d = sha.ComputeHash(Encoding.UTF8.GetBytes(text)); return (int)(((uint)d[0] << 24 | (uint)d[1] << 16 | (uint)d[2] << 8 | d[3]) % 100); }
    /// <summary>
    /// Rejects a blank or over-long seed or room id, and participant or institution ids that fail
    /// Identity. It also rejects a moment outside 0..MaxSafeMoment, stamina outside 0..100, credits
    /// outside 0..1,000,000, and any role other than Inmate or Officer.
    /// </summary>
    private static bool ValidContext(DevelopmentContext c) => !string.IsNullOrWhiteSpace(c.authoritySeed) && c.authoritySeed.Length <= 128 && Identity.IsMatch(c.participantId) && Identity.IsMatch(c.institutionId) && !string.IsNullOrWhiteSpace(c.roomId) && c.roomId.Length <= 96 && c.roomName.Length <= 120 && c.moment >= 0 && c.moment <= MaxSafeMoment && c.stamina is >= 0 and <= 100 && c.spendableCredits is >= 0 and <= 1_000_000 && (IsOfficer(c.role) || c.role.Equals("Inmate", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reports whether an action could run now, checking in a fixed order and returning the first
    /// failing reason. It never changes the state.
    /// </summary>
    public static DevelopmentAvailability Availability(DevelopmentCatalog c, DevelopmentState raw, string action, DevelopmentContext context, string subject = "")
    {
        // Called only so that an unknown action id throws before any work is done.
        c.Action(action);
        var s = Normalize(c, raw);
        // Rounds left until the cooldown ends, never negative.
        var remaining = Math.Max(0, Moment(s.cooldownUntilMoment, action) - context.moment);
        int cost = StaminaCost(action), fee = CreditCost(s, action, subject);
        // Eligible subjects are books not yet checked out and read fewer than five times,
        // checked-out books that still give a gain to their skill, unfinished courses, or every
        // family contact.
        string[] subjects = action switch
        {
            "LIBRARY_CHECKOUT" => c.books.Where(b => !s.checkedOutBookIds.Contains(b.id) && Value(s.bookReadCounts, b.id) < 5).Select(b => b.id).ToArray(),
            "CELL_READING" => Sorted(s.checkedOutBookIds.Where(id => c.Book(id) is { } b && Gain(Value(s.skills, b.primarySkill), c.Skill(b.primarySkill).cap, 3 - Value(s.bookReadCounts, id) / 2) > 0)),
            "CORRESPONDENCE_COURSE" => c.courses.Where(k => !s.completedCourseIds.Contains(k.id)).Select(k => k.id).ToArray(),
            "FAMILY_CALL" or "FAMILY_VISIT" => Sorted(s.familyRelationships.Select(v => v.id)),
            _ => Array.Empty<string>()
        };
        // Each condition runs only if all the earlier ones passed, so a player on cooldown in the
        // wrong room sees the cooldown message. The subject check compares the trimmed,
        // lower-cased subject with the eligible list, and an empty subject skips that check.
        string reason = context.moment < 0 || context.stamina < 0 || context.stamina > 100 || context.spendableCredits < 0 ? "Current state is unavailable."
            : remaining > 0 ? $"Available again in {remaining} {(remaining == 1 ? "round" : "rounds")}."
            : !LocationAllows(action, context.locationKind, context.role) ? LocationReason(action)
            : context.stamina < cost ? $"You need {cost} stamina."
            : context.spendableCredits < fee ? $"You need {fee} credits."
            : action == "PHYSICAL_EXERCISE" && Value(s.skills, "CONDITIONING") >= c.Skill("CONDITIONING").cap ? "Conditioning is at its training cap."
            : action == "FIGHT_PRACTICE" && Value(s.skills, "FIGHT_TECHNIQUE") >= c.Skill("FIGHT_TECHNIQUE").cap ? "Fight technique is at its training cap."
            : action == "SLEEP_REST" && context.stamina >= 96 ? "You are already fully rested."
            : action == "LIBRARY_CHECKOUT" && s.checkedOutBookIds.Length >= 3 ? "Return a book before checking out another."
            : !string.IsNullOrWhiteSpace(subject) && new[] { "LIBRARY_CHECKOUT", "CELL_READING", "CORRESPONDENCE_COURSE", "FAMILY_CALL", "FAMILY_VISIT" }.Contains(action) && !subjects.Contains(subject.Trim().ToLowerInvariant())
            ? "That subject is not available for this action."
            : new[] { "LIBRARY_CHECKOUT", "CELL_READING", "CORRESPONDENCE_COURSE" }.Contains(action) && subjects.Length == 0
            ? "No eligible subject is available."
            : "Ready.";
        // available is derived from the reason text, so the "Ready." string must match exactly.
        return new()
        {
            action = action,
            available = reason == "Ready.",
            reason = reason,
            staminaCost = cost,
            creditCost = fee,
            cooldownRemaining = remaining,
            subjectIds = subjects
        };
    }

    /// <summary>
    /// Applies one request. A rejection returns the normalized state with a receipt that carries
    /// the current revision and is not stored. A success raises the revision by one and stores the
    /// receipt, so a retry with the same actionId gets that receipt back.
    /// </summary>
    public static DevelopmentResult Resolve(DevelopmentCatalog c, DevelopmentState raw, DevelopmentRequest request, DevelopmentContext context)
    {
        // Throws for an action missing from the catalog before any state is read.
        c.Action(request.action);

        var s = Normalize(c, raw);
        // The id is trimmed but not cut to 64 characters, so a longer id fails the ActionId check
        // below. Only the rejection receipt's copy of the id is cut.
        var id = request.actionId.Trim();
        var subject = Subject(request.subjectId);
        var action = request.action;

        // Rejection results share s, and nothing is appended to its receipts.
        DevelopmentResult Rejected(string status, string headline, string narrative) => new()
        {
            state = s,
            status = status,
            receipt = new()
            {
                actionId = Take(id, 64),
                action = action,
                subjectId = subject,
                status = status,
                revisionAfter = s.revision,
                moment = Math.Max(0, context.moment),
                headline = headline,
                narrative = narrative
            }
        };
        DevelopmentResult WrongLocation() => Rejected("WRONG_LOCATION", "Wrong location", LocationReason(action));
        DevelopmentResult InvalidSubject(string message) => Rejected("UNKNOWN_SUBJECT", "Choose a valid option", message);
        DevelopmentResult InsufficientStamina(int cost) => Rejected("NOT_ENOUGH_STAMINA", "Not enough stamina", $"{c.Action(action).label} requires {cost} stamina. Rest before trying again.");
        // Builds the success receipt, gives next the new revision, appends the receipt and
        // normalizes. Normalizing trims the receipts to MaxRecentReceipts.
        DevelopmentResult Applied(DevelopmentState next, string headline, string narrative, DevelopmentValue[]? deltas = null, int stamina = 0, int cost = 0, int support = 0, int relationship = 0, int step = 0, int steps = 0)
        {
            var receipt = new DevelopmentReceipt
            {
                actionId = id,
                action = action,
                subjectId = subject,
                status = "APPLIED",
                revisionAfter = s.revision + 1,
                moment = context.moment,
                skillDeltas = deltas ?? Array.Empty<DevelopmentValue>(),
                staminaDelta = stamina,
                creditCost = cost,
                supportCredits = support,
                relationshipDelta = relationship,
                courseStepAfter = step,
                courseStepsRequired = steps,
                headline = headline,
                narrative = narrative
            };
            next.revision = receipt.revisionAfter;
            // Appends to s's receipts. The handlers never change receipts, so this list matches
            // the one next was copied with.
            next.receipts = s.receipts.Append(receipt).ToArray();
            return new DevelopmentResult { state = Normalize(c, next), status = "APPLIED", receipt = receipt };
        }

        // Replay is checked before the id format and the revision, so a retry that arrives after
        // the revision moved on still returns its original receipt.
        var earlier = s.receipts.FirstOrDefault(r => r.actionId == id);
        if (earlier is not null)
        {
            // A reused id counts as the same operation only when both the action and the
            // normalized subject match. Otherwise it is a conflict and nothing changes.
            var sameOperation = earlier.action == action && earlier.subjectId == subject;
            return sameOperation ? new DevelopmentResult
            {
                state = s,
                status = "DUPLICATE",
                receipt = earlier.Copy(),
                duplicate = true
            } : Rejected("ACTION_ID_CONFLICT", "Action identifier already used",
                "That action identifier belongs to a different development choice. Refresh before trying again.");
        }
        if (!ActionId.IsMatch(id)) return Rejected("INVALID_ACTION_ID", "Action not recorded", "The action identifier is invalid. Nothing changed.");
        // The caller must quote the revision it last saw, or the request is refused as stale.
        if (request.expectedRevision != s.revision) return Rejected("STALE_STATE", "Development changed", "Your development record changed before this action arrived. Refresh it and choose again.");
        if (!ValidContext(context)) return Rejected("INVALID_CONTEXT", "Action not recorded", "The host could not verify the development context. Nothing changed.");
        var cooldown = Moment(s.cooldownUntilMoment, action);
        // Example: exercise applied at moment 10 sets the cooldown to 11. A request at moment 10
        // is then refused with 1 round left, and one at 11 goes ahead.
        if (context.moment < cooldown)
        {
            var remaining = cooldown - context.moment;
            return Rejected("COOLDOWN_ACTIVE", "Not ready yet",
                $"{c.Action(action).label} is available again in {remaining} {(remaining == 1 ? "round" : "rounds")}.");
        }

        // Handlers write only to next. s stays as the base for rejection results and for the
        // revision in receipts.
        var next = s.Copy();
        int requiredStamina = StaminaCost(action);
        // Only the four role-sensitive actions are checked with the context role. The others are
        // checked as an Inmate would be.
        if (!LocationAllows(action, context.locationKind, action is "SLEEP_REST" or "OFFICER_PATROL" or "INMATE_WANDER" or "FAMILY_VISIT" ? context.role : "Inmate")) return WrongLocation();
        switch (action)
        {
            case "PHYSICAL_EXERCISE":
            case "FIGHT_PRACTICE":
            {
                if (context.stamina < requiredStamina) return InsufficientStamina(requiredStamina);
                var skill = action == "PHYSICAL_EXERCISE" ? "CONDITIONING" : "FIGHT_TECHNIQUE";
                var spec = c.Skill(skill);
                var current = Value(s.skills, skill);
                // A training session asks for 3 points, and Gain scales that down near the cap.
                var gain = Gain(current, spec.cap, 3);
                if (gain == 0) return Rejected("SKILL_CAP_REACHED", "Training limit reached",
                    $"{spec.label} is already at its safe training cap. Rest or choose another development activity.");
                next.skills = Set(next.skills, skill, current + gain);
                // Exercise locks for 1 round and fight practice for 2.
                Cooldown(next, action, context.moment + (action == "PHYSICAL_EXERCISE" ? 1 : 2));
                return Applied(next,
                    action == "PHYSICAL_EXERCISE" ? "Conditioning session" : "Controlled fight practice",
                    gain == 3
                        ? $"You completed a focused session in {context.roomName}. {spec.label} increased by {gain}, and the host recorded the stamina cost."
                        : $"You completed a focused session in {context.roomName}. Progress is slower at this level: {spec.label} increased by {gain}.",
                    new[] { new DevelopmentValue { id = skill, value = gain } }, -requiredStamina);
            }
            case "LIBRARY_CHECKOUT":
            {
                var book = c.Book(subject);
                if (book is null) return InvalidSubject("Choose a book from the current library catalog.");
                if (s.checkedOutBookIds.Contains(book.id)) return Rejected("BOOK_ALREADY_OWNED", "Already checked out", $"{book.title} is already in your property. Read it in your cell or housing area.");
                if (Value(s.bookReadCounts, book.id) >= 5) return Rejected("SKILL_CAP_REACHED", "Book already completed", $"You have finished the useful work in {book.title}. Choose another title from the catalog.");
                // The checks run in order: unknown book, already held, finished after five reads,
                // then the three-book limit.
                if (s.checkedOutBookIds.Length >= 3) return Rejected("BOOK_LIMIT_REACHED", "Book limit reached", $"You may keep three checked-out books. Return one before taking {book.title}.");
                next.checkedOutBookIds = Sorted(s.checkedOutBookIds.Append(book.id));
                Cooldown(next, action, context.moment + 1);
                return Applied(next, "Book checked out", $"{book.title} was added to your property. No skill changed yet; reading it in your cell or housing area creates progress.");
            }
            case "CELL_READING":
            {
                var book = c.Book(subject);
                if (book is null) return InvalidSubject("Choose a checked-out book.");
                if (!s.checkedOutBookIds.Contains(book.id)) return Rejected("BOOK_NOT_OWNED", "Book not in property", $"Check out {book.title} from a library before trying to read it here.");
                if (context.stamina < requiredStamina) return InsufficientStamina(requiredStamina);
                var read = Value(s.bookReadCounts, book.id);
                var old = Value(s.skills, book.primarySkill);
                // Repeated reading pays less. Reads 0 and 1 ask for 3 points, reads 2 and 3 for 2,
                // and read 4 for 1.
                var gain = Gain(old, c.Skill(book.primarySkill).cap, 3 - read / 2);
                if (gain == 0) return Rejected("SKILL_CAP_REACHED", "No new lesson", $"You have absorbed what {book.title} can currently teach. Choose another book or course.");
                // The fifth read finishes the book and removes it from the checked-out list,
                // freeing a slot.
                var finished = read + 1 >= 5;
                next.skills = Set(next.skills, book.primarySkill, old + gain);
                next.bookReadCounts = Set(next.bookReadCounts, book.id, read + 1);
                if (finished) next.checkedOutBookIds = next.checkedOutBookIds.Where(v => v != book.id).ToArray();
                Cooldown(next, action, context.moment + 1);
                return Applied(next, "Reading completed",
                    $"You read {book.title} in {context.roomName}. {c.Skill(book.primarySkill).label} increased by {gain}{(read >= 2 ? "; repeated reading now yields less" : "")}.{(finished ? " The finished book was returned through the unit library cart, freeing one checkout slot." : "")}",
                    new[] { new DevelopmentValue { id = book.primarySkill, value = gain } }, -requiredStamina);
            }
            case "CORRESPONDENCE_COURSE":
            {
                var course = c.Course(subject);
                if (course is null) return InvalidSubject("Choose a correspondence course from the current catalog.");
                if (s.completedCourseIds.Contains(course.id)) return Rejected("COURSE_COMPLETE", "Course already complete", $"{course.title} is complete. Its certificate remains in your development record.");
                var old = Value(s.courseProgress, course.id);
                // Uses the same fee rule as CreditCost. The state holds no credits, so the fee is
                // reported only through the receipt's creditCost.
                var fee = old == 0 ? 4 : 1;
                if (context.stamina < requiredStamina) return InsufficientStamina(requiredStamina);
                if (context.spendableCredits < fee) return Rejected("NOT_ENOUGH_CREDITS", "Course materials unavailable", $"This course step costs {fee} {(fee == 1 ? "credit" : "credits")}. Nothing was charged.");
                var step = old + 1;
                var complete = step >= course.requiredSteps;
                var skillOld = Value(s.skills, course.primarySkill);
                // The final step asks for 4 points rather than 3. A step is still recorded when
                // the skill is capped and gains nothing.
                var gain = Gain(skillOld, c.Skill(course.primarySkill).cap, complete ? 4 : 3);
                if (gain > 0) next.skills = Set(next.skills, course.primarySkill, skillOld + gain);
                next.courseProgress = Set(next.courseProgress, course.id, step);
                if (complete) next.completedCourseIds = Sorted(next.completedCourseIds.Append(course.id));
                Cooldown(next, action, context.moment + 2);
                var skillPhrase = gain > 0 ? $", and {c.Skill(course.primarySkill).label} increased by {gain}" : "";
                return Applied(next, complete ? "Course completed" : "Course step submitted",
                    complete
                        ? $"You completed {course.title} ({step}/{course.requiredSteps}). The certificate is now part of your record{skillPhrase}."
                        : $"You completed step {step} of {course.requiredSteps} in {course.title}. {fee} {(fee == 1 ? "credit was" : "credits were")} used for materials and mailing{skillPhrase}.",
                    gain > 0 ? new[] { new DevelopmentValue { id = course.primarySkill, value = gain } } : null,
                    -requiredStamina, fee, step: step, steps: course.requiredSteps);
            }
            case "FAMILY_VISIT":
            case "FAMILY_CALL":
            {
                bool visit = action == "FAMILY_VISIT";
                var family = NormalizeIdentity(subject);
                if (family is null) return InvalidSubject(visit ? "Choose a family contact listed in this character's record." : "Choose a valid family contact before placing the call.");
                if (!s.familyRelationships.Any(v => v.id == family)) return InvalidSubject(visit ? "Choose a family contact listed in this character's record." : "Choose a family contact already listed in this character's record.");
                if (context.stamina < requiredStamina) return InsufficientStamina(requiredStamina);
                if (!visit && context.spendableCredits < 2) return Rejected("NOT_ENOUGH_CREDITS", "Call not placed", "A family call costs 2 credits. Nothing was charged.");
                var old = Value(s.familyRelationships, family);
                // Visits add up to 4 toward 95. Calls add 3 below 40, 2 below 70, 1 below 90, and
                // nothing from 90 up. Example: a call at 38 gives 41, and a visit at 93 gives 95.
                var relationshipGain = visit ? Math.Max(0, Math.Min(4, 95 - old)) : old < 40 ? 3 : old < 70 ? 2 : old < 90 ? 1 : 0;
                // Calls cap the result at 90 and visits at 95; a value already above the cap is kept.
                var now = Math.Max(old, Math.Min(visit ? 95 : 90, old + relationshipGain));
                next.familyRelationships = Set(next.familyRelationships, family, now);
                Cooldown(next, action, context.moment + (visit ? 4 : 3));
                if (visit) return Applied(next, "Family visit completed",
                    $"You completed a screened visit with {family}. The relationship {(relationshipGain > 0 ? $"increased by {relationshipGain}" : "held at its current cap")}; any prohibited-property handoff remains a separate high-risk action.",
                    stamina: -requiredStamina, relationship: relationshipGain);
                // Support is possible only when the relationship is at least 35. Also, either none
                // has arrived before or at least 12 rounds have passed since the last support. A
                // moment earlier than the last support blocks it.
                var supportOpen = now >= 35 && (s.lastFamilySupportMoment < 0 || context.moment >= s.lastFamilySupportMoment && context.moment - s.lastFamilySupportMoment >= 12);
                // Rolls are derived from the seed, the ids and the moment, so the same call always
                // replays to the same outcome.
                var supportDraw = Percent($"{context.authoritySeed}|{context.institutionId}|{context.participantId}|{family}|{context.moment}|support");
                // The chance in percent grows with the relationship and tops out at 18. At 56 it
                // is 6 + 8 = 14, so rolls 0 to 13 succeed.
                var chance = Math.Min(18, 6 + now / 7);
                // A successful support roll brings 2 to 5 credits, decided by a second, separate
                // roll.
                var support = supportOpen && supportDraw < chance ? 2 + (Percent($"{context.authoritySeed}|{family}|{context.moment}|amount") % 4) : 0;
                if (support > 0) next.lastFamilySupportMoment = context.moment;
                var supportText = support > 0 ? $" They also sent {support} support credits; support is occasional and never guaranteed." : " No money arrived, but the relationship itself moved forward.";
                return Applied(next, "Family call completed",
                    $"You completed the call with {family}. Family connection {(relationshipGain > 0 ? $"increased by {relationshipGain}" : "held at its current cap")}.{supportText}",
                    stamina: -requiredStamina, cost: 2, support: support, relationship: relationshipGain);
            }
            case "SLEEP_REST":
                // Rest is refused at 96 or more stamina, with the INVALID_CONTEXT status. Below
                // that it restores up to 40 and never goes past 100, so at 70 it restores 30.
                if (context.stamina >= 96) return Rejected("INVALID_CONTEXT", "Already rested", "Your stamina is already high enough that sleeping through this action window would not help.");
                var restored = Math.Min(40, 100 - context.stamina);
                Cooldown(next, action, context.moment + 1);
                return Applied(next, "Rest completed", IsOfficer(context.role)
                    ? $"You slept during an authorized staff-relief period. Stamina increased by {restored}; the rest did not erase prior conduct or substitute for the next duty route."
                    : $"You slept in housing through this action window. Stamina increased by {restored}, while the institution continued moving around you.", stamina: restored);
            case "OFFICER_PATROL":
            case "INMATE_WANDER":
            {
                if (context.stamina < requiredStamina) return InsufficientStamina(requiredStamina);
                // Both moves cost stamina and lock for one round. The destination room is not
                // chosen here.
                Cooldown(next, action, context.moment + 1);
                return Applied(next,
                    action == "OFFICER_PATROL" ? "Patrol route completed" : "Wandered to the next room",
                    action == "OFFICER_PATROL"
                        ? $"You left {context.roomName} on the next connected duty route. The destination room becomes your active post, where existing conversations, fights, and wrongdoing may already be in progress."
                        : $"You drifted out of {context.roomName} with nowhere in particular to be. The next room becomes where you stand, and whoever is already there, whatever they are doing, is now part of your day.",
                    stamina: -requiredStamina);
            }
            default:
                throw new ArgumentException("Unknown development action");
        }
    }
}
