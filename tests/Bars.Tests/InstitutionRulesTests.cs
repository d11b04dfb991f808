/*
 * Drives the rumour, kinship, sanction, witness and extraction rule classes with small hand-built
 * catalogs and states, then checks what their calls return. Two helpers supply a three-room map
 * and a lifecycle in which r1 argued with r2 in the dayroom at a chosen tick. Several checks
 * confirm that a call hands back new state while the inputs it was given stay as they were. Where
 * an outcome depends on a seeded draw, a test scans a range of days for the first one on which it
 * occurs instead of fixing the day.
 */
using Bars.Gameplay;
using Xunit;

namespace Bars.Tests
{
    /// <summary>Rumours, the family inside, staff sanctions, witnesses and the extraction standoff, through their public calls.</summary>
    public class InstitutionRulesTests
    {
        /// <summary>
        /// The dayroom is the hub: yard and chow each link only back to it, so a rumour starting in
        /// the dayroom has exactly two neighbours to reach.
        /// </summary>
        static GameplayCatalog Rooms() => new GameplayCatalog
        {
            rooms = new[]
            {
                new RoomDefinition { id = "dayroom", shortName = "Dayroom", connectedLocationIds = new[] { "yard", "chow" } },
                new RoomDefinition { id = "yard", shortName = "Yard", connectedLocationIds = new[] { "dayroom" } },
                new RoomDefinition { id = "chow", shortName = "Chow", connectedLocationIds = new[] { "dayroom" } },
            }
        };

        /// <summary>
        /// r1 carries the last incident, an argument with r2 at the given tick; r2 has only a
        /// location, so the pair is known from r1's record alone.
        /// </summary>
        static NpcLifecycleState Lifecycle(int tick) => new NpcLifecycleState
        {
            records = new[]
            {
                new NpcLifecycleRecord { residentId = "r1", locationId = "dayroom", lastIncidentType = "argument", lastCounterpartId = "r2", lastSocialIncidentTick = tick },
                new NpcLifecycleRecord { residentId = "r2", locationId = "yard" },
            }
        };

        [Fact]
        public void RumoursTravelToNeighbouringRoomsAndAreOverheardOnce()
        {
            var c = Rooms();
            var rumor = new RoomRumor { id = "rumor_1", locationId = "dayroom", locationName = "Dayroom", detail = "a fight", participantIds = new[] { "r1" } };
            var ledger = new[] { rumor };
            // Each tick feeds the returned ledger back in; 200 ticks under the fixed seed give the
            // rumour time to reach both neighbours.
            for (int tick = 0; tick < 200; tick++) ledger = RumorRules.Spread(c, ledger, "world", tick).rumors;
            Assert.Equal(new[] { "chow", "yard" }, ledger[0].heardIn.OrderBy(id => id));
            Assert.InRange(ledger[0].distortion, 0, RumorRules.MaxDistortion);
            // The rumour passed into Spread still has no heard-in rooms, so Spread returns new
            // records rather than writing to its input.
            Assert.Empty(rumor.heardIn);
            // Three rooms: the dayroom where it started, plus yard and chow.
            Assert.Equal("Told in 3 rooms", RumorRules.CirculationLabel(ledger[0]));

            // Days 1 to 50 are scanned for the first on which the dayroom overhears the argument,
            // with the lifecycle's tick set to that day's first moment each time; First throws if
            // no day qualifies.
            int day = Enumerable.Range(1, 50).First(d => RumorRules.Overhear(c, Lifecycle(NpcLifecycleRules.TickFor(d, 1)),
                Array.Empty<RoomRumor>(), "dayroom", d, 1, "world") != null);
            var lifecycle = Lifecycle(NpcLifecycleRules.TickFor(day, 1));
            // The same inputs on the found day must overhear again, which relies on Overhear
            // giving the same answer for the same day, moment and seed.
            var heard = RumorRules.Overhear(c, lifecycle, Array.Empty<RoomRumor>(), "dayroom", day, 1, "world");
            Assert.Equal(new[] { "r1", "r2" }, heard.participantIds);
            Assert.Equal("overheard", heard.learnedVia);
            // With the overheard rumour already in the ledger the call returns null, so a room
            // does not hear the same incident twice.
            Assert.Null(RumorRules.Overhear(c, lifecycle, new[] { heard }, "dayroom", day, 1, "world"));
            Assert.StartsWith("Moss and Reyes: ", RumorRules.Text(heard, id => id == "r1" ? "Moss" : "Reyes"));
        }

