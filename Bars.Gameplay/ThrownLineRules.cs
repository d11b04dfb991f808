/*
 * Decides whether a throw between two room points reaches its target or is stopped by the nearest
 * body in its path, and how long it flies at a fixed 10 metres per second. Points are scaled by
 * the room's width and depth into metres, and each other body is treated as a circle of
 * bodyRadius. Answerable compares the flight time with a defence window taken from the combat
 * catalog's frame counts.
 */
using System;
using System.Collections.Generic;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class ThrownLine
    {
        /// <summary>
        /// True when no body blocks; when false, stoppedBy and metresFlown describe the nearest
        /// blocker.
        /// </summary>
        public bool clear;
        public float metresToTarget;
        public float metresFlown;
        public float flightSeconds;
        public string stoppedBy = "";
    }

    /// <summary>Whether something thrown across a room reaches its target or hits a body on
    ///   the way, and how long it is in the air.</summary>
    public static class ThrownLineRules
    {
        public const float MetresPerSecond = 10f;

        /// <summary>
        /// Index 1 is the longest window and index 0 the shortest; the float cast avoids integer
        /// division. Example: 12 frames at 60 per second is 0.2 seconds.
        /// </summary>
        public static float WindowSeconds(CombatMoveCatalog catalog, bool longest)
            => (float)(longest ? catalog.defenceWindowFrames[1] : catalog.defenceWindowFrames[0])
               / catalog.framesPerSecond;

        /// <summary>A throw can be answered when it is in the air at least as long as the
        ///   defence window.</summary>
        public static bool Answerable(ThrownLine line, float windowSeconds)
            => line != null && line.flightSeconds >= windowSeconds;

        public static ThrownLine Between(RoomGeometryEntry room, float bodyRadius, RoomPoint from,
            RoomPoint to, IEnumerable<RoomResidentPosition> bodies, string throwerId,
            string targetId)
        {
            if (room == null || from == null || to == null)
            {
                throw new ArgumentException("A thrown line needs a room and two points.");
            }
            // Written as !(x > 0) so NaN is rejected along with zero and negative radii.
            if (!(bodyRadius > 0f))
            {
                throw new ArgumentException("A thrown line needs the body radius the room geometry carries.");
            }

            float fromX = from.x * room.width;
            float fromY = from.y * room.depth;
            float toX = to.x * room.width;
            float toY = to.y * room.depth;
            float dx = toX - fromX;
            float dy = toY - fromY;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);

            var line = new ThrownLine
            {
                clear = true,
                stoppedBy = "",
                metresToTarget = length,
                metresFlown = length,
            };

            // A zero-length throw skips the body check and stays clear, with a flight time of 0.
            if (length > 0.0001f)
            {
                float nearest = float.MaxValue;
                foreach (var body in bodies ?? Array.Empty<RoomResidentPosition>())
                {
                    if (body?.point == null || body.residentId == throwerId
                                            || body.residentId == targetId)
                    {
                        continue;
                    }
                    float bx = body.point.x * room.width - fromX;
                    float by = body.point.y * room.depth - fromY;
                    // Projects the body onto the throw as a fraction of its length; bodies behind
                    // the thrower or at or beyond the target are skipped.
                    float along = (bx * dx + by * dy) / (length * length);
                    if (along <= 0f || along >= 1f)
                    {
                        continue;
                    }
                    float offX = bx - along * dx;
                    float offY = by - along * dy;
                    // Compares squared distances to avoid a square root. Example: a throw from
                    // (0,0) to (10,0) metres with a body at (4,0.3) and radius 0.4 gives along 0.4
                    // and offset 0.3, so the body blocks at 4 metres and the flight lasts 0.4
                    // seconds.
                    if (offX * offX + offY * offY > bodyRadius * bodyRadius)
                    {
                        continue;
                    }
                    float metres = along * length;
                    // Keeps only the blocker nearest the thrower, whatever order the bodies arrive
                    // in.
                    if (metres >= nearest)
                    {
                        continue;
                    }
                    nearest = metres;
                    line.clear = false;
                    line.stoppedBy = body.residentId;
                    line.metresFlown = metres;
                }
            }

            // Uses the blocked distance when stopped, so an early hit has a shorter flight and is
            // less likely to pass Answerable.
            line.flightSeconds = line.metresFlown / MetresPerSecond;
            return line;
        }
    }
}
