/*
 * Declares the shape of a character document as plain classes with public fields and no behaviour.
 * CharacterDocument is the root and holds one object per section, identity, body, appearance,
 * ledger, personality, voice and bank, plus a string array of games. Several small types are
 * shared between sections, such as UniverseTrait for every trait list and BankAsset for each
 * stored file. The Chargen types describe a separate personality record and contract, and the root
 * carries a ChargenPersonality only in memory.
 */
using System;

namespace Bars.Gameplay {
    [Serializable] public sealed class UniverseName { public string given; public string family; public string display; }

    [Serializable]
    public sealed class UniverseIdentity {
        public string id;
        /// <summary>
        /// A free string; nothing in these types limits its values.
        /// </summary>
        public string sex;
        /// <summary>
        /// A numeric seed, unlike ChargenBase.seed, which is held as a string.
        /// </summary>
        public long seed;
        public int ageYearsAtEpoch;
        public UniverseName name;
    }

    [Serializable] public sealed class PhysiqueWeight { public string name; public float weight; }

    [Serializable]
    public sealed class BodyMacros {
        /// <summary>
        /// Six independent floats; no range or total is kept by this class.
        /// </summary>
        public float age, muscle, weight, proportions, cupsize, firmness;
    }

    [Serializable]
    public sealed class BodyAncestry {
        public float african, asian, caucasian;
    }

    [Serializable]
    public sealed class BodyMuscle {
        public int arms, torso, legs;
    }

    [Serializable]
    public sealed class BodyCreator {
        public int faceShape, shoulderWidth;
    }

    [Serializable]
    public sealed class Girth {
        public string measure;
        public float mm;
    }

    [Serializable]
    public sealed class UniverseBody {
        public int statureMm;
        public float massKg;
        public BodyMacros macros;
        public BodyAncestry ancestry;
        /// <summary>
        /// Weighted list of named entries; nothing in these types ties the weights to a total.
        /// </summary>
        public PhysiqueWeight[] physique;
        public BodyMuscle muscle;
        public BodyCreator creator;
        public Girth[] girthsMm;
        public string measuredBy;
        public string population;
    }

    [Serializable]
    public sealed class UniverseSkin {
        public string tone;
        /// <summary>
        /// Colour held as text; nothing here parses or checks it.
        /// </summary>
        public string srgb;
        public float ita;
        public float aStar;
    }

    [Serializable]
    public sealed class UniverseHair {
        public string style;
        public string colour;
        public string srgb;
        public float grey;
        public int curl;
    }

    [Serializable]
    public sealed class UniverseMark {
        public string id;
        public string kind;
        public string site;
        public string note;
    }

    [Serializable]
    public sealed class UniverseAppearance {
        public UniverseSkin skin;
        public UniverseHair hair;
        public string eyes;
        public string beard;
        public UniverseMark[] marks;
        public string[] woundSockets;
    }

    [Serializable]
    public sealed class LedgerEvent {
        public string id;
        public string kind;
        public int ageYears;
        /// <summary>
        /// A float with no range enforced in this class.
        /// </summary>
        public float valence;
        public string note;
    }

    [Serializable]
    public sealed class UniverseLedger {
        public int vocabularyVersion;
        public LedgerEvent[] events;
    }

    /// <summary>
    /// Name and integer pair, reused for UniversePersonality.traits, ChargenBase.traits and both
    /// trait arrays in ChargenContractGoldens.
    /// </summary>
    [Serializable] public sealed class UniverseTrait { public string trait; public int value; }

    [Serializable]
    public sealed class UniversePersonality {
        public int mappingVersion;
        public UniverseTrait[] traits;
    }

    [Serializable] public sealed class ChargenBase {
        public string characterFingerprint;
        public string seed;
        public string modelVersion;
        public string catalogVersion;
        public string contentRating;
        public UniverseTrait[] traits;
    }

    [Serializable] public sealed class ChargenInfluence { public int muscularity; public int heaviness; }
    [Serializable] public sealed class ChargenPhysicalMapping { public int version; public ChargenInfluence influence; }

    [Serializable] public sealed class ChargenMovement {
        public string trait;
        public int @base;
        public int custom;
        public int change;
    }

    [Serializable]
    public sealed class ChargenPersonality {
        public string schema;
        public string universeId;
        public string appId;
        /// <summary>
        /// Like the other sha256-named fields in these types, a plain string whose format nothing
        /// here checks.
        /// </summary>
        public string bodySha256;
        public ChargenBase @base;
        public ChargenPhysicalMapping physicalMapping;
        /// <summary>
        /// Same type as CharacterDocument.personality.
        /// </summary>
        public UniversePersonality traits;
        public ChargenMovement[] movement;
    }

    [Serializable] public sealed class ChargenContractVersions {
        public string model;
        public string catalogue;
        public string characterSchema;
        public string lifeSchema;
        public string customPersonalitySchema;
        public int traitMapping;
        public int physicalMapping;
        public int[] universeVersionsRead;
    }

    [Serializable] public sealed class ChargenContractGame {
        public string appId;
        public string decidedOn;
        public string contentRating;
        /// <summary>
        /// Same pair of integer fields as ChargenInfluence.
        /// </summary>
        public int muscularity;
        public int heaviness;
    }

    [Serializable] public sealed class ChargenContractGoldens {
        public string madeFor;
        public string inputSha256;
        public string customPersonalitySha256;
        public string lifeSha256;
        public UniverseTrait[] customTraits;
        public UniverseTrait[] baseTraits;
    }

    [Serializable] public sealed class ChargenContract {
        public string schema;
        public ChargenContractVersions versions;
        public string[] traits;
        public string[] contentRatings;
        public int[] lifeLocationIds;
        public ChargenContractGame game;
        public ChargenContractGoldens goldens;
    }

    [Serializable]
    public sealed class UniverseVoice {
        public string engine;
        public string engineRevision;
        public long seed;
        public string referenceAssetId;
        public string sampleAssetId;
        public string speakerEmbeddingSha256;
    }

    /// <summary>
    /// One stored file entry, reused for UniverseBank.full, far and each texture.
    /// </summary>
    [Serializable] public sealed class BankAsset { public string path; public long bytes; public string sha256; }

    [Serializable]
    public sealed class UniverseBank {
        public int entryVersion;
        public string builderSha256;
        public string receiptSha256;
        public BankAsset full;
        public BankAsset far;
        public BankAsset[] textures;
    }

    [Serializable]
    public sealed class CharacterDocument {
        public int universeVersion;
        public string epoch;
        public UniverseIdentity identity;
        public UniverseBody body;
        public UniverseAppearance appearance;
        public UniverseLedger ledger;
        public UniversePersonality personality;
        public UniverseVoice voice;
        public UniverseBank bank;
        public string[] games;
        /// <summary>
        /// NonSerialized keeps this field out of any serializer that honours the attribute, so a
        /// document read back from storage has chargen null unless code assigns it after loading.
        /// </summary>
        [NonSerialized] public ChargenPersonality chargen;
    }

}
