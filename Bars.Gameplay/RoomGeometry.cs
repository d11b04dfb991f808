/*
 * Holds each room's size and entry point along with a body radius and height, and checks that the
 * geometry catalog is bound to a given gameplay catalog.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class RoomGeometryCatalog
    {
        public int schemaVersion;
        public string sourceVersion;
        public string gameplayDigest;
        public string contentDigest;
        public string unityVersion;
        public float bodyRadius;
        public float bodyHeight;
        public SourceDigest[] sources;
        public RoomGeometryEntry[] rooms;
        /// <summary>
        /// Returns the first entry with the id, or null when none matches.
        /// </summary>
        public RoomGeometryEntry Room(string id) => rooms.FirstOrDefault(r => r.id == id);
        /// <summary>
        /// Any failed check throws one ArgumentException. The checks are: schema 1, matching source
        /// version and digest, 64-character digests, unique non-blank source paths, one entry per
        /// gameplay room with unique known ids, positive finite sizes, and entry coordinates within
        /// 0.05..0.95. Height must exceed two radii, so a radius of 0.3 needs a height above 0.6.
        /// </summary>
        public void Validate(GameplayCatalog gameplay)
        {
            if (schemaVersion != 1 || sourceVersion != gameplay.sourceVersion ||
                gameplayDigest != gameplay.contentDigest || contentDigest?.Length != 64 ||
                string.IsNullOrWhiteSpace(unityVersion) || !Finite(bodyRadius) ||
                !Finite(bodyHeight) || bodyRadius <= 0 || bodyHeight <= bodyRadius * 2 ||
                sources == null || sources.Length == 0 || sources.Any(s => s == null ||
                string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64) ||
                sources.Select(s => s.path).Distinct().Count() != sources.Length ||
                rooms?.Length != gameplay.rooms.Length || rooms.Any(r => r == null ||
                gameplay.Room(r.id) == null || !Finite(r.width) ||
                !Finite(r.depth) || r.width <= 0 || r.depth <= 0 ||
                r.entry == null || !Finite(r.entry.x) ||
                !Finite(r.entry.y) || r.entry.x is < .05f or > .95f ||
                r.entry.y is < .05f or > .95f) || rooms.Select(r => r.id).Distinct().Count() != rooms.Length)
                throw new ArgumentException("Unsupported or unbound room geometry catalog");
        }
        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        internal static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
    }

    [Serializable]
    public sealed class RoomGeometryEntry
    {
        public string id;
        public float width;
        public float depth;
        public RoomPoint entry;
    }
}
