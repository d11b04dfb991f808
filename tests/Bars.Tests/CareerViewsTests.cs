/*
 * Drives the career session through xUnit facts. Each fact builds a fresh career from the shipped
 * catalog with fixed dice and a fixed start, issues commands, and reads the view back. Every
 * command goes through Run, which stamps a unique id, the view's current revision and a round time
 * counted from Opening. Applied wraps Run and fails the test on any status other than Applied. The
 * helpers build on each other: Walk follows a route room by room, ToEveningMovement plays the
 * day's first rounds, and RoomFight walks up to a resident and starts a fight with them.
 */
using Bars;
using Bars.Gameplay;
using Xunit;

namespace Bars.Tests
{
    /// <summary>
    /// A career built on every shipped catalog, as the start loads them, driven through CareerSession with a fixed world and
    /// clock: its property, staff-conduct, appointment and hobby-craft views, treatment, a room fight, its music cue and the report that follows it,
    /// and the commands that read catalog entries by id (a tool for use, a bum ask, a letter) and a crew clash.
    /// </summary>
    public class CareerViewsTests
    {
        /// <summary>
        /// Loaded once from the data folder beside the test binaries and shared by every test, so
        /// no test may change it.
        /// </summary>
        static readonly GameplayCatalog Catalog = BarsProgram.LoadCatalog(Path.Combine(AppContext.BaseDirectory, "data"));
        /// <summary>
        /// The fixed start time handed to CareerSession.Create. Every command time is this value
        /// plus whole rounds.
        /// </summary>
        const long Opening = 1_798_000_000_000;
        /// <summary>
        /// Makes command ids unique within one test. xUnit makes a new instance for each test, so
        /// the count restarts at zero there.
        /// </summary>
        int step;

        /// <summary>
        /// The same starting career every time: rolls always come back as 3, and the six single
        /// points go to indices 0, 1, 2, 3, 0, 1. The first two indices therefore get two points
        /// each.
        /// </summary>
        static CareerState NewState(string world)
        {
            var draft = new IntakeDraft { Name = "Ash Cole" };
            // A roll function that always returns 3 makes the rolled values the same on every run.
            draft.Roll(() => 3);
            for (int i = 0; i < 6; i++) draft.Allocate(i % 4, 1);
            return CareerSession.Create(Catalog, draft, "Inmate", world, Opening, 1);
        }

        static CareerSession NewCareer(string world) => new CareerSession(Catalog, NewState(world));

        /// <summary>One command in the given half-hour round.</summary>
        CommandResult Run(CareerSession career, string kind, string argument, int round = 0)
        {
            // Round 2, for example, gives Opening + 2 × FixedClock.Duration. FixedClock.At then
            // names that round for the command time.
            long at = Opening + round * FixedClock.Duration;
            // The revision is read from the view just before the call, so each command carries the
            // session's latest revision. The prefix and the incremented counter give ids such as
            // "cmd-test-1".
            return career.Execute("cmd-test-" + ++step, career.View().revision, kind, argument, new CareerCommandTime(at, FixedClock.At(at).roundId, 1));
        }

        void Applied(CareerSession career, string kind, string argument, int round = 0)
        {
            var result = Run(career, kind, argument, round);
            // The failure message names the command and its argument, and gives the session's
            // reason for the status.
            Assert.True(result.status == CommandStatus.Applied, kind + " " + argument + ": " + result.message);
        }

        /// <summary>Walks room to room along the shortest path an inmate may take.</summary>
        void Walk(CareerSession career, string to, int round)
        {
            // Every move on the route is applied in the same round. The walk fails the test at the
            // first step that is not applied.
            foreach (var room in StartTests.Route(Catalog, career.View().locationId, to)) Applied(career, "move", room, round);
        }

        /// <summary>Chow and a steady choice through the morning, work call and yard, which brings the day to evening movement.</summary>
        void ToEveningMovement(CareerSession career)
        {
            // Rounds 0, 0, 1, 2, 2 in that order. A later test can start in round 3 only because
            // this sequence leaves momentIndex at 3, as the final assert checks.
            Applied(career, "meal", "chow");
            Applied(career, "shift", "inmate-count-keep-steady");
            Applied(career, "shift", "inmate-work-keep-steady", 1);
            Applied(career, "meal", "chow", 2);
            Applied(career, "shift", "inmate-yard-keep-steady", 2);
            Assert.Equal(3, career.View().momentIndex);
        }

