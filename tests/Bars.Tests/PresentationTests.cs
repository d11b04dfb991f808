/*
 * Checks presentation rules against the catalog loaded from the data folder beside the test
 * binaries. One test runs the whole text front end to try the mirror. One calls the thrown-line
 * rule directly with hand-placed bodies. One checks every entry of the footstep floor table
 * against the catalog's rooms. The catalog is loaded once and shared, and the tests only read it.
 */
using Bars;
using Bars.Gameplay;
using Xunit;

namespace Bars.Tests
{
    /// <summary>What the presentation rules hand the engine, on the shipped catalogs: the mirror, a thrown line and the rooms' floors (the music cue after a fight is with the room fight in CareerViewsTests).</summary>
    public class PresentationTests
    {
        static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
        static readonly GameplayCatalog Catalog = BarsProgram.LoadCatalog(Data);

        [Fact]
        public void TheMirrorRefusesAManAndKeepsNoLook()
        {
            var save = Directory.CreateTempSubdirectory("bars-career").FullName;
            var output = new StringWriter();
            // Same intake script as StartTests.Allocate, then a mirror request for a blush look,
            // then quit.
            var input = "name Ash Cole\nroll\n" + string.Concat(Enumerable.Repeat("add 1\nadd 2\nadd 3\nadd 4\n", 6)) + "done\nmirror more makeup-blush\nquit\n";
            Assert.Equal(0, BarsProgram.Run(new StringReader(input), output, save, Data));
            Assert.Contains(MakeupRules.NotAWomensCounter, output.ToString());
            // The refused look leaves no makeup file in the save folder, so nothing about it
            // persists.
            Assert.False(File.Exists(Path.Combine(save, "makeup.txt")));
        }

        [Fact]
        public void AThrownLineStopsAtTheNearestBodyOnIt()
        {
            var room = Catalog.roomGeometry.rooms[0];
            var bodies = new[]
            {
                new RoomResidentPosition { residentId = "target", point = new RoomPoint(0.8f, 0.5f) },
                new RoomResidentPosition { residentId = "beside", point = new RoomPoint(0.5f, 0.9f) },
                new RoomResidentPosition { residentId = "far", point = new RoomPoint(0.7f, 0.5f) },
                new RoomResidentPosition { residentId = "near", point = new RoomPoint(0.4f, 0.51f) },
            };
            // The thrower stands at x 0.2 and aims at the target at x 0.8 on the same y. "far"
            // sits on that line but beyond "near", "near" is only 0.01 off it, and "beside" is
            // well off it, so the nearest blocking body is "near".
            var line = ThrownLineRules.Between(room, Catalog.roomGeometry.bodyRadius, new RoomPoint(0.2f, 0.5f), bodies[0].point, bodies, "you", "target");
            Assert.False(line.clear);
            Assert.Equal("near", line.stoppedBy);
            // Points are fractions of the room, so the flight from x 0.2 to x 0.4 spans 0.2 of the
            // width, checked to three decimals.
            Assert.Equal(0.2f * room.width, line.metresFlown, 3);
        }

        [Fact]
        public void EveryRoomTheFootstepTableNamesIsAShippedRoomAndGetsItsFloor()
        {
            // Each table entry must match some catalog room by short name, and FloorFor with that
            // room's zone must give back the entry's floor.
            Assert.All(FootstepRules.RoomFloors, entry =>
                Assert.Contains(Catalog.rooms, room => room.shortName == entry.room && FootstepRules.FloorFor(room.shortName, room.zoneId) == entry.floor));
        }
    }
}
