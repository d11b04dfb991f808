using System;
using Bars.Gameplay;
using UnityEngine;

namespace Bars
{
    /// <summary>
    /// Where the player stands at home, read off the same marks that build it.
    ///
    /// The generated one-bedroom scene carries these on its own components, but Review Studio makes
    /// the scene a different way and cannot see them. A scanned home has no mark of its own, so
    /// BarsHomeFurnishing places these once it knows where the rooms are.
    /// </summary>
    public sealed class BarsHomePlace : MonoBehaviour
    {
        /// <summary>
        /// Marks are in this object's local space and become world positions on each read, so
        /// moving the home moves them too.
        /// </summary>
        public Vector3 wakeAt, wakeFacing = Vector3.forward;
        public Vector3 homeAt, homeFacing = Vector3.forward;
        public Vector3 eveningAt, eveningFacing = Vector3.forward;
        public Vector3 carDoor;
        public Vector3[] walk = new Vector3[0];

        // The frame each visitor stands at, hung the way it hangs, and how far the lens opens.
        public string[] standIds = new string[0];
        /// <summary>
        /// These arrays are read by index alongside standIds.
        /// </summary>
        public Vector3[] standAt = new Vector3[0], standFacing = new Vector3[0];
        public Vector3[] standCamera = new Vector3[0];
        public float[] standFov = new float[0];

        /// <summary>The marks on a room, or null where there is no room.</summary>
        public static BarsHomePlace Of(BarsReviewRoom place) => place != null ? place.GetComponent<BarsHomePlace>() : null;

        public (Vector3 at, Quaternion facing) Wake => Mark(wakeAt, wakeFacing);
        public (Vector3 at, Quaternion facing) DroveHome => Mark(homeAt, homeFacing);
        public (Vector3 at, Quaternion facing) Evening => Mark(eveningAt, eveningFacing);
        public Vector3 CarDoor => transform.TransformPoint(carDoor);

        /// <summary>A mark as a place and the way to face, in the world this sits in.</summary>
        Quaternion Facing(Vector3 facing)
        {
            // Facing is flattened to the ground so the player stays upright. A direction with no
            // horizontal length (squared length 1e-6 or less) falls back to this object's forward.
            var f = transform.TransformDirection(facing); f.y = 0f;
            return Quaternion.LookRotation(f.sqrMagnitude > 1e-6f ? f.normalized : transform.forward, Vector3.up);
        }

        (Vector3 at, Quaternion facing) Mark(Vector3 at, Vector3 facing) => (transform.TransformPoint(at), Facing(facing));

        /// <summary>How wide the lens is at this stand, or 60 where nobody has measured it.</summary>
        public float FovAt(int i) => standFov != null && i >= 0 && i < standFov.Length && standFov[i] > 1f ? standFov[i] : 60f;

        /// <summary>
        /// Only horizontal distance counts. Standing 1.2 m from the door but 1 m above it is still
        /// at the car.
        /// </summary>
        public bool AtCar(Vector3 feet) { var d = feet - CarDoor; d.y = 0f; return d.magnitude <= CarReach; }

        /// <summary>How close the player has to be to the car's door to open it, in metres.</summary>
        public const float CarReach = 1.5f;

        /// <summary>The room standing at a feet point, preferring the smallest one containing it.</summary>
        public BarsReviewRoom AreaAt(Vector3 feet)
        {
            // The smallest containing room wins, so a room nested in a larger one is preferred.
            // Inactive rooms count, the first of equal volumes is kept, and the result is null
            // where no room contains the point.
            BarsReviewRoom found = null;
            float smallest = float.MaxValue;
            foreach (var room in GetComponentsInChildren<BarsReviewRoom>(true))
            {
                if (!room.Contains(feet)) continue;
                float volume = room.interiorSize.x * room.interiorSize.y * room.interiorSize.z;
                if (volume < smallest) { found = room; smallest = volume; }
            }
            return found;
        }

        /// <summary>Where the player stands when the gate opens, in the bedroom or out at the car.</summary>
        public (Vector3 at, Quaternion facing) Arrival(HomeWindow window, bool droveHome)
            => window == HomeWindow.Morning ? Wake : droveHome ? DroveHome : Evening;
    }
}
