/*
 * Builds the player-facing views, save validation, sound and haptic cues, and staff-conduct
 * commands for a career session, all reading or writing the shared `state` and `catalog`. The
 * side-hustle and staff-conduct views are read-only snapshots of state. The two `Validate*`
 * methods reject saves whose content digest or bounded ledgers do not match the current catalog.
 * `Hear` queues cues into the `heard` and `felt` fields, and `Heard` drains them after each
 * command together with that command's own cues. Staff conduct has two entry points:
 * `StaffConductDayTurn` may raise a proposition, and `ApplyStaffConduct` answers it or makes an
 * approach or delivery request, both folding results in through `MergeStaffOutcome`.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    public sealed partial class CareerSession
    {
        /// <summary>
        /// Returns null when any state section or the side-hustle rules are missing. Non-inmates
        /// get a near-empty view that only carries the officer notice. Inmates get counters,
        /// product rows, broker text and one card per hustle, built from the current context.
        /// </summary>
        private CareerSideHustleView SideHustleView()
        {
            // Appends "s" unless the count is exactly 1, so Plural(1, "job") gives "1 job" and
            // Plural(3, "time") gives "3 times".
            string Plural(int count, string word) => count + " " + word + (count == 1 ? "" : "s");
            if (state.sideHustles is null || !catalog.HasSideHustleRules || state.person is null || state.loop is null ||
                state.world is null || state.routine is null)
                return null;
            if (state.role != "Inmate") return new CareerSideHustleView {
                summary = "", books = "", roomNote = HustleOfficerNotice, brokerTitle = "", brokerBody = "",
                lastNotice = "", products = Array.Empty<HustleProductView>(), hustles = Array.Empty<HustleCardView>(),
                log = Array.Empty<string>()
            };
            var hustleState = state.sideHustles;
            var rules = catalog.sideHustle;
            var progress = hustleState.hustles;
            var residents = FavourResidentsHere(state);
            var context = HustleNow(catalog, state, 1);
            // Being watched and an officer being present both count as staff on duty, and either
            // one switches the room note to the warning.
            var somebodyOnDuty = context.observed || context.officerPresent;
            var clientsAroundYou = residents.Any(r => r.role == "Inmate");
            var broker = SideHustleRules.BrokerHere(rules, context);
            var offer = SideHustleRules.BrokerOffer(rules, progress.products);
            // Adds up the value of every piece in the broker's offer, and that sum is shown as the
            // piece count; a zero total means the broker wants nothing the player holds.
            var brokerTotal = offer.Item3.Sum(piece => piece.value);

            var view = new CareerSideHustleView();
            view.visible = true;
            view.observed = somebodyOnDuty;
            view.clientPresent = clientsAroundYou;
            view.earnings = progress.earnings;
            view.jobsCompleted = progress.jobsCompleted;
            view.detections = progress.detections;
            view.productCount = progress.ProductCount;
            view.summary = SideHustleRules.Summary(rules, progress);
            view.lastNotice = hustleState.lastNotice;
            view.books = Plural(progress.jobsCompleted, "job") + " finished • " + Plural(progress.ProductCount, "product") + " to sell • " + Plural(progress.detections, "time") + " caught";
            // The note picks in order: staff watching wins over residents being present, and the
            // empty-room wording is used only when neither applies.
            view.roomNote = (somebodyOnDuty
                ? "Staff are watching this room • contraband work can be caught right now"
                : clientsAroundYou
                    ? "Residents are here to buy and to be served"
                    : "Nobody is here to buy or to be served; crafts still work").ToUpperInvariant();
            // Products are sorted by id with ordinal comparison so the order does not depend on
            // culture. Ids that the rules no longer define are dropped rather than shown without a
            // name.
            view.products = progress.products.OrderBy(p => p.id, StringComparer.Ordinal)
                .Where(p => rules.Product(p.id) is not null).Select(p => {
                    var product = rules.Product(p.id);
                    return new HustleProductView {
                        id = p.id, name = product.name, quantity = p.value, tradeValue = product.tradeValue,
                        contraband = product.detectionRisk > 0,
                        detail = product.category + " • about " + product.tradeValue + " CR each" + (product.detectionRisk > 0 ? " • contraband" : "")
                    };
                }).ToArray();
            // The broker counts as here only when the player holds products; offloading also needs
            // the offer total to be positive.
            view.brokerHere = !(broker is null) && progress.products.Length > 0;
            view.canOffload = !(broker is null) && progress.products.Length > 0 && brokerTotal > 0;
            // First throws when no resident in the room has the broker's id, so this line depends
            // on the broker being one of the residents here.
            view.brokerTitle = broker is null ? "" : residents.First(r => r.id == broker.id).displayName + " is here";
            // With a broker present but a zero total, the text explains the discount and says
            // nothing is wanted; otherwise it quotes the offer price against the tier worth from
            // the same offer.
            view.brokerBody = broker is null ? "" : brokerTotal <= 0
                ? "A broker will take the whole lot off your hands in one movement, " + rules.brokerDiscountPercent + "% under what the tier pays. You are not holding anything he wants."
                : "He will take all " + Plural(brokerTotal, "piece") + " in one movement for " + offer.Item1 + " CR — " + rules.brokerDiscountPercent + "% under the " + offer.Item2 + " it is worth on the tier. Selling it yourself pays more and keeps you holding it.";
            view.hustles = SideHustleRules.Availability(rules, progress, context).Select(availability => {
                var hustle = rules.Hustle(availability.hustleId);
                // The card game's figures are shifted down by six. For basePay 20 and payRange 10
                // the chip reads "house cut 14–24 CR", while any other paying hustle reads "pays
                // 20–30 CR".
                var cardPenalty = hustle.id == "cards" ? -6 : 0;
                // At most one project per hustle is shown, the first one whose hustleId matches;
                // with none, the project label stays empty.
                var project = progress.projects.FirstOrDefault(p => p.hustleId == hustle.id);
                var facts = new System.Collections.Generic.List<string>();
                facts.Add(hustle.skillLabel + " " + availability.skill + "/" + rules.skillCap);
                facts.Add(hustle.staminaCost + " stamina");
                facts.Add(hustle.HasProduct ? "makes " + rules.Product(hustle.productItemId).name.ToLowerInvariant() : (hustle.id == "cards" ? "house cut " : "pays ") + (hustle.basePay + cardPenalty) + "–" + (hustle.basePay + hustle.payRange + cardPenalty) + " CR");
                var contextFacts = facts;
                if (hustle.needsClient) contextFacts.Add("needs someone here");
                if (hustle.detectionPercent > 0) contextFacts.Add(SideHustleRules.DetectionChance(hustle, availability.skill, 0) + "% caught if watched");
                return new HustleCardView {
                    id = hustle.id, name = hustle.name, tagline = hustle.tagline, description = hustle.description,
                    chip = hustle.contraband ? "Contraband" : hustle.category, contraband = hustle.contraband,
                    inputs = availability.inputStatus.Select(input => new HustleInputView { label = input.label, met = input.met }).ToArray(),
                    meta = string.Join(" • ", contextFacts),
                    projectLabel = project is null ? "" : hustle.passive ? "Fermenting: " + project.sessionsDone + "/" + hustle.sessions + " moments" : "Project: " + project.sessionsDone + "/" + hustle.sessions + " sessions done",
                    reason = availability.available ? "" : availability.reason,
                    actionLabel = availability.actionLabel, available = availability.available
                };
            }).ToArray();
            // Cloning the array lets the view hold its own copy of the log lines, so later appends
            // to the progress log do not show up in an already built view.
            view.log = (string[])progress.log.Clone();
            return view;
        }

        /// <summary>
        /// A fresh social ledger records the catalog's content digest and the revision it started
        /// at; ValidateSocial later checks both.
        /// </summary>
        static CareerSocialState CreateSocial(GameplayCatalog c, CareerState s) =>
            new CareerSocialState { socialDigest = c.social.contentDigest, startedAtRevision = s.revision };
        /// <summary>
        /// A digest mismatch or missing rules is treated as an unsupported save version. Every
        /// other inconsistency is an ArgumentException, so callers can tell old saves apart from
        /// corrupt ones.
        /// </summary>
        static void ValidateSocial(GameplayCatalog c, CareerState s)
        {
            CareerSocialState value = s.social;
            if (!c.HasSocialRules || value is null || value.socialDigest != c.social.contentDigest)
                throw new UnsupportedSaveVersionException();
            // Caps the ledger at 999 entries, rejects null entries, and needs one entry per
            // resident id. The start revision must fall between zero and the save's current
            // revision.
            if (value.startedAtRevision < 0 || value.startedAtRevision > s.revision || value.interactions < 0 ||
                value.relationships is null || value.relationships.Length > 999 || value.relationships.Any(r => r is null) ||
                value.relationships.Select(r => r.residentId).Distinct().Count() != value.relationships.Length)
                throw new ArgumentException("Invalid relationship ledger");
            if (s.population.seasonalMonth == 0)
            {
                // An empty save has no resident roster to validate membership against; it must be
                // genuinely empty, not merely unchecked.
                if (value.relationships.Length != 0 || value.interactions != 0)
                    throw new ArgumentException("Uninitialized population cannot have relationship history");
                return;
            }
            // ToDictionary throws if the roster ever yields two residents with the same id;
            // lookups use ordinal comparison.
            var residents = PopulationRoster(c, s).ToDictionary(r => r.id, StringComparer.Ordinal);
            foreach (ResidentRelationship r in value.relationships)
            {
                OfflinePopulationResident resident;
                // Each relationship must name a current resident and that resident's current
                // persona. Affinity, trust and debt range over -10..10; respect, tension and fear
                // over 0..10; memory counters over 0..20. Day stamps cannot be later than the
                // save's day.
                if (r.residentId is null || !residents.TryGetValue(r.residentId, out resident) ||
                    r.personaId != resident.persona.personaId || r.affinity < -10 || r.affinity > 10 ||
                    r.trust < -10 || r.trust > 10 || r.debt < -10 || r.debt > 10 || r.respect < 0 || r.respect > 10 ||
                    r.tension < 0 || r.tension > 10 || r.fear < 0 || r.fear > 10 || r.encounters < 0 ||
                    r.lastSeenDay < 0 || r.lastSeenDay > s.day || r.lastAdvancedDay < 0 || r.lastAdvancedDay > s.day ||
                    r.lastMemory is null || r.lastMemory.Length > MaxStaffRelations || r.lastActionId is null ||
                    r.lastActionId.Length > 80 || r.lastInteractionId is null || r.lastInteractionId.Length > 160 ||
                    new[] { r.memorySnitch, r.memoryBrave, r.memoryWeak, r.memoryKind }.Any(n => n < 0 || n > 20))
                    throw new ArgumentException("Relationship must remain bounded and bound to this world's resident persona");
            }
        }

        /// <summary>
        /// Empty or null keys are ignored, so callers can pass a cue lookup's result directly.
        /// </summary>
        void Hear(string key)
        {
            if (!string.IsNullOrEmpty(key)) heard.Add(key);
        }

        /// <summary>
        /// A haptic pattern is queued only alongside a real sound key, unless feltWithoutSound is
        /// set for touch-only cues; a null pattern is never queued.
        /// </summary>
        void Hear(string key, long[] pattern, bool feltWithoutSound = false)
        {
            Hear(key);
            if (pattern is not null && (feltWithoutSound || !string.IsNullOrEmpty(key))) felt.Add(pattern);
        }

        /// <summary>
        /// Turn what a session just did into what the platform should make, and what it should
        /// feel. Sound and touch are not two rules: a meal is the same event whether heard or felt,
        /// so they are decided together and cannot drift apart.
        /// </summary>
        string[] Heard(CareerState before, CareerState after, string kind, string argument, out long[][] haptics)
        {
            // Cues for this command are collected locally first. The queued `heard` and `felt`
            // fields are appended after them, and day or moment openings come last.
            var keys = new System.Collections.Generic.List<string>();
            var felt = new System.Collections.Generic.List<long[]>();
            string[] parts = argument.Split('|');
            // The world's action sequence seeds Varied, so the same cue can pick a different
            // variant on later actions.
            int action = after.world?.actionSequence ?? 0;

            // A person action argument has the form "x|actionId". It plays the scald cue only when
            // the catalog defines that action with a "scald" operation for the role the player had
            // before the command.
            if (kind == "person-action" && parts.Length == 2 && catalog.social?.actions is not null &&
                System.Linq.Enumerable.Any(catalog.social.actions, a => a.id == parts[1] &&
                    a.actorRole == before.role && a.operationType == "scald"))
            {
                keys.Add(InstitutionSoundRules.Varied("radio_chirp", action));
                felt.Add(InstitutionHaptics.ThrownOil);
            }

            if (WorldResultCommands.Contains(kind))
            {
                // Counts as caught only on the step where segregation turns go from zero to
                // positive, not on every turn spent in segregation.
                bool caughtNow = (before.loop?.segregationTurns ?? 0) <= 0 && (after.loop?.segregationTurns ?? 0) > 0;
                // Any rise in total fights won plus lost, or in jumps, counts as a violent act for
                // choosing the cue.
                bool typedSomething = Fights(after.person) > Fights(before.person) || (after.person?.jumps ?? 0) > (before.person?.jumps ?? 0);
                // A rise in any of searches, fixture inspections, shakedowns or robberies marks
                // the action as having found something.
                bool foundSomething = (after.property?.searches ?? 0) > (before.property?.searches ?? 0) ||
                    (after.property?.fixtureInspections ?? 0) > (before.property?.fixtureInspections ?? 0) ||
                    (after.person?.shakedowns ?? 0) > (before.person?.shakedowns ?? 0) ||
                    (after.person?.robberies ?? 0) > (before.person?.robberies ?? 0);
                string cue = InstitutionSoundRules.WorldAction(catalog, before.locationId, after.locationId,
                    (after.loop?.recoveryTurns ?? 0) > 0, after.role == "Officer", caughtNow, typedSomething, foundSomething);
                // When the world rules give no cue, property commands fall back to a cue picked
                // from their argument; a null from both is dropped later by the empty-key filter.
                keys.Add(InstitutionSoundRules.Varied(cue ?? PropertyOverride(before, kind, parts), action));
                felt.Add(InstitutionHaptics.WorldAction);
            }
            else if (kind == "meal")
            {
                // An argument starting with "locker:" means eating from the locker. Otherwise the
                // meal cue depends on whether the room's current operations require meals to be
                // delivered.
                bool locker = argument.StartsWith("locker:", StringComparison.Ordinal);
                keys.Add(locker ? InstitutionSoundRules.Eating(true, false)
                    : InstitutionSoundRules.Eating(false, before.loop is not null && EmergencyRules.RequiresMealDelivery(catalog, before.loop.operations, before.locationId)));
                felt.Add(locker ? InstitutionHaptics.LockerMeal : InstitutionHaptics.Meal);
            }
            else if (kind == "buy-food" || kind == "buy-property")
            {
                keys.Add("locker_open");
                felt.Add(InstitutionHaptics.Commissary);
            }
            else if (kind == "sick-call")
            {
                keys.Add("pill_cup");
                felt.Add(InstitutionHaptics.SickCall);
            }
            else if (kind == FamilyCommand)
            {
                // Only "call" and "write" produce a cue and a pattern; any other family verb adds
                // a null key, which the filter at the end removes.
                keys.Add(parts[0] == "call" ? "phone_handset" : parts[0] == "write" ? "mail_drop" : null);
                if (parts[0] == "call") felt.Add(InstitutionHaptics.CallingHome);
                else if (parts[0] == "write") felt.Add(InstitutionHaptics.PostingALetter);
            }
            else if (kind == HustleCommand && parts[0] == "start" && parts.Length == 2)
            {
                // The brewing cue says FOUND when the detection count rose during this command and
                // STARTED otherwise. A pattern is added only if a cue came back.
                var cue = InstitutionSoundRules.Brewing(catalog, parts[1],
                    (after.sideHustles?.hustles.detections ?? 0) > (before.sideHustles?.hustles.detections ?? 0) ? "FOUND" : "STARTED");
                keys.Add(cue);
                if (!string.IsNullOrEmpty(cue)) felt.Add(InstitutionHaptics.HustleStart);
            }
            else if (kind == "lifetime-action" || kind == CloseEstateCommand)
            {
                keys.Add("door_cycle");
                felt.Add(InstitutionHaptics.Door);
            }

            // Empty keys are removed from this command's own cues only; entries from `heard` were
            // already filtered by Hear.
            var all = keys.Where(k => !string.IsNullOrEmpty(k)).Concat(heard).ToList();
            var motions = felt.Concat(this.felt).ToList();
            // A new day adds the cell-door opening. A shift adds the opening cue for the moment
            // the session was at before the step, and only when the moment index actually advanced
            // and was within the catalog's moment list.
            if (kind == "next-day")
            {
                all.Add("cell_door_open");
                motions.Add(InstitutionHaptics.DayOpening);
            }
            else if (kind == "shift" && after.momentIndex > before.momentIndex && before.momentIndex < (catalog.shifts?.moments?.Length ?? 0))
            {
                all.Add(InstitutionSoundRules.Varied(InstitutionSoundRules.MomentOpening(catalog.shifts.moments[before.momentIndex].id), action));
                motions.Add(InstitutionHaptics.MomentOpening);
            }

            // Both queues are cleared on every call, so cues queued for one command never repeat
            // on the next.
            heard.Clear();
            this.felt.Clear();
            haptics = motions.ToArray();
            return all.ToArray();
        }

        /// <summary>
        /// Fights won and lost are summed so that either outcome counts as a new fight; a missing
        /// person counts as zero.
        /// </summary>
        static int Fights(CareerPersonState p) =>
            p is null ? 0 : p.fightsWon + p.fightsLost;

        /// <summary>
        /// Applies only to property commands of the form "verb|target". Inspect always rummages,
        /// tamper depends on the fixture's kind in the room before the command, and craft depends
        /// on the item's stock sound and the room type. Anything unknown returns null.
        /// </summary>
        string PropertyOverride(CareerState before, string kind, string[] parts)
        {
            if (kind != PropertyCommand || parts.Length != 2) return null;
            if (parts[0] == "inspect") return "search_rummage";
            if (parts[0] == "tamper")
            {
                PropertyFixture f = catalog.property?.Fixture(before.locationId, parts[1]);
                return f is null ? null : InstitutionSoundRules.FixtureTamper(f.kind);
            }
            if (parts[0] == CraftCommand)
            {
                string stock = catalog.sound?.Stock(parts[1]);
                return stock is null ? null : InstitutionSoundRules.Sharpening(stock, catalog.Room(before.locationId).type);
            }
            return null;
        }

        /// <summary>
        /// Like the social ledger, the staff-conduct ledger is stamped with the catalog digest and
        /// the starting revision.
        /// </summary>
        static CareerStaffConductState CreateStaffConduct(GameplayCatalog c, CareerState s) => new CareerStaffConductState { staffConductDigest = c.staffConduct.contentDigest, startedAtRevision = s.revision };
        static void ValidateStaffConduct(GameplayCatalog c, CareerState s)
        {
            bool Text(string v, int max) => v is not null && v.Length <= max;
            CareerStaffConductState v = s.staffConduct;
            if (!c.HasStaffConductRules || v is null || v.staffConductDigest != c.staffConduct.contentDigest) throw new UnsupportedSaveVersionException();
            StaffConductState u = v.conduct;
            // One condition rejects any ledger out of bounds. Relations need unique ordinal
            // officer ids and bounded counters. Received propositions must equal refused plus
            // reported plus complied. The log holds at most 30 lines, each starting "Day ".
            if (v.startedAtRevision < 0 || v.startedAtRevision > s.revision || !Text(v.lastNotice, MaxCrewNotice) || u is null ||
                u.relations is null || u.log is null || u.relations.Length > MaxStaffRelations || u.relations.Any(r => r is null ||
                !Text(r.officerId, MaxStaffLabel) || !Text(r.officerName, MaxStaffLabel) || r.compromise < 0 || r.compromise > MaxOwnedItems ||
                r.favoursTaken < 0 || r.favoursTaken > MaxCrewCounter || r.deliveries < 0 || r.deliveries > MaxCrewCounter) ||
                u.relations.Select(r => r.officerId).Distinct(StringComparer.Ordinal).Count() != u.relations.Length ||
                new[] { u.propositionsRefused, u.propositionsReported, u.propositionsComplied }.Any(count => count < 0 || count > MaxCrewCounter) ||
                u.propositionsReceived != u.propositionsRefused + u.propositionsReported + u.propositionsComplied ||
                u.reportOpenedDay < 0 || u.reportOpenedDay > s.day || u.reportOpenedDay > 0 != u.propositionsReported > 0 ||
                u.reportOpen && (u.reportOpenedDay < 1 || s.day - u.reportOpenedDay >= c.staffConduct.reportDays) ||
                u.log.Length > 30 || u.log.Any(line => !Text(line, MaxStaffLogLine) || !line.StartsWith("Day ", StringComparison.Ordinal)) ||
                (v.hasOpenProposition ? !Text(v.propositionOfficerId, MaxStaffLabel) || !Text(v.propositionOfficerName, MaxStaffLabel) || u.reportOpen
                    : v.propositionOfficerId != "" || v.propositionOfficerName != "") ||
                s.role != "Inmate" && (v.hasOpenProposition || u.relations.Length != 0 || u.propositionsReceived > 0 || u.reportOpen || u.reportOpenedDay > 0 || u.log.Length != 0))
                throw new ArgumentException("Invalid staff conduct");
        }

        /// <summary>
        /// An uninitialised population (seasonal month zero) has no staff, so callers get an empty
        /// roster instead of building one.
        /// </summary>
        static OfflinePopulationResident[] StaffRoster(GameplayCatalog c, CareerState s) =>
            s.population is not null && s.population.seasonalMonth != 0 ? OrganizationRoster(c, s) : Array.Empty<OfflinePopulationResident>();

        /// <summary>
        /// Only the first officer in roster order is used, even if several share the room.
        /// </summary>
        static OfflinePopulationResident OfficerHere(CareerState s, OfflinePopulationResident[] roster) =>
            roster.FirstOrDefault(r => r.locationId == s.locationId && r.role == "Officer");

        /// <summary>
        /// The label is what the player currently knows of the officer, from the knowledge and
        /// relationship records. It is cut to MaxStaffLabel so it always passes the length check in
        /// ValidateStaffConduct.
        /// </summary>
        string StaffLabel(CareerState s, OfflinePopulationResident r)
        {
            string label = KnowledgeRules.View(catalog.knowledge, catalog.personas, r,
                s.population.knowledge.FirstOrDefault(k => k.residentId == r.id), s.locationId,
                s.social.relationships.FirstOrDefault(x => x.residentId == r.id)).label;
            return label.Length <= MaxStaffLabel ? label : label.Substring(0, MaxStaffLabel);
        }

        /// <summary>
        /// The officer in the room and the odds of each approach on them, and every officer far
        /// enough in to carry something, with what each would carry at the catalog's tiers.
        /// </summary>
        CareerStaffConductView StaffConductView()
        {
            CareerStaffConductState v = state.staffConduct;
            if (v is null || !catalog.HasStaffConductRules || state.person is null || state.population is null || state.social is null || state.world is null) return null;
            StaffConductCatalog c = catalog.staffConduct; StaffConductState u = v.conduct;
            OfflinePopulationResident officer = OfficerHere(state, StaffRoster(catalog, state));
            StaffRelation relation = officer is null ? null : u.Relation(officer.id);
            int persuasion = DevelopmentRules.Value(state.person.development.skills, "PERSUASION");
            // Approaches are offered only to an inmate with an officer in the room, and only while
            // no proposition is waiting and no report is open.
            bool canApproach = state.role == "Inmate" && officer is not null && !v.hasOpenProposition && !u.reportOpen;
            return new CareerStaffConductView
            {
                visible = state.role == "Inmate", propositionWaiting = v.hasOpenProposition, reportOpen = u.reportOpen,
                officerPresent = officer is not null, officerBurned = relation?.burned ?? false,
                summary = StaffConductRules.Summary(c, u), lastNotice = v.lastNotice, propositionOfficerLabel = v.propositionOfficerName,
                officerId = officer?.id ?? "", officerLabel = officer is null ? "" : StaffLabel(state, officer),
                credits = state.credits, persuasion = persuasion, heat = state.meters.heat, reportDays = c.reportDays,
                reportDaysLeft = u.reportOpen ? Math.Max(0, c.reportDays - (state.day - u.reportOpenedDay)) : 0,
                officerCompromise = relation?.compromise ?? 0, officerFavours = relation?.favoursTaken ?? 0,
                propositionsReceived = u.propositionsReceived, propositionsRefused = u.propositionsRefused,
                propositionsReported = u.propositionsReported, propositionsComplied = u.propositionsComplied,
                approaches = !canApproach ? Array.Empty<StaffApproachView>() : StaffApproaches.Select(a => new StaffApproachView
                    { id = a.id, label = a.label, odds = StaffConductRules.ApproachOdds(relation, a.id, persuasion, state.meters.heat) }).ToArray(),
                usable = u.relations.Where(r => !r.burned && r.compromise >= c.compromiseToAsk).Select(r => new StaffRelationView
                {
                    officerId = r.officerId, label = r.officerName, compromise = r.compromise, deliveries = r.deliveries,
                    standing = r.compromise >= c.compromiseToSmuggle ? "Will carry anything" : "Will carry ordinary items",
                    items = c.deliverables.Select(d =>
                    {
                        // Items priced at or above the dear threshold need the smuggling level of
                        // compromise; cheaper ones need only the level to ask. A relation that
                        // reaches the ask level can therefore see items it cannot yet reach.
                        int needed = d.price >= StaffConductRules.DearPrice ? c.compromiseToSmuggle : c.compromiseToAsk;
                        return new StaffDeliveryView { itemId = d.id, name = catalog.worldRules.Item(d.id)?.name ?? d.id, price = d.price,
                            needed = needed, reachable = r.compromise >= needed, held = state.world.inventoryItemIds.Contains(d.id) };
                    }).ToArray()
                }).ToArray(),
                recentLog = u.log.Reverse().ToArray()
            };
        }

        /// <summary>
        /// Runs once per day turn and returns a notice for the player, or an empty string when
        /// nothing happened.
        /// </summary>
        string StaffConductDayTurn(CareerState s)
        {
            if (s.role != "Inmate") return "";
            CareerStaffConductState v = s.staffConduct; StaffConductCatalog c = catalog.staffConduct; string notes = "";
            (StaffConductState conduct, string closed) = StaffConductRules.AdvanceReport(c, v.conduct, s.day);
            v.conduct = conduct; if (closed is not null) { v.lastNotice = CrewNotice(closed); notes = "The PREA review closed."; }
            // Only one proposition is pending at a time, and a new one needs an officer in the
            // player's room.
            if (v.hasOpenProposition) return notes;
            OfflinePopulationResident[] roster = StaffRoster(catalog, s); OfflinePopulationResident officer = OfficerHere(s, roster);
            if (officer is null) return notes;
            // The seed mixes the time tick with the officer id's length and reduces it modulo
            // MaxOwnedItems. A tick of 10 and a four-character id give 558 before the modulo. The
            // checked context throws on overflow instead of wrapping.
            int seed = checked(NpcLifecycleRules.TickFor(s.day, s.momentIndex) * 53 + officer.id.Length * 7) % MaxOwnedItems;
            // Counts inmate residents in the same room; this count and the observation flag feed
            // whether a proposition arises.
            int witnesses = roster.Count(r => r.locationId == s.locationId && r.role == "Inmate");
            bool watched = EnforcementRules.Coverage(catalog, s.locationId, s.world.actionSequence, roster, s.day, s.momentIndex).activelyObserved;
            if (!StaffConductRules.PropositionArises(v.conduct, true, witnesses, watched, seed)) return notes;
            string label = StaffLabel(s, officer);
            // Stores the shortened label with the id, so the later answer and the view show the
            // name as the player knew it then.
            v.hasOpenProposition = true; v.propositionOfficerId = officer.id; v.propositionOfficerName = label;
            v.lastNotice = label + " waited until there was nobody else in the room.";
            // When the report closed on the same turn, both notices are joined with a space.
            return notes == "" ? v.lastNotice : notes + " " + v.lastNotice;
        }

        /// <summary>
        /// Writes a rules outcome back into the session state. The outcome's ledger replaces the
        /// stored one, and the notice is passed through CrewNotice.
        /// </summary>
        void MergeStaffOutcome(CareerState s, StaffOutcome outcome, string commandId)
        {
            // Clamps meters to 0..99: heat 95 plus 10 becomes 99, and 3 minus 5 becomes 0.
            int Meter(int value) => Math.Max(0, Math.Min(99, value));
            s.staffConduct.conduct = outcome.state;
            s.staffConduct.lastNotice = CrewNotice(outcome.notice);
            if (outcome.creditsDelta != 0)
                s.credits = Math.Max(0, checked(s.credits + outcome.creditsDelta));
            // All four meters are re-clamped whenever any one of them changes, so a meter already
            // out of range is pulled back into 0..99 here too.
            if (outcome.heatDelta != 0 || outcome.respectDelta != 0 || outcome.resolveDelta != 0 || outcome.integrityDelta != 0)
            {
                s.meters.heat = Meter(s.meters.heat + outcome.heatDelta);
                s.meters.respect = Meter(s.meters.respect + outcome.respectDelta);
                s.meters.resolve = Meter(s.meters.resolve + outcome.resolveDelta);
                s.meters.integrity = Meter(s.meters.integrity + outcome.integrityDelta);
            }
            // A positive shot code writes a discipline occurrence tagged with the room's short
            // name and this command's id. The record is replaced only when the write was applied.
            if (outcome.shotCode > 0)
            {
                DisciplineOutcome staffDiscipline = DisciplineRules.WriteOccurrence(catalog.discipline, s.person.discipline,
                    outcome.shotCode, s.day, s.momentIndex, catalog.Room(s.locationId).shortName, true, s.worldId, commandId);
                if (staffDiscipline.applied) s.person.discipline = staffDiscipline.record;
            }
            // An empty delivered id means nothing was delivered; otherwise the item is appended to
            // inventory.
            if (outcome.deliveredItemId != "") s.world.inventoryItemIds = s.world.inventoryItemIds.Append(outcome.deliveredItemId).ToArray();
        }

        /// <summary>
        /// Accepts "approach|id", "deliver|a|b" or "answer|id". Malformed input is Invalid, while
        /// valid input that cannot apply now is Forbidden. Answering is checked first because it is
        /// the one action allowed while a proposition is open.
        /// </summary>
        CommandResult ApplyStaffConduct(CareerState s, string id, string argument)
        {
            if (!catalog.HasStaffConductRules || s.staffConduct is null || s.person is null || s.population is null || s.social is null || s.world is null)
                return Result(CommandStatus.Invalid, "Staff conduct is not available for this career.");
            StaffConductCatalog c = catalog.staffConduct; CareerStaffConductState v = s.staffConduct;
            string[] p = (argument ?? "").Split('|');
            // Approach and answer ids must be listed in the catalog; both delivery fields must be
            // non-empty and no longer than MaxStaffLabel.
            bool approach = p.Length == 2 && p[0] == "approach" && c.approaches.Contains(p[1]),
                delivery = p.Length == 3 && p[0] == "deliver" && p[1].Length > 0 && p[1].Length <= MaxStaffLabel && p[2].Length > 0 && p[2].Length <= MaxStaffLabel,
                answer = p.Length == 2 && p[0] == "answer" && c.answers.Contains(p[1]);
            if (!approach && !delivery && !answer) return Result(CommandStatus.Invalid, "Choose an approach, a delivery or an answer.");
            if (s.role != "Inmate") return Result(CommandStatus.Forbidden, "Only an inmate career deals with staff this way.");
            StaffOutcome outcome;
            if (answer)
            {
                if (!v.hasOpenProposition) return Result(CommandStatus.Forbidden, "Nobody is waiting on an answer.");
                StaffOutcome a = StaffConductRules.AnswerProposition(c, v.conduct, v.propositionOfficerId, v.propositionOfficerName,
                    p[1], s.day);
                // The pending proposition is cleared once it has been answered, whatever the
                // answer was.
                MergeStaffOutcome(s, a, id); v.hasOpenProposition = false; v.propositionOfficerId = ""; v.propositionOfficerName = "";
                if (a.protectiveMove)
                {
                    // The current room is saved as the return location before the player is moved
                    // to protective housing. Distinct keeps the room from being listed twice on a
                    // repeat move.
                    s.loop.segregationReturnLocationId = s.locationId;
                    s.locationId = ProtectiveRoom;
                    s.discoveredRooms = s.discoveredRooms.Concat(new[] { ProtectiveRoom }).Distinct().ToArray();
                }
                return Result(CommandStatus.Applied, CrewNotice(a.headline + ". " + a.notice));
            }
            if (v.hasOpenProposition) return Result(CommandStatus.Forbidden, "An officer is waiting on your answer.");
            if (approach)
            {
                // Protective housing has no crew. Being taken there is PREA moving you, and an
                // inmate cannot opt out of it by conducting themselves - so no approach arises
                // inside it.
                if (v.conduct.reportOpen) return Result(CommandStatus.Forbidden, "You are in protective housing while the PREA review is open.");
                OfflinePopulationResident[] roster = StaffRoster(catalog, s); OfflinePopulationResident officer = OfficerHere(s, roster);
                if (officer is null) return Result(CommandStatus.Forbidden, "No officer is in this room. Nothing gets asked or offered with people watching.");
                // Uses different multipliers from the daily proposition seed, so the two rolls
                // differ even on the same tick for the same officer.
                int seed = checked(NpcLifecycleRules.TickFor(s.day, s.momentIndex) * 29 + officer.id.Length * 13) % MaxOwnedItems;
                outcome = StaffConductRules.Approach(c, v.conduct, officer.id, StaffLabel(s, officer), p[1],
                    DevelopmentRules.Value(s.person.development.skills, "PERSUASION"), s.meters.heat, s.credits, seed, s.day);
            }
            else
            {
                outcome = StaffConductRules.RequestDelivery(c, v.conduct, p[1], p[2], s.credits, s.day);
                // A delivery of an item already in inventory is refused before anything is merged,
                // so credits and the ledger stay as they were.
                if (outcome.applied && s.world.inventoryItemIds.Contains(p[2])) return Result(CommandStatus.Forbidden, "You already have one.");
            }
            // A refused outcome reports its own notice and changes nothing in the session.
            if (!outcome.applied) return Result(CommandStatus.Forbidden, outcome.notice);
            MergeStaffOutcome(s, outcome, id);
            return Result(CommandStatus.Applied, CrewNotice(outcome.headline + ". " + outcome.notice));
        }
    }
}
