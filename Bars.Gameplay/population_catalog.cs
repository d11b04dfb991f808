/*
 * Plain serializable records describe a population catalog: name and occupation pools plus twelve
 * monthly seasons, each splitting a count of 1000 across eight zones. PopulationCatalog.Validate
 * rejects, by throwing, any catalog outside that fixed shape, so the shape rules hold only after
 * it returns normally. OfflinePopulationResident is a separate record for a single resident.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class PopulationZone
    {
        public string id;
        public string label;
        /// <summary>
        /// Validate requires the counts in a season to be non-negative and to total 1000, and both
        /// checks matter: six zones of 125 plus zones of 255 and -5 still sum to 1000, so only the
        /// negative check catches them.
        /// </summary>
        public int count;
    }

    [Serializable]
    public sealed class PopulationSeason
    {
        public int month;
        public string seasonLabel;
        public string weatherClassification;
        public PopulationZone[] zones;
    }

    [Serializable]
    public sealed class PopulationCatalog
    {
        public int schemaVersion;
        public string sourceVersion;
        /// <summary>
        /// Validate checks only that the digest is 64 characters long, not what those characters
        /// are.
        /// </summary>
        public string contentDigest;
        public SourceDigest[] sources;
        public string[] firstNames;
        public string[] lastNames;
        public string[] middleInitials;
        public string[] inmateOccupations;
        public string[] officerOccupations;
        public PopulationSeason[] seasons;

        /// <summary>
        /// Every rule throws the same ArgumentException message, so a caller cannot tell which
        /// check failed. A null array fails because ?.Length gives null, which never equals 12 or
        /// 64.
        /// </summary>
        public void Validate()
        {
            // A catalog is accepted only at schema version 1, with a 64-character content digest
            // and exactly twelve seasons.
            if (schemaVersion != 1 || contentDigest?.Length != 64 || seasons?.Length != 12)
                throw new ArgumentException("Unsupported population catalog");
            // Every name and occupation list must be non-empty with no blank entries.
            if (new[] { firstNames, lastNames, middleInitials, inmateOccupations, officerOccupations }
                .Any(a => a == null || a.Length == 0 || a.Any(string.IsNullOrWhiteSpace)))
                throw new ArgumentException("Unsupported population catalog");
            // Each month from 1 to 12 appears once, each with eight uniquely identified zones
            // whose non-negative counts total exactly 1000.
            if (seasons.Select(s => s.month).Distinct().Count() != 12 || seasons.Any(s =>
                s.month < 1 || s.month > 12 || s.zones == null || s.zones.Length != 8
                || s.zones.Sum(z => z.count) != 1000 || s.zones.Any(z => z.count < 0)
                || s.zones.Select(z => z.id).Distinct().Count() != s.zones.Length))
                throw new ArgumentException("Unsupported population catalog");
        }
    }

    public sealed class OfflinePopulationResident
    {
        public string id;
        public string displayName;
        public string role;
        public string occupation;
        public string trait;
        public string locationId;
        public string status;
        public int slot;
        public int daysDown;
        public NpcPersona persona;
        /// <summary>
        /// Starts as an empty string, while the other reference fields default to null.
        /// </summary>
        public string bankEntryId = "";
    }
}
