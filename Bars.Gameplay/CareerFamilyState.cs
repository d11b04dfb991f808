namespace Bars.Gameplay
{
    /// <summary>A named family and friend contact carried into this run.</summary>
    public sealed class FamilyContactView
    {
        public string id, name, note, relation, callReason, moneyReason, mailReason;
        public int closeness;
        public bool inside;
    }
    /// <summary>A received letter with its plain heading and its full plain text.</summary>
    public sealed class FamilyLetterView
    {
        /// <summary>
        /// Heading and full text are kept apart so a list can show headings and open the text on
        /// demand.
        /// </summary>
        public string heading, text;
    }
    /// <summary>An already-confirmed outside contact that can enter the friends-and-family table.</summary>
    public sealed class FamilyAddableView
    {
        public string id, label, occupation;
    }
    /// <summary>The player-facing family book: contacts, recent mail, and outbound action state.</summary>
    public sealed class CareerFamilyView
    {
        /// <summary>
        /// These counters are for display only; this view is never saved.
        /// </summary>
        public int day, creditsReceived, callsMade, letterCount, refusals, visitsHeld;
        public bool hasWritingSupplies, segregated;
        public string summary, lastNotice, phoneSuspended;
        public FamilyContactView[] contacts;
        public FamilyLetterView[] mail;
        public FamilyAddableView[] addable;
    }
    /// <summary>
    /// Serializable save record that owns the family book for this run, beside the digest and
    /// revision it began from.
    /// </summary>
    [System.Serializable]
    public sealed class CareerFamilyState
    {
        public string familyDigest;
        public long startedAtRevision;
        public string lastNotice = "";
        public FamilyState book = new FamilyState();
        /// <summary>
        /// The family book is copied through book.Copy(), so the copied record's contacts and
        /// letters are not shared with the source.
        /// </summary>
        public CareerFamilyState Copy() { return new CareerFamilyState { familyDigest = familyDigest, startedAtRevision = startedAtRevision, lastNotice = lastNotice, book = book.Copy() }; }
    }
}
