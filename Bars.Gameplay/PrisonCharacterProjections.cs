/*
 * Turns a character document into the prison's view of that person. PrisonIntake validates the
 * document through CharacterUniverseRules, then builds a CharacterProfile with a coarse body
 * model, clamped height and weight, the nearest catalog skin and hair colours and a prison hair
 * style. Roster reuses that profile and adds the display name and an averaged muscle score.
 * CharacterRules separately vets and normalizes a chosen name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class RosterAppearance
    {
        public string characterName;
        public string modelId;
        public string sex;
        public string hairStyle;
        public string hairColor;
        public string skinTone;
        public int heightCm;
        public int weightKg;
        public int muscle;
        public int faceShape;
        public int shoulderWidth;
        public int intakeAge;
        public int muscleArms;
        public int muscleTorso;
        public int muscleLegs;
        public bool faceFromScan;
    }

    public static class PrisonCharacterProjections
    {
        /// <summary>
        /// Maps each hair style onto a few prison styles; PrisonIntake indexes this directly, so a
        /// style missing here throws KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<string, string> PrisonHair = new Dictionary<string, string>
        {
            ["buzz"] = "crop", ["crew"] = "crop", ["crop"] = "crop", ["fade"] = "fade",
            ["cornrows"] = "braids", ["box_braids"] = "braids", ["twists"] = "braids",
            ["locs"] = "locs", ["balding"] = "bald", ["shaved"] = "bald",
            ["pixie"] = "short", ["twa"] = "short", ["afro"] = "short", ["bun"] = "short",
            ["ponytail"] = "short", ["manbun"] = "short", ["long"] = "short"
        };

        public static string ModelId(CharacterDocument d)
        {
            // Takes the physique entry named in Corners with the greatest weight, breaking ties by
            // its position in Corners.
            var corners = d.body.physique.Where(p => CharacterUniverseRules.Corners.Contains(p.name)).OrderByDescending(p => p.weight).ThenBy(p => Array.IndexOf(CharacterUniverseRules.Corners, p.name)).FirstOrDefault();
            var body = corners == null ? "balanced" : corners.name switch
            {
                "muscle_max" => d.body.massKg >= 95 ? "power" : "athletic",
                "gut_max" or "broad_fat" or "obese" => "heavy",
                "hips_max" or "bust_max" => "balanced",
                "tall_thin" => "tall",
                "squat_max" or "petite" => "compact",
                _ => "lean"
            };
            // A document with no corner entry is balanced. From age 55 an athletic or balanced
            // body becomes veteran: muscle_max at 80 kg and age 60 gives veteran, while at 100 kg
            // it stays power.
            return (body == "athletic" || body == "balanced") && d.identity.ageYearsAtEpoch >= 55 ? "veteran" : body;
        }

        public static CharacterProfile PrisonIntake(CharacterDocument d, GameplayCatalog catalog)
        {
            CharacterUniverseRules.Validate(d);
            return new CharacterProfile
            {
                sex = d.identity.sex, modelId = ModelId(d),
                heightCm = Math.Max(145, Math.Min(213, CharacterUniverseRules.RoundAway(d.body.statureMm / 10.0))),
                weightKg = Math.Max(45, Math.Min(181, CharacterUniverseRules.RoundAway(d.body.massKg))),
                muscleArms = d.body.muscle.arms, muscleTorso = d.body.muscle.torso, muscleLegs = d.body.muscle.legs,
                faceShape = d.body.creator.faceShape, shoulderWidth = d.body.creator.shoulderWidth,
                skinTone = CharacterUniverseRules.Nearest(d.appearance.skin.srgb, catalog.skinTones),
                hairColor = CharacterUniverseRules.Nearest(d.appearance.hair.srgb, catalog.hairColors),
                hairStyle = PrisonHair[d.appearance.hair.style], intakeAge = d.identity.ageYearsAtEpoch
            };
        }

        public static RosterAppearance Roster(CharacterDocument d, GameplayCatalog catalog)
        {
            var intake = PrisonIntake(d, catalog);
            return new RosterAppearance
            {
                characterName = d.identity.name.display, modelId = intake.modelId, sex = intake.sex,
                heightCm = intake.heightCm, weightKg = intake.weightKg,
                muscle = CharacterUniverseRules.RoundAway((intake.muscleArms + intake.muscleTorso + intake.muscleLegs) / 3.0),
                hairStyle = intake.hairStyle, hairColor = intake.hairColor, skinTone = intake.skinTone, faceFromScan = false,
                faceShape = intake.faceShape, shoulderWidth = intake.shoulderWidth, intakeAge = intake.intakeAge,
                muscleArms = intake.muscleArms, muscleTorso = intake.muscleTorso, muscleLegs = intake.muscleLegs
            };
        }
    }

    public static class CharacterRules
    {
        public const string ReservedName = "New Arrival";
        /// <summary>
        /// Throws ArgumentException when CharacterNames rejects the input, with New Arrival
        /// reserved; otherwise returns the CharacterNames normalized form.
        /// </summary>
        public static string NormalizeName(string input)
        {
            if (!CharacterNames.IsValidGlobal(input, ReservedName))
                throw new ArgumentException("Choose a name with 2–24 letters or numbers; spaces, apostrophes, hyphens and periods are allowed. New Arrival is reserved.");
            return CharacterNames.Normalized(input);
        }
    }
}
