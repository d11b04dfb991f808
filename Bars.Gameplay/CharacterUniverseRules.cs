/*
 * Checks a character document, a character generator's contract and its personality sidecar
 * against fixed rules, throwing ArgumentException with a prefixed label at the first rule that
 * fails. Validate walks the document in order: identity, body, appearance, life and personality,
 * voice, bank and games. Earlier null checks guard the field reads in later checks. From
 * ChargenOwnsLifeFromVersion on, the life and personality must be left empty. The Pending helpers
 * decide whether a section counts as empty: null, or every field blank or zero.
 * ValidateChargenPersonality validates the contract first, because its own checks read the
 * contract's traits, versions and game profile. The colour helpers match "#rrggbb" strings against
 * catalogue colours.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// The rules a character document must keep, and the checks on the
    /// character generator's contract and personality sidecar.
    /// </summary>
    public static partial class CharacterUniverseRules
    {
        /// <summary>
        /// Passed to CharacterNames.IsValidGlobal with every display name that Validate checks.
        /// </summary>
        public const string ReservedName = "New Arrival";
        public const int Version = 3;
        /// <summary>
        /// For documents below ChargenOwnsLifeFromVersion, ledger.vocabularyVersion must equal this
        /// value exactly.
        /// </summary>
        public const int LedgerVocabularyVersion = 1;
        /// <summary>
        /// For documents below ChargenOwnsLifeFromVersion, personality.mappingVersion must equal
        /// this value exactly.
        /// </summary>
        public const int PersonalityMappingVersion = 1;
        /// <summary>
        /// From this universe version on, Validate requires LifePending and PersonalityPending to
        /// be true, so a filled ledger or personality is rejected.
        /// </summary>
        public const int ChargenOwnsLifeFromVersion = 4;
        /// <summary>
        /// Upper bound in characters for mark notes and event notes. A blank note is also refused.
        /// </summary>
        public const int NoteLength = 240;
        /// <summary>
        /// The contract's game.appId and goldens.madeFor must both equal this value, and so must a
        /// sidecar's appId.
        /// </summary>
        public const string ChargenAppId = "YOUR_CHARGEN_APP_ID";
        public const string ChargenContractSchema = "chargen-games-contract-1";

        /// <summary>
        /// Validate rejects any universeVersion not in this list. Version 4 takes the branch where
        /// the generator owns the life.
        /// </summary>
        public static readonly int[] SupportedVersions = { 1, 2, 3, 4 };

        /// <summary>
        /// A physique entry's name must come from Corners or Axes. Any one name may appear only
        /// once per body.
        /// </summary>
        public static readonly string[] Corners =
        {
            "muscle_max", "gut_max", "hips_max", "bust_max", "tall_thin", "squat_max", "broad_fat", "petite",
            "skinny_max", "lean_wiry", "obese"
        };

        /// <summary>
        /// Holds two opposing pairs, head_big/head_small and neck_thick/neck_thin. Validate refuses
        /// a body that carries both names of a pair.
        /// </summary>
        public static readonly string[] Axes =
        {
            "head_big", "head_small", "neck_thick", "neck_thin", "glutes_max", "legs_soccer"
        };

        /// <summary>
        /// A body needs exactly one girth entry per name here. waistHip holds the waist/hips ratio,
        /// not millimetres.
        /// </summary>
        public static readonly string[] Girths =
        {
            "hips", "waist", "chest", "thigh", "calf", "head", "neck", "shoulders", "hand", "foot", "waistHip"
        };

        public static readonly string[] SkinTones =
        {
            "light", "light_fair", "light_ruddy", "light_medium", "light_warm", "olive_light", "olive", "tan",
            "tan_deep", "medium_tan", "medium_warm", "medium_deep", "medium_brown", "brown", "brown_deep",
            "deep_brown", "deep_rich", "deep"
        };

        public static readonly string[] HairStyles =
        {
            "buzz", "crew", "crop", "fade", "pixie", "twa", "balding", "shaved", "cornrows", "box_braids", "twists",
            "afro", "locs", "bun", "ponytail", "manbun", "long"
        };

        public static readonly string[] HairColours =
        {
            "black", "dark_brown", "brown", "light_brown", "dark_blonde", "blonde", "light_blonde", "auburn", "red",
            "strawberry_blonde", "grey", "brown_grey", "black_grey", "red_grey"
        };

        public static readonly string[] Eyes = { "dark_brown", "brown", "hazel", "green", "blue" };

        public static readonly string[] Beards = { "none", "stubble", "grey_stubble", "goatee", "short_grey" };

        public static readonly string[] MarkKinds = { "scar", "tattoo", "birthmark", "burn" };

        /// <summary>
        /// Each ledger event's kind must be one of these.
        /// </summary>
        public static readonly string[] EventKinds =
        {
            "raised-by-one-parent", "raised-by-grandparents", "beaten-by-a-parent", "parent-in-custody",
            "parent-died-young", "moved-often", "went-hungry", "arrested-young", "expelled", "left-school-early",
            "mentored", "first-job-young", "won-a-fight", "lost-a-fight", "wrong-place-wrong-time",
            "served-in-uniform", "addiction", "recovery", "betrayed-by-a-friend", "kept-a-promise", "child-born",
            "partner-left", "lost-a-sibling", "lost-a-job", "cared-for-a-parent", "took-the-blame",
            "got-away-with-it", "injured-badly"
        };

        /// <summary>
        /// Order matters for the generator: its contract must list these names in this exact order,
        /// and sidecar traits are matched by position. A document's own personality only needs each
        /// name once, in any order.
        /// </summary>
        public static readonly string[] Traits =
        {
            "aggression", "trust", "risk", "loyalty", "resilience", "ambition", "sociability"
        };

        public static void ValidateChargenContract(ChargenContract c)
        {
            // Same as Check but with a contract prefix, so a failure tells which of the three
            // validators raised it.
            void Require(bool ok, string label)
            {
                if (!ok) {
                    throw new ArgumentException("Chargen contract: " + label);
                }
            }

            // The null test comes first so that the reads of c below only run on a contract that
            // exists. Otherwise a null contract would raise NullReferenceException instead of
            // ArgumentException.
            Require(c != null && c.schema == ChargenContractSchema, "contract schema");
            Require(c.versions != null
                    && !string.IsNullOrWhiteSpace(c.versions.model)
                    && !string.IsNullOrWhiteSpace(c.versions.catalogue)
                    && !string.IsNullOrWhiteSpace(c.versions.customPersonalitySchema)
                    && !string.IsNullOrWhiteSpace(c.versions.lifeSchema)
                    && c.versions.traitMapping >= 1
                    && c.versions.physicalMapping >= 1, "contract versions");
            // SequenceEqual compares order as well as content, so the same seven names in another
            // order fail here.
            Require(c.traits != null && c.traits.SequenceEqual(Traits), "the contract's seven are the document's seven");
            // The game's rating must be one of the listed ratings. Muscularity and heaviness are
            // whole steps from 0 to 3.
            Require(c.contentRatings != null && c.contentRatings.Length != 0
                    && c.game != null && c.game.appId == ChargenAppId
                    && c.contentRatings.Contains(c.game.contentRating)
                    && c.game.muscularity >= 0 && c.game.muscularity <= 3
                    && c.game.heaviness >= 0 && c.game.heaviness <= 3
                    && !string.IsNullOrWhiteSpace(c.game.decidedOn), "the Bars profile");
            Require(c.goldens != null && c.goldens.madeFor == ChargenAppId, "the goldens are Bars's");
        }

        /// <summary>
        /// lifeBodySha256 is optional. When null, the cross-check against a life file's body digest
        /// is skipped. When given, it must equal the sidecar's bodySha256.
        /// </summary>
        public static void ValidateChargenPersonality(CharacterDocument d, ChargenPersonality p, ChargenContract c, string lifeBodySha256 = null)
        {
            void Require(bool ok, string label)
            {
                if (!ok) {
                    throw new ArgumentException("Chargen personality: " + label);
                }
            }

            // Matches entries to the contract's traits by index, not by lookup. Each position must
            // name the same trait and hold a value from 0 to 100.
            bool SevenTraits(UniverseTrait[] t)
            {
                // The length test runs first, so t[k] is never read past the end of the array.
                return t != null && t.Length == c.traits.Length
                       && c.traits.Select((name, k) => t[k] != null && t[k].trait == name && t[k].value >= 0 && t[k].value <= 100)
                           .All(ok => ok);
            }

            // This must run before everything else: the checks below read c.versions, c.game and
            // c.traits without their own null tests.
            ValidateChargenContract(c);
            Require(d != null, "no document");
            Require(p != null, "no personality sidecar");
            Require(p.schema == c.versions.customPersonalitySchema, "sidecar schema");
            Require(p.universeId == d.identity.id, "sidecar universe id");
            Require(p.appId == c.game.appId, "sidecar app id");
            Require(IsHexDigest(p.bodySha256), "sidecar body digest");
            Require(lifeBodySha256 == null || lifeBodySha256 == p.bodySha256, "the life beside it names another body");
            Require(p.physicalMapping != null && p.physicalMapping.version == c.versions.physicalMapping, "physical mapping version");
            Require(p.physicalMapping.influence != null
                    && p.physicalMapping.influence.muscularity == c.game.muscularity
                    && p.physicalMapping.influence.heaviness == c.game.heaviness, "physical influence");
            Require(p.@base != null && p.@base.contentRating == c.game.contentRating, "sidecar content rating");
            // The sidecar's seed is the document's identity id string, and the fingerprint must be
            // a 64-character lowercase hex digest.
            Require(p.@base.seed == d.identity.id && IsHexDigest(p.@base.characterFingerprint), "sidecar base");
            Require(p.@base.modelVersion == c.versions.model && p.@base.catalogVersion == c.versions.catalogue, "sidecar base versions");
            Require(SevenTraits(p.@base.traits), "the seven base traits");
            Require(p.traits != null && p.traits.mappingVersion == c.versions.traitMapping, "sidecar trait mapping version");
            Require(SevenTraits(p.traits.traits), "the seven custom traits");
            Require(p.movement != null && p.movement.Length == c.traits.Length
                    && c.traits.Select((name, k) => p.movement[k] != null
                                                   && p.movement[k].trait == name
                                                   && p.movement[k].@base == p.@base.traits[k].value
                                                   && p.movement[k].custom == p.traits.traits[k].value
                                                   && p.movement[k].change == p.movement[k].custom - p.movement[k].@base)
                        .All(ok => ok), "sidecar movement");
        }

        /// <summary>
        /// Throws on the first failing rule and returns nothing when every rule holds.
        /// </summary>
        public static void Validate(CharacterDocument d)
        {
            Check(d != null, "no document");
            Check(Array.IndexOf(SupportedVersions, d.universeVersion) >= 0,
                "universe version " + d.universeVersion + " is not one of " + string.Join(",", SupportedVersions));
            // An exact "yyyy-MM-dd" parse under the invariant culture. Other layouts fail, and so
            // do impossible days such as a 30th of February.
            Check(d.epoch != null && DateTime.TryParseExact(d.epoch, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
                "epoch is not a date");

            UniverseIdentity identity = d.identity;
            // 16 characters in all: "chr_" followed by exactly 12 lowercase hex digits.
            Check(identity != null && identity.id != null && identity.id.Length == 16
                  && identity.id.StartsWith("chr_", StringComparison.Ordinal)
                  && identity.id.Skip(4).All(IsLowerHex), "identity id");
            Check(identity.seed >= 0L, "identity seed");
            Check(identity.sex == "Male" || identity.sex == "Female", "identity sex");
            Check(identity.ageYearsAtEpoch >= 18 && identity.ageYearsAtEpoch <= 85, "age at the epoch");
            // The display name must already be in normalized form, since the stored value has to
            // equal CharacterNames.Normalized of itself.
            Check(identity.name != null && !Blank(identity.name.given) && !Blank(identity.name.family)
                  && CharacterNames.IsValidGlobal(identity.name.display, ReservedName)
                  && CharacterNames.Normalized(identity.name.display) == identity.name.display, "display name");

            UniverseBody body = d.body;
            Check(body != null && body.statureMm >= 1450 && body.statureMm <= 2130, "stature");
            Check(body.massKg >= 45f && body.massKg <= 181f, "mass");
            // All six macro sliders must lie in the closed range 0 to 1.
            Check(body.macros != null
                  && new[] { body.macros.age, body.macros.muscle, body.macros.weight, body.macros.proportions, body.macros.cupsize, body.macros.firmness }
                      .All(IsUnit), "macros");
            // The three ancestry shares each lie in 0 to 1 and must sum to 1 within 0.001. For
            // example, 0.5, 0.3 and 0.2 pass, while 0.5, 0.3 and 0.3 fail.
            Check(body.ancestry != null && IsUnit(body.ancestry.african) && IsUnit(body.ancestry.asian) && IsUnit(body.ancestry.caucasian)
                  && Math.Abs(body.ancestry.african + body.ancestry.asian + body.ancestry.caucasian - 1f) <= 0.001f, "ancestry blend");
            Check(body.physique != null && body.physique.Length <= 6, "physique count");
            string[] physiqueNames = body.physique.Select(p => p.name).ToArray();
            Check(physiqueNames.All(n => Corners.Contains(n) || Axes.Contains(n))
                  && physiqueNames.Distinct().Count() == physiqueNames.Length, "physique names");
            // A weight of zero is refused, so an entry that is present must have some influence.
            // The upper bound of 1 is inclusive.
            Check(body.physique.All(p => p.weight > 0f && p.weight <= 1f), "physique weights");
            Check((!physiqueNames.Contains("head_big") || !physiqueNames.Contains("head_small"))
                  && (!physiqueNames.Contains("neck_thick") || !physiqueNames.Contains("neck_thin")), "both ends of an axis");
            Check(body.muscle != null
                  && new[] { body.muscle.arms, body.muscle.torso, body.muscle.legs }.All(v => v >= 0 && v <= 100), "muscle groups");
            Check(body.creator != null
                  && body.creator.faceShape >= 0 && body.creator.faceShape <= 100
                  && body.creator.shoulderWidth >= 0 && body.creator.shoulderWidth <= 100, "creator sliders");
            // Requiring eleven entries and exactly one per name means the set of measures equals
            // Girths, with no extras and no duplicates.
            Check(body.girthsMm != null && body.girthsMm.Length == Girths.Length
                  && Girths.All(g => body.girthsMm.Count(x => x.measure == g) == 1), "the eleven girths");
            Check(body.girthsMm.All(g => g.mm > 0f), "girths above zero");

            float GirthMm(string measure)
            {
                return body.girthsMm.First(g => g.measure == measure).mm;
            }

            // The stored ratio must agree with waist over hips within 0.01. For example, waist 800
            // and hips 1000 give 0.8, so any stored value from 0.79 to 0.81 passes.
            Check(Math.Abs(GirthMm("waistHip") - GirthMm("waist") / GirthMm("hips")) <= 0.01f, "waist over hips");
            Check(!Blank(body.measuredBy), "measured by");

            UniverseAppearance appearance = d.appearance;
            Check(appearance != null && appearance.skin != null
                  && SkinTones.Contains(appearance.skin.tone) && IsSrgb(appearance.skin.srgb), "skin");
            Check(appearance.hair != null
                  && HairStyles.Contains(appearance.hair.style) && HairColours.Contains(appearance.hair.colour)
                  && IsSrgb(appearance.hair.srgb) && IsUnit(appearance.hair.grey), "hair");
            // These fields are only checked from universe version 3 on. Documents at versions 1
            // and 2 may leave them unset.
            if (d.universeVersion >= 3) {
                Check(!string.IsNullOrWhiteSpace(d.body.population), "population");
                Check(appearance.skin.ita >= -90f && appearance.skin.ita <= 90f, "skin ita");
                Check(!float.IsNaN(appearance.skin.aStar) && !float.IsInfinity(appearance.skin.aStar), "skin a*");
                // Curl is a whole number from 1 to 8 inclusive.
                Check(appearance.hair.curl >= 1 && appearance.hair.curl <= 8, "hair curl");
            }

            Check(Eyes.Contains(appearance.eyes), "eyes");
            Check(Beards.Contains(appearance.beard), "beard");
            // Mark ids must be non-blank and unique within the document. Notes are bounded by
            // NoteLength.
            Check(appearance.marks != null
                  && appearance.marks.All(m => !Blank(m.id) && MarkKinds.Contains(m.kind) && !Blank(m.site)
                                               && !Blank(m.note) && m.note.Length <= NoteLength)
                  && appearance.marks.Select(m => m.id).Distinct().Count() == appearance.marks.Length, "marks");
            // SentenceRefusal returns a reason string or null. Only the first non-null reason is
            // reported. Mark notes always pass false as the second argument.
            string markRefusal = appearance.marks
                .Select(m => CharacterContentRules.SentenceRefusal(m.note, false))
                .FirstOrDefault(r => r != null);
            Check(markRefusal == null, "mark note content: " + markRefusal);
            // At least one wound socket is required. The names must be non-blank and unique.
            Check(appearance.woundSockets != null && appearance.woundSockets.Length != 0
                  && appearance.woundSockets.All(s => !Blank(s))
                  && appearance.woundSockets.Distinct().Count() == appearance.woundSockets.Length, "wound sockets");

            // Documents at or above this version must leave both sections empty in the sense of
            // the Pending helpers. Documents below it must carry them filled and valid.
            if (d.universeVersion >= ChargenOwnsLifeFromVersion) {
                Check(LifePending(d), "no ledger: chargen owns the life from version " + ChargenOwnsLifeFromVersion);
                Check(PersonalityPending(d), "no personality: chargen owns it from version " + ChargenOwnsLifeFromVersion);
            } else {
                UniverseLedger ledger = d.ledger;
                Check(ledger != null && ledger.vocabularyVersion == LedgerVocabularyVersion, "ledger vocabulary version");
                Check(ledger.events != null && ledger.events.Length >= 1, "at least one event");
                // An event id is "ev_" followed by at least two digit characters, and ids are
                // unique within the ledger.
                Check(ledger.events.All(e => e.id != null && e.id.Length >= 5
                                             && e.id.StartsWith("ev_", StringComparison.Ordinal)
                                             && e.id.Skip(3).All(char.IsDigit))
                      && ledger.events.Select(e => e.id).Distinct().Count() == ledger.events.Length, "event ids");
                // An event cannot happen after the age at the epoch. For example, someone aged 30
                // at the epoch can only have events at ages 0 to 30.
                Check(ledger.events.All(e => e.ageYears >= 0 && e.ageYears <= identity.ageYearsAtEpoch), "event ages");
                // Zip with the list shifted by one compares each adjacent pair. Ages must never
                // decrease, but two events may share an age.
                Check(ledger.events.Zip(ledger.events.Skip(1), (x, y) => x.ageYears <= y.ageYears).All(ok => ok), "events in age order");
                Check(ledger.events.All(e => EventKinds.Contains(e.kind)), "event kinds");
                Check(ledger.events.All(e => e.valence >= -1f && e.valence <= 1f), "event valence");
                Check(ledger.events.All(e => !Blank(e.note) && e.note.Length <= NoteLength), "event notes");
                // The second argument tells SentenceRefusal whether the event happened before age
                // 18.
                string eventRefusal = ledger.events
                    .Select(e => CharacterContentRules.SentenceRefusal(e.note, e.ageYears < 18))
                    .FirstOrDefault(r => r != null);
                Check(eventRefusal == null, "event note content: " + eventRefusal);

                UniversePersonality personality = d.personality;
                Check(personality != null && personality.mappingVersion == PersonalityMappingVersion, "personality mapping version");
                // Unlike the sidecar check, the order is free here. Each of the seven trait names
                // must appear exactly once, with a value from 0 to 100.
                Check(personality.traits != null && personality.traits.Length == Traits.Length
                      && Traits.All(t => personality.traits.Count(x => x.trait == t) == 1)
                      && personality.traits.All(t => t.value >= 0 && t.value <= 100), "the seven traits");
            }

            // An all-empty voice counts as absent and is skipped. A voice with only some fields
            // filled is not pending and must then pass the full check.
            if (!VoicePending(d)) {
                UniverseVoice voice = d.voice;
                Check(!Blank(voice.engine) && !Blank(voice.engineRevision) && voice.seed >= 0L
                      && !Blank(voice.referenceAssetId) && !Blank(voice.sampleAssetId)
                      && IsSha256(voice.speakerEmbeddingSha256), "voice");
            }

            if (!BankPending(d)) {
                UniverseBank bank = d.bank;
                // The same pending rule applies as for voice: once any bank field is set, the
                // whole entry must be complete.
                Check(bank.entryVersion >= 1 && IsSha256(bank.builderSha256) && IsSha256(bank.receiptSha256), "bank entry");
                Check(IsAsset(bank.full), "bank full entry");
                // && binds tighter than ||, so far passes when it is null, when path, size and
                // digest are all empty, or when it is a complete asset.
                Check(bank.far == null
                      || Blank(bank.far.path) && bank.far.bytes == 0L && Blank(bank.far.sha256)
                      || IsAsset(bank.far), "bank far entry");
                Check(bank.textures != null && bank.textures.All(IsAsset), "bank textures");
            }

            // An empty games list is accepted. Entries must be non-blank and unique.
            Check(d.games != null && d.games.All(g => !Blank(g))
                  && d.games.Distinct().Count() == d.games.Length, "games");
        }

        /// <summary>
        /// The ledger is pending only when it is null, or when its vocabulary version is 0 and it
        /// has no events. Events with version 0 do not count as pending, so Validate then rejects
        /// the document.
        /// </summary>
        public static bool LifePending(CharacterDocument d)
        {
            return d.ledger == null
                   || d.ledger.vocabularyVersion == 0 && (d.ledger.events == null || d.ledger.events.Length == 0);
        }

        public static bool PersonalityPending(CharacterDocument d)
        {
            return d.personality == null
                   || d.personality.mappingVersion == 0 && (d.personality.traits == null || d.personality.traits.Length == 0);
        }

        /// <summary>
        /// The voice is pending only when every field is blank or zero, so a single filled field
        /// makes it not pending.
        /// </summary>
        public static bool VoicePending(CharacterDocument d)
        {
            return d.voice == null
                   || string.IsNullOrWhiteSpace(d.voice.engine)
                   && string.IsNullOrWhiteSpace(d.voice.engineRevision)
                   && d.voice.seed == 0L
                   && string.IsNullOrWhiteSpace(d.voice.referenceAssetId)
                   && string.IsNullOrWhiteSpace(d.voice.sampleAssetId)
                   && string.IsNullOrWhiteSpace(d.voice.speakerEmbeddingSha256);
        }

        /// <summary>
        /// Only entryVersion, the two digests, full and textures decide this. The far entry is
        /// never consulted.
        /// </summary>
        public static bool BankPending(CharacterDocument d)
        {
            if (d.bank == null) {
                return true;
            }

            if (d.bank.entryVersion == 0
                && string.IsNullOrWhiteSpace(d.bank.builderSha256)
                && string.IsNullOrWhiteSpace(d.bank.receiptSha256)
                && (d.bank.full == null
                    || string.IsNullOrWhiteSpace(d.bank.full.path)
                    && d.bank.full.bytes == 0L
                    && string.IsNullOrWhiteSpace(d.bank.full.sha256))) {
                // Every other field is empty, so textures decide: none at all still counts as
                // pending.
                return d.bank.textures == null || d.bank.textures.Length == 0;
            }

            return false;
        }

        /// <summary>
        /// Returns far only when it has a non-blank path. An all-empty far placeholder therefore
        /// reads as no far entry.
        /// </summary>
        public static BankAsset Far(CharacterDocument d)
        {
            if (d.bank?.far != null && !string.IsNullOrWhiteSpace(d.bank.far.path)) {
                return d.bank.far;
            }

            return null;
        }

        /// <summary>
        /// Picks the catalogue colour with the smallest squared RGB distance. For example, #102030
        /// against #000000 gives 16²+32²+48² = 3584. Ties go to the earlier catalogue entry. An
        /// empty catalogue makes First throw InvalidOperationException.
        /// </summary>
        public static string Nearest(string srgb, string[] catalogColours)
        {
            int[] target = Rgb(srgb);
            return catalogColours
                .OrderBy(c =>
                {
                    int[] rgb = Rgb(c);
                    return (rgb[0] - target[0]) * (rgb[0] - target[0])
                           + (rgb[1] - target[1]) * (rgb[1] - target[1])
                           + (rgb[2] - target[2]) * (rgb[2] - target[2]);
                })
                .ThenBy(c => Array.IndexOf(catalogColours, c))
                .First();
        }

        /// <summary>
        /// Halves round away from zero, so 2.5 gives 3 and -2.5 gives -3. Math.Round's default
        /// would give 2 and -2.
        /// </summary>
        public static int RoundAway(double value)
        {
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// 64 lowercase hex characters. Uppercase digits fail because IsLowerHex only accepts a to
        /// f.
        /// </summary>
        internal static bool IsHexDigest(string s)
        {
            return s != null && s.Length == 64 && s.All(IsLowerHex);
        }

        /// <summary>
        /// Every document rule goes through this, so each failure carries the "Character document:
        /// " prefix and the rule's label.
        /// </summary>
        internal static void Check(bool ok, string label)
        {
            if (!ok) {
                throw new ArgumentException("Character document: " + label);
            }
        }

        internal static bool Blank(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        internal static bool IsSha256(string s)
        {
            return s != null && s.Length == 64 && s.All(IsLowerHex);
        }

        /// <summary>
        /// Both bounds are inclusive. NaN fails because every comparison with NaN is false.
        /// </summary>
        internal static bool IsUnit(float v)
        {
            return v >= 0f && v <= 1f;
        }

        /// <summary>
        /// A complete asset needs a non-blank path, a size above zero and a lowercase SHA-256 hex
        /// digest.
        /// </summary>
        internal static bool IsAsset(BankAsset x)
        {
            return x != null && !Blank(x.path) && x.bytes > 0L && IsSha256(x.sha256);
        }

        /// <summary>
        /// Skips the leading '#' and reads three two-digit hex pairs, so "#ff8000" gives 255, 128,
        /// 0. A string shorter than seven characters throws ArgumentOutOfRangeException from
        /// Substring.
        /// </summary>
        internal static int[] Rgb(string hex)
        {
            return new[]
            {
                Convert.ToInt32(hex.Substring(1, 2), 16),
                Convert.ToInt32(hex.Substring(3, 2), 16),
                Convert.ToInt32(hex.Substring(5, 2), 16)
            };
        }

        /// <summary>A colour in the "#rrggbb" form Rgb reads: a hash and three hex pairs.</summary>
        internal static bool IsSrgb(string value)
        {
            // Uri.IsHexDigit accepts upper- and lowercase, so this is looser than the digest
            // checks.
            return value != null && value.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);
        }

        /// <summary>
        /// Only '0'-'9' and 'a'-'f' pass, which is why ids and digests must be written in
        /// lowercase.
        /// </summary>
        private static bool IsLowerHex(char c)
        {
            return c >= '0' && c <= '9' || c >= 'a' && c <= 'f';
        }
    }
}