        /// <summary>
        /// Roles get seniority 0 to 4 in listed order and labels made from the first letter plus
        /// the lower-cased rest, so MOTHER shows as Mother; the 12-day threshold is probed from
        /// both sides below.
        /// </summary>
        static KinshipCatalog Kin() => new KinshipCatalog
        {
            maxMembers = 6, daysBeforeAnyoneReadsYou = 12, daysBetweenTakingSomebodyIn = 21, steppingInHeat = 25, steppingInHeatRelief = 7, warningHeatRelief = 4,
            roles = new[] { "DAUGHTER", "SISTER", "AUNT", "MOTHER", "GRANDMOTHER" }.Select((id, i) => new KinRoleDefinition { id = id, label = id[..1] + id[1..].ToLowerInvariant(), seniority = i }).ToArray(),
        };

        [Fact]
        public void AWomanLongEnoughInsideIsTakenInAndTheKinStepInAndAsk()
        {
            var c = Kin();
            var warm = new[] { new KinCandidate { residentId = "r1", displayName = "Moss", warmth = 100 } };
            // A male resident is not taken in even at day 30 with full warmth, and a woman at day
            // 11 is one day short of daysBeforeAnyoneReadsYou.
            Assert.False(KinshipRules.FormIfItHappens(c, new KinshipState(), "Male", 30, 30, warm, "w").present);
            Assert.False(KinshipRules.FormIfItHappens(c, new KinshipState(), "Female", 11, 11, warm, "w").present);
            // Each day from 12 to 51 starts from an empty KinshipState, so the first day that
            // forms a family is found without earlier days' results carrying over.
            var formed = Enumerable.Range(12, 40).Select(d => KinshipRules.FormIfItHappens(c, new KinshipState(), "Female", d, d, warm, "w")).First(o => o.present);
            var member = formed.kinship.members.Single();
            Assert.Equal("MOTHER", member.role);
            Assert.True(member.joinedDay >= 12);

            var family = formed.kinship;
            // Heat 30 is above steppingInHeat 25, and the kin stepping in lowers heat by
            // steppingInHeatRelief, 7.
            var stepped = Enumerable.Range(40, 40).Select(d => KinshipRules.Advance(c, family, d, d, 30, false, "w")).First(o => o.present);
            Assert.Equal(-c.steppingInHeatRelief, stepped.heatDelta);
            Assert.Equal(1, stepped.kinship.interventions);

            // With heat 0 nothing calls for stepping in; the same family is advanced on each of up
            // to 400 days until one of them asks for money.
            var asked = Enumerable.Range(40, 400).Select(d => KinshipRules.Advance(c, family, d, d, 0, false, "w")).First(o => o.act == "ASKED_YOU").kinship;
            var request = asked.openRequest;
            Assert.Equal(request.fromName + " needs " + request.credits + " credits and did not want to ask.", request.detail);
            // Offering one credit fewer than asked is not applied; covering with 100 charges
            // exactly the requested amount and clears the request.
            Assert.False(KinshipRules.AnswerRequest(c, asked, true, request.credits - 1).applied);
            var covered = KinshipRules.AnswerRequest(c, asked, true, 100);
            Assert.Equal(-request.credits, covered.creditsDelta);
            Assert.False(covered.kinship.hasRequest);
            // Refusing is answered from the asked state, not the covered one, and counts one
            // refusal with the career session's warning notice.
            var refused = KinshipRules.AnswerRequest(c, asked, false, 100);
            Assert.Equal(1, refused.kinship.refusals);
            Assert.Equal(CareerSession.KinRefusalWarning, refused.notice);
        }

