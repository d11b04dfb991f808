/*
 * Exercises gameplay rules with small hand-built catalogs rather than shipped data. It covers
 * fixture inspection and tampering on a persisted world, the options a bum request offers,
 * character name normalization, and the face-off cache's acceptance of a GLB plus entry pack. Each
 * rule is called directly and judged only by the values it returns.
 */
using Bars.Gameplay;
using Xunit;

namespace Bars.Tests
{
    /// <summary>Fixtures inspected and tampered, a bum request, names under the supplemented normalization, and face-off packs.</summary>
    public class PropertyAndFavourRulesTests
    {
        [Fact]
        public void AFixtureIsInspectedOnceAndTamperedOnceUnderItsRoomKey()
        {
            var game = new GameplayCatalog { rooms = new[] { new RoomDefinition { id = "cell-1", shortName = "Cell" } } };
            var property = new PropertyCatalog
            {
                segregationLockMinutes = 60, segregationRangeIds = new[] { "segregation-a-range", "segregation-b-range" },
                roomFixtures = new[] { new PropertyRoomFixtures { roomId = "cell-1", fixtures = new[] {
                    new PropertyFixture { id = "bunk", label = "Bunk", kind = "BUNK", possibleFinds = "Under the mattress.", riskLabel = "MODERATE ATTENTION" } } } },
            };
            // Runs the bunk fixture with fresh meters, progress and vitals, so only the world, the
            // tamper flag and the role vary between calls.
            PropertyOutcome Act(PropertyWorld w, bool tamper, string role = "Inmate")
                => PropertyRules.Fixture(game, property, w, role, new CareerMeters(), new ShiftProgress(), new CareerVitals(), "bunk", "Bunk", "BUNK", tamper, 1_000);
            var start = new PropertyWorld { locationId = "cell-1" };
            var inspected = Act(start, false);
            // Keys join room id and fixture id with "::".
            Assert.Equal(new[] { "cell-1::bunk" }, inspected.world.searchedFixtureKeys);
            Assert.Equal(1, inspected.world.fixtureInspections);
            Assert.Equal(1, Act(inspected.world, false).world.fixtureInspections);      // a second look is refused
            var tampered = Act(inspected.world, true);
            Assert.Equal(new[] { "cell-1::bunk" }, tampered.world.tamperedFixtureKeys);
            Assert.Equal(1, tampered.world.fixtureTampering);
            // An officer tampering with the untouched start world records nothing.
            Assert.Equal(0, Act(start, true, "Officer").world.fixtureTampering);
            // The start world still has no searched keys after being passed in, so Fixture hands
            // back a changed world without altering the one it was given.
            Assert.Empty(start.searchedFixtureKeys);
        }

        [Fact]
        public void ABumRequestNamesTheItemTheResidentHoldsOrSaysTheyHaveNone()
        {
            var favour = new FavourCatalog
            {
                strangerPenalty = 26, churchGenerosityBonus = 30,
                requests = new[]
                {
                    new BumRequest { id = "wash", label = "Something to wash with", pitch = "Can you spare it?", cost = 5, itemIds = new[] { "energy-drink", "basic-hygiene-kit" } },
                    new BumRequest { id = "buzz", label = "A drink", pitch = "Anything cold?", cost = 10, itemIds = new[] { "energy-drink" } },
                },
                itemNames = new[]
                {
                    new FavourItemName { id = "energy-drink", name = "Energy drink" },
                    new FavourItemName { id = "basic-hygiene-kit", name = "Hygiene kit" },
                },
            };
            var resident = new OfflinePopulationResident { id = "r1", role = "Inmate", occupation = "Unassigned", persona = new NpcPersona { behaviorWeights = new NpcBehavior() } };
            // The assertions show the resident holds the hygiene kit but not the energy drink.
            var options = BumRules.Options(favour, "w", resident, new ResidentRelationship(), 0, false, 0, Array.Empty<string>());
            var wash = options.Single(o => o.requestId == "wash");
            Assert.True(wash.theyHaveIt);
            // The wash request lists the energy drink first, yet the option names the hygiene kit,
            // the item the resident actually holds.
            Assert.Equal("basic-hygiene-kit", wash.itemId);
            Assert.Equal("Hygiene kit", wash.itemName);
            Assert.Equal("Can you spare it?", wash.pitch);
            var buzz = options.Single(o => o.requestId == "buzz");
            Assert.False(buzz.theyHaveIt);
            // The buzz request lists only the drink, so it is offered with this reason instead of
            // an item.
            Assert.Equal("They do not have it on them right now.", buzz.reason);
        }

        [Fact]
        public void OutlinedLettersAndDigitsInANameNormalizeToPlainOnes()
        {
            // The assertion shows these four supplementary code points map to plain A, B, 1 and 2,
            // and the space between them is kept.
            Assert.Equal("AB 12", CharacterNames.Normalized("\U0001CCD6\U0001CCD7 \U0001CCF1\U0001CCF2"));
            Assert.True(CharacterNames.IsValid("\U0001CCD6sh"));
            // The expected value has single spaces and no padding, so Normalized both folds
            // full-width letters (as NFKC does) and trims and collapses whitespace.
            Assert.Equal("Ｊｏｈｎ Doe".Normalize(System.Text.NormalizationForm.FormKC), CharacterNames.Normalized("  Ｊｏｈｎ   Doe "));
        }

        [Fact]
        public void AFaceOffPackIsKeptOnlyWhenItsEntryNamesTheSameGlbAndBody()
        {
            var cache = new FaceOffCache(Directory.CreateTempSubdirectory("bars-faceoff").FullName);
            var glb = new byte[] { 1, 2, 3, 4 };
            // The pointer's sizes and SHA-256 digests always match the bytes being stored, so the
            // cases differ only in the body the entry names.
            FaceOffPointer Pointer(string entry) => new FaceOffPointer { body = "balanced_m01", glbBytes = glb.Length, glbSha256 = FaceOffCache.Sha256(glb),
                entryBytes = System.Text.Encoding.UTF8.GetByteCount(entry), entrySha256 = FaceOffCache.Sha256(System.Text.Encoding.UTF8.GetBytes(entry)) };
            // Store returns null when the pack is accepted and a reason string when it is refused.
            string Store(string entry) => cache.Store("chr_0123456789ab", 1, Pointer(entry), glb, System.Text.Encoding.UTF8.GetBytes(entry), UnityEngine.JsonUtility.FromJson<FaceOffEntry>);
            // Builds entry JSON that names the same 4-byte GLB and its digest, varying only the
            // body model.
            string Entry(string body) => "{\"glb\":{\"bytes\":4,\"sha256\":\"" + FaceOffCache.Sha256(glb) + "\"},\"body\":{\"model\":\"" + body + "\"}}";
            Assert.Null(Store(Entry("balanced_m01")));
            Assert.Equal("the entry is for another body", Store(Entry("power_m02")));
            // A value without the model-id form is reported as naming no body model, wrapped in
            // the entry-read failure.
            Assert.Equal("the entry file does not read: the entry names no body model", Store(Entry("Balanced")));
        }
    }
}
