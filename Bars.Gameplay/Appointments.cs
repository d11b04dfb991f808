using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace Bars.Gameplay{
// A real appointment system. The doctor and programmes rooms are plotted and
// shown on the map; this lets a character reserve one up front.
//
// The loop is: request an appointment for a room at your Custodian's board. The
// kept list shows whether you are approved, denied or called. When your window
// arrives you must attend it on that day and moment, and attending moves you to
// the appointment's room. An approved slot that passes unattended is recorded
// missed.
[Serializable] public sealed class AppointmentKind
{
    public string id, name, summary, roomId; public int[] moments;
    public int approvalPercent, creditCost, staminaCost;
    public bool visitation;
}

[Serializable] public sealed class AppointmentCatalog
{
    public int schemaVersion; public int maxOpen; public int kept; public string sourceVersion, contentDigest;
    public SourceDigest[] sources; public AppointmentKind[] kinds; public string[] momentTitles;
    public AppointmentKind Kind(string id) => kinds.FirstOrDefault(k => k.id == id);
    public void Validate(GameplayCatalog game)
    {
        // Moments, like everything else, are fixed: five per day.
        if (schemaVersion != 1 || sourceVersion != game.sourceVersion || contentDigest?.Length != 64
            || sources?.Length != 1 || sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64)
            || maxOpen != 6 || kept != 24
            || kinds?.Length != 13 || kinds.Select(k => k?.id).Distinct(StringComparer.Ordinal).Count() != 13
            || kinds.Any(k => k == null || string.IsNullOrWhiteSpace(k.id) || string.IsNullOrWhiteSpace(k.name)
                || string.IsNullOrWhiteSpace(k.summary) || game.Room(k.roomId) == null || k.moments == null || k.moments.Length == 0
                || k.moments.Any(m => m < 0 || m > 4) || k.approvalPercent < 0 || k.approvalPercent > 100
                || k.creditCost < 0 || k.staminaCost < 0)
            || momentTitles?.Length != 5 || momentTitles.Any(string.IsNullOrWhiteSpace)
            || (game.shifts != null && !momentTitles.SequenceEqual(game.shifts.moments.Select(m => m.title), StringComparer.Ordinal)))
            throw new ArgumentException("Unsupported appointment catalog");
    }
}

// One request on the books. Status is the whole story: a request is decided
// when it is filed, APPROVED or DENIED, and an approved one ends up ATTENDED
// (you attended when the slot came up) or MISSED (the slot passed with you not
// there).
[Serializable] public sealed class AppointmentRecord
{
    public string id, kindId, status,
        note = "",          // what happened, e.g. "Denied." or "Missed.".
        contactId = "";      // the contact the request was filed with.
    public int day, momentIndex;
    public AppointmentRecord Copy() => (AppointmentRecord)MemberwiseClone();
}

[Serializable] public sealed class AppointmentOutcome
{
    public bool applied;
    public AppointmentRecord[] appointments; public string headline, notice;
    public int creditsDelta, staminaDelta;public FavourChange[] changes = Array.Empty<FavourChange>();
    // Attending is the only outcome that puts you somewhere on purpose.
    // locationId is the room id; empty on a refusal.
    public string locationId = "";
}

// Only inmates may request appointments, and never from restricted housing.
public static class AppointmentRules
{
    public const string Requested = "REQUESTED", Approved = "APPROVED", Denied = "DENIED",
        Attended = "ATTENDED", Missed = "MISSED";

