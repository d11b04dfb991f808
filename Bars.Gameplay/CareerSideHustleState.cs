/*
 * Holds the side hustle account that is saved with a career, plus the view classes that carry
 * hustle details to the surface. CareerSideHustleState wraps a SideHustleState with a digest, a
 * last notice and a starting revision. Its Copy carries those three fields over and takes the
 * hustles through hustles.Copy. The view classes hold no logic. CareerSideHustleView gathers
 * products and hustle cards, and each card lists its inputs.
 */
using System;

namespace Bars.Gameplay
{
    /// <summary>
    /// The side hustle account. Lives next to
    /// <see cref="CareerLoopState"/> because the ledger's rule bag is pinned
    /// by digest.
    /// </summary>
    [Serializable]
    public sealed class CareerSideHustleState
    {
        public SideHustleState hustles = new SideHustleState();
        public string sideHustleDigest;
        /// <summary>
        /// Starts as "" so a new save holds a string rather than null, and Copy carries it over as
        /// it is.
        /// </summary>
        public string lastNotice = "";
        public long startedAtRevision;
        /// <summary>
        /// hustles.Copy is called without a check, so hustles must never be null.
        /// </summary>
        public CareerSideHustleState Copy() => new CareerSideHustleState
        {
            sideHustleDigest = sideHustleDigest,
            lastNotice = lastNotice,
            startedAtRevision = startedAtRevision,
            hustles = hustles.Copy(),
        };
    }

    public sealed class HustleProductView
    {
        public string id;
        public string name;
        public string detail;
        public int quantity;
        public int tradeValue;
        public bool contraband;
    }

    public sealed class HustleInputView
    {
        public string label;
        public bool met;
    }

    public sealed class HustleCardView
    {
        public string id;
        public string name;
        public string tagline;
        public string description;
        public string chip;
        public string meta;
        public string projectLabel;
        public string reason;
        public string actionLabel;
        public bool contraband;
        public bool available;
        /// <summary>
        /// Each entry pairs a label with whether that input is met, so the card can show what is
        /// still lacking.
        /// </summary>
        public HustleInputView[] inputs;
    }

    public sealed class CareerSideHustleView
    {
        public bool observed;
        /// <summary>Broker is in the house.</summary>
        public bool brokerHere;
        public int earnings;
        public int jobsCompleted;
        public int detections;
        public int productCount;
        public string summary;
        public string books;
        public string roomNote;
        public string brokerTitle;
        public string brokerBody;
        public string lastNotice;
        public bool canOffload;
        public bool visible;
        public bool clientPresent;
        public HustleProductView[] products;
        public HustleCardView[] hustles;
        /// <summary>
        /// Log lines are plain strings, kept apart from the structured product and card arrays
        /// above.
        /// </summary>
        public string[] log;
    }
}