        [Fact]
        public void StaffSanctionFightersTheSeenFightDecisionSendsAndIgnoreAnUnseenShove()
        {
            // Moss is r1 at slot 0 and Reyes r2 at slot 1; the fight lists both, so ForRoomFight
            // gives one notice per fighter.
            var c = Rooms();
            var population = new[] { "r1", "r2" }.Select((id, i) => new OfflinePopulationResident { id = id, displayName = id == "r1" ? "Moss" : "Reyes", slot = i }).ToArray();
            var fight = new RoomSimulationEvent { id = "fight-7", participantStatuses = population.Select(p => new RoomParticipantStatus { residentId = p.id }).ToArray() };
            var lifecycle = Lifecycle(0);
            var sanction = SanctionRules.ForRoomFight(c, lifecycle, "dayroom", fight, population, 3, 2);
            Assert.Equal(2, sanction.notices.Length);
            // Not every fighter need be sent: a record with a segregation room must have the
            // matching notice and be held until that moment's tick plus HeldTicks, and one without
            // must have no such notice.
            foreach (var record in sanction.state.records)
            {
                bool sent = record.segregationRoomId != "";
                Assert.Equal(sent, sanction.notices.Any(n => n.EndsWith("staff took him to segregation.") && n.StartsWith(record.residentId == "r1" ? "Moss" : "Reyes")));
                if (sent) Assert.Equal(NpcLifecycleRules.TickFor(3, 2) + SanctionRules.HeldTicks, record.segregationUntilTick);
            }
            Assert.Equal("", lifecycle.records[0].segregationRoomId);
            // At least one fighter is sent, to a room whose id ends in -range.
            Assert.Contains(sanction.state.records, r => r.segregationRoomId.EndsWith("-range"));
            // A fight the player started names only the player's resident in its single notice,
            // and a shove staff did not see brings no notice at all.
            var duel = SanctionRules.ForPlayersFight(c, lifecycle, "dayroom", "duel-3", population[0], population, 3, 2);
            Assert.StartsWith("Moss", Assert.Single(duel.notices));
            var unseen = SanctionRules.ForShove(c, lifecycle, "dayroom", fight, population[0], false, population, 3, 2);
            Assert.Empty(unseen.notices);
            // The injury falls as its argument grows: 18 at 0, 4 at 5.
            Assert.Equal(18, SanctionRules.RoomFightInjury(0));
            Assert.Equal(4, SanctionRules.RoomFightInjury(5));
        }

        [Fact]
        public void BystandersRememberAReactionAndStaffMovingAnInmateMeetAStandoff()
        {
            // The catalog knows only the argument type; the request has one inmate participant,
            // one inmate bystander and an officer.
            var reactions = new RoomReactionCatalog { eventTypes = new[] { new RoomReactionType { type = "argument", witnessSubject = "the argument" } } };
            OfflinePopulationResident Inmate(string id) => new OfflinePopulationResident { id = id, role = "Inmate" };
            var request = new RoomReactionRequest
            {
                reactionId = "call-staff", incident = new RoomSimulationEvent { type = "argument" },
                participants = new[] { Inmate("p1") },
                residents = new[] { Inmate("p1"), Inmate("w1"), new OfflinePopulationResident { id = "o1", role = "Officer" } },
            };
            // Only w1 is picked, leaving out the participant and the officer, and calling staff
            // gives w1 a snitch memory and a trust change of -2.
            var witness = RoomWitnessRules.Resolve(reactions, request, true).Single();
            Assert.Equal("w1", witness.residentId);
            Assert.Equal("snitch", witness.memory);
            Assert.Equal(-2, witness.change.trust);
            // Watching instead of calling staff gives no witness reactions for the same incident.
            request.reactionId = "watch";
            Assert.Empty(RoomWitnessRules.Resolve(reactions, request, true));

            // An inmate's person action moving Ash from the yard toward segregation yields a
            // standoff; the same call with its flag set to true, or with a plain move, yields
            // none.
            var standoff = ExtractionTriggerRules.PlayerStandoff("Inmate", "person-action", "Ash", "yard", "segregation-a-range", "segregation", false, 4, 2);
            Assert.Equal("segregation-a-range", standoff.toRoomId);
            Assert.Equal("Ash", standoff.subjectName);
            Assert.Null(ExtractionTriggerRules.PlayerStandoff("Inmate", "person-action", "Ash", "yard", "segregation-a-range", "segregation", true, 4, 2));
            Assert.Null(ExtractionTriggerRules.PlayerStandoff("Inmate", "move", "Ash", "yard", "segregation-a-range", "segregation", false, 4, 2));
        }
    }
}
