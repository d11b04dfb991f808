/*
 * Turns an appointments snapshot into player-facing strings and a page model for the board, and
 * also holds the hobby craft data classes with their JSON reader. OpenQueue and Callable filter
 * queue records by status and day. Reason picks the first rule that blocks a request, and Page
 * combines these into rows. When the viewer isn't a resident or the board isn't visible, the
 * page's lists come back empty. The craft reader follows the same lenient pattern as the
 * appointment reader: missing fields get defaults, some limits get fallbacks, and entries without
 * an id are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bars.Gameplay;

namespace Bars.Online;

public static class BarsLiveAppointmentsText
{
    public const string Headline = "Nobody just walks to medical.";
    public const string Intro = "Medical, mental health, the chapel, the band room, a class, the law library, your case manager, and visits all run on requests. Put one in, wait for the answer, and be in the right room when your name is called.";
    public const string Officer = "Appointments are resident business. Officers work the posts that run them.";

    /// <summary>
    /// Status matching uses ordinal, case-sensitive string equality, so a record with status
    /// "approved" would not count as open.
    /// </summary>
    private static readonly string[] Open = ["REQUESTED", "APPROVED"];

    /// <summary>
    /// Keeps open requests from the given day onward. A REQUESTED record for day 3 no longer counts
    /// once the day reaches 4, so old open records drop out of every cap and count built on this.
    /// </summary>
    public static AppointmentRecord[] OpenQueue(BarsLiveAppointments x, int day)
    {
        return x.queue.Where(a => Open.Contains(a.status) && a.day >= day).ToArray();
    }

    /// <summary>
    /// Only an APPROVED record for exactly this day and moment can be called. If several match, the
    /// first in queue order wins, and null means nothing is due now.
    /// </summary>
    public static AppointmentRecord? Callable(BarsLiveAppointments x, int day, int momentIndex)
    {
        return x.queue.FirstOrDefault(a => a.status == "APPROVED" && a.day == day && a.momentIndex == momentIndex);
    }

    /// <summary>
    /// Any index outside momentTitles, including a negative one, is shown as "later".
    /// </summary>
    private static string Moment(BarsLiveAppointments x, int index)
    {
        return index >= 0 && index < x.momentTitles.Length ? x.momentTitles[index] : "later";
    }

    /// <summary>
    /// The checks run in a fixed order, and the first one that hits decides the result: not a
    /// resident, restricted housing, the open-request cap, an open request of the same kind, then
    /// cost. Page treats only the exact text "Ready." as requestable. For example, with maxOpen 6
    /// and six open requests, even a free kind reports the cap message.
    /// </summary>
    public static string Reason(BarsLiveAppointments x, BarsLiveAppointmentKind kind, int day, int credits, bool segregated, bool inmate)
    {
        if (!inmate) return "Appointments are for residents. Officers work the posts that run them.";
        if (segregated) return "Restricted housing cancels every appointment until the lock ends.";
        if (OpenQueue(x, day).Length >= x.maxOpen) return "You already have " + x.maxOpen + " requests pending. Attend or lose one first.";
        if (x.queue.Any(a => a.kindId == kind.id && Open.Contains(a.status) && a.day >= day)) return "You already have a " + kind.name.ToLowerInvariant() + " in the queue.";
        // Having exactly the cost in credits is enough, and a kind that costs 0 is always ready at
        // this step.
        return kind.creditCost <= credits ? "Ready." : "This one costs " + kind.creditCost + " credits.";
    }

    /// <summary>
    /// The pending count includes approved records, so 2 approved plus 1 requested reads "2
    /// approved • 3 in the queue".
    /// </summary>
    public static string Summary(BarsLiveAppointments x, int day)
    {
        var pending = OpenQueue(x, day).Length;
        var approved = x.queue.Count(a => a.status == "APPROVED" && a.day >= day);
        if (pending == 0) return "No appointments requested";
        if (approved > 0) return approved + " approved • " + pending + " in the queue";
        return pending + " pending";
    }

    public static string Tile(BarsLiveAppointments x, int day, bool inmate)
    {
        // Officers and hidden boards show a fixed label, and the queue isn't counted for them.
        return inmate && x.visible ? Summary(x, day) : "Resident business";
    }

    /// <summary>
    /// Builds the whole board for one day and moment. When the board isn't visible, blocked carries
    /// the officer text and called, queue, recent and kinds are empty, but lastNotice and summary
    /// are still filled. canAttend needs a called record and enough stamina. If the called kind
    /// isn't in the catalog, the stamina cost defaults to 3.
    /// </summary>
    public static BarsLiveAppointmentsPage Page(
        BarsLiveAppointments x, int day, int momentIndex, int credits, int stamina, bool segregated, bool inmate)
    {
        var kindById = new Dictionary<string, BarsLiveAppointmentKind>(StringComparer.Ordinal);
        // If two kinds share an id, the later one replaces the earlier in lookups.
        foreach (var kind in x.kinds) kindById[kind.id] = kind;
        BarsLiveAppointmentKind? FindKind(string id) => kindById.TryGetValue(id, out var kind) ? kind : null;
        var visible = x.visible && inmate;
        var called = visible ? Callable(x, day, momentIndex) : null;
        var calledKind = called is null ? null : FindKind(called.kindId);
        // Closed records are taken from the whole queue regardless of day, unlike the open-queue
        // filter.
        string[] closed = ["ATTENDED", "MISSED", "DENIED"];
        bool IsClosed(AppointmentRecord a) => closed.Contains(a.status);
        var recentAll = x.queue.Where(IsClosed).ToArray();
        // If the kind is unknown, the title falls back to the raw kindId and the meta ends in "• "
        // with no room name. For example, a record on day 3 with an out-of-range moment reads "Day
        // 3 • later • ".
        BarsLiveQueueRow QueueRow(AppointmentRecord a) => new()
        {
            id = a.id,
            title = FindKind(a.kindId)?.name ?? a.kindId,
            meta = "Day " + a.day + " • " + Moment(x,a.momentIndex) + " • " + FindKind(a.kindId)?.roomName,
            note = a.note,
        };
        // The status is lowercased, so a MISSED record for day 2 ends "— missed (day 2)".
        string RecentLine(AppointmentRecord a) => "• " + (FindKind(a.kindId)?.name ?? a.kindId) + " — " + a.status.ToLowerInvariant() + " (day " + a.day + ")";
        // recent keeps the last four closed records in queue order and reverses them. With six
        // closed records, Skip(2) keeps positions 2 to 5, and they are shown as 5, 4, 3, 2.
        return new BarsLiveAppointmentsPage
        {
            visible = visible,
            kicker = "Appointments • day " + day,
            blocked = visible ? "" : Officer,
            calledId = called?.id ?? "",
            calledTitle = called is null ? "" : (calledKind?.name ?? called.kindId),
            calledLine = called is null ? "" : "Movement is calling it. Go to " + calledKind?.roomName + " before the window closes.",
            canAttend = called is not null && stamina >= (calledKind?.staminaCost ?? 3),
            queue = !visible ? [] : OpenQueue(x, day).Select(QueueRow).ToArray(),
            recent = !visible ? [] : recentAll.Skip(Math.Max(0, recentAll.Length - 4)).Reverse().Select(RecentLine).ToArray(),
            kinds = !visible ? [] : x.kinds.Select(kind =>
            {
                // inmate is already true whenever this runs, because visible requires it, so the
                // first check in Reason never fires here.
                var reason = Reason(x, kind, day, credits, segregated, inmate);
                // Credits appear only when the cost is positive. A kind with 2 stamina, 0 credits
                // and moments [0, 9] against two titles gives "2 stamina • " followed by only
                // moment 0's title, because out-of-range moments are dropped.
                var meta = new List<string> { kind.staminaCost + " stamina" };
                if (kind.creditCost > 0) meta.Add(kind.creditCost + " CR");
                // If no moment index is in range, the joined part is empty and meta ends with a
                // trailing " • ".
                meta.Add(string.Join(" or ", kind.moments.Where(m => m >= 0 && m < x.momentTitles.Length).Select(m => x.momentTitles[m])));
                return new BarsLiveAppointmentRow
                {
                    id = kind.id, title = kind.name, room = kind.roomName, chip = kind.approvalPercent + "%",
                    summary = kind.summary, meta = string.Join(" • ", meta), reason = reason == "Ready." ? "" : reason, canRequest = reason == "Ready.",
                    visitation = kind.visitation,
                };
            }).ToArray(),
            lastNotice = x.lastNotice,
            summary = Summary(x, day),
        };
    }
}

/// <summary>
/// One craft discipline as read from a hobbyCraft entry; missing numbers read as 0 and missing
/// strings as "".
/// </summary>
public sealed class BarsLiveCraftDiscipline
{
    public int sessions;
    public int staminaCost;
    public int held;
    public int skill;
    public int sessionsDone;
    public bool onTheBench;
    public string id = "";
    public string name = "";
    public string summary = "";
    public string toolLabel = "";
    public string materialName = "";
    public string season = "";
}

public sealed class BarsLiveCraftMaterial
{
    public int price;

    public int held;
    public string id = "";
    public string name = "";
}

public sealed class BarsLiveCraftCommission
{
    public int agreedPrice;

    public int dueDay;

    public bool late;
    public string id = "";

    public string disciplineId = "";

    public string disciplineName = "";

    public string residentName = "";

    public string subject = "";

    public string readyPieceId = "";
}

public sealed class BarsLiveCraftPiece
{
    public int quality;
    public int madeOnDay;

    public int value;
    public string id = "";
    public string name = "";
    public string qualityWord = "";
}

public sealed class BarsLiveCraftBuyer
{
    public string id = "";
    public string name = "";
}

/// <summary>
/// The class defaults here (day 1, limits 12 and 4, postage 4, minimum quality 55) survive only
/// when there is no hobbyCraft object. Read overwrites every one of them from the JSON.
/// </summary>
public sealed class BarsLiveHobbyCraft
{
    public bool present;
    public bool visible;
    public bool enrolled;

    public bool showOpen;
    public int materialUnits;
    public int pieceCount;

    public int creditsEarned;

    public string blocked = "";
    public string summary = "";
    public string enrollmentBlock = "";
    public string accessBlock = "";
    public string benchRoomName = "";
    public string lastNotice = "";
    public int day = 1;
    public int materialLimit = 12;
    public int pieceLimit = 4;
    public int postage = 4;

    public int showMinimumQuality = 55;
    public BarsLiveCraftDiscipline[] disciplines = [];
    public BarsLiveCraftMaterial[] materials = [];
    public BarsLiveCraftCommission[] commissions = [];
    public BarsLiveCraftPiece[] pieces = [];
    public BarsLiveCraftBuyer[] buyers = [];
    public string[] log = [];
}

public sealed class BarsLiveCraftAction
{
    public int units;
    public bool primary;
    public string label = "";

    public string action = "";
    public string materialId = "";
    public string disciplineId = "";
    public string commissionId = "";
    public string pieceId = "";
    public string buyerId = "";
}

public sealed class BarsLiveCraftCard
{
    public string title = "";

    public string meta = "";

    public string chip = "";

    public string body = "";

    public string note = "";

    public string tone = "";

    public string footer = "";
    public BarsLiveCraftAction[] actions = [];
}

public sealed class BarsLiveHobbyCraftPage
{
    public bool visible;
    public bool canSignUp;
    public string blocked = "";
    public string kicker = "";
    public string title = "";
    public string meta = "";
    public string signUp = "";
    public string signUpBlock = "";
    public string accessBlock = "";
    public string saleOn = "";
    public string shopNote = "";
    public string shopMeta = "";
    public string lastNotice = "";
    public BarsLiveCraftCard[] commissions = [];
    public BarsLiveCraftCard[] pieces = [];
    public BarsLiveCraftCard[] benches = [];
    public BarsLiveCraftCard[] shop = [];
    public string[] log = [];
}

public static class BarsLiveHobbyCraftReader
{
    private static string Text(BarsJsonValue? json, string key)
    {
        return json is { } && json.TryGet(key, out var value) && value.kind == BarsJsonKind.String ? value.AsString() : "";
    }

    private static int Int(BarsJsonValue? json, string key)
    {
        if (json is null || !json.TryGet(key, out var value) || value.kind != BarsJsonKind.Number) return 0;
        var integer = value.AsLong();
        if (integer is not null) return (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, integer.Value));
        var real = value.AsDouble();
        return real is null ? 0 : (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, Math.Truncate(real.Value)));
    }

    private static bool Bool(BarsJsonValue? json, string key)
    {
        if (json is null || !json.TryGet(key, out var value)) return false;
        if (value.kind == BarsJsonKind.Boolean) return value.AsBoolean() == true;
        return value.kind == BarsJsonKind.String && value.AsString().Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    private static IEnumerable<BarsJsonValue> Objects(BarsJsonValue? array)
    {
        return array is null ? [] : array.Items.Where(v => v.kind == BarsJsonKind.Object);
    }

    private static string[] Strings(BarsJsonValue? array)
    {
        return array is null ? [] : array.Items.Where(v => v.kind == BarsJsonKind.String).Select(v => v.AsString()).ToArray();
    }

    /// <summary>
    /// Any value of zero or below is replaced, so a materialLimit of 0 becomes 12 while 20 stays
    /// 20.
    /// </summary>
    private static int Positive(int value, int fallback)
    {
        return value > 0 ? value : fallback;
    }

    /// <summary>
    /// Day is raised to at least 1, and the material and piece limits fall back to 12 and 4 when
    /// they aren't positive. Postage and showMinimumQuality are taken as read, so when they're
    /// missing they become 0 rather than 4 and 55. Each list is filtered after mapping, so entries
    /// with a blank id are removed.
    /// </summary>
    public static BarsLiveHobbyCraft Read(BarsJsonValue? game)
    {
        var hobby = game?.OptObject("hobbyCraft");
        if (hobby is null) return new BarsLiveHobbyCraft();
        return new BarsLiveHobbyCraft
        {
            present = true,
            visible = Bool(hobby, "visible"),
            blocked = Text(hobby, "blocked"),
            day = Math.Max(1, Int(hobby, "day")),
            summary = Text(hobby, "summary"),
            enrolled = Bool(hobby, "enrolled"),
            enrollmentBlock = Text(hobby, "enrollmentBlock"),
            accessBlock = Text(hobby, "accessBlock"),
            showOpen = Bool(hobby, "showOpen"),
            benchRoomName = Text(hobby, "benchRoomName"),
            materialUnits = Int(hobby, "materialUnits"),
            materialLimit = Positive(Int(hobby, "materialLimit"), 12),
            pieceCount = Int(hobby, "pieceCount"),
            pieceLimit = Positive(Int(hobby, "pieceLimit"), 4),
            postage = Int(hobby, "postage"),
            showMinimumQuality = Int(hobby, "showMinimumQuality"),
            creditsEarned = Int(hobby, "creditsEarned"),
            disciplines = Objects(hobby.OptArray("disciplines")).Select(d => new BarsLiveCraftDiscipline
            {
                id = Text(d, "id"), name = Text(d, "name"), summary = Text(d, "summary"), sessions = Int(d, "sessions"), staminaCost = Int(d, "staminaCost"),
                toolLabel = Text(d, "toolLabel"), materialName = Text(d, "materialName"), held = Int(d, "held"), skill = Int(d, "skill"),
                onTheBench = Bool(d, "onTheBench"), sessionsDone = Int(d, "sessionsDone"), season = Text(d, "season"),
            }).Where(d => !string.IsNullOrWhiteSpace(d.id)).ToArray(),
            materials = Objects(hobby.OptArray("materials")).Select(m => new BarsLiveCraftMaterial
            {
                id = Text(m, "id"), name = Text(m, "name"), price = Int(m, "price"), held = Int(m, "held"),
            }).Where(m => !string.IsNullOrWhiteSpace(m.id)).ToArray(),
            commissions = Objects(hobby.OptArray("commissions")).Select(c => new BarsLiveCraftCommission
            {
                id = Text(c, "id"), disciplineId = Text(c, "disciplineId"), disciplineName = Text(c, "disciplineName"), residentName = Text(c, "residentName"),
                subject = Text(c, "subject"), agreedPrice = Int(c, "agreedPrice"), dueDay = Int(c, "dueDay"), late = Bool(c, "late"),
                readyPieceId = Text(c, "readyPieceId"),
            }).Where(c => !string.IsNullOrWhiteSpace(c.id)).ToArray(),
            pieces = Objects(hobby.OptArray("pieces")).Select(p => new BarsLiveCraftPiece
            {
                id = Text(p, "id"), name = Text(p, "name"), quality = Int(p, "quality"), qualityWord = Text(p, "qualityWord"), madeOnDay = Int(p, "madeOnDay"), value = Int(p, "value"),
            }).Where(p => !string.IsNullOrWhiteSpace(p.id)).ToArray(),
            buyers = Objects(hobby.OptArray("buyers")).Select(b => new BarsLiveCraftBuyer { id = Text(b, "id"), name = Text(b, "name") }).Where(b => !string.IsNullOrWhiteSpace(b.id)).ToArray(),
            log = Strings(hobby.OptArray("log")),
            lastNotice = Text(hobby, "lastNotice"),
        };
    }
}
