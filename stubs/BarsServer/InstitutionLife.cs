// A stand-in for the game server's long-term slices: each player's goals (court release, escape,
// retirement), family and, for an officer, the week. The thresholds, labels, costs and contacts are the
// game's catalogs' (LongHorizonCatalog.json, DevelopmentCatalog.json); the goals move with play as
// LongHorizonRules.Reconcile moves them, and the roster and attendance record are OfficerRosterRules' and
// OfficerAttendanceRules'. What an action raises, and how a filing or an escape attempt ends, is the
// stand-in's own plain choice.
using System.Text.Json.Nodes;
using Bars.Gameplay;
using UnityEngine;

namespace BarsServer;

public sealed partial class Player
{
    public LongHorizonState Goals = new LongHorizonState();
    /// <summary>Closeness to each contact of the game's list, which starts at 25.</summary>
    public readonly DevelopmentValue[] Family = Institution.Contacts.Select(c => new DevelopmentValue { id = c.id, value = 25 }).ToArray();
    public readonly Dictionary<string, int> LastCall = new(), LastSupport = new();
    public int FamilySupport, TurnedDay, OvertimeDay, DaysOff, OvertimeShifts;
    public OfficerAttendanceRecord Attendance = new OfficerAttendanceRecord();
}

public sealed partial class Institution
{
    const string Overtime = "overtime";
    static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
    static readonly LongHorizonCatalog Horizon = JsonUtility.FromJson<LongHorizonCatalog>(File.ReadAllText(Path.Combine(Data, "LongHorizonCatalog.json")));
    public static readonly DevelopmentContact[] Contacts =
        JsonUtility.FromJson<DevelopmentCatalog>(File.ReadAllText(Path.Combine(Data, "DevelopmentCatalog.json"))).familyContacts;
    /// <summary>Each family action: the closeness it adds and the most credits it can bring.</summary>
    static readonly (string key, string label, int gain, int credits)[] FamilyActions = { ("family-call", "Call home", 3, 5), ("family-visit", "Take a visit", 4, 10) };

    /// <summary>The stand-in has no discipline and no integrity score, so both are 0 here.</summary>
    LongHorizonState Goals(Player me) => LongHorizonRules.Reconcile(me.Goals, me.Role, me.ActionsTaken, me.Credits, 0, 0, me.Family);

    bool Off(Player me, int day) => OfficerRosterRules.RosteredOff(Id, me.Id, day);

    /// <summary>The contact reached longest ago, one never reached first.</summary>
    DevelopmentValue Next(Player me) => me.Family.OrderBy(c => me.LastCall.GetValueOrDefault(c.id)).First();

    static string Label(string contactId) => Contacts.First(c => c.id == contactId).label;

    /// <summary>Why a goal action is closed: only the filings and the escape attempt have requirements; "" when it is open.</summary>
    string Unmet(LongHorizonState s, string key)
    {
        var c = Horizon;
        switch (key)
        {
            case "file-judicial-review":
                return s.legalKnowledge >= c.legalKnowledgeRequired && s.casePreparation >= c.casePreparationRequired && s.conduct >= c.conductRequired
                       && s.outsideSupport >= c.outsideSupportRequired && s.filings >= c.filingsRequired ? "" : "The legal case is not complete.";
            case "file-retirement":
                return s.serviceCredits >= c.serviceCreditsRequired && s.pensionStanding >= c.pensionStandingRequired
                       && s.financialReserve >= c.financialReserveRequired && s.cleanRecord >= c.cleanRecordRequired
                    ? "" : "The service, pension, savings, or clean-record requirement is incomplete.";
            case "attempt-escape":
                return LongHorizonRules.EscapeEligible(c, s.escapeReadiness, s.escapeOpportunity, s.escapeSecrecy, s.hasLastEscapeAttemptRound, s.lastEscapeAttemptRound, Round)
                    ? "" : "Readiness, opportunity, or secrecy is incomplete, or the last attempt was too recent.";
        }
        return "";
    }