        /// <summary>Walks up to the first resident in the room and starts a fight.</summary>
        CommandResult RoomFight(CareerSession career)
        {
            // Steps to the point "0.5|0.5" before reading the room's residents. Points are passed
            // as "x|y".
            Applied(career, "walk-room", "0.5|0.5");
            var target = career.View().room.residents[0];
            // Invariant formatting keeps the decimal point a '.', whatever the culture the tests
            // run under.
            Applied(career, "walk-room", FormattableString.Invariant($"{target.point.x}|{target.point.y}"));
            // The result is returned unchecked. Each caller asserts on its status or its fight.
            return Run(career, "person-action", target.residentId + "|room_fight");
        }

        [Fact]
        public void AFixtureInspectedThenTamperedShowsBothInThePropertyView()
        {
            var career = NewCareer("world-0");
            var room = career.View().locationId;
            // The first fixture listed for the starting room. The later assert on two states shows
            // that room has two fixtures.
            var bunk = Catalog.property.Fixtures(room)[0].id;
            Applied(career, "property", "inspect|" + bunk);
            // Tampering with an id the catalog does not have is refused. The counts asserted at
            // the end show the refusal is not counted.
            Assert.Equal(CommandStatus.Forbidden, Run(career, "property", "tamper|no-such-fixture", 1).status);
            Applied(career, "property", "tamper|" + bunk, 1);
            var view = career.View();
            Assert.Equal(room, view.locationId);
            // Only the handled fixture changes state. The second fixture stays untouched.
            Assert.Equal(new[] { CareerSession.FixtureSearchedAndTampered, CareerSession.FixtureUntouched }, view.property.fixtures.Select(f => f.state));
            Assert.Equal((1, 1), (view.property.fixtureInspections, view.property.fixtureTampering));
        }

        [Fact]
        public void AnOfficerOnTheFloorIsOfferedTheApproachesAtTheTableOddsAndTakesASmallFavour()
        {
            var career = NewCareer("world-0");
            // In the opening round, before evening movement, the approach is refused.
            Assert.Equal(CommandStatus.Forbidden, Run(career, "staff-conduct", "approach|SMALL_FAVOUR").status);
            ToEveningMovement(career);
            // Round 3 is the round ToEveningMovement leaves the day in.
            Walk(career, "health-triage-desk", 3);
            var staff = career.View().staffConduct;
            Assert.True(staff.officerPresent);
            Assert.Equal(new[] { "SMALL_FAVOUR", "COMPROMISE", "CASH" }, staff.approaches.Select(a => a.id));
            // The odds fall strictly in the order the approaches are listed.
            Assert.True(staff.approaches[0].odds > staff.approaches[1].odds && staff.approaches[1].odds > staff.approaches[2].odds);
            Applied(career, "staff-conduct", "approach|SMALL_FAVOUR", 3);
            Assert.Equal("1 officer(s) know you", career.View().staffConduct.summary);
        }

        [Fact]
        public void AnAppointmentRequestJoinsTheBoardAndTheSameKindCannotBeQueuedTwice()
        {
            var career = NewCareer("world-0");
            // "law-library" is the request that goes through; "dental" is refused at the same
            // start.
            Assert.Equal(CommandStatus.Forbidden, Run(career, "appointment", "request|dental").status);   // 5 credits it does not have
            Applied(career, "appointment", "request|law-library");
            var board = career.View().appointments;
            Assert.Equal("Law Library", Assert.Single(board.queue).name);
            // A second request of the same kind is refused and leaves the queue at one entry.
            Assert.Equal(CommandStatus.Forbidden, Run(career, "appointment", "request|law-library").status);
            Assert.Single(career.View().appointments.queue);
        }

        [Fact]
        public void TreatmentIsRefusedWithoutAMedicalHoldAndChangesNothing()
        {
            var career = NewCareer("world-0");
            Walk(career, CareerSession.HospitalRoom, 0);
            // Taken after the walk, so only the refused treatment could change the three vitals
            // compared below.
            var before = career.View();
            Assert.Equal(CommandStatus.Forbidden, Run(career, "treatment", "").status);
            Assert.Equal((before.health, before.stamina, before.discipline), (career.View().health, career.View().stamina, career.View().discipline));
        }

