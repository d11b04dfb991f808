/*
 * Stores one career per directory slot as a protected file with a last-good backup, and holds
 * static rule tables for scene sounds and for fights that staff see. CareerSaveStore reads a file
 * in fixed steps: size check, unprotect, strict UTF-8 decode, migrate, then validate. Load falls
 * back to the backup when the primary fails verification. Save and ArchiveClosedEstate both take
 * an exclusive lock file and reload the current state before changing anything. Save checks career
 * identity and revision, then writes a temporary file and swaps it in. SeenFightRules draws every
 * roll from a stable hash of the fight key, so a given fight always resolves the same way.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Bars.Gameplay
{
    public sealed class CareerSaveStore
    {
        /// <summary>
        /// Applied to the file on disk before reading and to the unprotected bytes after reading,
        /// so neither side can grow past it.
        /// </summary>
        private const int MaximumSaveBytes = 16777216;
        /// <summary>
        /// Limit on the encoded UTF-8 text before protection; it sits below the file limit, and
        /// Save still checks the protected output against MaximumSaveBytes afterwards.
        /// </summary>
        private const int MaximumEncodedBytes = 16760832;

        /// <summary>
        /// Both save paths are fixed names inside the full path of the slot directory, resolved
        /// once at construction.
        /// </summary>
        private readonly string root, primary, backup;
        private readonly ISaveProtection protection;
        private readonly ICareerCodec codec;
        private readonly GameplayCatalog catalog;

        /// <summary>
        /// Protection and codec are required up front because every read and write passes through
        /// them.
        /// </summary>
        public CareerSaveStore(string directory, GameplayCatalog catalog, ISaveProtection protection, ICareerCodec codec)
        {
            root = Path.GetFullPath(directory);
            primary = Path.Combine(root, "career.save");
            backup = Path.Combine(root, "career.last-good");
            this.catalog = catalog;
            this.protection = protection ?? throw new ArgumentNullException(nameof(protection));
            this.codec = codec ?? throw new ArgumentNullException(nameof(codec));
        }

        /// <summary>
        /// True when either file is present, so Save treats a slot that holds only a backup as
        /// occupied and loads that backup.
        /// </summary>
        public bool Exists => File.Exists(primary) || File.Exists(backup);
        /// <summary>
        /// An unsupported version is rethrown as is, so the backup never masks it. Crypto, argument
        /// and invalid-data failures on the primary fall through to the backup only when one
        /// exists; otherwise they are wrapped and rethrown. Any other exception, such as an I/O
        /// error, propagates.
        /// </summary>
        public SaveLoadResult Load()
        {
            if (File.Exists(primary))
            {
                try { return new SaveLoadResult { state = Read(primary) }; }
                catch (UnsupportedSaveVersionException) { throw; }
                catch (Exception error) when (error is CryptographicException || error is ArgumentException || error is InvalidDataException)
                {
                    if (!File.Exists(backup))
                        throw new InvalidDataException("The save cannot be verified. It has not been replaced.", error);
                }
            }
            // Reached when the primary is missing or failed verification; the result is flagged so
            // Save knows the primary is not a good copy.
            if (File.Exists(backup))
                return new SaveLoadResult { state = Read(backup), recoveredBackup = true };
            throw new FileNotFoundException("No Unity career save exists.");
        }

        private CareerState Read(string path)
        {
            // The length is checked before the bytes are read, so an oversized file is never
            // loaded into memory.
            var info = new System.IO.FileInfo(path);
            if (info.Length > MaximumSaveBytes)
                throw new InvalidDataException("Save exceeds the size limit");
            byte[] plain = protection.Unprotect(File.ReadAllBytes(path));
            try
            {
                // The unprotected output is checked separately because its size need not match the
                // file's.
                if (plain.Length > MaximumSaveBytes)
                    throw new InvalidDataException("Save exceeds the size limit");
                // The throwing UTF8Encoding raises DecoderFallbackException on invalid bytes. That
                // is an ArgumentException, so Load treats bad text as a verification failure.
                var state = codec.Decode(new UTF8Encoding(false, true).GetString(plain));
                // Room ids are migrated first, then catalog compatibility is applied, so Validate
                // only ever sees migrated state.
                CareerSession.MigrateRoomIds(state);
                CompatibleRoomCatalogs.Migrate(catalog, state);
                CareerSession.Validate(catalog, state);
                return state;
            }
            finally { Array.Clear(plain, 0, plain.Length); }
        }

        /// <summary>Close the current estate in place: move its save records into its kept estates
        /// folder and leave the slot empty, ready for the next start to create a new career.</summary>
        /// <returns>The estate's kept folder.</returns>
        public string ArchiveClosedEstate()
        {
            // The directory must exist before the lock file can be opened in it.
            Directory.CreateDirectory(root);
            // FileShare.None makes this lock exclusive. A Save or archive on the same slot from
            // another process fails to open it with an IOException instead of running alongside.
            using (var writerLock = new FileStream(Path.Combine(root, "career.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // This may come from the backup when the primary is unreadable; the estate check
                // applies either way.
                var current = Load();
                if (current.state.estate == null || !current.state.estate.closed)
                    throw new InvalidOperationException("Only a closed estate leaves its slot.");
                // Each archived career gets its own folder under estates, named by its careerId.
                var directory = Path.Combine(root, "estates", current.state.careerId);
                // Refusing an existing folder keeps an earlier archive of the same career from
                // being overwritten.
                if (Directory.Exists(directory))
                    throw new InvalidOperationException("That estate is already kept in this slot's records.");
                Directory.CreateDirectory(directory);
                // After both moves Exists is false, so the next Save starts a new career at
                // revision 0.
                if (File.Exists(primary)) File.Move(primary, Path.Combine(directory, "career.save"));
                if (File.Exists(backup)) File.Move(backup, Path.Combine(directory, "career.last-good"));
                return directory;
            }
        }

        /// <summary>
        /// A new career needs no expectedRevision and state.revision 0. An existing one needs the
        /// revision the caller last read, and the state must carry exactly that plus one.
        /// </summary>
        public void Save(CareerState state, long? expectedRevision = null)
        {
            // Validation runs before the lock is taken, so an invalid state fails without touching
            // the slot.
            CareerSession.Validate(catalog, state);
            Directory.CreateDirectory(root);
            using (var writerLock = new FileStream(Path.Combine(root, "career.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                bool recovered = false;
                // With no save present, only a first write is accepted: no expected revision and
                // revision 0.
                if (Exists)
                {
                    var current = Load();
                    recovered = current.recoveredBackup;
                    if (current.state.careerId != state.careerId) throw new InvalidOperationException("A different career already occupies this save slot.");
                    // Optimistic concurrency: if stored revision is 7, the caller must pass 7 and
                    // the state must hold 8.
                    if (!expectedRevision.HasValue || current.state.revision != expectedRevision.Value) throw new InvalidOperationException("This save changed in another session. Resume it before retrying.");
                    // checked raises OverflowException rather than wrapping when expectedRevision
                    // is long.MaxValue.
                    if (state.revision != checked(expectedRevision.Value + 1)) throw new InvalidOperationException("A save update must advance exactly one revision.");
                }
                else if (expectedRevision.HasValue || state.revision != 0)
                    throw new InvalidOperationException("The expected career is missing. It has not been recreated.");
                var inner = Encoding.UTF8.GetBytes(codec.Encode(state));
                byte[] bytes;
                try
                {
                    if (inner.Length > MaximumEncodedBytes)
                        throw new InvalidDataException("Save exceeds the size limit");
                    bytes = protection.Protect(inner);
                }
                finally { Array.Clear(inner, 0, inner.Length); }
                if (bytes.Length > MaximumSaveBytes)
                    throw new InvalidDataException("Encrypted save exceeds the size limit");
                // A unique name in the same directory keeps the later Replace or Move on one
                // volume and avoids clashing with another pending file.
                var temporary = Path.Combine(root, "career." + Guid.NewGuid().ToString("N") + ".pending");
                try
                {
                    // CreateNew fails if the name exists. WriteThrough and Flush(true) push the
                    // bytes to disk before the file is swapped in.
                    using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        output.Write(bytes, 0, bytes.Length);
                        output.Flush(true);
                    }
                    // Replace moves the old primary to the backup path. When the load came from
                    // the backup, the primary was unreadable, so null is passed and the good
                    // backup is left in place.
                    if (File.Exists(primary)) File.Replace(temporary, primary, recovered ? null : backup);
                    else File.Move(temporary, primary);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
        }
    }

    public static class SceneSoundRules
    {
        public const string Directory = "scenes";
        public const string MapName = "scenes-map";
        public const string PropertyBag = "property-bag";
        public const string IdCamera = "id-camera";
        public const string ClothesIssued = "clothes-issued";
        public const string CommissaryWindow = "commissary-window";
        public const string CommissaryBag = "commissary-bag";
        public const string Shakedown = "shakedown";
        public const string Monitor = "monitor";
        public const string Curtain = "curtain";
        public const string Gurney = "gurney";
        public const string Rummage = "search_rummage";
        public const float EndFadeSeconds = 0.3f;
        public const float Level = 0.73f;

        /// <summary>
        /// Scene sound maps share the resident sound map format and parser.
        /// </summary>
        public static ResidentSoundRules.Map Parse(string text) { return ResidentSoundRules.Parse(text); }

        public static readonly string[] Families = { PropertyBag, IdCamera, ClothesIssued, CommissaryWindow, CommissaryBag, Shakedown, Monitor, Curtain, Gurney };
        // Each shot's scene, cut, stage, sound family and the beat it accompanies.
        public static readonly (string Scene, string Cut, string Stage, string Family, string Beat)[] Shots =
        {
            ("intake", "full", "carry-pov", PropertyBag, "the clear property bag on top of the bedroll in the career's arms"),
            ("intake-morning", "full", "counter-orange", ClothesIssued, "the county orange folded down onto the counter"),
            ("intake-morning", "full", "counter-green", IdCamera, "the institution's green comes across with the ID card on top: its photograph taken, the booking station's beep and shutter"),
            ("first-commissary", "full", "line-at-window", CommissaryWindow, "the window on the unit's day, rolled along its track and latched"),
            ("first-commissary", "full", "bag-across", CommissaryBag, "the order bagged and the full bag set down as it comes across the counter"),
            ("shakedown", "full", "doorway-pov", Shakedown, "the cell turned over, heard from the doorway through the scene (5.6 to 6.9 s of its 8)"),
            ("shakedown", "short", "locker-over-shoulder", Shakedown, "the same, from the short cut's first shot, until the scene ends"),
            ("hospital", "full", "gurney-ceiling", Gurney, "the gurney under the career, the ceiling lights passing"),
            ("hospital", "full", "face-from-above", Monitor, "the bedside monitor as the career comes back, held under the ward until the scene ends"),
            ("hospital", "full", "bay-quiet", Curtain, "the privacy curtain drawn round the observation bay"),
        };

        /// <summary>The sound family of a scene shot, or null when the shot is not listed.</summary>
        public static string FamilyFor(string scene, string cut, string stage)
        {
            // Linear scan with exact, case-sensitive matching on all three keys; the first match
            // wins.
            foreach (var shot in Shots) if (shot.Scene == scene && shot.Cut == cut && shot.Stage == stage) return shot.Family;
            return null;
        }

        /// <summary>
        /// Only the monitor family is held rather than faded.
        /// </summary>
        public static bool Holds(string family) { return family == Monitor; }

        /// <summary>Whether the rummage one-shot stands in for a shakedown shot of this scene and cut.</summary>
        public static bool StandsIn(string scene, string cut, string oneShot)
        {
            // Example: ("shakedown", "short", "search_rummage") is true because the short cut
            // lists a Shakedown shot; any other one-shot name is false.
            return oneShot == Rummage
                && System.Linq.Enumerable.Any(Shots, s => s.Scene == scene && s.Cut == cut && s.Family == Shakedown);
        }

        /// <summary>
        /// Take choices reuse the fight contact rule.
        /// </summary>
        public static int Take(int last, int roll, int takes) { return FightContactRules.Take(last, roll, takes); }

        public static string[] Heard
        {
            // Built on each access in Shots order, so callers get a fresh array they may change
            // freely.
            get { return Shots.Select(s => s.Family).Distinct().ToArray(); }
        }
    }

    public static class SeenFightRules
    {
        /// <summary>
        /// A roll of 0–94 out of 100 sends fighters to segregation, so 95 of the 100 possible rolls
        /// do.
        /// </summary>
        public const int SegregationPercent = 95;
        public const int RollOutOf = 100;

        // Why a fighter was or was not sent.
        public const string Started = "started";
        public const string RanFromStaff = "ran-from-staff";
        public const string TriedToGetAway = "tried-to-get-away";
        public const string TookIt = "took-it";
        public const string Cornered = "cornered";
        public const string TradedBlows = "traded-blows";
        public const string NobodyMoved = "nobody-moved";

        public static readonly string[] Reasons =
        {
            Started, RanFromStaff, TriedToGetAway, TookIt, Cornered, TradedBlows, NobodyMoved,
        };

        /// <summary>Whether a fighter written up for this reason is sent to segregation.</summary>
        public static bool Goes(string reason)
        {
            // Exactly three reasons send a fighter: started, ran from staff, or traded blows.
            // Getting away, taking it or being cornered keeps them.
            return reason == Started || reason == RanFromStaff || reason == TradedBlows;
        }

        public sealed class Verdict
        {
            public string id;
            public string reason;
            /// <summary>
            /// Computed from the reason each time, so changing reason changes the outcome.
            /// </summary>
            public bool Goes { get { return SeenFightRules.Goes(reason); } }
        }

        /// <summary>One fight's whole decision, ready to apply: the segregation roll and each fighter's verdict.</summary>
        public sealed class Decision
        {
            public int roll;
            public bool sends;
            public Verdict[] verdicts = Array.Empty<Verdict>();

            public Verdict VerdictFor(string id)
            {
                // Returns null when no verdict has that id; the first match wins if ids repeat.
                return verdicts.FirstOrDefault(v => v.id == id);
            }

            public bool GoesFor(string id)
            {
                // An unknown id counts as not going.
                return VerdictFor(id)?.Goes ?? false;
            }

            public string[] Sent { get { return verdicts.Where(v => v.Goes).Select(v => v.id).ToArray(); } }
        }

        // All rolls come from this one stable hash, so the same fight always draws the same result.
        private static int Draw(string key, int outOf)
        {
            // Each caller appends its own suffix to the key, so draws for different purposes in
            // one fight are independent but repeatable.
            return (int)(PopulationRules.StableHash(key) % (uint)outOf);
        }

        public static int GetAwayThreshold(NpcBehavior b)
        {
            // Example: patience 40, cooperation 40, aggression 20, risk 20 gives (80 - 40) / 4 +
            // 12 = 22, so a roll under 22 of 100 means trying to get away. Integer division
            // truncates toward zero.
            return Disposition((b.patience + b.cooperation - b.aggression - b.riskTolerance) / 4 + DispositionOffset);
        }

        public static int RanFromStaffThreshold(NpcBehavior b)
        {
            return Disposition((b.aggression + b.riskTolerance - b.cooperation - b.discipline) / 4 + DispositionOffset);
        }

        public const int DispositionOffset = 12;
        public const int DispositionCeiling = 60;

        /// <summary>
        /// Clamps to 0..60, so no threshold gives more than a 60 in 100 chance.
        /// </summary>
        private static int Disposition(int value)
        {
            return Math.Max(0, Math.Min(DispositionCeiling, value));
        }

        /// <summary>One fight's decision: the segregation roll, then each fighter's verdict.</summary>
        public static Decision Decide(string fightKey, IEnumerable<Fighter> fighters)
        {
            // One shared roll for the whole fight. When it misses, every fighter gets NobodyMoved
            // regardless of what they did.
            int roll = Roll(fightKey);
            bool sends = roll < SegregationPercent;
            return new Decision
            {
                roll = roll,
                sends = sends,
                verdicts = fighters.Select(f => new Verdict { id = f.id, reason = ReasonFor(f, sends) }).ToArray(),
            };
        }

        public static bool SendsSomebody(string fightKey)
        {
            // Uses the same key as Decide, so it always agrees with Decide's sends for that fight.
            return Roll(fightKey) < SegregationPercent;
        }

        public static int Roll(string fightKey)
        {
            return Draw(fightKey + "|seen-fight", RollOutOf);
        }

        // A corner is connected to at most one other place besides the fight's room itself;
        // duplicates would count twice, so duplicates are dropped first.
        public static bool InCorner(string roomId, IEnumerable<string> waysOut)
        {
            // Example: room "A" with ways out ["A", "B", "B"] leaves {"B"}, so it is a corner. An
            // empty list is also a corner; null is not.
            return waysOut != null && waysOut.Where(id => id != roomId).Distinct(StringComparer.Ordinal).Count() <= 1;
        }

        public static bool InCorner(GameplayCatalog c, string roomId)
        {
            // A null catalog, unknown room or null connection list all give false.
            return InCorner(roomId, c?.Room(roomId)?.connectedLocationIds);
        }

        public static string ReasonFor(Fighter f, bool sends)
        {
            // The first matching fact decides the reason, so a fighter who both started and ran is
            // written up as Started.
            if (!sends) return NobodyMoved;
            if (f.started) return Started;
            if (f.ranFromStaff) return RanFromStaff;
            if (f.triedToGetAway) return TriedToGetAway;
            if (f.hitBack) return f.cornered ? Cornered : TradedBlows;
            return TookIt;
        }

        /// <summary>One fighter, ready to send into a decision.</summary>
        public sealed class Fighter
        {
            public string id;
            public bool started;
            public bool hitBack;
            public bool cornered;
            public bool triedToGetAway;
            public bool ranFromStaff;
        }

        /// <summary>Picks the fighter who started it, weighted by each one's clamped aggression + 1.</summary>
        public static int StarterIndex(string fightKey, IReadOnlyList<int> aggressions)
        {
            if (aggressions == null || aggressions.Count == 0) throw new ArgumentException("A fight needs fighters");
            // Each aggression is clamped to 0..100 and given +1, so even zero aggression has a
            // chance. Example: [10, 50] gives weights [11, 51] and a sum of 62; a pick of 0–10
            // chooses index 0 and 11–61 chooses index 1.
            var weights = aggressions.Select(a => Math.Max(0, Math.Min(RollOutOf, a)) + 1).ToArray();
            int pick = Draw(fightKey + "|started-it", weights.Sum());
            for (int index = 0; index < weights.Length; index++)
            {
                if (pick < weights[index]) return index;
                pick -= weights[index];
            }
            // Only reached if the pick is not below the weight sum.
            return weights.Length - 1;
        }

        /// <summary>One resident in a fight: one who did not start it may try to get away and
        /// otherwise hits back; anyone may run when staff come.</summary>
        public static Fighter Resident(string fightKey, string id, bool started, bool cornered, NpcBehavior behavior)
        {
            // The starter never tries to get away; whoever does not get away counts as hitting
            // back, and that includes the starter.
            bool getAway = !started && Draw(fightKey + "|" + id + "|get-away", RollOutOf) < GetAwayThreshold(behavior);
            return new Fighter
            {
                id = id,
                started = started,
                hitBack = !getAway,
                cornered = cornered,
                triedToGetAway = getAway,
                ranFromStaff = Draw(fightKey + "|" + id + "|ran-from-staff", RollOutOf) < RanFromStaffThreshold(behavior),
            };
        }

        public static string Because(string name, string reason)
        {
            switch (reason)
            {
                case Started: return name + " started it";
                case RanFromStaff: return name + " ran when staff came";
                case TriedToGetAway: return name + " tried to get away from it";
                case TookIt: return name + " did not hit back";
                // "You" takes "were" so the sentence reads correctly in the second person.
                case Cornered: return name + (name == "You" ? " were" : " was") + " backed into a corner and could not get away";
                case TradedBlows: return name + " traded blows instead of getting away";
                // Covers NobodyMoved and any unrecognised reason.
                default: return name + " was written up and not moved";
            }
        }
    }
}
