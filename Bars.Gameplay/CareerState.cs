using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// Favour account: lending with a real ledger. What this slice owns
    /// is the book -- who owes what -- plus the items already consumed.
    /// </summary>
    [Serializable]
    public sealed class CareerFavourState
    {
        /// <summary>
        /// Each Copy calls Copy on this member, so a null here throws when the state is duplicated;
        /// keep it non-null after load.
        /// </summary>
        public LoanBook book = new LoanBook();
        public string lastNotice = "";
        public long startedAtRevision;
        public string favourDigest;
        /// <summary>
        /// Starts as an empty array, not null, because Copy projects and clones it without a null
        /// check.
        /// </summary>
        public ConsumedEntry[] bumConsumed = Array.Empty<ConsumedEntry>();
        public string[] unnamedItemIds = Array.Empty<string>();
        /// <summary>
        /// Builds new ConsumedEntry objects and clones each itemIds array, so editing the copy's
        /// consumed lists never reaches this instance; a null itemIds in any entry throws here.
        /// </summary>
        public CareerFavourState Copy() => new CareerFavourState
        {
            favourDigest = favourDigest,
            lastNotice = lastNotice,
            startedAtRevision = startedAtRevision,
            book = book.Copy(),
            bumConsumed = bumConsumed.Select(e => new ConsumedEntry
            {
                residentId = e.residentId, itemIds = (string[])e.itemIds.Clone()
            }).ToArray(),
            unnamedItemIds = (string[])unnamedItemIds.Clone(),
        };
    }

    /// <summary>One person the prisoner can go and work on.</summary>
    public sealed class BumPersonView
    {
        public string id;
        public string label;
        public string occupation;
        public BumOption[] options;
    }

    /// <summary>
    /// Computed for display and not marked Serializable, unlike the state classes.
    /// </summary>
    public sealed class CareerBumView
    {
        public bool available;
        public bool inChurch;
        public string blockedReason;
        public string lastNotice;
        public BumPersonView[] people;
        public string[] unnamedItems;
    }

    public sealed class LoanView
    {
        public string id;
        public string residentName;
        public string status;
        public string statusLabel;
        public int principal;
        public int owed;
        public string lastWord;
        public int excuses;
        public bool canCollect;
        public string collectReason;
    }

    /// <summary>
    /// A row the prisoner can pick as a borrower; owes marks someone already in debt.
    /// </summary>
    public sealed class BorrowerView
    {
        public string id;
        public string label;
        public bool owes;
    }

    public sealed class CareerPaperView
    {
        public bool visible;
        public bool segregated;
        public int onTheStreet;
        public int open;
        public int collected;
        public int writtenOff;
        public int credits;
        public int stamina;
        public string summary;
        public string lastNotice;
        /// <summary>
        /// The live book object, not a copy; changes made through the view reach whatever book it
        /// was given.
        /// </summary>
        public LoanBook book;
        public BorrowerView[] borrowers;
        public LoanView[] loans;
    }

    public sealed class CareerFavourView
    {
        public CareerBumView bum;
        public CareerPaperView paper;
    }

    /// <summary>
    /// One hobby's craft account: the commissions, the pieces, the bench,
    /// the materials and the buyers.
    /// </summary>
    [Serializable]
    public sealed class CareerHobbyCraftState
    {
        public HobbyCraftState craft = new HobbyCraftState();
        public string hobbyCraftDigest;
        public string lastNotice = "";
        public long startedAtRevision;
        /// <summary>
        /// Strings are immutable, so only craft needs its own Copy for the duplicate to be
        /// independent.
        /// </summary>
        public CareerHobbyCraftState Copy() => new CareerHobbyCraftState
        {
            hobbyCraftDigest = hobbyCraftDigest,
            lastNotice = lastNotice,
            startedAtRevision = startedAtRevision,
            craft = craft.Copy(),
        };
    }

    public sealed class CraftCommissionView
    {
        public string id;
        public string disciplineId;
        public string residentName;
        public string detail;
        public string subject;
        public string readyPieceId;
        public int agreedPrice;
        public bool late;
        public bool canWork;
    }

    public sealed class CraftPieceView
    {
        public string id;
        public string name;
        public string detail;
        public int quality;
        public int value;
    }

    public sealed class CraftBenchView
    {
        public string id;
        public string name;
        public string detail;
        public string summary;
        public string onTheBench;
        public string held;
        public string button;
        public bool canWork;
    }

    public sealed class CraftMaterialView
    {
        public string id;
        public string name;
        public string detail;
        public int price;
        public int held;
    }

    public sealed class CraftBuyerView
    {
        public string id;
        public string label;
    }

    public sealed class CareerHobbyCraftView
    {
        public bool visible;
        public bool enrolled;
        public bool showOpen;
        public string summary;
        public string status;
        public string enrollmentBlock;
        public string accessBlock;
        public string lastNotice;
        public string showNote;
        public string shopNote;
        public int postage;
        public CraftCommissionView[] commissions;
        public CraftPieceView[] pieces;
        public CraftBenchView[] bench;
        public CraftMaterialView[] materials;
        public CraftBuyerView[] buyers;
        public string[] log;
    }

    /// <summary>
    /// The institution's own rules, pinned by digest to every source
    /// they were read from.
    /// </summary>
    [Serializable]
    public sealed class InstitutionCatalog
    {
        public int schemaVersion;
        public string sourceVersion;
        public string contentDigest;
        public SourceDigest[] sources;

        /// <summary>
        /// Accepts only schema 1, a 64-character content digest and exactly four sources, each with
        /// a 64-character sha256 and a path no other source shares. A 64-character length fits a
        /// hex-encoded SHA-256. Any other shape throws ArgumentException instead of loading.
        /// </summary>
        public void Validate()
        {
            // sources?.Length != 4 is true when sources is null, so the Any and Select calls after
            // it only run on a non-null array.
            if (schemaVersion != 1 || contentDigest?.Length != 64 ||
                sources?.Length != 4 ||
                sources.Any(s => s == null || s.sha256?.Length != 64) ||
                sources.Select(s => s.path).Distinct().Count() != 4)
                throw new ArgumentException(
                    "Unsupported duty/rumor institution rules");
        }
    }

    /// <summary>The duty ledger and the rumors in circulation.</summary>
    [Serializable]
    public sealed class CareerInstitutionState
    {
        public DutyLedger duty = new DutyLedger();
        public RoomRumor[] rumors = Array.Empty<RoomRumor>();
        public string institutionDigest;
        public long startedAtRevision;
        /// <summary>The last time the institution ran, in residence time.</summary>
        public int lastAdvancedDay;
        public int lastAdvancedMoment;

        /// <summary>
        /// Every rumor is copied one by one, so a null entry in rumors throws
        /// NullReferenceException.
        /// </summary>
        public CareerInstitutionState Copy() => new CareerInstitutionState
        {
            institutionDigest = institutionDigest,
            startedAtRevision = startedAtRevision,
            lastAdvancedDay = lastAdvancedDay,
            lastAdvancedMoment = lastAdvancedMoment,
            duty = duty.Copy(),
            rumors = rumors.Select(r => r.Copy()).ToArray()
        };
    }

    /// <summary>One obligation on the living duty board.</summary>
    [Serializable]
    public sealed class DutyObligationView
    {
        public string label;
        public string locationId;
        public string locationName;
        public string status;
        public int momentsRemaining;
    }

    /// <summary>The living duty board: standing, obligations, history.</summary>
    [Serializable]
    public sealed class DutyBoardView
    {
        public int promotionPoints;
        public int commendations;
        public int reprimands;
        public int responsesMet;
        public int responsesMissed;
        public int patrolStops;
        public int routesCompleted;
        public int routesMissed;
        public PatrolStop[] stops;
        /// <summary>
        /// The round in progress, counted in moments. Empty label means
        /// no round is out.
        /// </summary>
        public int routeMomentsRemaining;
        public string routeLabel;
        public string routeStatus;
        public DutyObligationView[] obligations;
        public DutyHistoryEntry[] history;
    }

    /// <summary>One circulating account, as the board shows it.</summary>
    [Serializable]
    public sealed class RumorBoardEntry
    {
        public string text;
        public string circulation;
        public string learnedVia;
        public int day;
        public int momentIndex;
        public int distortion;
        public bool aboutYou;
    }

    /// <summary>
    /// The institutional surface: the duty board and the rumor board.
    /// </summary>
    [Serializable]
    public sealed class CareerInstitutionView
    {
        public DutyBoardView duty;
        public RumorBoardEntry[] rumors;
    }

    /// <summary>
    /// Where the day has taken the body, about substances.
    /// </summary>
    [Serializable]
    public sealed class CareerIntoxicantState
    {
        public IntoxicationState state = new IntoxicationState();
        public string intoxicantDigest;
        public string lastNotice = "";
        public long startedAtRevision;
        /// <summary>
        /// Like the other slices, lastNotice starts as "" rather than null, so the view can show it
        /// without a check.
        /// </summary>
        public CareerIntoxicantState Copy() => new CareerIntoxicantState
        {
            intoxicantDigest = intoxicantDigest,
            lastNotice = lastNotice,
            startedAtRevision = startedAtRevision,
            state = state.Copy()
        };
    }

    /// <summary>One substance on the table, with what the body would do.</summary>
    public sealed class IntoxicantItemView
    {
        public string id;
        public string name;
        public string kind;
        public string kindLabel;
        public string subType;
        public string meta;
        public string heat;
        public string description;
        public string effects;
        public string button;
        /// <summary>Why it cannot be taken or bought right now.</summary>
        public string unavailable;
        public bool canTake;
        public bool danger;
        /// <summary>
        /// Defaults to "" so the view never carries a null needs line.
        /// </summary>
        public string needs = "";
    }

    /// <summary>One paraphernalia line.</summary>
    public sealed class IntoxicantToolView
    {
        public string id;
        public string name;
        public string kind;
        public string kindLabel;
        public string make;
        public string meta;
        public string heat;
        public string description;
        public string risk;
        public string unavailable;
        public bool held;
        public bool canGet;
    }

    public sealed class CareerIntoxicantView
    {
        public bool visible;
        public bool intoxicated;
        public bool hooked;
        public int credits;
        public int dependence;
        public int timesUsed;
        public int creditsSpent;
        public int impairment;
        public int momentsLeft;
        /// <summary>Always present, even when empty.</summary>
        public IntoxicantToolView[] tools = Array.Empty<IntoxicantToolView>();
        public string summary;
        public string block;
        public string lastNotice;
        public IntoxicantItemView[] items;
        public string[] log;
    }

    /// <summary>
    /// The family ledger: who is close to this prisoner, what they owe
    /// or are owed, what a call or a letter can still be about.
    /// </summary>
    [Serializable]
    public sealed class CareerKinshipState
    {
        public KinshipState family = new KinshipState();
        public string kinshipDigest;
        public string lastNotice = "";
        public long startedAtRevision;
        public CareerKinshipState Copy() => new CareerKinshipState
        {
            kinshipDigest = kinshipDigest,
            lastNotice = lastNotice,
            startedAtRevision = startedAtRevision,
            family = family.Copy()
        };
    }

    /// <summary>One name in the family ledger.</summary>
    public sealed class KinMemberView
    {
        public string name;
        public string detail;
        public string roleLabel;
        public int closeness;
    }

    /// <summary>
    /// The people outside the wall and the open obligations between
    /// them. A prisoner with no ledger gets empty lists.
    /// </summary>
    public sealed class CareerKinshipView
    {
        public bool active;
        /// <summary>A call or a letter can be requested right now.</summary>
        public bool hasRequest;
        public bool canCover;
        public string summary;
        public string roleTitle;
        public string line;
        public string refusals;
        public string requestFrom;
        public string requestCredits;
        public string requestDetail;
        public string coverLabel;
        public string lastNotice;
        public KinMemberView[] members;
    }

    /// <summary>The long game: goals kept beside the ledger.</summary>
    [Serializable]
    public sealed class CareerLongHorizonState
    {
        public LongHorizonState goals = new LongHorizonState();
        public string longHorizonDigest;
        public long startedAtRevision;
        /// <summary>
        /// No lastNotice here, unlike the sibling slices; only the digest, revision and goals are
        /// carried over.
        /// </summary>
        public CareerLongHorizonState Copy() => new CareerLongHorizonState
        {
            longHorizonDigest = longHorizonDigest,
            startedAtRevision = startedAtRevision,
            goals = goals.Copy()
        };
    }

    /// <summary>One personal-lane verb, with its reason and risk.</summary>
    public sealed class LifetimeActionView
    {
        public string id;
        public string label;
        public string reason;
        public string risk;
        public bool enabled;
        public int staminaCost;
    }

    public sealed class CareerLongHorizonView
    {
        public bool active;
        public LongHorizonState goals;
        public string careerStatus;
        public string closingOutcome;
        public int legalProgress;
        public int escapeProgress;
        public int retirementProgress;
        public int excavationHere;
        public LifetimeActionView[] actions;
    }

    /// <summary>
    /// The time a command is posted at: the current wall time, the round
    /// it expects to drive, the Denver month, and an optional weather
    /// reading. Null weather means a seasonless reading.
    /// </summary>
    public sealed class CareerCommandTime
    {
        public readonly long now;
        public readonly long expectedRound;
        public readonly int denverMonth;
        public readonly CareerWeather weather;

        /// <summary>
        /// now must be zero or more and denverMonth must fall between 1 and 12; either failure
        /// throws with the parameter name now, even when the month is the bad value.
        /// </summary>
        public CareerCommandTime(long now, long expectedRound, int denverMonth,
            CareerWeather weather = null)
        {
            // expectedRound is not checked and may be any long value.
            if (now < 0 || denverMonth < 1 || denverMonth > 12)
                throw new ArgumentOutOfRangeException(nameof(now));
            this.now = now;
            this.expectedRound = expectedRound;
            this.denverMonth = denverMonth;
            this.weather = weather;
        }
    }
}
