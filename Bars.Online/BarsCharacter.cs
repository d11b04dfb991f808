/*
 * Holds a player's online character and converts it to and from JSON.
 * BarsCharacterReader.Character builds a BarsOnlineCharacter from one JSON object, using the same
 * defaults as the field initialisers for absent keys. Roster reads the player's own character and
 * everyone else's from the world's "character" object, and Profile reads the global name profile.
 * AppearanceBody writes the appearance and stat fields back out as a JSON object. Per-limb muscle
 * never comes from JSON: Character copies the single muscle value into all three limbs.
 */
using System;
using System.Linq;

namespace Bars.Online
{
    public sealed class BarsOnlineCharacter
    {
        public string playerId = "";
        public string displayName = "";
        public string sex = "Male";
        public string hairStyle = "crop";
        public string hairColor = "#24170F";
        public string skinTone = "#C68642";
        public string characterName = "New Arrival";
        public string modelId = "balanced";
        public int heightCm = 175;
        public int weightKg = 78;
        public int muscle = 50;
        public int faceShape = 50;
        public int shoulderWidth = 50;
        public int strength = 10;
        public int agility = 10;
        public int awareness = 10;
        public int presence = 10;
        public int intakeAge = 30;
        public int muscleArms = 50;
        public int muscleTorso = 50;
        public int muscleLegs = 50;
        public bool faceFromScan;

        /// <summary>
        /// MemberwiseClone makes a shallow copy, and every field is a string, int or bool, so the
        /// copy holds no mutable object shared with the original.
        /// </summary>
        public BarsOnlineCharacter Copy()
        {
            return (BarsOnlineCharacter)MemberwiseClone();
        }

        /// <summary>
        /// Integer division truncates toward zero: 50, 51 and 52 give 153 / 3 = 51, and 10, 10 and
        /// 11 give 31 / 3 = 10.
        /// </summary>
        public static int AverageMuscle(int arms, int torso, int legs)
        {
            return (arms + torso + legs) / 3;
        }
    }

    public sealed class BarsCharacterRoster
    {
        public BarsOnlineCharacter yours;
        public BarsOnlineCharacter[] roster = Array.Empty<BarsOnlineCharacter>();
    }

    public sealed class BarsGlobalCharacterProfile
    {
        public string characterName = "";
        public bool nameSet;
        public bool appearanceSet;
        public string[] carriedNames = Array.Empty<string>();
    }

    public static class BarsCharacterReader
    {
        /// <summary>
        /// playerId is the only field read with String instead of an Opt reader, so it has no
        /// default here. intakeAge is clamped to 18..85, e.g. 90 → 85 and 12 → 18. No other number
        /// is range-checked.
        /// </summary>
        public static BarsOnlineCharacter Character(BarsJsonValue value)
        {
            var character = new BarsOnlineCharacter
            {
                playerId = value.String("playerId"),
                displayName = value.OptString("displayName", ""),
                sex = value.OptString("sex", "Male"),
                heightCm = value.OptInt("heightCm", 175),
                weightKg = value.OptInt("weightKg", 78),
                muscle = value.OptInt("muscle", 50),
                hairStyle = value.OptString("hairStyle", "crop"),
                hairColor = value.OptString("hairColor", "#24170F"),
                skinTone = value.OptString("skinTone", "#C68642"),
                faceShape = value.OptInt("faceShape", 50),
                shoulderWidth = value.OptInt("shoulderWidth", 50),
                strength = value.OptInt("strength", 10),
                agility = value.OptInt("agility", 10),
                awareness = value.OptInt("awareness", 10),
                presence = value.OptInt("presence", 10),
                characterName = value.OptString("characterName", "New Arrival"),
                modelId = value.OptString("modelId", "balanced"),
                intakeAge = Math.Min(Math.Max(value.OptInt("intakeAge", 30), 18), 85),
            };
            // The limb values set by the initialisers are overwritten with the overall muscle, so
            // a character read here always has equal limbs.
            character.muscleArms = character.muscleTorso = character.muscleLegs = character.muscle;
            return character;
        }

        public static BarsCharacterRoster Roster(BarsJsonValue world)
        {
            // Object and Array are used instead of the Opt forms, so "character", "yours" and
            // "roster" are expected to be present. Every roster item goes through Character with
            // no kind filter.
            BarsJsonValue characters = world.Object("character");
            return new BarsCharacterRoster
            {
                yours = Character(characters.Object("yours")),
                roster = characters.Array("roster").Items.Select(Character).ToArray(),
            };
        }

        /// <summary>
        /// Only string items of carriedNames are kept, and an absent array gives an empty one.
        /// </summary>
        public static BarsGlobalCharacterProfile Profile(BarsJsonValue value)
        {
            return new BarsGlobalCharacterProfile
            {
                characterName = value.String("characterName"),
                nameSet = value.OptBoolean("nameSet", false),
                appearanceSet = value.OptBoolean("appearanceSet", false),
                carriedNames = value.OptArray("carriedNames")?.Items.Where(name => name.kind == BarsJsonKind.String)
                    .Select(name => name.AsString()).ToArray() ?? Array.Empty<string>(),
            };
        }

        /// <summary>
        /// Null strings are sent as empty strings. playerId, displayName, characterName,
        /// faceFromScan and the per-limb muscle values are not written, only the overall muscle.
        /// </summary>
        public static string AppearanceBody(BarsOnlineCharacter c)
        {
            return new BarsJsonObjectWriter()
                .Add("modelId", c.modelId ?? "")
                .Add("sex", c.sex ?? "")
                .Add("heightCm", c.heightCm)
                .Add("weightKg", c.weightKg)
                .Add("muscle", c.muscle)
                .Add("hairStyle", c.hairStyle ?? "")
                .Add("hairColor", c.hairColor ?? "")
                .Add("skinTone", c.skinTone ?? "")
                .Add("faceShape", c.faceShape)
                .Add("shoulderWidth", c.shoulderWidth)
                .Add("intakeAge", c.intakeAge)
                .Add("strength", c.strength)
                .Add("agility", c.agility)
                .Add("awareness", c.awareness)
                .Add("presence", c.presence)
                .ToString();
        }
    }
}