    JsonObject LongHorizon(Player me)
    {
        var s = Goals(me);
        var c = Horizon;
        return new JsonObject
        {
            ["role"] = me.Role, ["careerStatus"] = s.careerStatus, ["progress"] = LongHorizonRules.RetirementProgress(s),
            ["legalReleaseProgress"] = LongHorizonRules.LegalProgress(s), ["escapeProgress"] = LongHorizonRules.EscapeProgress(s),
            ["legalRelease"] = new JsonObject
            {
                ["legalKnowledge"] = s.legalKnowledge, ["casePreparation"] = s.casePreparation, ["conduct"] = s.conduct,
                ["outsideSupport"] = s.outsideSupport, ["filings"] = s.filings, ["hearings"] = s.hearings, ["lastOutcome"] = s.lastLegalOutcome,
            },
            ["escape"] = new JsonObject
            {
                ["readiness"] = s.escapeReadiness, ["opportunity"] = s.escapeOpportunity, ["secrecy"] = s.escapeSecrecy,
                ["attempts"] = s.escapeAttempts, ["lastOutcome"] = s.lastEscapeOutcome,
            },
            ["retirement"] = new JsonObject
            {
                ["serviceCredits"] = s.serviceCredits, ["pensionStanding"] = s.pensionStanding, ["financialReserve"] = s.financialReserve,
                ["cleanRecord"] = s.cleanRecord, ["retirementFilings"] = s.retirementFilings, ["lastOutcome"] = s.lastRetirementOutcome,
            },
            ["requirements"] = me.Role == "Officer"
                ? new JsonObject
                {
                    ["serviceCredits"] = c.serviceCreditsRequired, ["pensionStanding"] = c.pensionStandingRequired,
                    ["financialReserve"] = c.financialReserveRequired, ["cleanRecord"] = c.cleanRecordRequired,
                }
                : new JsonObject
                {
                    ["legalRelease"] = new JsonObject
                    {
                        ["legalKnowledge"] = c.legalKnowledgeRequired, ["casePreparation"] = c.casePreparationRequired, ["conduct"] = c.conductRequired,
                        ["outsideSupport"] = c.outsideSupportRequired, ["filings"] = c.filingsRequired,
                    },
                    ["escape"] = new JsonObject
                    {
                        ["readiness"] = c.escapeReadinessRequired, ["opportunity"] = c.escapeOpportunityRequired, ["secrecy"] = c.escapeSecrecyRequired,
                    },
                },
        };
    }

    /// <summary>The goal actions of the player's role while the career stands, the family actions, and an officer's overtime on a rostered day off.</summary>
    JsonArray DevelopmentActions(Player me)
    {
        var s = Goals(me);
        var offers = new List<JsonNode>();
        if (s.careerStatus == LongHorizonRules.Active)
            foreach (var key in me.Role == "Officer" ? LongHorizonRules.OfficerActions : LongHorizonRules.InmateActions)
            {
                var action = Horizon.Action(key);
                var reason = Unmet(s, key);
                offers.Add(new JsonObject
                {
                    ["key"] = key, ["label"] = action.label, ["enabled"] = reason == "", ["disabledReason"] = reason, ["staminaCost"] = action.staminaCost,
                    ["preview"] = new JsonObject
                    {
                        ["goal"] = me.Role == "Officer" ? "retirement" : key.Contains("legal") || key.Contains("law") ? "legalRelease" : "escape",
                        ["risk"] = action.risk,
                    },
                });
            }
        var contact = Next(me);
        offers.AddRange(FamilyActions.Select(f => new JsonObject
        {
            ["key"] = f.key, ["label"] = f.label, ["enabled"] = true, ["disabledReason"] = "", ["staminaCost"] = 2,
            ["preview"] = new JsonObject
            {
                ["contact"] = new JsonObject { ["id"] = contact.id, ["label"] = Label(contact.id) }, ["relationship"] = f.gain,
                ["supportChancePercent"] = contact.value / 2, ["possibleSupportCredits"] = f.credits,
            },
        }));
        if (me.Role == "Officer" && Off(me, Day) && me.OvertimeDay != Day)
            offers.Add(new JsonObject
            {
                ["key"] = Overtime, ["label"] = "Work an overtime shift", ["description"] = "Cover a shift on your rostered day off.",
                ["enabled"] = true, ["disabledReason"] = "", ["preview"] = new JsonObject { ["officerLife"] = Overtime },
            });
        return new JsonArray(offers.ToArray());
    }

    JsonObject Development(Player me) => new JsonObject
    {
        ["familyContacts"] = Json.Array(me.Family.Select(c => new JsonObject
        {
            ["id"] = c.id, ["label"] = Label(c.id), ["relationship"] = c.value,
            ["lastCallRound"] = me.LastCall.TryGetValue(c.id, out var call) ? call : (int?)null,
            ["lastSupportRound"] = me.LastSupport.TryGetValue(c.id, out var sent) ? sent : (int?)null,
        })),
        ["family"] = new JsonObject { ["totalSupportCredits"] = me.FamilySupport },
    };

    JsonObject OfficerWeek(Player me)
    {
        var day = Day;
        var record = OfficerAttendanceRules.Reduced(me.Attendance, day);
        var excuse = OfficerAttendanceRules.Excuse(record, Id, me.Id, day);
        return new JsonObject
        {
            ["day"] = day, ["rosteredOffToday"] = Off(me, day), ["overtimeToday"] = me.OvertimeDay == day, ["excuse"] = excuse,
            ["week"] = Json.Array(Enumerable.Range(day, OfficerRosterRules.DaysInWeek).Select(d => new JsonObject { ["day"] = d, ["rosteredOff"] = Off(me, d) })),
            ["nextDaysOff"] = new JsonArray(OfficerAttendanceRules.NextDaysOff(Id, me.Id, day + 1).Select(d => (JsonNode)d).ToArray()),
            ["rosterLine"] = excuse == null ? OfficerAttendanceRules.RosterLine(Id, me.Id, day) : "",
            ["shiftHours"] = OfficerRosterRules.ShiftHours, ["daysOff"] = me.DaysOff, ["overtimeShifts"] = me.OvertimeShifts,
            ["attendance"] = new JsonObject
            {
                ["step"] = record.step, ["stepLabel"] = OfficerAttendanceRules.Labels[OfficerAttendanceRules.StepIndex(record.step)],
                ["line"] = OfficerAttendanceRules.Line(record, day), ["suspendedToday"] = OfficerAttendanceRules.Suspended(record, day),
                ["suspendedThrough"] = record.suspendedThrough, ["noCallNoShows"] = record.noCallNoShows, ["tardies"] = record.tardies,
                ["consecutiveNoShows"] = record.consecutiveNoShows, ["ended"] = record.ended == "" ? null : record.ended,
            },
        };
    }

