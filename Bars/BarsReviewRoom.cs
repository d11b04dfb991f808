using UnityEngine;

namespace Bars
{
    /// <summary>
    /// A room of the home as the review interior lays it out: a box of interiorSize standing on
    /// this object's floor, centred on it across, in its own space.
    /// </summary>
    public sealed class BarsReviewRoom : MonoBehaviour
    {
        public Vector3 interiorSize;

        /// <summary>Whether feet at this world point stand inside the room, from the floor up to the ceiling.</summary>
        public bool Contains(Vector3 feet)
        {
            var local = transform.InverseTransformPoint(feet);
            return System.Math.Abs(local.x) <= interiorSize.x / 2f && local.y >= 0f && local.y <= interiorSize.y
                && System.Math.Abs(local.z) <= interiorSize.z / 2f;
        }
    }
}
