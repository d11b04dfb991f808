/*
 * Advances and displays three parts of a career: the inmate hobby craft program, the institution
 * layer of rumors and officer duty, and intoxicant use. The turn hooks (HobbyCraftDayTurn,
 * ApplyInstitution, ApplyIntoxicant) call rule classes, store the state those rules return back
 * onto the CareerState, and build message text for the player. The Create methods stamp new
 * ledgers with the catalog's content digest and the current revision. The Validate methods later
 * compare a loaded ledger against that digest, throwing UnsupportedSaveVersionException on a
 * mismatch and ArgumentException on out-of-range data. The view methods read the session's state
 * field and return display objects without changing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    public sealed partial class CareerSession
    {
        /// <summary>
        /// Runs one day of hobby craft for an enrolled inmate and returns a one-line summary. It
        /// returns an empty string when nothing worth reporting happened.
        /// </summary>
        string HobbyCraftDayTurn(CareerState s)
        {
            // Non-inmates, careers without a craft ledger or person, and inmates who are not
            // enrolled get no day advance at all.
            if (s.role != "Inmate" || s.hobbyCraft == null || s.person == null || !s.hobbyCraft.craft.enrolled) return "";
            // Buyers come only from inmates on the organization roster, ordered by slot so the
            // list is the same every time. The list is empty when the seasonal month is 0 or there
            // is no social state.
            var population = s.population == null || s.population.seasonalMonth == 0 || s.social == null ? Array.Empty<CraftCandidate>()
                : OrganizationRoster(catalog, s).Where(r => r.role is "Inmate").OrderBy(r => r.slot).Select(r =>
                    new CraftCandidate { id = r.id, name = FavourLabel(s, r) }).ToArray();
            // The previous state is kept so the counts below can be compared with the counts after
            // the step.
            var old = s.hobbyCraft.craft;
            var step = HobbyCraftRules.AdvanceDay(catalog.hobbyCraft, catalog.discipline, old, s.day,
                s.person.discipline, population, s.worldId);
            // The new state is stored before the notice check, so a day with no notices still
            // advances the craft.
            s.hobbyCraft.craft = step.state;
            if (step.notices.Length == 0) return "";
            // Only the first notice is kept as lastNotice, even when the step produced several.
            s.hobbyCraft.lastNotice = CrewNotice(step.notices[0]);
            if (!step.state.enrolled) return "Removed from hobby craft.";
            // The number missed is the growth in the missed counter. For example, 2 before and 3
            // after gives 1.
            var missed = step.state.commissionsMissed - old.commissionsMissed;
            // Missed commissions drop off the list, so the expected length is the old length minus
            // the number missed. For example, old 3 with 1 missed expects 2, so a new length of 3
            // means one was added.
            var spawned = step.state.commissions.Length > old.commissions.Length - missed;
            // Produces "", "A hobby craft commission went cold.", or "N hobby craft commissions
            // went cold.". When a new commission also arrived, the text is followed by a space and
            // "A new hobby craft commission."
            return (missed switch { 0 => "", 1 => "A hobby craft commission went cold.", _ => missed + " hobby craft commissions went cold." }) +
                (spawned ? (missed == 0 ? "" : " ") + "A new hobby craft commission." : "");
        }

        /// <summary>
        /// Builds the hobby craft panel. It returns null when there is no craft ledger, no rules or
        /// no person. Careers that fail CraftInmate get a view with visible left false and every
        /// list empty.
        /// </summary>
        CareerHobbyCraftView HobbyCraftView()
        {
            var craft = state.hobbyCraft;
            if (craft == null || !catalog.HasHobbyCraftRules || state.person == null) return null;
            if (!CraftInmate(state)) return new CareerHobbyCraftView { summary = "", status = "",
                enrollmentBlock = "", accessBlock = "", lastNotice = "", commissions = Array.Empty<CraftCommissionView>(),
                pieces = Array.Empty<CraftPieceView>(), bench = Array.Empty<CraftBenchView>(), materials = Array.Empty<CraftMaterialView>(),
                buyers = Array.Empty<CraftBuyerView>(), log = Array.Empty<string>() };
            // rules supplies the limits and prices, and x is the live craft state that the panel
            // describes.
            var rules = catalog.hobbyCraft;
            var x = craft.craft;
            // A null access block means the player may work. It feeds canWork on both commissions
            // and bench entries.
            var access = CraftAccessBlock(state);
            // Status reads like "3 of 10 material • 1 of 4 finished • 25 earned". Loose pieces are
            // those with no commission id, and the log shows at most the last eight entries,
            // newest first.
            return new CareerHobbyCraftView {
                visible = true, enrolled = x.enrolled,
                showOpen = HobbyCraftRules.ShowOpen(""),
                summary = HobbyCraftRules.Summary(rules, x, state.day), lastNotice = craft.lastNotice,
                status = x.MaterialUnits + " of " + rules.materialLimit + " material • " + x.pieces.Length +
                    " of " + rules.pieceLimit + " finished • " + x.creditsEarned + " earned",
                enrollmentBlock = CraftEnrollmentBlock(state) ?? "", accessBlock = access ?? "",
                postage = rules.postage,
                showNote = HobbyCraftRules.ShowOpen("") ? "Staff and visitors are buying, and a placing goes in your file as a positive, which is rare enough in here to be worth planning around. It needs " + rules.showMinimumQuality + " quality to make the table." : "",
                shopNote = "Material is ordered through the shop and goes on your property card. You may hold " + rules.materialLimit + " units at a time, which is enough to work with and not enough to run a business out of a locker.",
                commissions = x.commissions.Select(c =>
                {
                    // A commission counts as ready when a finished piece carries its id. It then
                    // exposes that piece's id and can no longer be worked.
                    var ready = x.pieces.FirstOrDefault(p => p.commissionId == c.id);
                    return new CraftCommissionView { id = c.id, disciplineId = c.disciplineId, residentName = c.residentName,
                        detail = (rules.Discipline(c.disciplineId)?.name ?? c.disciplineId) + " • due day " + c.dueDay,
                        subject = c.subject, readyPieceId = ready?.id ?? "", agreedPrice = c.agreedPrice,
                        late = state.day > c.dueDay, canWork = access == null && ready == null };
                }).ToArray(),
                pieces = x.pieces.Where(p => string.IsNullOrWhiteSpace(p.commissionId)).Select(p => new CraftPieceView {
                    id = p.id, name = p.name, quality = p.quality, value = HobbyCraftRules.PieceValue(rules, p, OfflineSeason),
                    detail = HobbyCraftRules.QualityWord(p.quality) + " • made day " + p.madeOnDay }).ToArray(),
                bench = rules.disciplines.Select(d =>
                {
                    // Only the discipline matching the current project shows session progress and
                    // the "Another session" button.
                    bool onIt = x.hasProject && x.project.disciplineId == d.id;
                    return new CraftBenchView { id = d.id, name = d.name, summary = d.summary,
                        detail = d.sessions + " session" + (d.sessions == 1 ? "" : "s") + " • " + d.staminaCost + " stamina • skill " + HobbyCraftRules.Skill(x, d.id),
                        onTheBench = onIt ? "On the bench: " + x.project.sessionsDone + " of " + d.sessions + " sessions done. The " + d.toolLabel + " is signed out to you." : "",
                        held = "Material held: " + CraftUnits(x, d.materialId) + " " + (rules.Material(d.materialId)?.name ?? d.materialId),
                        button = onIt ? "Another session" : "Start a piece", canWork = x.enrolled && access == null };
                }).ToArray(),
                materials = rules.materials.Select(m => new CraftMaterialView { id = m.id, name = m.name, price = m.price,
                    held = CraftUnits(x, m.id), detail = m.price + " credits each • you hold " + CraftUnits(x, m.id) }).ToArray(),
                buyers = CraftBuyers(state).Select(r => new CraftBuyerView { id = r.id, label = r.displayName }).ToArray(),
                log = x.log.Skip(Math.Max(0, x.log.Length - 8)).Reverse().ToArray() };
        }

        /// <summary>
        /// Returns the held units of one material, or 0 when the material is not in the list.
        /// </summary>
        static int CraftUnits(HobbyCraftState x, string materialId) => x.materials.FirstOrDefault(m => m.id == materialId)?.value ?? 0;

        /// <summary>
        /// Creates an institution ledger whose lastAdvanced day and moment equal the current time,
        /// so it passes ValidateInstitution straight away. Officers also get an initial patrol
        /// assignment at the current tick.
        /// </summary>
        private static CareerInstitutionState CreateInstitution(GameplayCatalog c, CareerState s)
        {
            CareerInstitutionState i = new CareerInstitutionState { institutionDigest = c.institution.contentDigest,
                startedAtRevision = s.revision, lastAdvancedDay = s.day,
                lastAdvancedMoment = s.momentIndex };
            if (s.role is "Officer") i.duty = DutyRules.EnsureAssignment(c, i.duty, s.worldId, s.day,
                s.locationId, NpcLifecycleRules.TickFor(s.day, s.momentIndex));
            return i;
        }

        /// <summary>
        /// Applies institution effects for a schedule step or a move and returns the message with
        /// any duty text added. Kinds other than shift, next-day and move leave everything
        /// unchanged.
        /// </summary>
        private static string ApplyInstitution(GameplayCatalog c, CareerState s, string kind, string message)
        {
            CareerInstitutionState i = s.institution;
            // Careers without an institution ledger pass the message through untouched.
            if (i == null) return message;
            int tick = NpcLifecycleRules.TickFor(s.day, s.momentIndex);
            if (kind is "shift" or "next-day")
            {
                // lastAdvanced is set at the end of this branch. A second shift or next-day at the
                // same day and moment would therefore repeat the effects, and it throws instead.
                if (i.lastAdvancedDay == s.day && i.lastAdvancedMoment == s.momentIndex)
                    throw new InvalidOperationException("Institution schedule effects cannot advance twice");
                // Rumors spread on every advance. Only a shift also lets the player overhear new
                // rumors at the current location.
                i.rumors = RumorRules.Spread(c, i.rumors, s.worldId, tick).rumors;
                if (kind == "shift") i.rumors = RoomEventEffectRules.Learn(i.rumors,
                    RumorRules.Overhear(c, s.population.lifecycle, i.rumors, s.locationId,
                        s.day, s.momentIndex, s.worldId));
                if (s.role is "Officer")
                {
                    // On next-day, obligations are expired before the route, and the ledger is
                    // then given a fresh assignment. A shift expires obligations only after the
                    // assignment has been renewed.
                    if (kind == "next-day") i.duty = DutyRules.ExpireObligations(i.duty, tick).ledger;
                    i.duty = DutyRules.ExpireAssignment(i.duty, tick);
                    i.duty = DutyRules.EnsureAssignment(c, i.duty, s.worldId, s.day, s.locationId, tick);
                    if (kind == "shift")
                    {
                        i.duty = DutyRules.ExpireObligations(i.duty, tick).ledger;
                        // The response need is drawn from lifecycle events at this location. The
                        // resident roster is empty while the seasonal month is 0.
                        DutyObligation need = DutyRules.FromLifecycle(c, s.population.lifecycle,
                            s.population.seasonalMonth == 0 ? Array.Empty<OfflinePopulationResident>()
                                : PopulationRoster(c, s), s.locationId, tick, s.worldId);
                        // A null need means nothing happened that requires a response, so the
                        // ledger is left as it is.
                        if (need != null) i.duty = DutyRules.AddObligation(i.duty, need);
                    }
                }
                // Recording the current moment arms the double-advance guard above and keeps
                // ValidateInstitution's equality check true.
                i.lastAdvancedDay = s.day;
                i.lastAdvancedMoment = s.momentIndex;
            }
            else if (kind is "move")
            {
                if (s.role is "Officer")
                {
                    // Arriving closes matching response obligations at this location. The count
                    // drives the message, for example "close 2 open response obligations."
                    DutyObligationResult arrived = DutyRules.Complete(i.duty, s.locationId, "arrival", tick, 1);
                    i.duty = arrived.ledger;
                    if (arrived.count > 0) message += " You arrived in time to close " + arrived.count +
                        " open response obligation" + (arrived.count == 1 ? "." : "s.");
                    // The assignment is ensured before Visit so that an arrival can count as a
                    // patrol stop even when the previous route has just expired.
                    i.duty = DutyRules.EnsureAssignment(c, i.duty, s.worldId, s.day, s.locationId, tick);
                    PatrolVisit stop = DutyRules.Visit(i.duty, s.locationId, tick);
                    i.duty = stop.ledger;
                    if (stop.result != null) message += " Patrol stop logged at " + stop.result.stopName +
                        "." + (stop.result.routeCompleted ? " Your patrol route is complete." : "");
                }
                // Both roles overhear rumors in the room they just entered.
                i.rumors = RoomEventEffectRules.Learn(i.rumors,
                    RumorRules.Overhear(c, s.population.lifecycle, i.rumors, s.locationId,
                        s.day, s.momentIndex, s.worldId));
            }
            return message;
        }

        /// <summary>
        /// Rejects a loaded career whose institution ledger is missing, built for other content, or
        /// out of range. It returns normally only if every check passes.
        /// </summary>
        private static void ValidateInstitution(GameplayCatalog c, CareerState s)
        {
            CareerInstitutionState i = s.institution;
            // A missing ledger, missing rules or a digest mismatch is treated as an unsupported
            // save rather than corrupt data.
            if (!c.HasInstitutionRules || i == null || i.institutionDigest != c.institution.contentDigest)
                throw new UnsupportedSaveVersionException();
            int now = NpcLifecycleRules.TickFor(s.day, s.momentIndex);
            DutyLedger d = i.duty;
            // The ledger must sit exactly at the current moment. It may hold at most 40 rumors,
            // with no nulls and no repeated ids.
            if (i.startedAtRevision < 0 || i.startedAtRevision > s.revision ||
                i.lastAdvancedDay != s.day || i.lastAdvancedMoment != s.momentIndex ||
                d == null || i.rumors == null || i.rumors.Length > 40 ||
                i.rumors.Any(r => r == null) || i.rumors.Select(r => r.id).Distinct().Count() != i.rumors.Length)
                throw new ArgumentException("Invalid institution schedule or rumor ledger");
            // All twelve counters must be non-negative. There may be at most 20 uniquely
            // identified obligations and at most 30 history entries, and hasAssignment must match
            // whether an assignment object exists.
            if (new[] { d.promotionPoints, d.commendations, d.reprimands, d.responsesMet,
                    d.responsesMissed, d.patrolStops, d.searchesLogged, d.documented,
                    d.backupRequests, d.escorts, d.routesCompleted, d.routesMissed }.Any(v => v < 0) ||
                d.obligations == null || d.obligations.Length > 20 ||
                d.obligations.Any(o => o == null) || d.obligations.Select(o => o.id).Distinct().Count() != d.obligations.Length ||
                d.history == null || d.history.Length > 30 || d.history.Any(h => h == null) ||
                d.hasAssignment != (d.assignment != null))
                throw new ArgumentException("Invalid duty ledger");
            // Non-officer careers must carry a completely empty duty ledger, with no assignment,
            // obligations, history or nonzero counter.
            if (s.role is not "Officer" && (d.hasAssignment || d.obligations.Length != 0 ||
                d.history.Length != 0 || new[] { d.promotionPoints, d.commendations, d.reprimands,
                    d.responsesMet, d.responsesMissed, d.patrolStops, d.searchesLogged, d.documented,
                    d.backupRequests, d.escorts, d.routesCompleted, d.routesMissed }.Any(v => v != 0)))
                throw new ArgumentException("Inmate careers cannot contain officer duty authority");
            // Every obligation must be a "respond" in a known room, created no later than now and
            // due exactly two ticks later. For example, created at 10 means due at 12.
            foreach (DutyObligation o in d.obligations)
                if (!BoundedText(o.id, 160) || o.kind != "respond" || !BoundedText(o.label, 180) ||
                    !BoundedText(o.detail, MaxStaffRelations) || c.Room(o.locationId) == null ||
                    !BoundedText(o.locationName, 180) || !new[] { "OPEN", "COMPLETED", "MISSED" }.Contains(o.status) ||
                    !BoundedText(o.resolvedBy, 80, false) || o.createdTick < 0 || o.createdTick > now ||
                    o.dueTick != o.createdTick + 2)
                    throw new ArgumentException("Invalid response obligation");
            // History entries must have bounded labels and ticks between 0 and now.
            foreach (DutyHistoryEntry h in d.history)
                if (!BoundedText(h.label, MaxStaffLogLine) || h.tick < 0 || h.tick > now)
                    throw new ArgumentException("Invalid duty history");
            if (d.hasAssignment)
            {
                PatrolAssignment a = d.assignment;
                // A route is due four ticks after it was created and has one to three distinct
                // known stops. An open route has completedTick -1 and at least one unvisited stop.
                // A closed route was not closed before it was created, and a completed route has
                // every stop visited.
                if (!BoundedText(a.id, 160) || !BoundedText(a.label, 180) || a.day < 1 || a.day > s.day ||
                    a.createdTick < 0 || a.createdTick > now ||
                    a.dueTick != a.createdTick + 4 || a.completedTick < -1 || a.completedTick > now ||
                    !new[] { "OPEN", "COMPLETED", "MISSED" }.Contains(a.status) ||
                    a.stops == null || a.stops.Length is < 1 or > 3 ||
                    a.stops.Any(s0 => s0 == null || c.Room(s0.locationId) == null || !BoundedText(s0.locationName, 180)) ||
                    a.stops.Select(s0 => s0.locationId).Distinct().Count() != a.stops.Length ||
                    (a.status == "OPEN" && (a.completedTick != -1 || a.stops.All(s0 => s0.visited))) ||
                    (a.status != "OPEN" && a.completedTick < a.createdTick) ||
                    (a.status == "COMPLETED" && a.stops.Any(s0 => !s0.visited)))
                    throw new ArgumentException("Invalid patrol route");
            }
            // Rumor participants must be residents present in the population lifecycle records.
            HashSet<string> residentIds = s.population.lifecycle.records.Select(r => r.residentId).ToHashSet();
            // Each rumor must be dated no later than now, with a moment from 0 to 5 and distortion
            // from 0 to 3. It may have at most 8 participants and at most 6 distinct known rooms
            // it was heard in, none of which is its origin room.
            foreach (RoomRumor r in i.rumors)
                if (!BoundedText(r.id, 160) || r.day < 1 || r.day > s.day || r.momentIndex < 0 || r.momentIndex > 5 ||
                    NpcLifecycleRules.TickFor(r.day, r.momentIndex) > now ||
                    c.Room(r.locationId) == null || !BoundedText(r.locationName, 180) ||
                    !BoundedText(r.kind, 48) || !BoundedText(r.detail, MaxStaffRelations) || !BoundedText(r.learnedVia, 48) ||
                    r.distortion is < 0 or > 3 || r.participantIds == null || r.participantIds.Length > 8 ||
                    r.participantIds.Any(id => !residentIds.Contains(id)) ||
                    r.heardIn == null || r.heardIn.Length > 6 ||
                    r.heardIn.Any(id => c.Room(id) == null || id == r.locationId) ||
                    r.heardIn.Distinct().Count() != r.heardIn.Length)
                    throw new ArgumentException("Invalid learned rumor");
        }

        /// <summary>
        /// Builds the institution panel. It returns null without a ledger, and the duty board is
        /// filled only for officers.
        /// </summary>
        CareerInstitutionView InstitutionView()
        {
            CareerInstitutionState i = state.institution;
            if (i == null) return null;
            int now = NpcLifecycleRules.TickFor(state.day, state.momentIndex);
            DutyBoardView duty = null;
            if (state.role is "Officer")
            {
                DutyLedger d = i.duty;
                PatrolAssignment a = d.assignment;
                // Remaining moments are clamped at zero. For example, due at 14 with now at 16
                // shows 0. Stops and history are copied, and history is listed newest first.
                duty = new DutyBoardView { promotionPoints = d.promotionPoints,
                    commendations = d.commendations, reprimands = d.reprimands,
                    responsesMet = d.responsesMet, responsesMissed = d.responsesMissed,
                    patrolStops = d.patrolStops, routesCompleted = d.routesCompleted,
                    routesMissed = d.routesMissed, routeLabel = a?.label ?? "No route assigned yet",
                    routeStatus = a?.status ?? "UNASSIGNED",
                    routeMomentsRemaining = a == null ? 0 : Math.Max(0, a.dueTick - now),
                    stops = a?.stops.Select(s => s.Copy()).ToArray() ?? Array.Empty<PatrolStop>(),
                    history = d.history.Select(h => h.Copy()).Reverse().ToArray(),
                    obligations = d.obligations.Select(o => new DutyObligationView { label = o.label,
                        locationId = o.locationId, locationName = catalog.Room(o.locationId).name,
                        status = o.status, momentsRemaining = Math.Max(0, o.dueTick - now) }).ToArray() };
            }
            // Names resolve against an empty roster while the seasonal month is 0, so every
            // participant then shows as unknown.
            OfflinePopulationResident[] roster = state.population.seasonalMonth == 0
                ? Array.Empty<OfflinePopulationResident>() : PopulationRoster(catalog, state);
            // Rumors are listed newest first, with participant ids replaced by the names the
            // player currently knows.
            return new CareerInstitutionView { duty = duty,
                rumors = i.rumors.Reverse().Select(r => new RumorBoardEntry {
                    text = RumorRules.Text(r, id => {
                        // Ids with no roster entry render as "Unknown resident" instead of
                        // failing.
                        OfflinePopulationResident p = roster.FirstOrDefault(a => a.id == id);
                        if (p == null) return "Unknown resident";
                        // The label comes from the knowledge view, so a resident appears only as
                        // well as the player knows them at this location and relationship.
                        KnownResidentView v = KnowledgeRules.View(catalog.knowledge, catalog.personas, p,
                            KnowledgeRules.RecordFor(state.population.knowledge, p), state.locationId,
                            state.social.relationships.FirstOrDefault(c => c.residentId == id));
                        return v.label;
                    }), circulation = RumorRules.CirculationLabel(r), day = r.day, momentIndex = r.momentIndex,
                    distortion = r.distortion, learnedVia = r.learnedVia, aboutYou = r.aboutYou }).ToArray() };
        }

        /// <summary>
        /// Starts an empty intoxicant ledger tied to the current content digest and revision.
        /// </summary>
        private static CareerIntoxicantState CreateIntoxicants(GameplayCatalog c, CareerState s) =>
            new CareerIntoxicantState { intoxicantDigest = c.intoxicants.contentDigest, startedAtRevision = s.revision };

        /// <summary>
        /// Rejects a loaded intoxicant ledger that does not match the content or breaks the usage
        /// rules below. It returns normally only if every check passes.
        /// </summary>
        private static void ValidateIntoxicants(GameplayCatalog c, CareerState s)
        {
            CareerIntoxicantState i = s.intoxicants;
            if (!c.HasIntoxicantRules || i == null || i.intoxicantDigest != c.intoxicants.contentDigest)
                throw new UnsupportedSaveVersionException();
            IntoxicantCatalog rules = c.intoxicants;
            IntoxicationState x = i.state;
            // The notice, the state, the active id and the log must all be present, and the notice
            // must fit MaxCrewNotice.
            if (i.startedAtRevision < 0 || i.startedAtRevision > s.revision || i.lastNotice == null ||
                i.lastNotice.Length > MaxCrewNotice || x == null || x.activeId == null || x.log == null)
                throw new ArgumentException("Invalid intoxicant ledger");
            IntoxicantItem active = rules.Item(x.activeId);
            // The brew skill belongs to the side hustle whose product is the brewed item. It is
            // null when there are no side hustle rules or no matching hustle.
            string brewSkill = c.HasSideHustleRules
                ? c.sideHustle.hustles.FirstOrDefault(h => h.productItemId == rules.brewedProductId)?.skillId : null;
            // Brewing is granted only when the player holds that skill at a value above zero.
            bool grants = brewSkill != null && s.sideHustles != null &&
                s.sideHustles.hustles.skills.Any(v => v.id == brewSkill && v.value > 0);
            // An active dose needs a known item and between 1 and that item's duration moments
            // left. Its impairment must lie between 0 and the item's own value. A brewed item is
            // allowed only when the skill is granted.
            bool doing = x.momentsLeft > 0 && active != null &&
                (!IntoxicantRules.IsBrewed(rules, x.activeId) | grants) &&
                x.momentsLeft <= active.duration && x.impairment >= 0 && x.impairment <= active.impairment;
            // The idle state has no moments left, an empty active id and zero impairment.
            bool clean = x.momentsLeft == 0 && x.activeId == "" && x.impairment == 0;
            // The state must be either active or idle. Dependence may run from 0 to MaxOwnedItems,
            // the log may not exceed logKept lines, and each line must start with "Day ".
            // Non-inmates must have an idle, all-zero, empty-log ledger.
            if ((!doing && !clean) || x.dependence < 0 || x.dependence > MaxOwnedItems ||
                x.momentsSinceLast < 0 || x.timesUsed < 0 || x.creditsSpent < 0 || x.caughtCount < 0 ||
                x.log.Length > rules.logKept ||
                x.log.Any(line => line == null || line.Length == 0 || line.Length > 80 || !line.StartsWith("Day ", StringComparison.Ordinal)) ||
                (s.role != "Inmate" && (!clean || x.dependence != 0 || x.momentsSinceLast != 0 ||
                    x.timesUsed != 0 || x.creditsSpent != 0 || x.caughtCount != 0 || x.log.Length != 0)))
                throw new ArgumentException("Invalid intoxicant ledger");
        }

        /// <summary>
        /// Returns the refusal text, or null when use is allowed. Every non-inmate is refused, and
        /// inmates are refused while segregation turns remain.
        /// </summary>
        private static string IntoxicantBlock(CareerState s)
        {
            if (s.role != "Inmate") return IntoxicantOfficerBlock;
            return s.loop != null && s.loop.segregationTurns > 0 ? IntoxicantSegregationBlock : null;
        }

        /// <summary>
        /// Handles "get|id" to acquire paraphernalia and "take|id" to consume an intoxicant. It
        /// returns Invalid for bad input, Forbidden when blocked or refused by the rules, and
        /// Applied otherwise.
        /// </summary>
        private CommandResult ApplyIntoxicant(CareerState s, string argument)
        {
            if (!catalog.HasIntoxicantRules || s.intoxicants == null || s.loop == null || s.world == null)
                return Result(CommandStatus.Invalid, "That is not available for this career.");
            // The argument must be exactly two parts, a verb and a non-empty id no longer than
            // MaxStaffLabel.
            string[] parts = argument.Split('|');
            if (parts.Length != 2 || parts[0] is not ("take" or "get") || parts[1].Length == 0 ||
                parts[1].Length > MaxStaffLabel)
                return Result(CommandStatus.Invalid, "Choose something from the list.");
            // The block check comes after parsing, so a malformed argument is reported as Invalid
            // even for a blocked career.
            string blocked = IntoxicantBlock(s);
            if (blocked != null) return Result(CommandStatus.Forbidden, blocked);
            if (parts[0] == "get")
            {
                // A successful acquisition adds the item to the inventory. Credits are clamped at
                // zero, with overflow checked, and heat is kept between 0 and 99.
                ParaphernaliaOutcome got = IntoxicantRules.Acquire(catalog.intoxicants, parts[1], s.credits,
                    s.world.inventoryItemIds);
                if (!got.applied) return Result(CommandStatus.Forbidden, CrewNotice(got.headline + ". " + got.notice));
                s.world.inventoryItemIds = s.world.inventoryItemIds.Append(got.itemId).ToArray();
                s.credits = Math.Max(0, checked(s.credits + got.creditsDelta));
                s.meters.heat = Math.Max(0, Math.Min(99, s.meters.heat + got.heatDelta));
                s.intoxicants.lastNotice = CrewNotice(got.notice);
                return Result(CommandStatus.Applied, CrewNotice(got.headline + ". " + got.notice));
            }
            // Brewed product is offered as available when the player holds at least one unit of it
            // from their side hustle.
            IntoxicantOutcome out_ = IntoxicantRules.Consume(catalog.intoxicants, s.intoxicants.state, parts[1],
                s.credits, HustleProduct(s, catalog.intoxicants.brewedProductId) > 0, s.day,
                s.world.inventoryItemIds);
            if (!out_.applied) return Result(CommandStatus.Forbidden, CrewNotice(out_.headline + ". " + out_.notice));
            s.intoxicants.state = out_.state;
            // Taking a brewed item uses up one unit of product. A count that falls to zero is
            // removed from the list. For example, 2 becomes 1 and stays, while 1 becomes 0 and is
            // dropped.
            if (IntoxicantRules.IsBrewed(catalog.intoxicants, parts[1]))
            {
                string pouch = catalog.intoxicants.brewedProductId;
                int left = Math.Max(0, HustleProduct(s, pouch) - 1);
                s.sideHustles.hustles.products = s.sideHustles.hustles.products.Select(p =>
                    p.id != pouch ? p : new DevelopmentValue { id = p.id, value = left })
                    .Where(p => p.value > 0).ToArray();
            }
            // Deltas are merged only after the new intoxication state has been stored.
            MergeIntoxicant(s, out_);
            return Result(CommandStatus.Applied, CrewNotice(out_.headline + ". " + out_.notice));
        }

        /// <summary>
        /// Folds an outcome's deltas into the career, skipping credits and vitals when their deltas
        /// are zero.
        /// </summary>
        private static void MergeIntoxicant(CareerState s, IntoxicantOutcome outcome)
        {
            if (outcome.creditsDelta != 0) s.credits = Math.Max(0, checked(s.credits + outcome.creditsDelta));
            if (outcome.healthDelta != 0 || outcome.staminaDelta != 0)
            {
                // Health and stamina go through NormalizeVitals, so the role's limits apply and
                // discipline is taken from the normalized result as well.
                CareerVitals v = ShiftRules.NormalizeVitals(s.role, s.health + outcome.healthDelta,
                    s.stamina + outcome.staminaDelta, s.discipline);
                s.health = v.health;
                s.stamina = v.stamina;
                s.discipline = v.discipline;
            }
            // Heat and resolve stay between 0 and 99. For example, heat 95 with a delta of +10
            // becomes 99.
            s.meters.heat = Math.Max(0, Math.Min(99, s.meters.heat + outcome.heatDelta));
            s.meters.resolve = Math.Max(0, Math.Min(99, s.meters.resolve + outcome.resolveDelta));
            s.intoxicants.lastNotice = CrewNotice(outcome.notice);
        }

        /// <summary>
        /// Removes every listed id from the inventory, including all repeated copies. It also
        /// clears the equipped item when that item was taken.
        /// </summary>
        private static void Confiscate(CareerState s, string[] taken)
        {
            // A null or empty list leaves the career unchanged.
            if (taken == null || taken.Length == 0) return;
            s.world.inventoryItemIds = s.world.inventoryItemIds.Where(id =>
                !taken.Contains(id, StringComparer.Ordinal)).ToArray();
            if (s.room != null && taken.Contains(s.room.equippedItemId, StringComparer.Ordinal)) s.room.equippedItemId = "";
        }

    }
}