    /// <summary>
    /// The days that ended since the player was last heard from. For an officer each goes on the attendance record: an
    /// overtime day or a working day driven in to is worked, a rostered day off is taken, and a working day with no drive-in
    /// is a no-call/no-show. The morning drive-in opens again on the new day.
    /// </summary>
    void Turn(Player me)
    {
        if (me.TurnedDay == Day) return;
        for (bool drove = me.Departure != ""; me.TurnedDay < Day; me.TurnedDay++, drove = false)
        {
            var day = me.TurnedDay;
            if (me.Role != "Officer" || OfficerAttendanceRules.Suspended(me.Attendance, day)) continue;
            if (me.OvertimeDay != day && Off(me, day)) me.DaysOff++;
            else if (me.OvertimeDay == day || drove) me.Attendance = OfficerAttendanceRules.Worked(me.Attendance, day);
            else me.Attendance = OfficerAttendanceRules.Incident(me.Attendance, OfficerAttendanceRules.NoCallNoShow, day).state;
        }
        me.Departure = "";
    }

    /// <summary>The key when it names an offered development action that is open now; null otherwise.</summary>
    string Offered(Player me, string key) =>
        DevelopmentActions(me).Any(a => (string)a["key"] == key && (bool)a["enabled"]) ? key : null;

    /// <summary>Takes an offered development action and says what changed.</summary>
    string Develop(Player me, string key)
    {
        var s = Goals(me);
        string said;
        var family = FamilyActions.FirstOrDefault(f => f.key == key);
        if (family.key != null)
        {
            var contact = Next(me);
            var chance = contact.value / 2;
            contact.value = Math.Min(100, contact.value + family.gain);
            me.LastCall[contact.id] = Round;
            var sent = Random.Shared.Next(100) < chance ? family.credits : 0;
            if (sent > 0) (me.Credits, me.FamilySupport, me.LastSupport[contact.id]) = (me.Credits + sent, me.FamilySupport + sent, Round);
            said = Label(contact.id) + ": closeness " + contact.value + (sent > 0 ? ", and " + sent + " CR came with it." : "; no money came this time.");
        }
        else switch (key)
        {
            case Overtime:
                (me.OvertimeDay, me.OvertimeShifts) = (Day, me.OvertimeShifts + 1);
                said = "You work an overtime shift on your day off.";
                break;
            case "law-library-research":
                s.legalKnowledge = Math.Min(100, s.legalKnowledge + 10);
                said = "You researched your case. Legal knowledge " + s.legalKnowledge + ".";
                break;
            case "prepare-legal-filing":
                (s.casePreparation, s.filings) = (Math.Min(100, s.casePreparation + 10), s.filings + 1);
                said = "You prepared a filing. Case preparation " + s.casePreparation + ", " + s.filings + " filings.";
                break;
            case "file-judicial-review":
                (s.hearings, s.careerStatus, s.lastLegalOutcome) = (s.hearings + 1, "RELEASED_BY_COURT", "The court granted release on the completed record.");
                said = s.lastLegalOutcome;
                break;
            case "build-escape-readiness":
            case "dig-cell":
                s.escapeReadiness = Math.Min(100, s.escapeReadiness + (key == "dig-cell" ? 0 : 10));
                s.escapeOpportunity = Math.Min(100, s.escapeOpportunity + 10);
                s.escapeSecrecy = Math.Min(100, s.escapeSecrecy + (key == "dig-cell" ? 0 : 10));
                said = "Readiness " + s.escapeReadiness + ", opportunity " + s.escapeOpportunity + ", secrecy " + s.escapeSecrecy + ".";
                break;
            case "attempt-escape":
                (s.escapeAttempts, s.hasLastEscapeAttemptRound, s.lastEscapeAttemptRound) = (s.escapeAttempts + 1, true, Round);
                (s.escapeReadiness, s.escapeOpportunity, s.escapeSecrecy) = (0, 0, 0);
                s.lastEscapeOutcome = "The attempt failed at the fence, and the escape work is lost.";
                said = s.lastEscapeOutcome;
                break;
            case "retirement-planning":
                s.pensionStanding = Math.Min(100, s.pensionStanding + 10);
                said = "You planned your retirement. Pension standing " + s.pensionStanding + ".";
                break;
            default:
                (s.careerStatus, s.retirementFilings, s.lastRetirementOutcome) = ("RETIRED", s.retirementFilings + 1, "The retirement package was accepted.");
                said = s.lastRetirementOutcome;
                break;
        }
        me.Goals = s;
        return said;
    }
}
