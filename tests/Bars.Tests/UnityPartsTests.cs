/*
 * Drives Unity components outside the engine by invoking their messages by name through reflection
 * and stepping time with Time.deltaTime. It covers sliding-door motion and its static Moved event,
 * the engine's type registrations, and month lookup in a named time zone. It also covers home
 * arrival points and area lookup, the per-career home ledger file, and lamp intensity.
 * BarsMotion.Reduced is static, so the door test resets it before finishing.
 */
using System.Reflection;
using Bars;
using Unity.U2D.Physics;
using UnityEngine;
using Xunit;

namespace Bars.Tests
{
    /// <summary>The Unity components and helpers, driven as Unity drives them: messages sent by name, frame by frame.</summary>
    public class UnityPartsTests
    {
        /// <summary>
        /// Points XDG_CONFIG_HOME at a fresh temp folder for the whole process before any test here
        /// runs.
        /// </summary>
        static UnityPartsTests()
            => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("bars-prefs").FullName);

        /// <summary>
        /// Finds an instance method by name, public or not, and calls it with no arguments; a
        /// missing method makes the send a no-op through the null-conditional.
        /// </summary>
        static void Send(object behaviour, string message)
            => behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);

        /// <summary>
        /// Places the leaf at (2, 0, 3) turned about Y, then steps Update at 0.02 s until the door
        /// reports open. The 1000-frame cap stops a door that never opens from hanging the test.
        /// </summary>
        static (BarsSlidingDoor door, int frames) OpenPlacedDoor()
        {
            var leaf = new GameObject();
            leaf.transform.localPosition = new Vector3(2f, 0f, 3f);
            leaf.transform.localRotation = new Quaternion(0f, MathF.Sqrt(0.5f), 0f, MathF.Sqrt(0.5f));   // 90° about Y
            var door = leaf.AddComponent<BarsSlidingDoor>();
            Send(door, "Awake");
            door.SetOpen(true);
            int frames = 0;
            while (!door.IsOpen && frames < 1000) { Time.deltaTime = 0.02f; Send(door, "Update"); frames++; }
            return (door, frames);
        }

        [Fact]
        public void SlidingDoorOpensOverFramesAndSnapsUnderReducedMotion()
        {
            BarsMotion.Reduced = false;
            var (door, frames) = OpenPlacedDoor();
            // 113 frames at 0.02 s is about 2.26 s of motion.
            Assert.Equal(113, frames);
            var at = door.transform.localPosition;
            Assert.Equal(2f, at.x, 3);
            // z goes from 3 to 1.76, a travel of 1.24, while x stays at 2.
            Assert.Equal(1.76f, at.z, 3);   // the leaf's own X, turned 90°, runs along world -Z

            BarsMotion.Reduced = true;
            // With reduced motion the door is open after a single Update.
            Assert.Equal(1, OpenPlacedDoor().frames);
            // Restores the static flag so other tests see normal motion.
            BarsMotion.Reduced = false;
        }

        [Fact]
        public void SlidingDoorRaisesMovedOnlyOnAChangeAndRestoresWithoutIt()
        {
            var door = new GameObject().AddComponent<BarsSlidingDoor>();
            var moved = new List<bool>();
            // Moved is static and shared by every door, so the listener keeps only this door's
            // events and is removed afterwards.
            Action<BarsSlidingDoor, bool> listen = (which, open) => { if (which == door) moved.Add(open); };
            BarsSlidingDoor.Moved += listen;
            door.SetOpen(true);
            door.SetOpen(true);
            door.RestoreOpen(false);
            BarsSlidingDoor.Moved -= listen;
            // The repeated SetOpen(true) raised nothing, and RestoreOpen shut the door without
            // raising Moved.
            Assert.Equal(new[] { true }, moved);
            Assert.True(door.IsShut);
        }

        [Fact]
        public void ModuleRegistrationsArePresentOnceTheEngineLoads()
        {
            // Registered names map both to types and to factories that build instances.
            Assert.Equal(typeof(PhysicsComposer.Layer),
                TypeManagerV2.Types["UnityEngine__PhysicsCore2DModule____Unity__U2D__Physics__PhysicsComposer__Layer"]);
            Assert.IsType<PhysicsCoreSettings2D>(
                TypeManagerV2.Create("UnityEngine__PhysicsCore2DModule____Unity__U2D__Physics__PhysicsCoreSettings2D"));
            Assert.IsType<PhysicsLayers.LayerNames>(
                TypeManagerV2.Create("UnityEngine__PhysicsCore2DModule____Unity__U2D__Physics__PhysicsLayers__LayerNames"));
        }

        [Fact]
        public void DenverMonthFollowsLocalTimeAndFallsBackToTheWindowsZone()
        {
            // Half past six UTC is 23:30 the evening before in Denver, seven hours behind in
            // winter, so the month is still December.
            long newYearMorningUtc = DateTimeOffset.Parse("2025-01-01T06:30:00Z").ToUnixTimeMilliseconds();
            Assert.Equal(12, BarsPlatformZones.Month("America/Denver", "Mountain Standard Time", newYearMorningUtc));
            // One hour later it is 00:30 in Denver and the month becomes January.
            Assert.Equal(1, BarsPlatformZones.Month("America/Denver", "Mountain Standard Time", newYearMorningUtc + 3600_000));
            // An unknown zone id falls back to the second, Windows-style id and gives the same
            // answer.
            Assert.Equal(12, BarsPlatformZones.Month("Nowhere/Bars", "Mountain Standard Time", newYearMorningUtc));
            // A negative millisecond count is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => BarsPlatformZones.Month("America/Denver", "Mountain Standard Time", -1));
        }

        [Fact]
        public void HomeMarksReadInTheWorldAndTheSmallestRoomHoldsTheFeet()
        {
            var home = new GameObject();
            home.transform.localPosition = new Vector3(10f, 0f, 0f);
            var place = home.AddComponent<BarsHomePlace>();
            place.wakeAt = new Vector3(1f, 0f, 2f);
            place.wakeFacing = new Vector3(1f, 0.5f, 0f);
            place.homeAt = new Vector3(-3f, 0f, 0f);
            BarsReviewRoom Room(Vector3 at, Vector3 size)
            {
                var go = new GameObject();
                go.transform.SetParent(home.transform, false);
                go.transform.localPosition = at;
                var room = go.AddComponent<BarsReviewRoom>();
                room.interiorSize = size;
                return room;
            }
            var house = Room(new Vector3(), new Vector3(10f, 3f, 10f));
            var bedroom = Room(new Vector3(1f, 0f, 2f), new Vector3(4f, 3f, 4f));

            // Marks are local to the home at x 10, so the morning wake point (1, 0, 2) lands at
            // world x 11.
            var (at, facing) = place.Arrival(Gameplay.HomeWindow.Morning, true);
            Assert.Equal(11f, at.x, 4);
            var ahead = facing * Vector3.forward;
            Assert.Equal(1f, ahead.x, 4);                 // flattened to the ground
            Assert.Equal(0f, ahead.y, 4);
            // The evening point at local x -3 lands at world x 7.
            Assert.Equal(7f, place.Arrival(Gameplay.HomeWindow.Evening, true).at.x, 4);
            // This point lies inside both rooms, and the smaller bedroom is chosen.
            Assert.Same(bedroom, place.AreaAt(new Vector3(11f, 0f, 2f)));
            // Expected to fall in the house but outside the bedroom, while the point at x 30 lies
            // in neither.
            Assert.Same(house, place.AreaAt(new Vector3(14f, 0f, -4f)));
            Assert.Null(place.AreaAt(new Vector3(30f, 0f, 0f)));
        }

        [Fact]
        public void TheHomeLedgerKeepsTheLatestMorningLeftAndStartsEmptyFromADamagedFile()
        {
            var root = Directory.CreateTempSubdirectory("bars-home").FullName;
            BarsHomeLedgerStore.MarkLeft(root, "c1", 7);
            // A smaller day does not replace a larger one, so the ledger keeps 7.
            BarsHomeLedgerStore.MarkLeft(root, "c1", 5);
            Assert.Equal(7, BarsHomeLedgerStore.Load(root, "c1").morningLeftDay);
            // The exact file text, with schema version, career id and day.
            Assert.Equal("{\"schemaVersion\":1,\"careerId\":\"c1\",\"morningLeftDay\":7}", File.ReadAllText(BarsHomeLedgerStore.PathFor(root, "c1")));
            File.WriteAllText(BarsHomeLedgerStore.PathFor(root, "c1"), "{ not json");
            // An unreadable file loads as an empty ledger with day 0, as does a career that has no
            // file.
            Assert.Equal(0, BarsHomeLedgerStore.Load(root, "c1").morningLeftDay);
            Assert.Equal(0, BarsHomeLedgerStore.Load(root, "another").morningLeftDay);
        }

        [Fact]
        public void LampIntensityIsOneUnitPerFourHundredLumens()
        {
            Assert.Equal(2f, BarsHomeLight.Intensity(BarsHomeLight.BulbLumens));
            Assert.Equal(15f, BarsHomeLight.Intensity(BarsHomeLight.StreetLumens));
        }
    }
}
