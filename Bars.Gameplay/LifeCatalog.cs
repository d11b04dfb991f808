using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>How long a life lasts: the age at which a character dies of old age.</summary>
    [Serializable]
    public sealed class LifeCatalog
    {
        public int schemaVersion;
        public string sourceVersion, contentDigest;
        public SourceDigest[] sources;
        public int deathAge;

        /// <summary>
        /// Death must come after the oldest intake age (85), so no career ends on its first day,
        /// and at or before 100, the oldest age the charts count to.
        /// </summary>
        public void Validate(GameplayCatalog game)
        {
            if (schemaVersion != 1 || sourceVersion != game.sourceVersion || contentDigest?.Length != 64
                || sources == null || sources.Length == 0
                || sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64)
                || deathAge <= 85 || deathAge > 100)
                throw new ArgumentException("Unsupported or unbound life catalog");
        }
    }
}
