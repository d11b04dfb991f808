/*
 * Checks the crew discipline and leadership rules, whose calls each take a standing or command and
 * return a result with a new one plus deltas. The tests chain calls by feeding one result's
 * standing into the next call. A single discipline catalog backs every discipline test: a
 * three-day order term, 20-credit dues, and two order kinds whose refusals count as light and
 * heavy infractions. WithOrder retries issue days until the wanted kind comes up.
 */
using Bars.Gameplay;
using Xunit;

namespace Bars.Tests
{
    /// <summary>A member's orders, the crew's answer, staff and intelligence; and the leader's ruling on the shared hash.</summary>
    public class CrewRulesTests
    {
        /// <summary>
        /// With orderTermDays = 3, an order issued on day 6 falls due on day 9, as the first test
        /// checks.
        /// </summary>
        static readonly CrewDisciplineCatalog Rules = new CrewDisciplineCatalog
        {
            schemaVersion = 1, sourceVersion = "v1", contentDigest = new string('d', 64),
            sources = new[] { new SourceDigest { path = "crew.md", sha256 = new string('e', 64) } },
            orderTermDays = 3, duesCredits = 20,
            kinds = new[]
            {
                new CrewOrderKindInfo { id = "DUES", label = "Pay your dues", infractionIfRefused = "LIGHT" },
                new CrewOrderKindInfo { id = "HIT", label = "Hurt somebody", infractionIfRefused = "HEAVY" },
            },
            debriefStages = new[] { "NONE", "APPROACHED", "COMPLETE", "ABANDONED" }
                .Select(id => new CrewLabelInfo { id = id, label = id.ToLowerInvariant() }).ToArray(),
        };

        /// <summary>
        /// One resident, so a HIT order can only name Moss.
        /// </summary>
        static readonly ConflictResident[] Room = { new ConflictResident { id = "r1", displayName = "Moss", role = "Inmate", locationId = "yard" } };

        /// <summary>
        /// Issues to a fresh standing on days 3, 6, 9 and so on until the kind comes up. The loop
        /// has no bound and ends only when some day yields that kind.
        /// </summary>
        static CrewStanding WithOrder(string kind)
        {
            for (int day = 3; ; day += 3)
            {
                var issued = CrewDisciplineRules.IssueOrder(Rules, new CrewStanding(), "Reds", 0, Room, day, "world");
                if (issued.standing.order.kind == kind) return issued.standing;
            }
        }

        [Fact]
        public void AnOrderIsIssuedWithItsTermAndDuesAndNeverToTheLeader()
        {
            Rules.Validate();
            // Same call as WithOrder but on day 6 with an empty room.
            var issued = CrewDisciplineRules.IssueOrder(Rules, new CrewStanding(), "Reds", 0, Array.Empty<ConflictResident>(), 6, "world");
            Assert.True(issued.applied);
            var order = issued.standing.order;
            Assert.Equal("DUES", order.kind);                      // nobody in the room, so dues
            Assert.Equal(9, order.dueDay);
            Assert.Equal(20, order.creditsDemanded);
            Assert.StartsWith("order_6_", order.id);
            // Passing 4 where WithOrder passes 0 is refused. The test's name ties this to the
            // leader.
            Assert.False(CrewDisciplineRules.IssueOrder(Rules, new CrewStanding(), "Reds", 4, Room, 6, "world").applied);
            Assert.Equal("Moss", WithOrder("HIT").order.targetName);
        }

        [Fact]
        public void CarryingAnOrderPaysOrSpendsAndIsRefusedWhenItCannotBeDone()
        {
            var dues = WithOrder("DUES");
            // Five credits are short of the 20 demanded, so carrying the order is refused.
            Assert.False(CrewDisciplineRules.CompleteOrder(Rules, dues, 5, 100, "world", 4).applied);
            var paid = CrewDisciplineRules.CompleteOrder(Rules, dues, 50, 100, "world", 4);
            // The delta is exactly the dues, not the 50 credits held.
            Assert.Equal(-20, paid.creditsDelta);
            Assert.Equal(1, paid.standing.ordersCompleted);
            Assert.False(paid.standing.hasOrder);
            // A HIT costs stamina and raises heat by 6, even with zero credits.
            var hit = CrewDisciplineRules.CompleteOrder(Rules, WithOrder("HIT"), 0, 50, "world", 4);
            Assert.Equal(-CrewDisciplineRules.CarryStamina, hit.staminaDelta);
            Assert.Equal(6, hit.heatDelta);
            Assert.True(dues.hasOrder);                               // the input is left alone
        }