        [Fact]
        public void AHobbyPieceIsStartedAtTheBenchFromMaterialBoughtWithEarnedCredits()
        {
            // This test uses "world-2", where the other career tests use "world-0".
            var career = NewCareer("world-2");
            Applied(career, "craft", "enroll");
            Assert.Equal(CommandStatus.Forbidden, Run(career, "craft", "buy|leather-hide|1").status);   // no credits yet
            ToEveningMovement(career);
            // The same purchase that was refused at the start goes through once the day's rounds
            // are played.
            Applied(career, "craft", "buy|leather-hide|1", 3);
            // The material is bought but the player is not yet at the bench, so work is refused.
            // The empty last field in "work|leather|" is passed as written.
            Assert.Equal(CommandStatus.Forbidden, Run(career, "craft", "work|leather|", 3).status);     // not at the bench
            Walk(career, "education-vocational-shop", 3);
            Applied(career, "craft", "work|leather|", 3);
            var leather = career.View().hobbyCraft.bench.Single(b => b.id == "leather");
            // The bench line and the material line read back exactly as the view builds them.
            Assert.Equal("On the bench: 1 of 2 sessions done. The awl is signed out to you.", leather.onTheBench);
            Assert.Equal("Material held: 0 Leather Hide", leather.held);
        }

        [Fact]
        public void ARoomFightIsFoughtOutFromTheCombatTableAndTheStarterGoesToSegregation()
        {
            var career = NewCareer("world-0");
            var result = RoomFight(career);
            Assert.Equal(CommandStatus.Applied, result.status);
            // Rebuilds the move sequence from the fight the command returned, using the catalog's
            // combat moves.
            var exchange = PrisonCombat.ForFight(Catalog.combatMoves, result.fight);
            // InRange includes both bounds, so lengths from MinMoves to MaxMoves + 1 pass.
            Assert.InRange(exchange.moves.Length, CombatExchangeRules.MinMoves, CombatExchangeRules.MaxMoves + 1);
            // Every move in the exchange must name a move the catalog defines.
            Assert.All(exchange.moves, move => Assert.NotNull(Catalog.combatMoves.Move(move.moveId)));
            Assert.Contains(career.View().locationId, Catalog.property.segregationRangeIds);
        }

        [Fact]
        public void AToolGotForUseIsKeptInPropertyAcrossASaveAndResume()
        {
            // A fresh temporary folder, so no earlier save can be resumed by mistake.
            var save = Directory.CreateTempSubdirectory("bars-career").FullName;
            // A new PersistentCareer over the same folder each time. The resumed one sees only
            // what the first one stored.
            PersistentCareer Open() => new PersistentCareer(Catalog, new CareerSaveStore(save, Catalog, new BarsSaveProtection(save), new BarsCareerCodec()));
            var career = Open();
            career.Create(NewState("world-0"));
            // All three commands share round 0's time.
            var time = new CareerCommandTime(Opening, FixedClock.At(Opening).roundId, 1);
            foreach (var (kind, argument) in new[] { ("meal", "chow"), ("shift", "inmate-count-keep-steady"), ("intoxicant", "get|foil-pipe") })
                Assert.Equal(CommandStatus.Applied, career.Execute("cmd-test-" + ++step, career.View().revision, kind, argument, time).status);
            var resumed = Open();
            resumed.Resume();
            // The tool is the only inventory item after the resume.
            Assert.Equal(new[] { "foil-pipe" }, resumed.View().world.inventoryItemIds);
        }

        [Fact]
        public void AResidentHandsOverWhatTheLockerHoldsOrTurnsTheAskDown()
        {
            var career = NewCareer("world-0");
            // Builds "person|request" asks for food items each person has, capped at eight, and
            // runs each in round 0.
            var asks = career.View().favour.bum.people
                .SelectMany(p => p.options.Where(o => o.theyHaveIt && Catalog.favour.Item(o.itemId).food).Select(o => p.id + "|" + o.requestId)).Take(8)
                .Select(ask => Run(career, "bum", "ask|" + ask)).ToList();
            // A turned-down ask is still an applied command. Only its message tells it apart from
            // a handover.
            Assert.All(asks, result => Assert.Equal(CommandStatus.Applied, result.status));
            Assert.Contains(asks, result => result.message.StartsWith("Turned down."));
            // First throws if none of the eight asks was handed over, which fails the test.
            var given = asks.First(result => result.message.Contains(" given."));
            // The handed-over food's name begins the message and matches a food stack now in the
            // routine.
            Assert.Contains(career.View().routine.food, stack => given.message.StartsWith(Catalog.routines.Food(stack.id).name + " given."));
        }