    static string N(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Out-of-range moment indexes fall back to "later" rather than throwing.
    /// </summary>
    static string MomentTitle(AppointmentCatalog c, int moment) => moment >= 0 && moment < c.momentTitles.Length ? c.momentTitles[moment] : "later";
    public static string NativeRoomName(GameplayCatalog game, RoomDefinition room) => game.zones.First(z => z.id == room.zoneId).name + " - " + room.shortName;
    /// <summary>
    /// Keeps only the newest c.kept records, dropping from the front; with kept 24 and 30 records,
    /// the first 6 go. The list is assumed oldest first, since new requests are appended.
    /// </summary>
    static AppointmentRecord[] Kept(AppointmentCatalog c, AppointmentRecord[] all) => all.Skip(Math.Max(0, all.Length - c.kept)).ToArray();

    /// <summary>
    /// Refusals hand back copies of the unchanged list with applied left false, so callers never
    /// share record instances with the outcome.
    /// </summary>
    static AppointmentOutcome Refused(AppointmentRecord[] list, string headline, string notice) => new()
    {
        appointments = list.Select(a => a.Copy()).ToArray(), headline = headline, notice = notice
    };

    public static string RequestReason(AppointmentCatalog c, AppointmentKind kind, AppointmentRecord[] list,
        int day, int credits, bool segregated, string role)
    {
        if (role != "Inmate") return "Appointments are for residents. Officers work the posts that run them.";
        if (segregated) return "Restricted housing cancels every appointment until the lock ends.";
        // Only requests already waiting or approved take a slot; a denied or
        // missed one is done with and does not count against the six.
        if (Open(list, day).Length >= c.maxOpen) return "You already have " + N(c.maxOpen) + " requests pending. Attend or lose one first.";
        // One of a kind at a time.
        if (list.Any(a => a.kindId == kind.id && (a.status == Requested || a.status == Approved) && a.day >= day))
            return "You already have a " + kind.name.ToLowerInvariant() + " in the queue.";
        // The credit check comes last; any earlier refusal message takes priority over cost.
        return kind.creditCost > credits
            ? "This one costs " + N(kind.creditCost) + " credits." : "Ready.";
    }

    // Approval is a seeded roll against the kind's approval percent, shifted by
    // conduct and held between 20 and 98. An approved slot falls one or two days
    // later, at one of the kind's moments.
    public static AppointmentOutcome Request(AppointmentCatalog c, GameplayCatalog game, AppointmentRecord[] list,
        string kindId, string worldSeed, int day, int credits, bool segregated, string role, string contactId, int conduct)
    {
        var kind = c.Kind(kindId);
        if (kind == null) return Refused(list, "Unknown request", "Choose a listed appointment.");
        var why = RequestReason(c, kind, list, day, credits, segregated, role);
        // Callers rely on the exact text "Ready." from RequestReason meaning the request may
        // proceed.
        if (why != "Ready.") return Refused(list, "Not available", why);
        // Conduct shifts the odds by a quarter of its distance from 50, then the target is held
        // between 20 and 98. A kind at 60 with conduct 90 gets 60 + 10 = 70; with conduct 0 it
        // gets 60 - 12 = 48. The same seed, kind, day and contact always roll the same way.
        var approved = FamilyRules.Hash(worldSeed, kindId, day, contactId, "approval") % 100
            < FavourRules.Clamp(kind.approvalPercent + (conduct - 50) / 4, 20, 98);
        // The call day is always one or two days after the filing day: a hash mod 2 adds 0 or 1 to
        // day + 1. Filed on day 7, the slot lands on day 8 or 9.
        var callDay = day + 1 + FamilyRules.Hash(worldSeed, kindId, day, "offset") % 2;
        var moment = kind.moments[FamilyRules.Hash(worldSeed, kindId, day, "moment") % kind.moments.Length];
        var appointment = new AppointmentRecord
        {
            id = "appt_" + N(day) + "_" + kindId + "_" + N(FamilyRules.Hash(worldSeed, kindId, day, contactId, "id") % 100000),
            kindId = kindId, status = approved ? Approved : Denied, day = callDay, momentIndex = moment,
            note = approved ? "Approved for day " + N(callDay) + "." : "Denied. You can file again tomorrow.",
            contactId = contactId
        };
        var changes = new List<FavourChange> { FavourRules.Change("Appointment", default, approved ? "Day " + N(callDay) : "Denied") };
        // Credits are charged only on approval; a denied request costs nothing.
        if (approved && kind.creditCost > 0) changes.Add(FavourRules.Change("Credits", -kind.creditCost));
        return new AppointmentOutcome
        {
            applied = true, appointments = Kept(c, list.Select(a => a.Copy()).Append(appointment).ToArray()),
            headline = kind.name + (approved ? " approved" : " denied"),
            notice = approved
                ? "Your " + kind.name.ToLowerInvariant() + " is approved for day " + N(callDay) + ", " + MomentTitle(c, moment)
                  + ". Be in " + game.Room(kind.roomId).shortName + " when it is called or you lose the slot."
                : "Your " + kind.name.ToLowerInvariant() + " request came back denied. The list is long and yours was not on it today.",
            changes = changes.ToArray(), creditsDelta = approved ? -kind.creditCost : 0
        };
    }

    // The slot is only a slot on the day and moment it was set for: wrong day,
    // wrong moment, you do not get counted. Attending costs the kind's stamina
    // and moves you to its room.
    public static AppointmentOutcome Attend(AppointmentCatalog c, GameplayCatalog game, AppointmentRecord[] list,
        string appointmentId, int day, int moment, int stamina)
    {
        var found = list.FirstOrDefault(a => a.id == appointmentId);
        if (found == null) return Refused(list, "Unknown appointment", "That appointment is no longer in the queue.");
        var kind = c.Kind(found.kindId);
        if (kind == null) return Refused(list, "Unknown appointment", "That appointment is no longer offered.");
        if (found.status != Approved) return Refused(list, "Not approved", "Only an approved appointment can be attended.");
        // Both day and moment must match exactly; arriving early or late is refused the same way.
        if (found.day != day || found.momentIndex != moment)
            return Refused(list, "Not your window", "That slot is day " + N(found.day) + ", " + MomentTitle(c, found.momentIndex) + ". Showing up outside it does not count.");
        if (stamina < kind.staminaCost) return Refused(list, "Too tired", "You need " + N(kind.staminaCost) + " stamina to make the movement.");
        var room = game.Room(kind.roomId);
        return new AppointmentOutcome
        {
            applied = true, appointments = list.Select(a =>
            {
                var copy = a.Copy();
                // Only the matching record changes; every other record is copied through as it
                // was.
                if (copy.id == appointmentId) { copy.status = Attended; copy.note = "Attended on day " + N(day) + "."; }
                return copy;
            }).ToArray(),
            headline = kind.name + " attended",
            notice = "Movement called your name and you walked to " + NativeRoomName(game, room) + ". " + kind.summary,
            changes = new[] { FavourRules.Change("Location", default, room.shortName), FavourRules.Change("Stamina", -kind.staminaCost) },
            staminaDelta = -kind.staminaCost, locationId = kind.roomId
        };
    }
    // An approved slot whose day and moment have passed is recorded missed.
    public static AppointmentRecord[] Expire(AppointmentCatalog c, AppointmentRecord[] list, int day, int moment)
        => Kept(c, list.Select(a =>
        {
            var copy = a.Copy();
            // Only APPROVED records can turn MISSED; a slot on the current day is missed only once
            // the moment has moved past its own, so the called moment itself stays attendable.
            if (copy.status == Approved && (copy.day < day || (copy.day == day && copy.momentIndex < moment)))
            {
                copy.status = Missed;
                copy.note = "Missed. The slot went to somebody else.";
            }
            return copy;
        }).ToArray());

    public static string Summary(AppointmentRecord[] list, int day)
    {
        var open = Open(list, day).Length;
        // Approved counts are limited to today onward, matching Open, so the summary never counts
        // slots already past.
        var approved = list.Count(a => a.status == Approved && a.day >= day);
        return open == 0 ? "No appointments requested"
            : (approved == 0 ? N(open) + " pending" : N(approved) + " approved • " + N(open) + " in the queue");
    }

    public static AppointmentRecord[] Open(AppointmentRecord[] list, int day)
        => list.Where(a => (a.status == Requested || a.status == Approved) && a.day >= day).ToArray();

    // The approved appointment due at this day and moment, if any.
    public static AppointmentRecord Callable(AppointmentRecord[] list, int day, int moment)
        => list.FirstOrDefault(a => a.status == Approved && a.day == day && a.momentIndex == moment);
}
}
