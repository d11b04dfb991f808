/*
 * Checks LifeRules' day arithmetic on 30-day years and the validation of the life and lifetime
 * catalogs against a GameplayCatalog made from bare room ids. It also checks which lifetime
 * actions the availability call enables in a given room.
 */
using Bars.Gameplay;
using Xunit;

namespace Bars.Tests
{
    /// <summary>The life span and the lifetime goals' catalog, through their public calls.</summary>
    public class LifeAndLifetimeRulesTests
    {
        /// <summary>
        /// Every catalog here cites this one source.
        /// </summary>
        static readonly SourceDigest[] Source = { new SourceDigest { path = "life.md", sha256 = new string('a', 64) } };

        static GameplayCatalog Game(params string[] roomIds)
            => new GameplayCatalog { sourceVersion = "v1", rooms = roomIds.Select(id => new RoomDefinition { id = id }).ToArray() };

        [Fact]
        public void ALifeEndsOnTheDayTheAgeOfDeathIsReachedAndAgesMatchTheChart()
        {
            // Death age 90 passes validation against a one-room game; 80 in the next test does
            // not.
            var life = new LifeCatalog { schemaVersion = 1, sourceVersion = "v1", contentDigest = new string('b', 64), sources = Source, deathAge = 90 };
            life.Validate(Game("cell"));
            // Intake at 85: five years of 30 days to go.
            Assert.Equal(151, LifeRules.DayOfDeath(life, 85, 1));
            // Day 150 is still alive; the day of death itself counts as died.
            Assert.False(LifeRules.HasDied(life, 85, 1, 150));
            Assert.True(LifeRules.HasDied(life, 85, 1, 151));
            // LifeRules.AgeAt must agree with WorldConditionRules.AgeAt for the same intake age
            // and day.
            Assert.Equal(WorldConditionRules.AgeAt(40, 95), LifeRules.AgeAt(life, 40, 1, 95));
            // Intake on day 1 puts the next birthday on day 31, which is 26 days after day 5.
            Assert.Equal(26, LifeRules.DaysToNextBirthday(life, 40, 1, 5));
            Assert.Equal("Middle-aged", LifeRules.StageLabel(LifeRules.AgeAt(life, 40, 1, 400)));
        }

        [Fact]
        public void ALifeCatalogThatWouldEndACareerAtIntakeIsRefused()
        {
            var life = new LifeCatalog { schemaVersion = 1, sourceVersion = "v1", contentDigest = new string('b', 64), sources = Source, deathAge = 80 };
            Assert.Throws<ArgumentException>(() => life.Validate(Game("cell")));
        }

        [Fact]
        public void TheLifetimeCatalogNeedsARowForEveryRoomAndEveryNamedAction()
        {
            // Builds one action row for every inmate and officer action id and one room row per id
            // given, with only the law library marked legal.
            LongHorizonCatalog Catalog(params string[] roomIds) => new LongHorizonCatalog
            {
                schemaVersion = 1, sourceVersion = "v1", contentDigest = new string('c', 64), sources = Source, excavationComplete = 100,
                escapeReadinessRequired = 60, escapeOpportunityRequired = 50, escapeSecrecyRequired = 40, legalKnowledgeRequired = 60,
                casePreparationRequired = 75, conductRequired = 70, outsideSupportRequired = 40, filingsRequired = 3,
                serviceCreditsRequired = 2500, pensionStandingRequired = 80, financialReserveRequired = 500, cleanRecordRequired = 60,
                actions = LongHorizonRules.InmateActions.Concat(LongHorizonRules.OfficerActions)
                    .Select(id => new LongHorizonActionDefinition { id = id, label = id, risk = "Low", staminaCost = 5 }).ToArray(),
                rooms = roomIds.Select(id => new LongHorizonRoom { id = id, legal = id == "law-library" }).ToArray(),
            };
            var game = Game("cell", "law-library");
            Catalog("cell", "law-library").Validate(game);
            // Leaving out the row for the law library, which the game has, makes validation throw.
            Assert.Throws<ArgumentException>(() => Catalog("cell").Validate(game));

            var rules = Catalog("cell", "law-library");
            var fresh = new LongHorizonState();
            // Law library research is enabled while standing in the law library and disabled in
            // the cell.
            var here = LongHorizonRules.Availability(rules, fresh, "Inmate", "law-library", 100, "cell", 1);
            Assert.True(here.Single(a => a.action == "law-library-research").enabled);
            Assert.False(LongHorizonRules.Availability(rules, fresh, "Inmate", "cell", 100, "cell", 1)
                .Single(a => a.action == "law-library-research").enabled);
        }
    }
}
