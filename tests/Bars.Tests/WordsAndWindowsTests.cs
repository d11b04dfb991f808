/*
 * Exercises three gameplay pieces through their public entry points: the back-story sentence
 * screen, string table rendering, and the fixed action window. Each test builds its inputs inline
 * and asserts exact return values, so renaming a refusal code or status breaks these assertions.
 * The window test passes the state returned by one MarkActed call into the next.
 */
using Bars.Gameplay;
using Xunit;

namespace Bars.Tests
{
    /// <summary>The back-story content screen, the string tables, and the fixed action window.</summary>
    public class WordsAndWindowsTests
    {
        [Fact]
        public void TheContentScreenNamesTheFirstClauseASentenceBreaks()
        {
            // A null result means the sentence is accepted; otherwise the result is the refusal
            // code.
            Assert.Null(CharacterContentRules.SentenceRefusal("He grew up near the river and worked nights.", false));
            Assert.Equal("no-digits", CharacterContentRules.SentenceRefusal("He served 5 years.", false));
            Assert.Equal("no-proper-names", CharacterContentRules.SentenceRefusal("He met Tom there.", false));
            Assert.Equal("never-glorified", CharacterContentRules.SentenceRefusal("He was a legend on the block.", false));
            Assert.Null(CharacterContentRules.SentenceRefusal("He had a girlfriend.", false));
            // The same sentence as above is refused only because the boolean argument is true.
            Assert.Equal("no-minor-intimacy", CharacterContentRules.SentenceRefusal("He had a girlfriend.", true));
            // A lowercase opening letter is refused as "plain-shape".
            Assert.Equal("plain-shape", CharacterContentRules.SentenceRefusal("he ran far.", false));
        }

        [Fact]
        public void AStringTableRendersPluralsNumbersAndAgreementAndRecordsWhatItMisses()
        {
            var spanish = StringTable.From(new StringTableDocument
            {
                language = "es",
                entries = new[]
                {
                    new StringTableEntry { key = "cell.count", text = "{n|una celda|# celdas}" },
                    new StringTableEntry { key = "place.yard", text = "patio", agreement = "m" },
                    new StringTableEntry { key = "place.the", text = "{@place.yard|el|la} {@place.yard}" },
                },
            });
            // For "es", 1234 renders with a dot as the group separator and replaces the # in the
            // second form; n = 1 picks the first form.
            Assert.Equal("1.234 celdas", spanish.Render("cell.count", new Dictionary<string, object> { ["n"] = 1234 }));
            Assert.Equal("una celda", spanish.Render("cell.count", new Dictionary<string, object> { ["n"] = 1 }));
            // The "@" form takes "el" because the referenced entry carries agreement "m".
            Assert.Equal("el patio", spanish.Render("place.the"));
            // An unknown key renders as the key itself and is recorded in Missed.
            Assert.Equal("no.such.key", spanish.Render("no.such.key"));
            Assert.Contains("no.such.key", spanish.Missed);
            // A document that sets only a language makes From throw.
            Assert.Throws<InvalidOperationException>(() => StringTable.From(new StringTableDocument { language = "fr" }));
        }

        [Fact]
        public void AWindowTakesOneActionPerRoundAndRefusesTheRest()
        {
            // The expected values fit rounds of 1_800_000 ms: 3_700_000 falls in round 2, and that
            // round ends at 3 × 1_800_000.
            var window = FixedClock.At(3_700_000);
            Assert.Equal(2, window.roundId);
            Assert.Equal(5_400_000, window.deadlineEpochMillis);
            // A malformed action id ("x") gets its own status, distinct from a wrong round.
            Assert.Equal(ActStatus.InvalidActionId, FixedClock.MarkActed(window, 3_700_000, "x", 2).status);
            Assert.Equal(ActStatus.StaleRound, FixedClock.MarkActed(window, 3_700_000, "action-0001", 1).status);
            var acted = FixedClock.MarkActed(window, 3_700_000, "action-0001", 2);
            Assert.Equal(ActStatus.Applied, acted.status);
            // Replaying the accepted id returns Duplicate, while a new id in the same round
            // returns AlreadyActed.
            Assert.Equal(ActStatus.Duplicate, FixedClock.MarkActed(acted.state, 3_800_000, "action-0001", 2).status);
            Assert.Equal(ActStatus.AlreadyActed, FixedClock.MarkActed(acted.state, 3_800_000, "action-0002", 2).status);
            // At the deadline, round 3 accepts a new action even from the already-acted state.
            Assert.Equal(ActStatus.Applied, FixedClock.MarkActed(acted.state, 5_400_000, "action-0002", 3).status);
        }
    }
}
