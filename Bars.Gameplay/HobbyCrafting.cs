/*
 * Holds the data for a crafting activity: a catalog of disciplines, materials and fixed limits,
 * helpers that turn a material grade into price, quality and spoil modifiers, and serializable
 * records for projects, commissions, pieces and the player's running state. The catalog's Validate
 * must pass against a GameplayCatalog before its values are relied on. State is changed by
 * building a HobbyCraftState copy, which CraftOutcome and CraftDay carry back alongside the
 * effects and notices of an action or a day.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class HobbyCraftCatalog
    {
        public int schemaVersion;
        public int materialLimit;
        public int pieceLimit;
        public int barDays;
        public int postage;
        public int showMinimumQuality;
        public int logKept;
        public string sourceVersion;
        public string contentDigest;
        public string benchRoomId;
        public SourceDigest[] sources;
        public CraftDiscipline[] disciplines;
        public CraftMaterial[] materials;

        /// <summary>
        /// Linear search by id; returns null when no discipline matches and the first match when
        /// ids repeat.
        /// </summary>
        public CraftDiscipline Discipline(string id)
        {
            // Throws from LINQ if disciplines is null, so callers should validate the catalog
            // first.
            return disciplines.FirstOrDefault(d => d.id == id);
        }
        public CraftMaterial Material(string id)
        {
            return materials.FirstOrDefault(m => m.id == id);
        }

        /// <summary>
        /// Accepts only one exact catalog shape. Every limit must equal its fixed value, the
        /// discipline ids must appear in exactly the listed order, and each discipline's materialId
        /// must resolve through Material. Any mismatch throws ArgumentException.
        /// </summary>
        public void Validate(GameplayCatalog game)
        {
            // The null-conditional length checks come first so that the later Any and Select calls
            // on sources, disciplines and materials never run on a null array; materials is
            // checked before the discipline lambda calls Material, which searches it.
            if (schemaVersion != 1 ||
                sourceVersion != game.sourceVersion ||
                contentDigest?.Length != 64 ||
                sources?.Length != 1 ||
                sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64) ||
                materialLimit != 12 || pieceLimit != 4 ||
                barDays != 90 || postage != 4 || showMinimumQuality != 55 ||
                logKept != 40 ||
                game.Room(benchRoomId) == null ||
                disciplines?.Length != 5 ||
                !disciplines.Select(d => d?.id).SequenceEqual(
                    new[] { "leather", "painting", "beadwork", "cards", "woodwork" }
                ) ||
                materials?.Length != 5 ||
                disciplines.Any(d =>
                    Material(d.materialId) == null || d.sessions < 1 ||
                    d.baseValue < 1 || d.staminaCost < 0 ||
                    string.IsNullOrWhiteSpace(d.name)
                ) ||
                materials.Any(m =>
                    m.price < 1 || m.unitsPerPiece < 1 ||
                    string.IsNullOrWhiteSpace(m.name)
                ))
                throw new ArgumentException("Unsupported hobby craft catalog");
        }
    }

    public static class CraftGrade
    {
        public const string Seconds = "SECONDS";
        public const string Standard = "STANDARD";
        public const string Select = "SELECT";

        /// <summary>
        /// Ascending order; a grade's position here is its Rank.
        /// </summary>
        public static readonly string[] Order = { Seconds, Standard, Select };

        /// <summary>
        /// Unknown or null grades fall back to Standard through Named, so Rank("SELECT") is 2 and
        /// Rank(null) is 1.
        /// </summary>
        public static int Rank(string grade)
        {
            return Math.Max(0, Array.IndexOf(Order, Named(grade)));
        }

        /// <summary>
        /// Every grade helper routes through this method, so any string outside Order, including
        /// null, is handled as Standard.
        /// </summary>
        public static string Named(string grade)
        {
            return Order.Contains(grade) ? grade : Standard;
        }

        public static string Label(string grade)
        {
            switch (Named(grade))
            {
                case Seconds: return "Shop seconds";
                case Select: return "Select stock";
                default: return "Standard stock";
            }
        }

        /// <summary>
        /// Scale with Standard at 100; Seconds gives 60 and Select gives 175.
        /// </summary>
        public static int PriceScale(string grade)
        {
            switch (Named(grade))
            {
                case Seconds: return 60;
                case Select: return 175;
                default: return 100;
            }
        }

        /// <summary>
        /// Added to quality: Seconds gives -14 and Select gives +14, while Standard and unknown
        /// grades give 0.
        /// </summary>
        public static int QualityOffset(string grade)
        {
            switch (Named(grade))
            {
                case Seconds: return -14;
                case Select: return 14;
                default: return 0;
            }
        }

        /// <summary>
        /// Seconds raises the spoil figure by 10 and Select lowers it by 4.
        /// </summary>
        public static int SpoilPenalty(string grade)
        {
            switch (Named(grade))
            {
                case Seconds: return 10;
                case Select: return -4;
                default: return 0;
            }
        }
    }

    [Serializable]
    public sealed class CraftProject
    {
        public string disciplineId = "";
        public string commissionId = "";
        /// <summary>
        /// Stored as a raw string; read it through CraftGrade helpers so unknown values count as
        /// Standard.
        /// </summary>
        public string materialGrade = CraftGrade.Standard;
        public int sessionsDone;
        public int qualityPoints;
        public int startedDay;

        public CraftProject Copy()
        {
            // A shallow clone is enough because every field is an int or an immutable string.
            return (CraftProject)MemberwiseClone();
        }
    }

    [Serializable]
    public sealed class CraftGradeHeld
    {
        public string id = "";
        public string grade = CraftGrade.Standard;

        public CraftGradeHeld Copy()
        {
            return (CraftGradeHeld)MemberwiseClone();
        }
    }

    [Serializable]
    public sealed class CraftCommission
    {
        public string id;
        public string disciplineId;
        public string residentId;
        public string residentName;
        public string subject;
        public int agreedPrice;
        public int dueDay;

        public CraftCommission Copy()
        {
            return (CraftCommission)MemberwiseClone();
        }
    }

    [Serializable]
    public sealed class CraftPiece
    {
        public string id = "";
        public string disciplineId = "";
        public string name = "";
        public int quality;
        public int madeOnDay;
        public string commissionId = "";

        public CraftPiece Copy()
        {
            return (CraftPiece)MemberwiseClone();
        }
    }

    [Serializable]
    public sealed class HobbyCraftState
    {
        public bool enrolled;
        public int enrolledOnDay;
        public int barredUntilDay;
        /// <summary>
        /// Material stock per id; MaterialUnits totals the values across all entries.
        /// </summary>
        public DevelopmentValue[] materials = Array.Empty<DevelopmentValue>();
        public DevelopmentValue[] skills = Array.Empty<DevelopmentValue>();
        public CraftGradeHeld[] materialGrades = Array.Empty<CraftGradeHeld>();
        /// <summary>
        /// Marks whether project holds live work; project is never null, because it starts as an
        /// empty CraftProject.
        /// </summary>
        public bool hasProject;
        public CraftProject project = new CraftProject();
        public CraftCommission[] commissions = Array.Empty<CraftCommission>();
        public CraftPiece[] pieces = Array.Empty<CraftPiece>();
        public int piecesSpoiled;
        public int lessonsGiven;
        public int creditsEarned;
        public int creditsSpent;
        public int piecesFinished;
        public int piecesMailedHome;
        public int piecesSold;
        public int commissionsFilled;
        public int commissionsMissed;
        public int showEntries;
        public int showPlacings;
        /// <summary>
        /// Entries kept as plain strings; Copy clones the array, so a copy can add entries without
        /// touching the original.
        /// </summary>
        public string[] log = Array.Empty<string>();

        /// <summary>
        /// Sum of all material values; 0 when the array is empty.
        /// </summary>
        public int MaterialUnits
        {
            get { return materials.Sum(m => m.value); }
        }

        /// <summary>
        /// Deep copy: every array is rebuilt and each element is copied, so changing the returned
        /// state leaves this one unchanged. Material and skill entries are rebuilt from their id
        /// and value only.
        /// </summary>
        public HobbyCraftState Copy()
        {
            return new HobbyCraftState
            {
                enrolled = enrolled,
                enrolledOnDay = enrolledOnDay,
                barredUntilDay = barredUntilDay,
                materials = materials.Select(m =>
                    new DevelopmentValue { id = m.id, value = m.value }).ToArray(),
                skills = skills.Select(m =>
                    new DevelopmentValue { id = m.id, value = m.value }).ToArray(),
                hasProject = hasProject,
                project = project.Copy(),
                commissions = commissions.Select(c => c.Copy()).ToArray(),
                pieces = pieces.Select(p => p.Copy()).ToArray(),
                materialGrades = materialGrades
                    .Select(g => g.Copy()).ToArray(),
                piecesSpoiled = piecesSpoiled,
                lessonsGiven = lessonsGiven,
                creditsEarned = creditsEarned,
                creditsSpent = creditsSpent,
                piecesFinished = piecesFinished,
                piecesMailedHome = piecesMailedHome,
                piecesSold = piecesSold,
                commissionsFilled = commissionsFilled,
                commissionsMissed = commissionsMissed,
                showEntries = showEntries,
                showPlacings = showPlacings,
                log = (string[])log.Clone()
            };
        }
    }

    [Serializable]
    public sealed class CraftOutcome
    {
        /// <summary>
        /// The state after the action, usually a Copy of the earlier one.
        /// </summary>
        public HobbyCraftState state;
        public string headline;
        public string detail;
        /// <summary>
        /// Changes for the caller to apply elsewhere; a value of 0 means no change to that
        /// quantity.
        /// </summary>
        public int creditsDelta;
        public int staminaCost;
        public int respectDelta;
        public int heatDelta;
        public int staffReputationDelta;
        /// <summary>
        /// Empty when the action involved no resident, so the affinity, trust and tension deltas
        /// have nobody to apply to.
        /// </summary>
        public string residentId = "";
        public int affinityDelta;
        public int trustDelta;
        public int tensionDelta;
        public string success = "";
        /// <summary>
        /// Says whether finishedPiece holds a real result; finishedPiece itself is never null,
        /// because it starts as an empty CraftPiece.
        /// </summary>
        public bool hasFinishedPiece;
        public CraftPiece finishedPiece = new CraftPiece();
    }

    [Serializable]
    public sealed class CraftDay
    {
        public HobbyCraftState state;
        /// <summary>
        /// Messages for the day, empty by default rather than null.
        /// </summary>
        public string[] notices = Array.Empty<string>();
    }

    [Serializable]
    public sealed class CraftCandidate
    {
        public string id;
        public string name;
    }
}
