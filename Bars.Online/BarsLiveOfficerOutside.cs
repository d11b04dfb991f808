/*
 * Turns the "officerOutside" object of a JSON game snapshot into plain data classes that carry
 * text lines, flags, counts and lists for display. Read is the only entry point and returns null
 * when that section is missing. The private helpers never throw on missing or mistyped fields.
 * They fall back to "", false, 0 or empty arrays, and list readers drop entries that lack a usable
 * id. The action, line and page classes are declared here but not filled by this reader.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Online
{
    /// <summary>One spendable hour plus its bounded result line.</summary>
    public sealed class BarsLiveOutsideEvening { public bool chosen; public string id = "", label = "", detail = ""; }
    /// <summary>One host-owned household register row.</summary>
    public sealed class BarsLiveOutsideHouseholdChoice { public bool married; public string label = "", detail = ""; }
    /// <summary>Buyer-bounded result lines from one closed night.</summary>
    public sealed class BarsLiveOutsideNight { public int day; public string[] lines = Array.Empty<string>(); }
    /// <summary>One sender-authored deal in the bounded Outside ledger.</summary>
    public sealed class BarsLiveOutsideDeal
    { public int id; public bool inNightBag; public string kicker = "", title = "", detail = ""; }
    /// <summary>One deal choice; carries the item/target/price ids the host verifies.</summary>
    public sealed class BarsLiveOutsideTerm
    { public string price; public bool chosen; public string label = "", itemId = "", targetId = ""; }
    /// <summary>The buyer's already-computed activity-center read. Null when the snapshot carries no
    /// Outside section.</summary>
    public sealed class BarsLiveOfficerOutside
    {
        /// <summary>Departures of the morning window still ahead. Empty = window closed.</summary>
        public BarsLiveOutsideDeparture[] departures = Array.Empty<BarsLiveOutsideDeparture>();
        /// <summary>
        /// Both are true only when the snapshot holds a boolean true under the key; any other value
        /// leaves them false.
        /// </summary>
        public bool windowOpen, tired;
        /// <summary>
        /// These start as "" and Read also sets them to "" when a key is absent, so display code
        /// can use them without null checks.
        /// </summary>
        public string windowLine = "", roadLine = "", doorLine = "", fatigueLine = "", runLine = "", serviceLine = "", moneyLine = "";
        // Buyer-computed exposure read.
        public int exposure;
        public string exposureLine = "";
        /// <summary>
        /// False unless the snapshot holds a literal boolean true.
        /// </summary>
        public bool exposureAboveAverage;
        // Carry lists: the officer's own load and the target row selected from for a deal.
        public BarsLiveOutsideRow[] ownThings = Array.Empty<BarsLiveOutsideRow>();
        /// <summary>
        /// Like ownThings, this keeps only object rows whose "id" is a non-blank string.
        /// </summary>
        public BarsLiveOutsideRow[] forSomebody = Array.Empty<BarsLiveOutsideRow>();
        // Host-authored reasons, the most recent tallied morning, and the end-of-day report line.
        public string[] reasons = Array.Empty<string>();
        /// <summary>
        /// Both read as 0 when missing or not a JSON number.
        /// </summary>
        public int lateMornings, daysNotOnPost;
        /// <summary>
        /// Null when the snapshot has no "lastMorning" object; in that case no drive or screening
        /// data is read at all.
        /// </summary>
        public BarsLiveOutsideMorning lastMorning;
        /// <summary>
        /// Unlike the other strings this has no "" default, and Read leaves it null unless the key
        /// holds a string, so null means absent and "" means sent empty.
        /// </summary>
        public string reportLine;
        /// <summary>The activity center's spendable evening slate.</summary>
        public BarsLiveOutsideEvening[] evenings = Array.Empty<BarsLiveOutsideEvening>();
        // Drink lines; empty when the snapshot has none.
        public string[] drinkLines = Array.Empty<string>();
        /// <summary>
        /// householdChosen defaults to true, and Read keeps it true unless the snapshot holds an
        /// explicit boolean false; the other four flags default to false.
        /// </summary>
        public bool together, canDate, dateTonight, seeingSomeone, householdChosen = true;
        /// <summary>
        /// Read keeps only rows whose "married" is a real boolean, so a row with a missing or
        /// mistyped value is dropped instead of read as false.
        /// </summary>
        public BarsLiveOutsideHouseholdChoice[] householdChoices = Array.Empty<BarsLiveOutsideHouseholdChoice>();
        public string[] marriageLines = Array.Empty<string>();
        /// <summary>
        /// Null when the snapshot has no "lastNight" object.
        /// </summary>
        public BarsLiveOutsideNight lastNight;
        // Deal register: open asks, agreed deals and their history.
        public BarsLiveOutsideDeal[] asks = Array.Empty<BarsLiveOutsideDeal>();
        /// <summary>
        /// asks and agreedDeals keep only entries whose "id" is a JSON number, so no deal here
        /// carries the 0 that Whole returns for a missing id.
        /// </summary>
        public BarsLiveOutsideDeal[] agreedDeals = Array.Empty<BarsLiveOutsideDeal>();
        public string[] dealHistory = Array.Empty<string>();
        // Deal-line process. Host-echoed term labels/prices; the sender picks, never spells.
        public string termsLine = "";
        /// <summary>
        /// Read keeps only terms with a non-blank itemId.
        /// </summary>
        public BarsLiveOutsideTerm[] termItems = Array.Empty<BarsLiveOutsideTerm>();
        /// <summary>
        /// Read keeps only terms with a non-blank price string; a term whose price is missing or
        /// not a string reads as null and is dropped.
        /// </summary>
        public BarsLiveOutsideTerm[] termPrices = Array.Empty<BarsLiveOutsideTerm>();
        // Late duty offer and choice.
        public bool nightShiftOffered, nightShiftChosen;
        public string nightShiftLine = "";
        public bool canDriveIn;
        /// <summary>
        /// Taken from the top-level "activeAlerts" number through Whole, so it is 0 when that key
        /// is missing.
        /// </summary>
        public int activeAlerts;
        public string summary = "";  // the page's full consequence line
    }

    /// <summary>One night-bag row's wire action: toggle (id), overtime, or a panel direction.</summary>
    public sealed class BarsLiveOutsideAction
    {
        /// <summary>
        /// Being nullable lets an action carry no household answer at all, which is separate from
        /// an explicit false.
        /// </summary>
        public bool? married;
        public int dealId;
        /// <summary>
        /// These start as "" rather than null.
        /// </summary>
        public string label = "", action = "", departureId = "", itemId = "", targetId = "", eveningId = "", answer = "", price = "";
        public string[] bag = Array.Empty<string>();
        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public int[] dealIds = Array.Empty<int>();
    }
    /// <summary>One derived night-panel line: the carried host directive plus its two presentational
    /// echoes (line text and outcome kind/tone). Null action = informational residue this turn.</summary>
    public sealed class BarsLiveOutsideLine { public BarsLiveOutsideAction action; public string text = "", kind = "", tone = ""; }
    /// <summary>The shaped page: eligibility and the visible slots in panel order.</summary>
    public sealed class BarsLiveOutsidePage { public bool visible; public BarsLiveOutsideLine[] lines = Array.Empty<BarsLiveOutsideLine>(); }

    // ==================== reader (buyer-side) =================================
    /// <summary>Reads the buyer-computed Outside read from a game snapshot.</summary>
    public static class BarsLiveOfficerOutsideReader
    {
        /// <summary>
        /// Returns "" when the object is null, the key is missing or the value is not a JSON
        /// string; numbers are not turned into text.
        /// </summary>
        static string Text(BarsJsonValue json, string key) { BarsJsonValue v; return json != null && json.TryGet(key, out v) && v.kind == BarsJsonKind.String ? v.AsString() : ""; }
        /// <summary>
        /// Only a JSON boolean true counts, so the string "true" or the number 1 reads as false.
        /// </summary>
        static bool Flag(BarsJsonValue json, string key) { BarsJsonValue v; return json != null && json.TryGet(key, out v) && v.kind == BarsJsonKind.Boolean && v.AsBoolean() == true; }
        /// <summary>
        /// Converts a JSON number to int without overflow: 3000000000 becomes 2147483647, 2.9
        /// becomes 2 and -2.9 becomes -2, since Truncate rounds toward zero.
        /// </summary>
        static int Whole(BarsJsonValue json, string key)
        {
            BarsJsonValue v; if (json == null || !json.TryGet(key, out v) || v.kind != BarsJsonKind.Number) return 0;
            // The long path is tried first so large integers keep full precision before they are
            // clamped.
            long? l = v.AsLong(); if (l.HasValue) return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, l.Value));
            // Used only when the number has no long form; the value is truncated and then clamped,
            // and 0 is returned when neither form is available.
            double? d = v.AsDouble(); return d.HasValue ? (int)Math.Max(int.MinValue, Math.Min((double)int.MaxValue, Math.Truncate(d.Value))) : 0;
        }
        /// <summary>
        /// A null array yields an empty sequence, and non-object items are skipped, so every
        /// callback receives a non-null object.
        /// </summary>
        static IEnumerable<BarsJsonValue> Objects(BarsJsonValue array) { return array == null ? Enumerable.Empty<BarsJsonValue>() : array.Items.Where(v => v.kind == BarsJsonKind.Object); }
        /// <summary>
        /// Non-string items are dropped, not turned into text, so [ "a", 3, "b" ] yields two
        /// strings.
        /// </summary>
        static string[] Strings(BarsJsonValue array) { return array == null ? Array.Empty<string>() : array.Items.Where(v => v.kind == BarsJsonKind.String).Select(v => v.AsString()).ToArray(); }
        /// <summary>
        /// A missing or non-numeric id would read as 0 here, which is why callers filter with
        /// NumberId first.
        /// </summary>
        static BarsLiveOutsideDeal Deal(BarsJsonValue o) { return new BarsLiveOutsideDeal { id = Whole(o, "id"), kicker = Text(o, "kicker"), title = Text(o, "title"), detail = Text(o, "detail"), inNightBag = Flag(o, "inNightBag") }; }
        /// <summary>
        /// price alone becomes null when absent or not a string, so termPrices can tell a missing
        /// price from other fields that fall back to "".
        /// </summary>
        static BarsLiveOutsideTerm Term(BarsJsonValue o) { BarsJsonValue p; return new BarsLiveOutsideTerm { label = Text(o, "label"), itemId = Text(o, "itemId"), price = o.TryGet("price", out p) && p.kind == BarsJsonKind.String ? p.AsString() : null, targetId = Text(o, "targetId"), chosen = Flag(o, "chosen") }; }
        /// <summary>
        /// Checks only that "id" is present as a number, not that it is whole or positive.
        /// </summary>
        static bool NumberId(BarsJsonValue o) { BarsJsonValue v; return o.TryGet("id", out v) && v.kind == BarsJsonKind.Number; }

        // One carried/target row; the host spells label/line.
        static BarsLiveOutsideRow Row(BarsJsonValue o) { return new BarsLiveOutsideRow { id = Text(o, "id"), name = Text(o, "name"), kindLabel = Text(o, "kindLabel"), material = Text(o, "material"), doorSees = Flag(o, "doorSees"), payment = Whole(o, "payment"), packable = Flag(o, "packable"), line = Text(o, "line") }; }

        /// <summary>
        /// Returns null when game is null or has no "officerOutside" object; otherwise it always
        /// returns a filled instance.
        /// </summary>
        public static BarsLiveOfficerOutside Read(BarsJsonValue game)
        {
            BarsJsonValue o = game == null ? null : game.OptObject("officerOutside");
            if (o == null) return null;
            // drive stays null when lastMorning or its "drive" object is missing; the helpers
            // accept null, so the drive fields then read as 0, false and "".
            BarsJsonValue m = o.OptObject("lastMorning"), drive = m == null ? null : m.OptObject("drive");
            // Each list is filtered after mapping: departures, evenings and rows need a non-blank
            // string id, and deals need a numeric id. A row with id "   " is dropped, while one
            // with id "a" stays.
            BarsLiveOfficerOutside q = new BarsLiveOfficerOutside
            {
                windowOpen = Flag(o, "windowOpen"), windowLine = Text(o, "windowLine"), activeAlerts = Whole(o, "activeAlerts"),
                departures = Objects(o.OptArray("departures")).Select(d => new BarsLiveOutsideDeparture { id = Text(d, "id"), label = Text(d, "label"), detail = Text(d, "detail"), leaveMinutesBefore = Whole(d, "leaveMinutesBefore"), sleepCostMinutes = Whole(d, "sleepCostMinutes") }).Where(d => !string.IsNullOrWhiteSpace(d.id)).ToArray(),
                roadLine = Text(o, "roadLine"), doorLine = Text(o, "doorLine"),
                ownThings = Objects(o.OptArray("ownThings")).Select(Row).Where(r => !string.IsNullOrWhiteSpace(r.id)).ToArray(),
                forSomebody = Objects(o.OptArray("forSomebody")).Select(Row).Where(r => !string.IsNullOrWhiteSpace(r.id)).ToArray(),
                lastMorning = m == null ? null : new BarsLiveOutsideMorning { day = Whole(m, "day"), lived = Flag(m, "lived"), departureLabel = Text(m.OptObject("departure"), "label"), minutes = Whole(drive, "minutes"), marginMinutes = Whole(drive, "marginMinutes"), late = Flag(drive, "late"), notice = Text(drive, "notice"),
                    screenings = Objects(m.OptArray("screenings")).Select(s => new BarsLiveOutsideScreening { itemId = Text(s, "itemId"), through = Flag(s, "through"), notice = Text(s, "notice") }).ToArray() },
                tired = Flag(o, "tired"), fatigueLine = Text(o, "fatigueLine"), runLine = Text(o, "runLine"), serviceLine = Text(o, "serviceLine"), moneyLine = Text(o, "moneyLine"),
                exposure = Whole(o, "exposure"), exposureLine = Text(o, "exposureLine"), exposureAboveAverage = Flag(o, "exposureAboveAverage"),
                reasons = Strings(o.OptArray("reasons")), lateMornings = Whole(o, "lateMornings"), daysNotOnPost = Whole(o, "daysNotOnPost"), canDriveIn = Flag(o, "canDriveIn"), summary = Text(o, "summary"),
                evenings = Objects(o.OptArray("evenings")).Select(e => new BarsLiveOutsideEvening { id = Text(e, "id"), label = Text(e, "label"), detail = Text(e, "detail"), chosen = Flag(e, "chosen") }).Where(e => !string.IsNullOrWhiteSpace(e.id)).ToArray(),
                drinkLines = Strings(o.OptArray("drinkLines")),
                marriageLines = Strings(o.OptArray("marriageLines")),
                together = Flag(o, "together"), householdChosen = !o.TryGet("householdChosen", out BarsJsonValue hc) || hc.kind != BarsJsonKind.Boolean || hc.AsBoolean() == true, canDate = Flag(o, "canDate"), dateTonight = Flag(o, "dateTonight"), seeingSomeone = Flag(o, "seeingSomeone"),
                householdChoices = Objects(o.OptArray("householdChoices")).Where(h => h.TryGet("married", out BarsJsonValue vf) && vf.kind == BarsJsonKind.Boolean).Select(h => new BarsLiveOutsideHouseholdChoice { married = Flag(h, "married"), label = Text(h, "label"), detail = Text(h, "detail") }).ToArray(),
                lastNight = o.OptObject("lastNight") == null ? null : new BarsLiveOutsideNight { day = Whole(o.OptObject("lastNight"), "day"), lines = Strings(o.OptObject("lastNight").OptArray("lines")) },
                asks = Objects(o.OptArray("asks")).Where(NumberId).Select(Deal).ToArray(), agreedDeals = Objects(o.OptArray("agreedDeals")).Where(NumberId).Select(Deal).ToArray(), dealHistory = Strings(o.OptArray("dealHistory")), termsLine = Text(o, "termsLine"), termItems = Objects(o.OptArray("termItems")).Select(Term).Where(t => !string.IsNullOrWhiteSpace(t.itemId)).ToArray(), termPrices = Objects(o.OptArray("termPrices")).Select(Term).Where(t => !string.IsNullOrWhiteSpace(t.price)).ToArray(),
                reportLine = o.TryGet("reportLine", out BarsJsonValue rl) && rl.kind == BarsJsonKind.String ? rl.AsString() : null,
                nightShiftOffered = Flag(o, "nightShiftOffered"), nightShiftChosen = Flag(o, "nightShiftChosen"), nightShiftLine = Text(o, "nightShiftLine"),
            };
            // Nothing is checked across fields, so a closed window can still come with departures
            // if the snapshot sends them.
            return q;
        }
    }
}
