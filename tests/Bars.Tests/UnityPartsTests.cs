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
        static UnityPartsTests()
            => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("bars-prefs").FullName);

        static void Send(object behaviour, string message)
            => behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);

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
            Assert.Equal(113, frames);
            var at = door.transform.localPosition;
            Assert.Equal(2f, at.x, 3);
            Assert.Equal(1.76f, at.z, 3);   // the leaf's own X, turned 90°, runs along world -Z

            BarsMotion.Reduced = true;
            Assert.Equal(1, OpenPlacedDoor().frames);
            BarsMotion.Reduced = false;
        }

        [Fact]
        public void SlidingDoorRaisesMovedOnlyOnAChangeAndRestoresWithoutIt()
        {
            var door = new GameObject().AddComponent<BarsSlidingDoor>();
            var moved = new List<bool>();
            Action<BarsSlidingDoor, bool> listen = (which, open) => { if (which == door) moved.Add(open); };
            BarsSlidingDoor.Moved += listen;
            door.SetOpen(true);
            door.SetOpen(true);
            door.RestoreOpen(false);
            BarsSlidingDoor.Moved -= listen;
            Assert.Equal(new[] { true }, moved);
            Assert.True(door.IsShut);
        }

        [Fact]
        public void ModuleRegistrationsArePresentOnceTheEngineLoads()
        {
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
            long newYearMorningUtc = DateTimeOffset.Parse("2025-01-01T06:30:00Z").ToUnixTimeMilliseconds();
            Assert.Equal(12, BarsPlatformZones.Month("America/Denver", "Mountain Standard Time", newYearMorningUtc));
            Assert.Equal(1, BarsPlatformZones.Month("America/Denver", "Mountain Standard Time", newYearMorningUtc + 3600_000));
            Assert.Equal(12, BarsPlatformZones.Month("Nowhere/Bars", "Mountain Standard Time", newYearMorningUtc));
            Assert.Throws<ArgumentOutOfRangeException>(() => BarsPlatformZones.Month("America/Denver", "Mountain Standard Time", -1));
        }

        [Fact]
        public void LampIntensityIsOneUnitPerFourHundredLumens()
        {
            Assert.Equal(2f, BarsHomeLight.Intensity(BarsHomeLight.BulbLumens));
            Assert.Equal(15f, BarsHomeLight.Intensity(BarsHomeLight.StreetLumens));
        }
    }
}