        [Fact]
        public void ALetterGoesOutOnceWritingSuppliesAreBought()
        {
            var career = NewCareer("world-0");
            var contact = career.View().family.contacts[0].id;
            // Only the message is checked; the refused letter's status is not asserted here.
            Assert.Equal("Not sent. You need writing supplies from the store.", Run(career, "family", "write|" + contact + "|All well here.").message);
            Applied(career, "meal", "chow");
            Applied(career, "shift", "inmate-count-keep-steady");
            // Bought after round 0's chow and count.
            Applied(career, "buy-property", "writing-supplies");
            Applied(career, "family", "write|" + contact + "|All well here.");
        }

        [Fact]
        public void AClashIsFoughtAgainstAnotherCrew()
        {
            var room = "east-housing-lower-tier";
            var own = OrganizationRules.LocalCrewName(Catalog.organization, room, "Inmate");
            // The player's own crew is the local crew for this room, with two members.
            var world = new ConflictWorld { locationId = room, crew = new ConflictCrew { name = own, members = new[] { "Recognized inmate 001", "Recognized inmate 002" } } };
            // Vitals of 90, 90 and 0 go through the same normalisation a career would use. An
            // empty resident list means nobody else is in the room.
            var outcome = OrganizationRules.Resolve(Catalog, Catalog.organization, Catalog.conflict, OrganizationRules.Clash, world, "Inmate", new CareerMeters(), new ShiftProgress(),
                ShiftRules.NormalizeVitals("Inmate", 90, 90, 0), Array.Empty<ConflictResident>());
            // Exactly one inmate crew other than the player's own is named in the clash notice.
            Assert.Single(Catalog.organization.inmateCrews, crew => crew != own && outcome.notice.Contains(crew));
        }

        [Fact]
        public void AFightThatSendsThePlayerToSegregationCuesTheSegregationMusic()
        {
            var career = NewCareer("world-0");
            // Snapshot before the fight. Heard compares it with the view after.
            var before = career.View();
            Assert.NotNull(RoomFight(career).fight);
            // The moment ids are passed in catalog order.
            var heard = EventAudioRules.Heard(EventAudioRules.Of(before), EventAudioRules.Of(career.View()), Catalog.shifts.moments.Select(m => m.id).ToArray());
            // Only the last cue heard is checked.
            Assert.Equal("cue:segregation", heard.Last());
        }

        [Theory]
        [InlineData(0)]   // the fight sent the player to segregation already
        [InlineData(4)]   // the fight left the player on the tier
        public void AnAcceptedFightReportHoldsThePlayerInSegregationThenReturnsThemToTheRoomHeldBeforeTheFight(int stepsBefore)
        {
            var career = NewCareer("world-0");
            var before = career.View().locationId;
            // This loop's step is a local that shadows the field, so command ids keep counting on.
            // Walks alternate 0.4|0.4 and 0.5|0.5; four steps end at 0.5|0.5.
            for (int step = 0; step < stepsBefore; step++) Applied(career, "walk-room", step % 2 == 0 ? "0.4|0.4" : "0.5|0.5");
            Assert.Equal(CommandStatus.Applied, RoomFight(career).status);
            // Segregation straight after the fight happens only when no walking came first.
            Assert.Equal(stepsBefore == 0, Catalog.property.segregationRangeIds.Contains(career.View().locationId));
            // The first report still at stage "WRITTEN" is the one the fight produced.
            var report = career.View().person.reports.First(r => r.stage == "WRITTEN");
            Applied(career, "report-answer", report.id + "|accept");
            Assert.Contains(career.View().locationId, Catalog.property.segregationRangeIds);
            // Refreshing the clock in round 2 ends the hold and returns the player to the room
            // they held before the fight.
            Applied(career, "refresh-clock", "", 2);
            Assert.Equal(before, career.View().locationId);
        }
    }
}
