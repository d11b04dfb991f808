/*
 * Turns the staffConduct section of a decoded game document into plain data objects, and then into
 * an ordered list of display lines, some of which carry an action. The reader fills a
 * BarsLiveStaffConduct through lenient helpers, so missing or mistyped values become empty
 * strings, zeros, false or empty arrays instead of errors. Page takes that result with the
 * player's credits and whether the player is an inmate. It emits one blocked line when the section
 * is hidden. Otherwise it emits answer choices for a pending proposition or approach choices for
 * an officer in the room, then delivery offers and the log. Page relies on the arrays that Read,
 * or the type's own initializers, always set to non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Online
{
    /// <summary>
    /// One way of approaching the officer who is in the room, as listed under presence.approaches.
    /// </summary>
    public sealed class BarsLiveStaffApproach
    {
        public string approach = "";
        public string label = "";
        /// <summary>
        /// Page shows this number with a percent sign after it and applies no range check.
        /// </summary>
        public int odds;
    }

    /// <summary>
    /// Read creates this only when presence has a non-blank officerId; otherwise conduct.presence
    /// is null.
    /// </summary>
    public sealed class BarsLiveStaffPresence
    {
        public int compromise;
        public int favoursTaken;
        /// <summary>
        /// When true, Page shows no approach lines for this officer.
        /// </summary>
        public bool burned;
        public string officerId = "";
        public string officerName = "";
        public BarsLiveStaffApproach[] approaches = Array.Empty<BarsLiveStaffApproach>();
    }

    /// <summary>
    /// One item that a usable officer may deliver.
    /// </summary>
    public sealed class BarsLiveStaffItem
    {
        public int price;
        /// <summary>
        /// Page shows this only on the line for an item that is not available.
        /// </summary>
        public int needed;
        public bool available;
        public string itemId = "";
        public string name = "";
    }

    public sealed class BarsLiveStaffUsable
    {
        public int compromise;
        public int deliveries;
        /// <summary>
        /// Picks the wording Page uses: "will carry anything" when true, "will carry ordinary
        /// items" when false.
        /// </summary>
        public bool allTheWay;
        public string officerId = "";
        public string officerName = "";
        public BarsLiveStaffItem[] items = Array.Empty<BarsLiveStaffItem>();
    }

    /// <summary>
    /// The whole section after reading; present is true only when the game document had a
    /// staffConduct object.
    /// </summary>
    public sealed class BarsLiveStaffConduct
    {
        public bool present;
        public bool visible;
        public string summary = "";
        /// <summary>
        /// A non-blank value here makes Page treat a proposition as pending, provided the section
        /// is visible.
        /// </summary>
        public string propositionOfficerId = "";
        public string propositionOfficerName = "";
        public int persuasion;
        public int heat;
        public bool reportOpen;
        public int reportDaysLeft;
        /// <summary>
        /// Keeps 14 even when the section is absent, because Read then returns this default object.
        /// </summary>
        public int reportDays = 14;
        /// <summary>
        /// Null when the section has no presence object or its officerId is blank.
        /// </summary>
        public BarsLiveStaffPresence presence;
        public BarsLiveStaffUsable[] usable = Array.Empty<BarsLiveStaffUsable>();
        /// <summary>
        /// These four counts come from the record object and stay 0 when it is missing.
        /// </summary>
        public int received;
        public int refused;
        public int reported;
        public int complied;
        public string[] log = Array.Empty<string>();
        public string lastNotice = "";
    }

    /// <summary>
    /// The action field holds "answer", "approach" or "deliver" as set by Page, and only the fields
    /// that kind needs are filled; the rest stay empty.
    /// </summary>
    public sealed class BarsLiveStaffAction
    {
        public string label = "";
        public string action = "";
        public string officerId = "";
        public string approach = "";
        public string itemId = "";
        public string answer = "";
    }

    /// <summary>
    /// Page uses the kinds blocked, title, meta, kicker, choose and log, and attaches an action
    /// only to choose lines.
    /// </summary>
    public sealed class BarsLiveStaffLine
    {
        public string text = "";
        public string kind = "";
        public BarsLiveStaffAction action;
    }

    /// <summary>
    /// proposition tells whether the lines hold answer choices instead of approaches and
    /// deliveries.
    /// </summary>
    public sealed class BarsLiveStaffConductPage
    {
        public bool visible;
        public bool proposition;
        public BarsLiveStaffLine[] lines = Array.Empty<BarsLiveStaffLine>();
    }

    /// <summary>
    /// Reads staffConduct from the decoded game document: the proposition,
    /// presence and usable staff.
    /// </summary>
    public static class BarsLiveStaffConductReader
    {
        /// <summary>
        /// Returns an empty string for a missing object, a missing key or a value that is not a
        /// string, so callers never get null.
        /// </summary>
        private static string Text(BarsJsonValue json, string key) =>
            json is not null && json.TryGet(key, out var v) && v.kind == BarsJsonKind.String ? v.AsString() : "";

        /// <summary>
        /// Missing or non-number values read as 0. Integers outside the int range are clamped, and
        /// fractions are truncated toward zero, so 3.9 gives 3 and -3.9 gives -3.
        /// </summary>
        private static int Int(BarsJsonValue json, string key)
        {
            // A key that holds a string such as "5" also reads as 0, since only the Number kind is
            // accepted.
            if (json is null || !json.TryGet(key, out var v) || v.kind != BarsJsonKind.Number)
            {
                return 0;
            }
            // The long path is tried first so that large integers keep exact values; the double
            // path runs only when it gives nothing.
            var whole = v.AsLong();
            if (whole.HasValue)
            {
                // Clamps before the cast, so 3000000000 becomes 2147483647 instead of wrapping.
                return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, whole.Value));
            }
            var real = v.AsDouble();
            return real.HasValue
                ? (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Truncate(real.Value)))
                : 0;
        }

        /// <summary>
        /// Accepts a JSON boolean or the string "true" in any case. Anything else, including "1",
        /// reads as false.
        /// </summary>
        private static bool Bool(BarsJsonValue json, string key)
            => json is not null && json.TryGet(key, out var v)
                && (v.kind == BarsJsonKind.Boolean ? v.AsBoolean() == true
                    : v.kind == BarsJsonKind.String && v.AsString().Equals("true", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Items that are not objects are skipped silently rather than failing the whole read.
        /// </summary>
        private static IEnumerable<BarsJsonValue> Objects(BarsJsonValue array)
            => array is null ? Enumerable.Empty<BarsJsonValue>() : array.Items.Where(v => v.kind == BarsJsonKind.Object);

        /// <summary>
        /// Non-string items are dropped, so ["a", 5, "b"] gives ["a", "b"].
        /// </summary>
        private static string[] Strings(BarsJsonValue array)
            => array is null ? Array.Empty<string>() : array.Items.Where(v => v.kind == BarsJsonKind.String).Select(v => v.AsString()).ToArray();

        public static BarsLiveStaffConduct Read(BarsJsonValue game)
        {
            // A null game passes null through the conditional access and also ends in the default
            // result.
            var core = game?.OptObject("staffConduct");
            // With no staffConduct object, the result has present false and default values.
            if (core is null) return new BarsLiveStaffConduct();

            // proposition, presence and record may each be null; the conditionals below turn that
            // into empty or zero values.
            var proposition = core.OptObject("proposition");
            var presence = core.OptObject("presence");
            var record = core.OptObject("record");
            // reportDays falls back to 14 when it is missing, zero or negative.
            var reportDays = Int(core, "reportDays");

            // Usable entries are built in full and then dropped when their officerId is blank, so
            // one without an id never reaches Page.
            return new BarsLiveStaffConduct
            {
                present = true,
                visible = Bool(core, "visible"),
                summary = Text(core, "summary"),
                propositionOfficerId = proposition is null ? "" : Text(proposition, "officerId"),
                propositionOfficerName = proposition is null ? "" : Text(proposition, "officerName"),
                persuasion = Int(core, "persuasion"),
                heat = Int(core, "heat"),
                reportOpen = Bool(core, "reportOpen"),
                reportDaysLeft = Int(core, "reportDaysLeft"),
                reportDays = reportDays > 0 ? reportDays : 14,
                presence = presence is not null && !string.IsNullOrWhiteSpace(Text(presence, "officerId"))
                    ? new BarsLiveStaffPresence
                    {
                        officerId = Text(presence, "officerId"),
                        officerName = Text(presence, "officerName"),
                        compromise = Int(presence, "compromise"),
                        favoursTaken = Int(presence, "favoursTaken"),
                        burned = Bool(presence, "burned"),
                        approaches = Objects(presence.OptArray("approaches")).Select(a => new BarsLiveStaffApproach
                        {
                            approach = Text(a, "approach"),
                            label = Text(a, "label"),
                            odds = Int(a, "odds"),
                        }).ToArray(),
                    }
                    : null,
                usable = Objects(core.OptArray("usable")).Select(u => new BarsLiveStaffUsable
                {
                    officerId = Text(u, "officerId"),
                    officerName = Text(u, "officerName"),
                    compromise = Int(u, "compromise"),
                    deliveries = Int(u, "deliveries"),
                    allTheWay = Bool(u, "allTheWay"),
                    items = Objects(u.OptArray("items")).Select(i => new BarsLiveStaffItem
                    {
                        itemId = Text(i, "itemId"),
                        name = Text(i, "name"),
                        price = Int(i, "price"),
                        needed = Int(i, "needed"),
                        available = Bool(i, "available"),
                    }).ToArray(),
                }).Where(u => !string.IsNullOrWhiteSpace(u.officerId)).ToArray(),
                received = record is not null ? Int(record, "received") : 0,
                refused = record is not null ? Int(record, "refused") : 0,
                reported = record is not null ? Int(record, "reported") : 0,
                complied = record is not null ? Int(record, "complied") : 0,
                log = Strings(core.OptArray("log")),
                lastNotice = Text(core, "lastNotice"),
            };
        }
    }

    /// <summary>
    /// The staff page built from the section as read: answers while a proposition waits, the
    /// approaches to the officer in the room otherwise, and what usable officers will carry.
    /// </summary>
    public static class BarsLiveStaffConductText
    {
        /// <summary>
        /// Shown to a non-inmate instead of the summary, whatever the server sets for visibility.
        /// </summary>
        public const string Officer = "Dealing with staff this way is inmate business.";

        /// <summary>
        /// Each pair holds the code sent back in the action and the label shown; answer lines
        /// appear in this order.
        /// </summary>
        static readonly (string answer, string label)[] Answers =
        {
            ("REFUSE", "Refuse"), ("REPORT", "Report it"), ("COMPLY", "Go along with it"),
        };

        /// <summary>
        /// Staff, and a section the server keeps hidden, get one text line and no actions. A
        /// delivery is offered only when the officer will carry the item and the credits cover
        /// it; otherwise its line says why not.
        /// </summary>
        public static BarsLiveStaffConductPage Page(BarsLiveStaffConduct staff, int credits, bool inmate)
        {
            // Lines are shown in the order they are added, so the order of the steps below is the
            // page layout.
            var lines = new List<BarsLiveStaffLine>();
            void Line(string text, string kind, BarsLiveStaffAction action = null)
                => lines.Add(new BarsLiveStaffLine { text = text, kind = kind, action = action });
            // Both conditions are needed: an inmate whose section the server hides is blocked as
            // well.
            var visible = inmate && staff.visible;
            // A proposition counts only when the section is visible, so hidden pages never set it.
            var proposition = visible && !string.IsNullOrWhiteSpace(staff.propositionOfficerId);
            if (!visible)
            {
                // An inmate sees the server summary as the reason; anyone else sees the fixed
                // Officer text.
                Line(inmate ? staff.summary : Officer, "blocked");
                return new BarsLiveStaffConductPage { lines = lines.ToArray() };
            }
            Line(staff.summary, "title");
            if (!string.IsNullOrWhiteSpace(staff.lastNotice)) Line(staff.lastNotice, "meta");
            // With reportDaysLeft 9 and reportDays 14 this reads "The PREA review is open: 9 of 14
            // days left."
            if (staff.reportOpen) Line("The PREA review is open: " + staff.reportDaysLeft + " of " + staff.reportDays + " days left.", "meta");
            // A pending proposition takes precedence. Approaches are offered only with no open
            // report, a presence and no burned flag.
            if (proposition)
            {
                Line(staff.propositionOfficerName + " is waiting on your answer.", "kicker");
                foreach (var (answer, label) in Answers)
                {
                    Line(label, "choose", new BarsLiveStaffAction { label = label, action = "answer", officerId = staff.propositionOfficerId, answer = answer });
                }
            }
            else if (!staff.reportOpen && staff.presence != null && !staff.presence.burned)
            {
                Line(staff.presence.officerName + " is in the room.", "kicker");
                foreach (var a in staff.presence.approaches)
                {
                    // The odds are part of both the shown label and the action label, e.g. "Chat
                    // (40%)".
                    var label = a.label + " (" + a.odds + "%)";
                    Line(label, "choose", new BarsLiveStaffAction { label = label, action = "approach", officerId = staff.presence.officerId, approach = a.approach });
                }
            }
            // While a proposition is pending, delivery offers are replaced by an empty loop, but
            // log lines still follow.
            foreach (var officer in proposition ? Array.Empty<BarsLiveStaffUsable>() : staff.usable)
            {
                Line(officer.officerName + (officer.allTheWay ? " will carry anything" : " will carry ordinary items"), "kicker");
                foreach (var item in officer.items)
                {
                    var label = item.name + " (" + item.price + " cr)";
                    // Availability is checked before price, so an unavailable item never shows the
                    // credits message. With price 50 and 30 credits an available item reads "…(50
                    // cr): you cannot cover it", while a price equal to credits is offered.
                    if (!item.available) Line(label + ": needs more compromise (" + item.needed + ")", "meta");
                    else if (item.price > credits) Line(label + ": you cannot cover it", "meta");
                    else Line(label, "choose", new BarsLiveStaffAction { label = "Ask for " + label, action = "deliver", officerId = officer.officerId, itemId = item.itemId });
                }
            }
            // Log entries come last, in the order the server sent them.
            foreach (var entry in staff.log) Line(entry, "log");
            // visible is always true here because a hidden section returned earlier.
            return new BarsLiveStaffConductPage { visible = true, proposition = proposition, lines = lines.ToArray() };
        }
    }
}
