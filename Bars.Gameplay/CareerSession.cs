/*
 * Part of the career session covering medical appointments, cell housing and the health chart.
 * Each ledger follows the same pattern: a Create method stamps the catalog's content digest and
 * the current revision, and a Validate method rejects a save whose digest no longer matches the
 * catalog with UnsupportedSaveVersionException and rejects malformed contents with
 * ArgumentException. Command handlers such as ApplyAppointment and ApplySickCall change the
 * CareerState passed to them and return a CommandResult. The view builders read the session's own
 * state field. Cell seats are never stored; every caller derives them fresh from the world id and
 * roster, with at most the career's own move laid over them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace Bars.Gameplay
{
    public sealed partial class CareerSession
    {
        public const string AppointmentCommand = "appointment";
        /// <summary>
        /// How many settled appointments the board lists under recent, newest first by queue
        /// position.
        /// </summary>
        public const int AppointmentRecentShown = 4;
        /// <summary>
        /// Returned when an attend is refused because the career is in recovery or segregation, or
        /// because EmergencyRules forbids the trip.
        /// </summary>
        public const string AppointmentHoldNotice =
            "Medical, restricted-housing or emergency orders block that route.";
        /// <summary>
        /// Shown verbatim on the chart view as its body rule.
        /// </summary>
        const string BodyRule = "Training and what you eat both move the same "
            + "number: how much you get back each day, and how easily you pick "
            + "something up. Snacks count against you.";
        /// <summary>
        /// Shown verbatim on the chart view as its clinic rule.
        /// </summary>
        const string ClinicRule = "Sick call is a request, not an appointment. How "
            + "loaded health services is decides whether you are seen, and being "
            + "seen shortens an illness rather than ending it. Chronic conditions "
            + "are managed, never cured.";
        public const string CoatCommand = "coat";
        public const string CoatIssuedNotice = "Property issued you a coat with the "
            + "rest of your clothing. It lives on your bunk until you want it.";
        public const int MaxCrewCounter = 1000000;
        /// <summary>
        /// Length cap for the saved lastNotice on both the appointment and chart ledgers.
        /// </summary>
        public const int MaxCrewNotice = 1024;
        public const int CrewLeaderRank = 4;
        public const string WillCommand = "will";
        public const string CloseEstateCommand = "close-estate";
        public const int MaxWillCandidatesShown = 24;
        public const string FamilyCommand = "family";
        public const int MaxFamilyLetterText = 280;
        public const int MaxFamilyAddable = 6;
        public const int MaxFamilyMailShown = 6;
        public const string BumCommand = "bum";
        public const string LoanCommand = "loan";
        public const int MaxBumPeopleShown = 8;
        public const int MaxLoanRecords = 30;
        public const string CraftCommand = "craft";
        public const int CraftBuyersShown = 2;
        public const int CraftLogShown = 8;
        const string OfflineSeason = "";
        public const string IntoxicantCommand = "intoxicant";
        public const string IntoxicantOfficerBlock = "Staff do not use on shift, and this screen is not for you.";
        public const string IntoxicantSegregationBlock = "Nothing reaches you in segregation.";
        public const int IntoxicantLogShown = 8;
        public const string KinCommand = "kin";
        public const string KinWriteUpFinding = "Somebody else said it was theirs.";
        public const string KinRefusalWarning =
            "Refusing family is not refusing a stranger. They will say it is fine and they will mean it, and then the whole of them will stop assuming.";
        const string ClosedWindow = "Lifetime action not filed. That action "
            + "window closed before the choice was filed. Review the new window "
            + "and choose again.";
        const string FiledWindow = "Lifetime action not filed. A major action is "
            + "already filed for this window.";
        public const string HospitalRoom = "health-observation-bay";
        public const long SegregationDuration = 3600000;
        public const string MakeupCommand = "buy-makeup";
        /// <summary>
        /// The chart validator uses this as the length cap on the saved sick-call summary.
        /// </summary>
        public const int MaxOrganizationArgument = 512;
        public const int MaxMarkedResidents = 200;
        public const int MaxOrganizationMembers = 200;
        /// <summary>
        /// Besides its name, this is also the conduct value AppointmentConduct reports when a
        /// career has no long-horizon state.
        /// </summary>
        public const int MaxGreenLights = 50;
        public const int MaxOwnedItems = 100;
        const string ApproachReason = "Approach this person on the room map before acting.";
        public const string PropertyCommand = "property";
        public const string FixtureUntouched = "UNTOUCHED";
        public const string FixtureSearched = "SEARCHED";
        public const string FixtureTampered = "TAMPERED";
        public const string FixtureSearchedAndTampered = "SEARCHED_AND_TAMPERED";
        public const string OfficerEvidenceNotice = "Items recovered during searches are logged as "
            + "evidence or inmate property. They are never treated as the officer's personal possessions.";
        public const string HustleCommand = "hustle";
        public const string HustleOfficerNotice = "Side hustles are inmate business. Officers meet them "
            + "as contraband finds, tips, and searches on the duty ledger.";
        public const string StaffConductCommand = "staff-conduct";
        public const string ProtectiveRoom = "segregation-intake-cage";
        /// <summary>
        /// Upper bound of the slot range that CellRoster walks when it collects inmate residents.
        /// </summary>
        public const int MaxStaffRelations = 1000;
        public const int MaxStaffLog = 30;
        public const int MaxStaffLogLine = 240;
        /// <summary>
        /// Caps appointment ids, appointment notes and the id part of an appointment command
        /// argument.
        /// </summary>
        public const int MaxStaffLabel = 64;
        CareerWeather weather;
        public const string YardCommand = "yard";
        public const int FurnishedCellsPerTier = 8;
        readonly GameplayCatalog catalog;
        /// <summary>
        /// View builders read this field, while command handlers act on the CareerState passed to
        /// them.
        /// </summary>
        CareerState state;

        /// <summary>
        /// Records which appointment catalog the ledger was built against, so a later catalog
        /// change is caught as an unsupported save.
        /// </summary>
        static CareerAppointmentState CreateAppointments(GameplayCatalog c, CareerState s) =>
            new CareerAppointmentState
            {
                appointmentDigest = c.appointments.contentDigest,
                startedAtRevision = s.revision
            };

        static void ValidateAppointments(GameplayCatalog c, CareerState s)
        {
            // A missing ledger and a digest mismatch both count as a version problem, not as bad
            // data.
            var a = s.appointments;
            if (!c.HasAppointmentRules || a == null
                || a.appointmentDigest != c.appointments.contentDigest)
            {
                throw new UnsupportedSaveVersionException();
            }
            var rules = c.appointments;
            // The ledger cannot claim to start after the current revision, and the queue may never
            // hold more records than the catalog keeps.
            if (a.startedAtRevision < 0 || a.startedAtRevision > s.revision
                || a.lastNotice == null || a.lastNotice.Length > MaxCrewNotice
                || a.queue == null || a.queue.Length > rules.kept)
            {
                throw new ArgumentException("Invalid appointment ledger");
            }
            foreach (var r in a.queue)
            {
                var kind = r == null ? null : rules.Kind(r.kindId);
                // Settled means the record's day and moment already lie behind the career's
                // current day and moment, so a call for it can no longer be open.
                var settled = r != null && (r.day < s.day
                    || (r.day == s.day && r.momentIndex < s.momentIndex));
                // A record is valid only in one of three states: APPROVED and not yet settled,
                // DENIED at any day, or ATTENDED/MISSED on a day no later than today. For example,
                // an APPROVED record for an earlier day is settled and fails. Days must also lie
                // between 2 and two days ahead.
                if (kind == null || r.id == null || !r.id.StartsWith("appt_", StringComparison.Ordinal)
                    || r.id.Length > MaxStaffLabel || r.note == null
                    || r.note.Length > MaxStaffLabel || r.contactId != ""
                    || !kind.moments.Contains(r.momentIndex) || r.day < 2 || r.day > s.day + 2
                    || ((r.status != "APPROVED" || settled)
                        && r.status != "DENIED"
                        && ((r.status != "ATTENDED"
                                && r.status != "MISSED") || r.day > s.day)))
                {
                    throw new ArgumentException("Invalid appointment");
                }
            }
        }

        void AppointmentTurn(CareerState s)
        {
            // The queue is replaced with whatever Expire returns for the current day and moment.
            s.appointments.queue = AppointmentRules.Expire(
                catalog.appointments, s.appointments.queue, s.day, s.momentIndex);
        }

        /// <summary>
        /// Counts only while segregation turns remain; a career without loop state is never treated
        /// as segregated.
        /// </summary>
        static bool AppointmentSegregated(CareerState s) =>
            s.loop != null && s.loop.segregationTurns > 0;

        /// <summary>
        /// Falls back to the MaxGreenLights constant when there is no long-horizon state, and
        /// otherwise reads conduct from the reconciled goals.
        /// </summary>
        internal static int AppointmentConduct(CareerState s) =>
            s.longHorizon == null
                ? MaxGreenLights
                : ReconciledGoals(s).conduct;

        CommandResult ApplyAppointment(CareerState s, string argument)
        {
            if (!catalog.HasAppointmentRules || s.appointments == null || s.loop == null)
            {
                return Result(CommandStatus.Invalid,
                    "Appointments are not available for this career.");
            }
            // The argument must be exactly "request|id" or "attend|id", with an id of 1 to
            // MaxStaffLabel characters. "request|a|b" splits into three parts and is rejected.
            var parts = argument.Split('|');
            if (parts.Length != 2
                || (parts[0] != "request" && parts[0] != "attend")
                || parts[1].Length == 0 || parts[1].Length > MaxStaffLabel)
            {
                return Result(CommandStatus.Invalid,
                    "Request an appointment, or attend the one being called.");
            }
            var rules = catalog.appointments;
            var a = s.appointments;
            if (parts[0] == "request")
            {
                // Request gets the career's credits, its segregation flag, its role and its
                // conduct, so it can refuse on any of them. Nothing is written unless the outcome
                // is applied.
                var outcome = AppointmentRules.Request(rules, catalog, a.queue,
                    parts[1], s.worldId, s.day, s.credits,
                    AppointmentSegregated(s), s.role, "", AppointmentConduct(s));
                if (!outcome.applied)
                {
                    return Result(CommandStatus.Forbidden, CrewNotice(
                        outcome.headline + ". " + outcome.notice));
                }
                a.queue = outcome.appointments;
                // The credit change may be negative. Checked arithmetic throws on overflow instead
                // of wrapping, and the result is floored at zero, so 5 credits with a delta of -8
                // leaves 0.
                s.credits = Math.Max(0, checked(s.credits + outcome.creditsDelta));
                a.lastNotice = CrewNotice(outcome.notice);
                return Result(CommandStatus.Applied, CrewNotice(
                    outcome.headline + ". " + outcome.notice));
            }
            // Attend only works out the result. The queue, stamina and location are committed
            // below, after the movement check has passed.
            var attend = AppointmentRules.Attend(rules, catalog, a.queue, parts[1],
                s.day, s.momentIndex, s.stamina);
            if (!attend.applied)
            {
                return Result(CommandStatus.Forbidden, CrewNotice(
                    attend.headline + ". " + attend.notice));
            }
            var destination = catalog.Room(attend.locationId);
            // Checked before the move: we never walk you somewhere the rules
            // would have turned you around from at the door.
            if (s.loop.recoveryTurns > 0 || s.loop.segregationTurns > 0
                || !EmergencyRules.CanTravel(catalog, s.loop.operations,
                    catalog.Room(s.locationId), destination, s.role))
            {
                return Result(CommandStatus.Forbidden, AppointmentHoldNotice);
            }
            a.queue = attend.appointments;
            // The stamina change runs through NormalizeVitals so it stays within the role's limits
            // rather than being added raw.
            s.stamina = ShiftRules.NormalizeVitals(s.role, s.health,
                s.stamina + attend.staminaDelta, s.discipline).stamina;
            s.locationId = attend.locationId;
            // Discover runs after the location changes, so it sees the appointment room as the
            // career's current room.
            Discover(s);
            a.lastNotice = CrewNotice(attend.notice);
            return Result(CommandStatus.Applied, CrewNotice(
                attend.headline + ". " + attend.notice));
        }

        CareerAppointmentView AppointmentView()
        {
            var a = state.appointments;
            if (a == null || !catalog.HasAppointmentRules || state.loop == null)
            {
                return null;
            }
            // Non-inmates get a view with every list empty and visible left unset, so a presenter
            // can tell that appointments exist but do not apply to this role.
            if (state.role != "Inmate")
            {
                return new CareerAppointmentView
                {
                    day = state.day,
                    summary = "",
                    lastNotice = "",
                    queue = Array.Empty<AppointmentSlotView>(),
                    recent = Array.Empty<string>(),
                    kinds = Array.Empty<AppointmentKindView>()
                };
            }
            var rules = catalog.appointments;
            // At most one record is treated as the one being called right now. Its kind drives the
            // notice and the stamina test for attending.
            var called = AppointmentRules.Callable(a.queue, state.day, state.momentIndex);
            var callKind = called == null ? null : rules.Kind(called.kindId);
            var segregated = AppointmentSegregated(state);
            return new CareerAppointmentView
            {
                visible = true,
                day = state.day,
                summary = AppointmentRules.Summary(a.queue, state.day),
                lastNotice = a.lastNotice,
                calledId = called?.id ?? "",
                calledName = called == null ? "" : Label(called.kindId),
                calledNotice = callKind == null ? "" :
                    "Movement is calling it. Go to " + catalog.Room(callKind.roomId).shortName
                        + " before the window closes.",
                canAttend = called != null && state.stamina >= (callKind == null ? 3 : callKind.staminaCost),
                queue = AppointmentRules.Open(a.queue, state.day)
                    .Select(r => Open(rules, s: state, r: r, segregated: segregated)).ToArray(),
                recent = a.queue.Where(r => r.status == "ATTENDED"
                        || r.status == "MISSED"
                        || r.status == "DENIED")
                    .Reverse().Take(AppointmentRecentShown)
                    .Select(r => "Day " + r.day + ": "
                        + Label(r.kindId) + " - " + r.status).ToArray(),
                kinds = rules.kinds.Select(k => new AppointmentKindView
                {
                    id = k.id,
                    name = k.name,
                    roomName = AppointmentRules.NativeRoomName(catalog, catalog.Room(k.roomId)),
                    summary = k.summary,
                    meta = string.Join(" • ", new[] { k.staminaCost + " stamina" }
                        .Concat(k.creditCost > 0 ? new[] { k.creditCost + " CR" } : Array.Empty<string>())
                        .Append(string.Join(" or ", k.moments.Select(m => rules.momentTitles[m])))),
                    reason = AppointmentRules.RequestReason(rules, k, a.queue, state.day, state.credits, segregated, state.role),
                    approvalPercent = k.approvalPercent,
                    visitation = k.visitation
                }).ToArray()
            };
        }

        /// <summary>The name the board gives an appointment kind; an id the catalog no longer holds is shown as it is.</summary>
        string Label(string kindId) => catalog.appointments.Kind(kindId)?.name ?? kindId;

        /// <summary>One open request on the board: what it is, when and where it is called, and its note.</summary>
        AppointmentSlotView Open(AppointmentCatalog rules, CareerState s, AppointmentRecord r, bool segregated)
        {
            // A kind that is no longer in the catalog still yields a slot, just without its room
            // name.
            var kind = rules.Kind(r.kindId);
            return new AppointmentSlotView
            {
                id = r.id,
                name = Label(r.kindId),
                detail = "Day " + r.day + " • " + (r.momentIndex >= 0 && r.momentIndex < rules.momentTitles.Length ? rules.momentTitles[r.momentIndex] : "later")
                    + (kind == null ? "" : " • " + catalog.Room(kind.roomId).shortName),
                note = segregated ? "Restricted housing cancels every appointment until the lock ends." : r.note
            };
        }

        /// <summary>
        /// Stamps the cell catalog digest and the revision, in the same way as the appointment and
        /// chart ledgers.
        /// </summary>
        static CareerCellState CreateCell(GameplayCatalog c, CareerState s) =>
            new CareerCellState { cellDigest = c.cells.contentDigest, startedAtRevision = s.revision };

        /// All of this assignment's residents: the career first (index 0), then
        /// every inmate slot but their own. They share a dormitory tier, so they
        /// all appear in one pool regardless of where the career is sleeping.
        static string[] CellRoster(CareerState s)
        {
            var roster = new List<string> { s.careerId };
            // Slots run from 1 up to MaxStaffRelations; only those PopulationRules places as
            // inmates become roster entries.
            for (var slot = 1; slot <= MaxStaffRelations; slot++)
            {
                if (slot != s.residentSlot && PopulationRules.RoleForSlot(slot) == "Inmate")
                {
                    roster.Add(NpcResidentId(slot));
                }
            }
            return roster.ToArray();
        }

        /// <summary>
        /// Pads the slot to at least three digits with invariant culture, so slot 7 becomes
        /// "offline_007".
        /// </summary>
        static string NpcResidentId(int slot) =>
            "offline_" + slot.ToString("D3", CultureInfo.InvariantCulture);

        /// 0 when the id is not an offline resident id.
        static int NpcSlot(string residentId)
        {
            // Accepts only the prefix followed by digits, with a total length equal to
            // "offline_000". NumberStyles.None rejects signs and spaces, so "offline_042" gives 42
            // and "offline_-42" gives 0.
            if (residentId == null || !residentId.StartsWith("offline_", StringComparison.Ordinal)
                || !int.TryParse(residentId.Substring("offline_".Length), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var n) || residentId.Length != "offline_000".Length)
            {
                return 0;
            }
            return n;
        }

        /// Who sleeps where, derived fresh. Staff hold no cell: seating the
        /// career — or anyone — as staff needs no special case, because staff
        /// are never in the pool at all.
        static CellSeat[] CellSeats(GameplayCatalog c, CareerState s)
        {
            if (!c.HasCellRules || s.role != "Inmate")
            {
                return Array.Empty<CellSeat>();
            }
            var dealt = CellRules.Deal(c.cells, c.cells.tierIds, s.worldId,
                CellRoster(s));
            // A move is presence, so it lives on the career and this is only an
            // overlay onto the derived deal: everyone else is untouched.
            return string.IsNullOrEmpty(s.cell?.movedCellId) ? dealt
                : CellRules.ApplyOverrides(c.cells, dealt, new[]
                    { new CellOverride { id = s.careerId, cellId = s.cell.movedCellId } });
        }

        /// <summary>
        /// Null when the career is not among the dealt seats.
        /// </summary>
        static CellSeat OwnSeat(CellSeat[] seats, CareerState s) =>
            seats.FirstOrDefault(x => x.id == s.careerId);

        /// The room a new career is sleeping in today. Lands as the career's
        /// starting room and, for a resumed save, a safe fallback.
        public static string HomeRoom(GameplayCatalog c, CareerState s)
        {
            // Falls back to WorldRules.AssignCell, keyed by world id and name, whenever no seat
            // exists, including for staff and for catalogs without cell rules.
            var seat = OwnSeat(CellSeats(c, s), s);
            return seat == null ? WorldRules.AssignCell(c, s.worldId, s.name) : seat.room;
        }

        static void ValidateCell(GameplayCatalog c, CareerState s)
        {
            var b = s.cell;
            if (!c.HasCellRules || b == null || b.cellDigest != c.cells.contentDigest)
            {
                throw new UnsupportedSaveVersionException();
            }
            var r = b.record;
            // Record checks: each cellmate entry must name a resident, count between 1 and today's
            // days, and appear only once; the bunk must be below the catalog's bed count.
            if (b.startedAtRevision < 0 || b.startedAtRevision > s.revision || r == null
                || r.cellId == null || r.daysWith == null || r.daysWith.Length > c.cells.maxDaysWith
                || r.daysWith.Any(d => d == null || string.IsNullOrWhiteSpace(d.residentId)
                    || d.days < 1 || d.days > s.day)
                || r.daysWith.Select(d => d.residentId).Distinct().Count() != r.daysWith.Length
                || r.bunk < 0 || r.bunk >= c.cells.beds || r.sinceDay < 0 || r.sinceDay > s.day)
            {
                throw new ArgumentException("Invalid protected cell ledger");
            }
            // A move must name a cell on a bed-holding tier, and only a save of
            // schema 12 or later carries one.
            if (s.role != "Inmate")
            {
                // A staff career must carry an all-default record and no move.
                if (r.cellId != "" || r.bunk != 0 || r.sinceDay != 0
                    || r.daysWith.Length != 0 || !string.IsNullOrEmpty(b.movedCellId))
                {
                    throw new ArgumentException("Staff hold no cell");
                }
                return;
            }
            var moved = b.movedCellId ?? "";
            if (moved != "")
            {
                if (s.schemaVersion < 12
                    || !CellRules.SplitCellId(c.cells, moved, out var tier, out _)
                    || !c.cells.tierIds.Contains(tier))
                {
                    throw new ArgumentException("A saved cell move must name a bed-holding tier cell");
                }
            }
            // Own is taken after any move has been laid over the seats. So when the career moved,
            // own is the new seat, and the saved record may still name the old cell until the next
            // day turns.
            var own = OwnSeat(CellSeats(c, s), s);
            // An unseated seat is a valid save ONLY when the recorded bunk is the
            // default one and no one has lived in it: every save written before
            // cells existed. Anything else claims a history it has no seat for.
            if (r.cellId == ""
                ? (r.bunk != 0 || r.sinceDay != 0)
            // A stay begun on a moved-from cell still names that cell; the record
            // only keeps measuring once their next day turns, which is when the
            // seat expects to find them — and who they are with is settled then.
                : (r.sinceDay < 1
                    || !CellRules.SplitCellId(c.cells, r.cellId, out var where, out _)
                    || !c.cells.tierIds.Contains(where)
                    || (moved == "" || r.cellId == own?.cellId)
                        && (own == null || r.cellId != own.cellId || r.bunk != own.bunk)))
            {
                throw new ArgumentException("Saved cell must be the dealt seat or a cell the career was moved from");
            }
            // A saved record names who it has measured: only inmates of THIS
            // institution, and never the career. Lives on slot, never the
            // display name.
            if (r.daysWith.Any(d => PopulationRules.RoleForSlot(NpcSlot(d.residentId)) != "Inmate"
                || NpcSlot(d.residentId) == s.residentSlot))
            {
                throw new ArgumentException("Cellmate history must name an NPC inmate of this institution");
            }
            // Housing is the lifecycle's: the moment a career is inside, they
            // are assigned to exactly the tier that holds their dealt cell.
            if (s.world != null && own != null && s.world.homeCellId != own.room)
            {
                throw new ArgumentException("Assigned home must be the dealt cell's tier");
            }
        }

        /// Cells are presence, so a turn in each is spent by the ONE day advance
        /// every action shares rather than a second writer. A night sleeping next
        /// to someone adds a day with them and drifts the relationship.
        CommandResult AdvanceCohabitation(CareerState s)
        {
            // Returns null, meaning nothing blocks the day, for non-inmates, for careers without a
            // cell ledger, and while the seasonal month is zero.
            if (s.cell == null || s.role != "Inmate" || s.population.seasonalMonth == 0)
            {
                return null;
            }
            var seats = CellSeats(catalog, s);
            var own = OwnSeat(seats, s);
            // Only the first cellmate CellmatesOf returns is tracked, even if the cell holds more
            // people.
            var mate = CellRules.CellmatesOf(seats, s.careerId).FirstOrDefault() ?? "";
            var r = CellRules.Normalize(catalog.cells, s.cell.record);
            // When the dealt seat has changed, for example after a move, the record is re-pointed
            // to the new cell and bunk and the stay restarts today, never earlier than day 1. The
            // per-person day counts are kept.
            if (own != null && r.cellId != own.cellId)
            {
                r.cellId = own.cellId;
                r.bunk = own.bunk;
                r.sinceDay = Math.Max(1, s.day);
            }
            if (mate != "")
            {
                var with = r.daysWith.FirstOrDefault(x => x.residentId == mate);
                if (with == null)
                {
                    // A full record refuses the night outright, returning before the record is
                    // written back to the ledger.
                    if (r.daysWith.Length >= catalog.cells.maxDaysWith)
                    {
                        return Result(CommandStatus.Forbidden,
                            "The cellmate record cannot hold another person. No new day was saved.");
                    }
                    with = new ResidentDays { residentId = mate };
                    r.daysWith = r.daysWith.Append(with).ToArray();
                }
                // Day counts stop at the catalog's maxRecordDays.
                with.days = Math.Min(catalog.cells.maxRecordDays, with.days + 1);
                var resident = PopulationRoster(catalog, s).FirstOrDefault(p => p.id == mate);
                if (resident != null)
                {
                    var relationship = PersonInteractionRules.RelationshipFor(s.social.relationships, resident);
                    // The drift depends on the current relationship and on the total days
                    // together. The results are then clamped: affinity and trust to -10..10,
                    // tension to 0..10. For example, affinity 9 with a drift of +3 ends at 10.
                    var drift = CellRules.Drift(catalog.cells, relationship.affinity,
                        relationship.trust, relationship.tension, with.days);
                    relationship.affinity = Math.Max(-10, Math.Min(10, relationship.affinity + drift.affinity));
                    relationship.trust = Math.Max(-10, Math.Min(10, relationship.trust + drift.trust));
                    relationship.tension = Math.Max(0, Math.Min(10, relationship.tension + drift.tension));
                    // Encounters rise by at most one per night, however large the drift's
                    // encounter figure is.
                    relationship.encounters = Math.Max(0, relationship.encounters + (drift.encounters > 0 ? 1 : 0));
                    relationship.lastSeenDay = Math.Max(1, s.day);
                    // The old entry for this cellmate is dropped and the normalized one appended.
                    // Then the list is re-sorted by ordinal resident id, so each resident keeps
                    // one entry in a stable order.
                    s.social.relationships = s.social.relationships
                        .Where(x => x.residentId != mate)
                        .Append(relationship.Normalized())
                        .OrderBy(x => x.residentId, StringComparer.Ordinal)
                        .ToArray();
                }
            }
            s.cell.record = r;
            return null;
        }

        CareerCellView CellView()
        {
            var c = state.cell;
            if (c == null)
            {
                return null;
            }
            // Starts as the staff view with every text field empty. Inmates overwrite it below.
            var view = new CareerCellView { cellId = "", tierId = "", tierName = "",
                cellmateId = "", cellmateLabel = "", cellmateRelationship = "", summary = "Staff are not celled." };
            if (state.role != "Inmate")
            {
                return view;
            }
            var seats = CellSeats(catalog, state);
            var own = OwnSeat(seats, state);
            var mate = CellRules.CellmatesOf(seats, state.careerId).FirstOrDefault() ?? "";
            var r = c.record;
            // Days together are looked up for the current cellmate only; earlier cellmates' counts
            // stay in the record but are not shown.
            var daysWith = r.daysWith.FirstOrDefault(d => d.residentId == mate)?.days ?? 0;
            view.hasCell = own != null;
            view.cellId = own?.cellId ?? "";
            view.tierId = own?.room ?? "";
            view.tierName = own == null ? "" : catalog.Room(own.room).name;
            view.cell = own?.cell ?? 0;
            view.bunk = own?.bunk ?? 0;
            view.sinceDay = r.sinceDay;
            view.hasCellmate = mate != "";
            view.cellmateId = mate;
            view.daysWithCellmate = daysWith;
            // One true source with the gameplay logic that reads it: the presenter
            // must not be able to say a cellmate means something the outcomes do not.
            view.summary = CellRules.Summary(catalog.cells,
                new CellmateRecord { cellId = own?.cellId ?? "", bunk = own?.bunk ?? 0,
                    sinceDay = r.sinceDay, daysWith = r.daysWith }, mate == "" ? null : mate);
            // Without a cellmate, or while the seasonal month is zero, the view stops here without
            // any knowledge or relationship detail.
            if (mate == "" || state.population.seasonalMonth == 0)
            {
                return view;
            }
            var cellmate = ApplyPopulationOverlay(catalog, state, PopulationRoster(catalog, state))
                .FirstOrDefault(p => p.id == mate);
            if (cellmate == null)
            {
                return view;
            }
            // Living next to someone for nights CAN teach you their face, never
            // beyond the cap the days together allow.
            var record = KnowledgeRules.RecordFor(state.population.knowledge, cellmate);
            var cap = CellRules.KnowledgeCap(catalog.cells, daysWith, 6);
            // If the career already knows the cellmate at or beyond the cap, the real record is
            // shown. Otherwise a temporary record at exactly the cap is built. For example, known
            // level 2 with cap 4 shows 4, and known level 5 with cap 4 shows 5. The temporary
            // record is never saved into state.
            var shown = (record?.level ?? 0) >= cap ? record : new ResidentKnowledgeRecord
            {
                residentId = mate, personaId = cellmate.persona.personaId, level = cap,
                encounters = record?.encounters ?? 0,
                lastSeenDay = Math.Max(record?.lastSeenDay ?? 0, Math.Max(1, r.sinceDay)),
                lastSeenLocationId = record?.lastSeenLocationId ?? own.room,
                lastAdvancedDay = record?.lastAdvancedDay ?? 0
            };
            var relationship = state.social.relationships.FirstOrDefault(x => x.residentId == mate);
            view.cellmate = KnowledgeRules.View(catalog.knowledge, catalog.personas,
                cellmate, shown, state.locationId, relationship);
            view.cellmateLabel = view.cellmate.label;
            view.cellmateKnowledgeLevel = view.cellmate.knowledgeLevel;
            // RelationshipFor supplies a relationship even when none is saved, so the label is
            // always filled.
            view.cellmateRelationship = PersonInteractionRules
                .RelationshipFor(state.social.relationships, cellmate).Label;
            return view;
        }

        static CareerChartState CreateChart(GameplayCatalog c, CareerState s) =>
            new CareerChartState
            {
                healthDigest = c.health.contentDigest,
                conditionDigest = c.conditions.contentDigest,
                startedAtRevision = s.revision
            };

        /// <summary>
        /// A blank or whitespace name is replaced with "resident" before the name reaches the
        /// health rules.
        /// </summary>
        static string ChartResident(CareerState s) => string.IsNullOrWhiteSpace(s.name)
            ? "resident" : s.name;

        /// <summary>
        /// Zero when the career has no person record.
        /// </summary>
        static int Conditioning(CareerState s) => s.person == null ? 0
            : DevelopmentRules.Value(s.person.development.skills, "CONDITIONING");

        static void ValidateChart(GameplayCatalog c, CareerState s)
        {
            var o = s.chart;
            // A missing chart or a change to either the health or the condition catalog digest
            // counts as an unsupported save.
            if (!c.HasHealthRules || o == null || o.healthDigest != c.health.contentDigest
                || o.conditionDigest != c.conditions.contentDigest)
            {
                throw new UnsupportedSaveVersionException();
            }
            if (o.startedAtRevision < 0 || o.startedAtRevision > s.revision
                || o.conditions == null
                || o.conditions.Length > c.conditions.conditions.Length
                || o.conditions.Any(v => v == null)
                || o.conditions.Select(v => v.id).Distinct().Count() != o.conditions.Length
                || o.outbreak == null
                || o.sickCallDay < 0 || o.sickCallDay > s.day
                || o.sickCallSummary == null
                || o.sickCallSummary.Length > MaxOrganizationArgument
                || o.lastNotice == null
                || o.lastNotice.Length > MaxCrewNotice)
            {
                throw new ArgumentException("Invalid protected chart");
            }
            foreach (var v in o.conditions)
            {
                // Each saved condition is rebuilt from its stored inputs, and the rebuilt one must
                // match on every compared field. This rejects a save whose derived values, such as
                // name, kind or symptoms, were edited by hand or came from another catalog.
                var n = ConditionRules.NormalizeCondition(c.conditions, v.id,
                    v.startedOnDay, v.daysRemaining, v.severity,
                    v.treated, v.source ?? "");
                if (n == null || v.startedOnDay > s.day || n.name != v.name
                    || n.kind != v.kind || n.contagious != v.contagious
                    || n.symptoms != v.symptoms || n.startedOnDay != v.startedOnDay
                    || n.daysRemaining != v.daysRemaining || n.severity != v.severity
                    || n.source != v.source)
                {
                    throw new ArgumentException("Invalid saved condition");
                }
            }
            var od = o.outbreak;
            if (od.conditionId == null || od.conditionName == null
                || (od.present && od.startedOnDay > s.day))
            {
                throw new ArgumentException("Invalid saved outbreak");
            }
            // An absent outbreak is compared against a freshly made GameOutbreak, so it must still
            // carry exactly that object's default fields.
            var no = od.present
                ? HealthRules.NormalizeOutbreak(c.health, c.conditions, od.conditionId,
                    od.startedOnDay, od.totalDays, s.day)
                : new GameOutbreak();
            if (no.present != od.present || no.conditionId != od.conditionId
                || no.conditionName != od.conditionName || no.startedOnDay != od.startedOnDay
                || no.totalDays != od.totalDays || no.daysRemaining != od.daysRemaining
                || no.intensity != od.intensity)
            {
                throw new ArgumentException("Invalid saved outbreak");
            }
        }

        CareerChartView ChartView()
        {
            var o = state.chart;
            if (o == null)
            {
                return null;
            }
            var defs = catalog.conditions;
            var hc = catalog.health;
            // Age comes from intake age and the current day, and it feeds frailty. Frailty,
            // resilience and seasonal demand together drive both the recovery penalty and the
            // daily recovery.
            var age = WorldConditionRules.AgeAt(state.character.intakeAge, state.day);
            var frailty = ConditionRules.AgeFrailty(age);
            var conditioning = Conditioning(state);
            var nutrition = HealthRules.NutritionScore(
                state.routine.recentMealScores, 45);
            var resilience = HealthRules.BodyResilience(conditioning, nutrition);
            return new CareerChartView
            {
                conditions = o.conditions.Select(v => v.Copy()).ToArray(),
                outbreak = o.outbreak.Copy(),
                ageYears = age,
                frailty = frailty,
                resilience = resilience,
                recoveryPenalty = HealthRules.RecoveryPenalty(
                    defs, o.conditions, frailty, hc.seasonalMedicalDemand),
                staminaCeiling = o.conditions
                    .Select(v => defs.Definition(v.id)?.staminaCeiling ?? 100)
                    .DefaultIfEmpty(100).Min(),
                medicalDemand = hc.seasonalMedicalDemand,
                shortage = state.loop.operations.Active,
                conditioning = conditioning,
                nutrition = nutrition,
                dailyRecovery = HealthRules.DailyRecovery(
                    defs, o.conditions, frailty, hc.seasonalMedicalDemand,
                    resilience, hc.baseDailyHealthRecovery),
                sickCallAvailable = o.conditions.Length > 0 && o.sickCallDay < state.day,
                sickCallFiledToday = o.sickCallDay >= state.day,
                lastSickCallSummary = o.sickCallSummary,
                lastNotice = o.lastNotice,
                bodyRule = BodyRule,
                clinicRule = ClinicRule
            };
        }

        CommandResult ApplySickCall(CareerState s, string argument)
        {
            // The checks run in order: rules present, no argument, something on the chart, then
            // one slip per day. Only the last two are reported as Forbidden.
            if (s.chart == null)
            {
                return Result(CommandStatus.Invalid, "Health rules are not available for this career.");
            }
            if (argument != "")
            {
                return Result(CommandStatus.Invalid, "Sick call takes no argument.");
            }
            if (s.chart.conditions.Length == 0)
            {
                return Result(CommandStatus.Forbidden, "Nothing on your chart needs the clinic today.");
            }
            if (s.chart.sickCallDay >= s.day)
            {
                return Result(CommandStatus.Forbidden,
                    "Today's sick-call slip is already in. Submit another one tomorrow.");
            }
            // The result replaces the whole condition list. The day is stamped so a second slip
            // the same day is refused above, while the chart's lastNotice is left unchanged.
            var result = HealthRules.SickCall(catalog.conditions, s.worldId, ChartResident(s), s.day,
                WorldConditionRules.AgeAt(s.character.intakeAge, s.day), s.chart.conditions,
                catalog.health.seasonalMedicalDemand, s.loop.operations.Active);
            s.chart.conditions = result.conditions;
            s.chart.sickCallDay = s.day;
            s.chart.sickCallSummary = result.summary;
            return Result(CommandStatus.Applied, result.summary);
        }
    }
}
