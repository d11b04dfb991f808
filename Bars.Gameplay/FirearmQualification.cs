using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    // Firearms qualification: the weapons, their courses and passing scores, and the keeping of them.
    [System.Serializable]
    public sealed class FirearmWeapon
    {
        public string id = "";
        public string name = "";
        public string post = "";
        public string note = "";
        public int courseRounds;
        public int passingRounds;
        public int roundsPerLoad;
    }

    [System.Serializable]
    public sealed class FirearmsCatalog
    {
        public int schemaVersion = 1;
        public int qualificationDays;
        public int practiceRoundsPerMarksmanshipPoint;
        public int marksmanshipMax;
        public string note = "";
        public FirearmWeapon[] weapons = Array.Empty<FirearmWeapon>();

        public FirearmWeapon Weapon(string id) => weapons.FirstOrDefault(w => w.id == id);

        public void Validate()
        {
            void Require(bool ok, string label)
            {
                if (!ok)
                    throw new InvalidOperationException("Firearms catalog: " + label);
            }

            Require(schemaVersion == 1, "schema " + schemaVersion + " is not 1");
            Require(qualificationDays > 0, "a qualification that never lapses is not a qualification");
            Require(practiceRoundsPerMarksmanshipPoint > 0 && marksmanshipMax > 0,
                "practice has to cost rounds and marksmanship has to have a ceiling");
            Require(weapons is not null && weapons.Length != 0, "no weapons");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (FirearmWeapon weapon in weapons)
            {
                Require(!string.IsNullOrWhiteSpace(weapon.id) && ids.Add(weapon.id), "a weapon with no id, or one declared twice");
                Require(!string.IsNullOrWhiteSpace(weapon.name) && !string.IsNullOrWhiteSpace(weapon.note),
                    weapon.id + " needs a name and a note saying where it is carried");
                Require(weapon.post == "tower" || weapon.post == "perimeter",
                    weapon.id + " is posted to '" + weapon.post + "', which is neither the tower nor the perimeter");
                Require(weapon.courseRounds > 0, weapon.id + " has no course of fire");
                // Passing must be strictly less than the course, so a course never needs every
                // round to hit.
                Require(weapon.passingRounds > 0 && weapon.passingRounds < weapon.courseRounds,
                    weapon.id + " passes at " + weapon.passingRounds + " of " + weapon.courseRounds);
                Require(weapon.roundsPerLoad > 0 && weapon.roundsPerLoad <= weapon.courseRounds,
                    weapon.id + " loads " + weapon.roundsPerLoad + " of a " + weapon.courseRounds + " round course");
            }
        }
    }

    // A score is only a score once it accounts for every round issued: fired and returned together
    // make up the issue, and a course shot short of its rounds is not a course at all.
    [System.Serializable]
    public sealed class FirearmScore
    {
        public string officerId = "";
        public string weaponId = "";
        public int day;
        public int roundsIssued;
        public int roundsFired;
        public int roundsReturned;
        public int hits;
    }

    public static class FirearmQualificationRules
    {
        public static bool Accounted(FirearmsCatalog catalog, FirearmScore score)
        {
            FirearmWeapon weapon = catalog?.Weapon(score?.weaponId ?? "");
            // A score for an unknown weapon, with a negative count or with nothing issued never
            // accounts. An unknown weapon also makes Passed false before its passing rounds are
            // read.
            if (weapon is null || score.day < 0 || score.roundsIssued <= 0
                || score.roundsFired < 0 || score.roundsReturned < 0 || score.hits < 0)
                return false;
            // Every round issued is either fired or returned.
            if (score.roundsFired + score.roundsReturned != score.roundsIssued)
                return false;
            // A hit is a round fired.
            if (score.hits > score.roundsFired)
                return false;
            // A course is the whole course: a score sheet short of it says the officer did not finish.
            return score.roundsFired == weapon.courseRounds;
        }

        public static bool Passed(FirearmsCatalog catalog, FirearmScore score)
            => Accounted(catalog, score) && score.hits >= catalog.Weapon(score.weaponId).passingRounds;

        // A qualification is good for the days its catalogue says and no further.
        public static bool Qualified(FirearmsCatalog catalog, IEnumerable<FirearmScore> scores,
            string officerId, string weaponId, int day)
            => (scores ?? Array.Empty<FirearmScore>()).Any(s => s is not null && s.officerId == officerId
                && s.weaponId == weaponId && s.day <= day && day - s.day < catalog.qualificationDays
                && Passed(catalog, s));

        // A post is open to an officer qualified on any weapon posted to it; a post with no weapon
        // posted to it is open to anyone.
        public static bool MayHoldPost(FirearmsCatalog catalog, IEnumerable<FirearmScore> scores,
            string officerId, string post, int day)
        {
            // Passing any one weapon posted to the post is enough; a post name that no weapon
            // carries has no requirement.
            FirearmWeapon[] posted = (catalog?.weapons ?? Array.Empty<FirearmWeapon>()).Where(w => w.post == post).ToArray();
            return posted.Length == 0 || posted.Any(w => Qualified(catalog, scores, officerId, w.id, day));
        }

        // Marksmanship earned from practice rounds, one point per the catalogue's rounds, held between
        // zero and the catalogue's ceiling.
        public static int Marksmanship(FirearmsCatalog catalog, int practiceRounds, int startingSkill)
        {
            if (practiceRounds < 0)
                throw new ArgumentException("Rounds cannot be negative.");
            // Long arithmetic keeps a large starting skill plus earned points from overflowing
            // before the clamp. For example, 250 rounds at 50 per point from skill 3 gives 8,
            // capped at marksmanshipMax and never below 0.
            long earned = startingSkill + (long)practiceRounds / catalog.practiceRoundsPerMarksmanshipPoint;
            return (int)Math.Max(0, Math.Min(catalog.marksmanshipMax, earned));
        }
    }
}