        [Fact]
        public void ARefusalOrALapsedOrderIsAnsweredAndTheThirdTurnsTheCrew()
        {
            var standing = WithOrder("DUES");
            // On the due day itself the order has not lapsed, so nothing happens.
            Assert.Null(CrewDisciplineRules.ExpireOrder(Rules, standing, "Reds", standing.order.dueDay, "world"));
            var lapsed = CrewDisciplineRules.ExpireOrder(Rules, standing, "Reds", standing.order.dueDay + 1, "world");
            // The lapse brings the LIGHT infraction that the DUES kind carries.
            Assert.Equal("LIGHT", lapsed.standing.lastDiscipline);
            Assert.True(lapsed.healthDelta < 0);

            var z = lapsed.standing;
            for (int i = 0; i < 2; i++)
            {
                // A fresh DUES order is set onto the lapsed standing by hand, so the lapse and the
                // refusals collect on one standing.
                z.hasOrder = true; z.order = WithOrder("DUES").order;
                // Refusals on days 10 and 11 join the lapse; the refusal count asserted below is
                // 3.
                z = CrewDisciplineRules.RefuseOrder(Rules, z, "Reds", 10 + i, "world").standing;
            }
            Assert.Equal(3, z.refusals);
            Assert.True(z.greenLitByOwnCrew && z.transferRequired);
            // Once the crew has turned, a further refusal is not applied.
            Assert.False(CrewDisciplineRules.RefuseOrder(Rules, z, "Reds", 20, "world").applied);
        }

        [Fact]
        public void StaffValidateAMemberWhoIsThenPunishedWithTheCrewAndMayDebrief()
        {
            var member = CrewDisciplineRules.ValidateMember(new CrewStanding(), "Reds", 5).standing;
            Assert.True(member.validated);
            Assert.Equal(5, member.validatedDay);
            // A call with 2 instead of 4 on day 5 gives no punishment.
            Assert.Null(CrewDisciplineRules.CollectivePunishment(member, "Reds", 2, 5, "world"));
            // Tries days 1 to 60 with 4 and keeps the first punishment. First throws if none
            // comes.
            var locked = Enumerable.Range(1, 60).Select(day => CrewDisciplineRules.CollectivePunishment(member, "Reds", 4, day, "world"))
                .First(o => o != null);
            Assert.Equal(2, locked.segregationDays);

            // Debriefing before any approach is refused.
            Assert.False(CrewDisciplineRules.Debrief(member, "Reds", true, 6).applied);
            var asked = CrewDisciplineRules.IntelligenceApproach(member, true, 5, "world", 10);
            Assert.Equal("APPROACHED", asked.standing.debrief);
            Assert.Equal(0, asked.standing.seenWithIntelligence);          // nobody sees into segregation
            // The approach on day 10 comes before the debrief, which is run on day 11.
            var debriefed = CrewDisciplineRules.Debrief(asked.standing, "Reds", true, 11).standing;
            Assert.True(debriefed.dropout);
            Assert.Equal("COMPLETE", debriefed.debrief);
            // The summary text comes from the catalog and the debriefed standing.
            Assert.Equal("You debriefed. You are out of the crew, and it knows.", CrewDisciplineRules.Summary(Rules, debriefed));
        }

        [Fact]
        public void TheLeadersRulingIsSettledOnTheSharedHash()
        {
            // Every matter kind allows only PAY and IGNORE, so PUNISH fits none.
            var leadership = new CrewLeadershipCatalog
            {
                rulings = new[] { "PROTECT", "PAY", "PUNISH", "NEGOTIATE", "IGNORE" }.Select(id => new CrewLabelInfo { id = id, label = id }).ToArray(),
                matterKinds = new[] { "MEMBER_JUMPED", "MEMBER_SHORT", "RIVAL_PRESSURE", "STAFF_SWEEP", "MEMBER_TALKING", "RECRUIT_OFFER" }
                    .Select(id => new CrewMatterKindInfo { id = id, label = id, rulings = new[] { "PAY", "IGNORE" } }).ToArray(),
            };
            var raised = CrewLeadershipRules.RaiseMatter(leadership, new CrewCommand(), "Reds", new[] { "Moss" }, "the yard", 2, "w");
            Assert.True(raised.command.hasOpenMatter);
            // Paying with 100 credits settles the matter, costing exactly the credits it names.
            var paid = CrewLeadershipRules.Rule(leadership, raised.command, "PAY", 100, 2, "w");
            Assert.Equal(-raised.command.openMatter.credits, paid.creditsDelta);
            Assert.False(paid.command.hasOpenMatter);
            // Passes the command as it was raised, before PAY settled it. The refusal therefore
            // comes from the ruling, not from a closed matter.
            Assert.False(CrewLeadershipRules.Rule(leadership, raised.command, "PUNISH", 100, 2, "w").applied);
        }
    }
}
