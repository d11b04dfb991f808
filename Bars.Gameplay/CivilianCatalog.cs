/*
 * Describes the kinds of civilian who come into the building: where each enters and is screened,
 * the rooms it works in and the moments it is present. Validate checks that description against
 * the gameplay catalog's rooms before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    // One civilian *kind*: a description of people, never a roster of them.
    [Serializable]
    public sealed class CivilianKind
    {
        public string id = "";
        public string name = "";
        public string entersAt = "";
        public string screenedAt = "";
        public string because = "";
        public bool escorted;
        public bool privileged;
        public string[] rooms = Array.Empty<string>();
        public int[] moments = Array.Empty<int>();
    }

    [Serializable]
    public sealed class CiviliansCatalog
    {
        public int schemaVersion = 1;
        public string note = "";
        public CivilianKind[] kinds = Array.Empty<CivilianKind>();

        /// <summary>
        /// First kind with exactly that id, or null when none matches.
        /// </summary>
        public CivilianKind Kind(string id) { return kinds.FirstOrDefault(k => k.id == id); }

        public void Validate(GameplayCatalog gameplay)
        {
            // Each check throws InvalidOperationException with its own label, so validation stops
            // at the first broken rule.
            void Require(bool ok, string label) { if (!ok) throw new InvalidOperationException("Civilians catalog: " + label); }
            Require(schemaVersion == 1, "schema " + schemaVersion + " is not 1");
            Require(kinds != null && kinds.Length > 0, "no kinds");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var k in kinds)
            {
                // Ids must be non-blank and unique under ordinal comparison, and may not be Inmate
                // or Officer.
                Require(!string.IsNullOrWhiteSpace(k.id) && ids.Add(k.id), "a kind with no id, or " + k.id + " twice");
                Require(k.id != "Inmate" && k.id != "Officer",
                    k.id + " is a role the institution seats, not a visit");
                Require(!string.IsNullOrWhiteSpace(k.name) && !string.IsNullOrWhiteSpace(k.because), k.id + " needs a name and a reason it is in the building");
                Require(gameplay.Room(k.entersAt) != null, k.id + " enters at " + k.entersAt + ", which is not a room");
                Require(gameplay.Room(k.screenedAt) != null, k.id + " is screened at " + k.screenedAt + ", which is not a room");
                Require(k.rooms != null && k.rooms.Length > 0, k.id + " works in no rooms");
                Require(k.rooms.Distinct().Count() == k.rooms.Length, k.id + " names a room twice");
                foreach (var r in k.rooms) Require(gameplay.Room(r) != null, k.id + " works in " + r + ", which is not a room");
                Require(k.moments != null && k.moments.Length > 0, k.id + " is never in the building");
                Require(k.moments.Distinct().Count() == k.moments.Length, k.id + " names a moment twice");
                // Moments are indices 0 through 4, each listed at most once; a kind without
                // moments would never be present.
                foreach (var m in k.moments) Require(m >= 0 && m <= 4, k.id + " is in the building at moment " + m);
            }
            // Privilege is checked after all kinds pass: only the kind with id attorney may carry
            // it.
            foreach (var k in kinds.Where(k => k.privileged))
                Require(k.id == "attorney", k.id + " is recorded as privileged, and only an attorney's meeting is");
        }
    }
}
