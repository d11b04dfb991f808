/*
 * Plain data holders for cell write-ups: an open write-up the player can still answer, the damaged
 * fixtures it concerns, the settled outcome of a past write-up, and the pair of lists that groups
 * both. Strings and arrays start out empty so readers can iterate without null checks, while the
 * answer fields start null.
 */
using System;

namespace Bars.Online
{
    public sealed class BarsCellWriteUp
    {
        public string id = "";
        public string kind = "";
        public BarsCellWriteUpFixture[] fixtures = Array.Empty<BarsCellWriteUpFixture>();
        public string[] responses = Array.Empty<string>();
        /// <summary>
        /// Stays null until the player has answered. BarsCellWriteUpText.Standing tests it against
        /// null, not against an empty string.
        /// </summary>
        public string yourResponse;
        public int day;
        public int momentsLeft;
        public bool serious;
        public bool canSnitch;
    }

    public sealed class BarsCellWriteUpFixture
    {
        public string label = "";
        public int damage;
        public bool broken;
    }

    public sealed class BarsCellWriteUpOutcome
    {
        public string id = "";
        public string kind = "";
        public int day;
        public BarsCellWriteUpFixture[] fixtures = Array.Empty<BarsCellWriteUpFixture>();
        public string ownedUpBy;
        public bool youWereCharged;
        public bool youWereGivenUp;
        public bool gaveUp;
    }

    public sealed class BarsCellWriteUps
    {
        public BarsCellWriteUp[] open = Array.Empty<BarsCellWriteUp>();
        public BarsCellWriteUpOutcome[] recent = Array.Empty<BarsCellWriteUpOutcome>();
    }
}
