/*
 * Loads a saved career into a session, then builds the weather, world, serving-line, yard and
 * cutscene results that the session's commands and views return. The constructor checks the save,
 * works on a copy of it, and moves that copy up a ladder of schema versions. Each rung creates one
 * ledger and is checked again before the next rung is tried. The weather, world and yard helpers
 * read and change that copied state and the session's weather. The static cutscene methods compare
 * a before and an after state to choose which scenes to play.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    public sealed partial class CareerSession
    {
        readonly List<string> heard = new List<string>();
        readonly List<long[]> felt = new List<long[]>();

        /// <summary>
        /// The save is checked before it is cloned, so a bad save throws before the session takes
        /// anything from it. The upgrades below run on the copy. Each rung needs the exact previous
        /// version and its own catalog rules, so the ladder stops at the first missing rule set.
        /// For example, a version-2 save with routine and world rules but no population rules ends
        /// at version 4, and no later rung can match.
        /// </summary>
        public CareerSession(GameplayCatalog catalog, CareerState state) {
            this.catalog = catalog;
            MigrateRoomIds(state);
            CompatibleRoomCatalogs.Migrate(catalog, state);
            Validate(catalog, state);
            var s = this.state = Clone(state);
            if (s.schemaVersion == 1 && catalog.HasCareerRules) {
                // Upgrading from version 1 is only possible for a career that has taken no actions
                // and is at moment 0. Any other version-1 save is rejected.
                if (s.actionsTaken != 0 || s.momentIndex != 0) throw new UnsupportedSaveVersionException();
                s.schemaVersion = 2;
                s.loop = CreateLoop(catalog, s.role, s.day);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 2 && catalog.HasRoutineRules) {
                s.schemaVersion = 3;
                s.routine = CreateRoutine(catalog, s.day);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 3 && catalog.HasWorldRules) {
                s.schemaVersion = 4;
                s.world = CreateWorld(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 4 && catalog.HasPopulationRules) {
                s.schemaVersion = 5;
                s.population = CreatePopulation(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 5 && catalog.HasSocialRules) {
                s.schemaVersion = 6;
                s.social = CreateSocial(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 6 && catalog.HasInstitutionRules) {
                s.schemaVersion = 7;
                s.institution = CreateInstitution(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 7 && catalog.HasRoomRules) {
                s.schemaVersion = 8;
                s.room = CreateRoom(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 8 && catalog.HasHealthRules) {
                s.schemaVersion = 9;
                s.chart = CreateChart(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 9 && catalog.HasPersonRules) {
                s.schemaVersion = 10;
                s.person = CreatePerson(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 10 && catalog.HasCellRules) {
                s.schemaVersion = 11;
                s.cell = CreateCell(catalog, s);
                // Once cell rules exist, the home cell is chosen again by HomeRoom, replacing the
                // cell that CreateWorld gave on the earlier rung.
                s.world.homeCellId = HomeRoom(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 11 && catalog.HasLongHorizonRules) {
                s.schemaVersion = 12;
                s.longHorizon = CreateLongHorizon(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 12 && catalog.HasCrewDisciplineRules) {
                s.schemaVersion = 13;
                s.crew = CreateCrew(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 13 && catalog.HasCrewLeadershipRules) {
                s.schemaVersion = 14;
                s.crewCommand = CreateCrewCommand(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 14 && catalog.HasStaffConductRules) {
                s.schemaVersion = 15;
                s.staffConduct = CreateStaffConduct(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 15 && catalog.HasPropertyRules) {
                s.schemaVersion = 16;
                s.property = CreateProperty(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 16 && catalog.HasLifeRules) {
                s.schemaVersion = 17;
                s.estate = CreateEstate(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 17 && catalog.HasFavourRules) {
                s.schemaVersion = 18;
                s.favour = CreateFavour(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 18 && catalog.HasYardRules) {
                s.schemaVersion = 19;
                s.yard = CreateYard(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 19 && catalog.HasFamilyRules) {
                s.schemaVersion = 20;
                s.family = CreateFamily(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 20 && catalog.HasAppointmentRules) {
                s.schemaVersion = 21;
                s.appointments = CreateAppointments(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 21 && catalog.HasIntoxicantRules) {
                s.schemaVersion = 22;
                s.intoxicants = CreateIntoxicants(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 22 && catalog.HasKinshipRules) {
                s.schemaVersion = 23;
                s.kinship = CreateKinship(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 23 && catalog.HasPregnancyRules) {
                s.schemaVersion = 24;
                s.pregnancy = CreatePregnancy(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 24 && catalog.HasHobbyCraftRules) {
                s.schemaVersion = 25;
                s.hobbyCraft = CreateHobbyCraft(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 25 && catalog.HasSideHustleRules) {
                s.schemaVersion = 26;
                s.sideHustles = CreateSideHustles(catalog, s);
                Validate(catalog, s);
            }
            if (s.schemaVersion == 26 && catalog.HasCosmeticRules) {
                s.schemaVersion = 27;
                // This is the only rung whose create call takes neither the catalog nor the state.
                s.makeup = CreateMakeup();
                Validate(catalog, s);
            }
        }

        public string CareerId => state.careerId;
        internal CareerState CurrentForCutscenes => state;

        public CareerWeather Weather { get => weather; set => weather = value; }
        // Prefer the stamp the command carries; otherwise fall back to the session's weather.
        CareerWeather WeatherFor(CareerCommandTime time) => time?.weather ?? weather;

        /// <summary>
        /// This is false whenever the catalog has no yard rules. Missing weather passes a null
        /// temperature and an empty classification to the closure rule.
        /// </summary>
        bool WeatherClosesYard(CareerWeather w) => catalog.HasYardRules
            && YardRules.ClosedByWeather(catalog.yard, w?.temperatureF, w?.classification ?? "") != null;

        /// <summary>
        /// Without live weather, conditions come from the seasonal environment for the month that
        /// is passed in.
        /// </summary>
        static GameplayEnvironment EnvironmentFor(CareerWeather w, int denverMonth) =>
            w?.environment ?? GameplayEnvironment.Seasonal(denverMonth);

        /// <summary>
        /// Missing weather is replaced by a seasonal placeholder, so this view never returns null.
        /// A known temperature of 41 gives the headline "41°F • Denver". The effect and source
        /// lines fall back to fixed text when their fields are blank. The alerts array is cloned,
        /// so callers cannot change the session's copy.
        /// </summary>
        CareerWeatherView WeatherView() {
            var w = weather ?? CareerWeather.Seasonal("");
            string headline = w.temperatureF.HasValue ? w.temperatureF.Value + "°F • Denver" : "Season and conditions";
            return new CareerWeatherView { live = w.Live, status = w.status, classification = w.classification, headline = headline, summary = w.summary,
                effect = string.IsNullOrWhiteSpace(w.environment?.weatherEffect) ? "No live weather penalty is active." : w.environment.weatherEffect,
                source = (string.IsNullOrWhiteSpace(w.sourceName) ? "National Weather Service" : w.sourceName) + " • " + (string.IsNullOrWhiteSpace(w.freshness) ? w.status : w.freshness),
                temperatureF = w.temperatureF, windMph = w.windMph, alerts = (string[])w.alerts.Clone() };
        }

        /// <summary>
        /// The world rules' content digest is stored so a later load can tell whether the catalog
        /// has changed under the save. The home cell is assigned from the world id and the
        /// character's name, and the sequence start is tied to the current revision.
        /// </summary>
        static CareerWorldState CreateWorld(GameplayCatalog catalog, CareerState state) {
            return new CareerWorldState { catalogDigest = catalog.worldRules.contentDigest,
                homeCellId = WorldRules.AssignCell(catalog, state.worldId, state.name), sequenceStartedAtRevision = state.revision };
        }
        /// <summary>
        /// A missing ledger or a digest mismatch counts as an unsupported version. A structural
        /// problem throws ArgumentException instead. The home cell must be a housing room, and the
        /// counters must be non-negative and not ahead of the save's revision. Inventory ids must
        /// be unique and each must resolve in the catalog. The length check rejects an oversized
        /// list before the per-item lookups run.
        /// </summary>
        static void ValidateWorld(GameplayCatalog catalog, CareerState state) {
            var world = state.world;
            if (!catalog.HasWorldRules || world == null || world.catalogDigest != catalog.worldRules.contentDigest)
                throw new UnsupportedSaveVersionException();
            if (catalog.Room(world.homeCellId)?.type != "housing" || world.actionSequence < 0
                || world.sequenceStartedAtRevision < 0 || world.sequenceStartedAtRevision > state.revision
                || world.inventoryItemIds == null || world.inventoryItemIds.Length > catalog.worldRules.items.Length
                || world.inventoryItemIds.Distinct().Count() != world.inventoryItemIds.Length
                || world.inventoryItemIds.Any(id => catalog.worldRules.Item(id) == null))
                throw new ArgumentException("Invalid world ledger");
        }
        static void AdvanceWorldAction(CareerState s) {
            // Does nothing for careers with no world ledger. Because of checked arithmetic,
            // overflow throws instead of wrapping.
            if (s.world != null) s.world.actionSequence = checked(s.world.actionSequence + 1);
        }
        int PropertySpace(CareerState s) {
            if (s.world == null) return 0;
            // The sum works because validation guarantees every inventory id resolves to a catalog
            // item.
            return s.world.inventoryItemIds.Sum(id => catalog.worldRules.Item(id).space);
        }
        CareerWorldView WorldView() {
            if (state.world == null) return null;
            return new CareerWorldView { homeCellId = state.world.homeCellId, inventoryItemIds = (string[])state.world.inventoryItemIds.Clone(),
                atServingLine = state.locationId == "services-main-chow-hall" && PendingMeal(state) != null && state.loop.recoveryTurns == 0 && state.loop.segregationTurns == 0 };
        }
        CommandResult ApplyServingLine(CareerState s, string argument) {
            // The location and pending-meal check comes first, so the argument is only judged once
            // the player could act at all.
            if (s.world == null || s.locationId != "services-main-chow-hall" || PendingMeal(s) == null || s.loop.recoveryTurns > 0 || s.loop.segregationTurns > 0)
                return Result(CommandStatus.Forbidden, "Serving-line actions require being at Main Chow Hall before the scheduled meal is completed.");
            if (argument != "pushups" && argument != "hide-fruit")
                return Result(CommandStatus.Invalid, "Choose a serving-line action.");
            if (argument == "pushups" && s.stamina < catalog.worldRules.chowPushupStamina)
                return Result(CommandStatus.Forbidden, "You do not have the " + catalog.worldRules.chowPushupStamina + " stamina left to drop and do a set.");
            // Only one hidden fruit portion can be carried at a time.
            if (argument == "hide-fruit" && s.world.inventoryItemIds.Contains("stolen-fruit-portion"))
                return Result(CommandStatus.Forbidden, "You already have fruit off a tray hidden on you.");
            // Only xp is read back from the outcome's progress. Credits and the decision count are
            // passed in but not written back here.
            var progress = new ShiftProgress { xp = s.xp, commissaryCredits = s.credits, decisions = s.actionsTaken };
            // Vitals are normalized for the role before the outcome rules see them.
            var vitals = ShiftRules.NormalizeVitals(s.role, s.health, s.stamina, s.discipline);
            ServingLineOutcome outcome = argument == "pushups"
                ? WorldRules.Pushups(catalog.worldRules, s.world.inventoryItemIds, s.world.actionSequence, s.meters, progress, vitals)
                : WorldRules.HideFruit(s.world.inventoryItemIds, s.world.actionSequence, s.meters, progress, vitals, s.worldId);
            // The outcome replaces the inventory array and meters object instead of editing them
            // in place.
            s.world.inventoryItemIds = outcome.inventoryItemIds;
            s.meters = outcome.stats;
            s.xp = outcome.progress.xp;
            s.health = outcome.vitals.health;
            s.stamina = outcome.vitals.stamina;
            s.discipline = outcome.vitals.discipline;
            return Result(CommandStatus.Applied, outcome.notice);
        }

        static CareerYardState CreateYard(GameplayCatalog c, CareerState s) {
            // The yard digest ties the ledger to the yard content it was created under.
            return new CareerYardState { yardDigest = c.yard.contentDigest, startedAtRevision = s.revision };
        }
        static void ValidateYard(GameplayCatalog c, CareerState s) {
            var yard = s.yard;
            if (!c.HasYardRules || yard == null || yard.yardDigest != c.yard.contentDigest)
                throw new UnsupportedSaveVersionException();
            // A lastLiftMoment of -1 means the character has never lifted. Any other value must be
            // at least 5, which is day 1 in the stamp scale, and no later than now. For example,
            // at day 3 moment 2 the stamp is 17, so 18 is rejected.
            if (yard.startedAtRevision < 0 || yard.startedAtRevision > s.revision || yard.lastLiftMoment < -1
                || yard.lastLiftMoment >= 0 && (yard.lastLiftMoment < 5 || yard.lastLiftMoment > YardMomentStamp(s)))
                throw new ArgumentException("Invalid yard ledger");
        }
        /// <summary>
        /// The stamp counts five moments per day, so day 2 moment 3 gives 13. Checked arithmetic
        /// makes overflow throw.
        /// </summary>
        static int YardMomentStamp(CareerState s) => checked(s.day * 5 + s.momentIndex);
        YardPeriod YardNow(CareerState s) {
            // The local headcount is zero unless a population ledger with a non-zero seasonal
            // month exists. Otherwise it counts the overlaid roster members standing in the
            // player's location.
            int here = s.population == null || s.population.seasonalMonth == 0 ? 0
                : ApplyPopulationOverlay(catalog, s, PopulationRoster(catalog, s)).Count(p => p.locationId == s.locationId);
            return YardRules.Period(catalog.yard, s.momentIndex, weather?.temperatureF, weather?.classification ?? "",
                YardRules.ClosedByInstitution(s.loop.operations, s.locationId), here);
        }
        /// <summary>
        /// Adds trouble only in the main yard or weight cage at moment 2, and only when no recall,
        /// shelter, evacuation or recreation closure is active. Both terms use integer division.
        /// For example, a crowd of 60 and heat 30 give 60/25 + 30/12 = 2 + 2 = 4.
        /// </summary>
        internal static int RoomCrowdTrouble(CareerState s, int crowd) {
            bool yard = s.locationId == "recreation-main-yard" || s.locationId == "recreation-weight-cage";
            var ops = s.loop.operations;
            bool closed = ops.Active && (new[] { "SECURE_RECALL", "SHELTER_IN_PLACE", "EVACUATION" }.Contains(ops.movementMode)
                || ops.closedRoomTypes.Contains("recreation") || ops.closedRoomIds.Contains(s.locationId));
            if (!yard || s.momentIndex != 2 || closed) return 0;
            return crowd / 25 + s.meters.heat / 12;
        }
        CommandResult ApplyYard(CareerState s, string argument) {
            // The person ledger is needed for the conditioning skill, and the loop is needed by
            // YardNow.
            if (!catalog.HasYardRules || s.yard == null || s.person == null || s.loop == null)
                return Result(CommandStatus.Invalid, "The yard is not available for this career.");
            if (argument != "lift")
                return Result(CommandStatus.Invalid, "Get on the weights from the yard.");
            if (s.role != "Inmate")
                return Result(CommandStatus.Forbidden, "Only an inmate can use the weight pile.");
            var yard = catalog.yard;
            int now = YardMomentStamp(s);
            int conditioning = DevelopmentRules.Value(s.person.development.skills, "CONDITIONING");
            WorkoutOutcome lift = YardRules.LiftWeights(yard, YardNow(s), s.locationId, s.stamina, conditioning, yard.conditioningCap,
                s.yard.lastLiftMoment < 0 ? 99 : now - s.yard.lastLiftMoment);
            if (!lift.applied)
                return Result(CommandStatus.Forbidden, CrewNotice(lift.headline + ". " + lift.notice));
            s.person.development = DevelopmentRules.AddSkill(catalog.development, s.person.development, "CONDITIONING", lift.conditioningGain);
            // The stamp is recorded only after a lift is applied, so refused attempts do not reset
            // the rest gap.
            s.yard.lastLiftMoment = now;
            // Costs are subtracted before normalizing, so the role's bounds clamp the result.
            var vitals = ShiftRules.NormalizeVitals(s.role, s.health - lift.healthCost, s.stamina - lift.staminaCost, s.discipline);
            s.health = vitals.health;
            s.stamina = vitals.stamina;
            s.discipline = vitals.discipline;
            // Respect is clamped to the 0 to 99 range.
            s.meters.respect = Math.Max(0, Math.Min(99, s.meters.respect + lift.respectDelta));
            return Result(CommandStatus.Applied, CrewNotice(lift.headline + ". " + lift.notice));
        }
        CareerYardView YardView() {
            // Null means the yard does not exist for this career. An empty view means it exists
            // but is not shown here, because the player is not an inmate or not standing in a yard
            // room.
            if (state.yard == null || !catalog.HasYardRules || state.loop == null) return null;
            if (state.role != "Inmate" || !YardRules.IsYard(catalog.yard, state.locationId)) return new CareerYardView();
            var period = YardNow(state);
            return new CareerYardView { visible = true, open = period.open, crowd = period.crowd, officers = period.officers,
                cover = YardRules.CrowdCover(catalog.yard, period), summary = YardRules.CrowdSummary(catalog.yard, period),
                weightsStamina = catalog.yard.weightsStamina };
        }

        public static CutsceneTrigger[] CutscenesAtStart(GameplayCatalog c, CareerState s) {
            // The intake scene is offered at start only to an inmate standing in the home cell who
            // has not been moved to another cell.
            if (s == null || s.role != "Inmate" || s.world == null || s.locationId != s.world.homeCellId || !string.IsNullOrEmpty(s.cell?.movedCellId))
                return Array.Empty<CutsceneTrigger>();
            return new[] { IntakeTrigger(c, s) };
        }
        public static CutsceneTrigger[] CutscenesFor(GameplayCatalog c, CareerState before, CareerState after, string kind, string argument, CommandResult result) {
            var triggers = new List<CutsceneTrigger>();
            // Scenes come only from applied commands. Refused or invalid commands return an empty
            // array.
            if (c == null || before == null || after == null || result == null || result.status != CommandStatus.Applied)
                return triggers.ToArray();
            bool inmate = after.role == "Inmate";
            // The intake scene plays on the first arrival at the home cell. Because the morning
            // scene is an else branch, a day change that also brings that first arrival plays
            // intake only.
            if (inmate && after.world != null && after.locationId == after.world.homeCellId
                && !before.discoveredRooms.Contains(after.locationId) && string.IsNullOrEmpty(after.cell?.movedCellId))
                triggers.Add(IntakeTrigger(c, after));
            else if (inmate && after.day > before.day)
                triggers.Add(new CutsceneTrigger { scene = "intake-morning", roomId = after.locationId, endRoomId = after.locationId, outcome = "clean" });
            // A buy-property purchase also lists food stacks already held, because the extra names
            // come from the routine food ledger.
            if (inmate && (kind == "buy-food" || kind == "buy-property")) {
                string bought = kind == "buy-food" ? c.routines?.Food(argument)?.name : c.commissary?.Item(argument)?.name;
                var alsoHeld = (after.routine?.food ?? Array.Empty<FoodStack>())
                    .Where(f => f.id != argument && f.quantity > 0)
                    .Select(f => c.routines?.Food(f.id)?.name)
                    .Where(n => !string.IsNullOrEmpty(n));
                // The bought item comes first, then other held foods. Duplicates are removed and
                // the list is capped at four. An unknown purchase shows its raw id.
                triggers.Add(new CutsceneTrigger { scene = "first-commissary", roomId = after.locationId, endRoomId = after.locationId, outcome = "paid",
                    items = new[] { bought ?? argument }.Concat(alsoHeld).Distinct().Take(4).ToArray() });
            }
            // A shakedown is seen when the person's shakedown count rose. A property search counts
            // only when searches plus fixture inspections rose and the starting room holds cells.
            bool shakenDown = after.person != null && before.person != null && after.person.shakedowns > before.person.shakedowns;
            bool searched = kind == PropertyCommand && after.property != null && before.property != null
                && after.property.searches + after.property.fixtureInspections > before.property.searches + before.property.fixtureInspections
                && CutsceneRules.HoldsCells(c, before.locationId);
            if (shakenDown || searched) {
                // The other party's id is the text before the first '|' in the argument, and it is
                // used only for person shakedowns.
                string otherId = shakenDown ? (argument ?? "").Split('|')[0] : "";
                string[] items = Gained(before.world?.inventoryItemIds, after.world?.inventoryItemIds)
                    .Concat(Gained(before.person?.ownedItemIds, after.person?.ownedItemIds))
                    .Select(id => c.worldRules?.Item(id)?.name ?? c.commissary?.Item(id)?.name ?? id)
                    .ToArray();
                bool paid = items.Length != 0 || after.credits > before.credits;
                bool caught = (after.person?.discipline?.shots.Length ?? 0) > (before.person?.discipline?.shots.Length ?? 0);
                var (cellNumber, tierId) = CellFor(c, before, otherId, before.locationId);
                triggers.Add(new CutsceneTrigger { scene = "shakedown", roomId = before.locationId, endRoomId = after.locationId,
                    otherId = otherId, otherRole = otherId != "" ? "Inmate" : "",
                    outcome = caught ? "caught" : paid ? "paid" : "neutral",
                    items = items.Length != 0 ? items : after.credits > before.credits ? new[] { (after.credits - before.credits) + " credits" } : Array.Empty<string>(),
                    cellNumber = cellNumber, tierId = tierId });
            }
            if (result.fight != null) {
                // The fight's other id is parsed from the argument the same way as a shakedown's.
                string otherId = (argument ?? "").Split('|')[0];
                triggers.Add(new CutsceneTrigger { scene = "fight", roomId = before.locationId, endRoomId = after.locationId, otherId = otherId,
                    otherName = result.fight.defender?.name ?? "", otherRole = result.fight.defender?.role ?? "Inmate",
                    outcome = result.fight.attackerWon ? "won" : "lost", fight = result.fight });
            }
            if (after.loop != null && before.loop != null && after.loop.hospitalVisits > before.loop.hospitalVisits) {
                // An id for the hospital scene is taken only when the visit followed a fight or a
                // person-action. Otherwise it stays empty.
                string otherId = result.fight != null || kind == "person-action" ? (argument ?? "").Split('|')[0] : "";
                triggers.Add(new CutsceneTrigger { scene = "hospital", roomId = before.locationId, endRoomId = after.locationId, otherId = otherId,
                    otherName = result.fight?.defender?.name ?? "", otherRole = result.fight?.defender?.role ?? "Inmate",
                    outcome = "caught", afterFight = result.fight != null });
            }
            return triggers.ToArray();
        }
        static CutsceneTrigger IntakeTrigger(GameplayCatalog c, CareerState s) {
            // When no tier is found, the home cell id is used as the tier.
            var (cellNumber, tierId) = CellFor(c, s, s.careerId, s.world.homeCellId);
            return new CutsceneTrigger { scene = "intake", roomId = s.locationId, endRoomId = s.locationId, outcome = "clean",
                cellNumber = cellNumber, tierId = tierId != "" ? tierId : s.world.homeCellId };
        }
        /// <summary>
        /// A matching cell seat for the person in that room wins. The tier it returns is the seat's
        /// room. Failing that, rooms that hold cells get a hashed cell number from 1 to 8, so a
        /// remainder of 5 gives cell 6. Other rooms give (0, "").
        /// </summary>
        static (int cell, string tier) CellFor(GameplayCatalog c, CareerState s, string personId, string roomId) {
            if (c.HasCellRules && s.role == "Inmate") {
                // An empty person id falls back to the career's own id for the seat lookup.
                string who = string.IsNullOrEmpty(personId) ? s.careerId : personId;
                CellSeat seat = CellSeats(c, s).FirstOrDefault(x => x.id == who && x.room == roomId);
                if (seat != null) return (seat.cell, seat.room);
            }
            if (!CutsceneRules.HoldsCells(c, roomId)) return (0, "");
            return (1 + (int)(PopulationRules.StableHash(roomId + "|" + personId + "|cutscene-cell") % 8u), roomId);
        }
        /// <summary>
        /// Returns ids that appear in the after list but not in the before list, compared ordinally
        /// and with duplicates removed. A null list counts as empty.
        /// </summary>
        static IEnumerable<string> Gained(string[] before, string[] after) {
            var had = new HashSet<string>(before ?? Array.Empty<string>(), StringComparer.Ordinal);
            return (after ?? Array.Empty<string>()).Where(id => !had.Contains(id)).Distinct();
        }
    }
}
