/*
 * Checks a help catalog and its rules against a recorded fixture from the native game. It confirms
 * both come from the same source file, checks the fixture's size, and checks every role's tutorial
 * steps. It then tests every search query topic by topic, the visible list and the no-match
 * sentence. Last, it confirms the fixture holds the edge cases a port most easily gets wrong. Each
 * check adds to a running count and throws at the first mismatch, so a returned count means every
 * check passed.
 */
using System;
using System.Linq;
using Bars.Gameplay;

namespace Bars
{
    public static class BarsHelpVerification
    {
        public static int Validate(HelpCatalog catalog, HelpNativeCases data, Action<string> log)
        {
            int checks = 0;
            // The count goes up before the test, so the check that throws is included in it,
            // though the throw ends the whole run.
            void check(bool ok, string label)
            {
                checks++;
                if (!ok) throw new InvalidOperationException("Native help mismatch: " + label);
            }

            // The catalog's own validation runs first and is tallied by hand, because it returns
            // nothing that check could test.
            catalog.Validate();
            checks++;
            // The fixture must name exactly one source, matched to the catalog's first source by
            // both path and SHA-256 digest.
            check(data.schemaVersion == 1 && data.sources.Length == 1 &&
                  data.sources[0].path == catalog.sources[0].path &&
                  data.sources[0].sha256 == catalog.sources[0].sha256,
                  "the golden and the catalog come from the same native source");
            // The counts are exact, so a regenerated fixture of any other size fails here before
            // any case runs.
            check(data.tutorials.Length == 11 && data.searches.Length == 66 &&
                  data.testFields.Length == 3 && data.testSearches.Length == 6, "fixture shape");

            // Every role's steps, their exact words, and the role rule.
            foreach (HelpTutorialCase t in data.tutorials)
            {
                check(HelpRules.IsOfficer(t.roleLabel) == t.officer,
                      "role rule for " + Quote(t.roleLabel));

                TutorialStep[] steps = HelpRules.Steps(catalog, t.roleLabel);
                // Comparing the counts first keeps the loop below from indexing past the end of
                // the fixture's steps.
                check(steps.Length == t.steps.Length, "step count for " + Quote(t.roleLabel));
                for (int i = 0; i < steps.Length; i++)
                {
                    // The checklist is compared in order, so the same items in another order still
                    // fail.
                    check(steps[i].title == t.steps[i].title && steps[i].body == t.steps[i].body &&
                          steps[i].checklist.SequenceEqual(t.steps[i].checklist),
                          "step " + (i + 1) + " for " + Quote(t.roleLabel));
                }
            }

            // Every search, on every topic, and the visible list.
            foreach (HelpSearchCase s in data.searches)
            {
                // For each query, every topic is tested on its own: Matches must be true exactly
                // when that topic's index is listed as expected, so extra hits fail as well as
                // missed ones.
                for (int i = 0; i < catalog.topics.Length; i++)
                    check(HelpRules.Matches(s.query, HelpRules.Fields(catalog.topics[i])) ==
                          s.expectedTopics.Contains(i), "search " + Quote(s.query) + " on topic " + i);

                // Each visible topic maps back to its catalog index, and the sequence must equal
                // the expected indexes in the same order.
                check(HelpRules.Visible(catalog, s.query).Select(t => Array.IndexOf(catalog.topics, t))
                      .SequenceEqual(s.expectedTopics), "visible topics for " + Quote(s.query));
                // The no-match sentence is checked only for queries that expect no topic.
                if (s.expectedTopics.Length == 0)
                    check(HelpRules.NoMatch(s.query) == s.noMatch, "no-match sentence for " + Quote(s.query));
            }

            // The native unit test, over its three fields.
            foreach (HelpTestSearchCase s in data.testSearches)
                check(HelpRules.Matches(s.query, data.testFields) == s.expected,
                      "native's unit test: " + Quote(s.query));

            // The cases that make a port quietly wrong.
            check(data.searches.Any(s => s.query == "" && s.expectedTopics.Length == catalog.topics.Length),
                  "an empty query shows every topic");
            // A query made only of non-breaking spaces must show all topics, which holds only if
            // trimming removes them.
            check(data.searches.Any(s => s.query.Length > 0 && s.query.All(c => c == '\u00A0') &&
                                         s.expectedTopics.Length == catalog.topics.Length),
                  "a non-breaking space alone is trimmed away");
            // A lettered query holding a non-breaking space must match nothing, because the space
            // does not split it into terms.
            check(data.searches.Any(s => s.query.Contains('\u00A0') && s.query.Any(char.IsLetter) &&
                                         s.expectedTopics.Length == 0),
                  "a non-breaking space inside a query does not separate terms");
            check(data.searches.Any(s => (s.query.Contains('\t') || s.query.Contains('\n') ||
                                          s.query.Contains('\u000B')) && s.query.Any(char.IsLetter) &&
                                         s.expectedTopics.Length != 0),
                  "tabs, newlines and vertical tabs separate terms");
            // This needs a query with capitals that finds topics though no field contains it as
            // written, which proves the match folds case.
            check(data.searches.Any(s => s.query.Any(char.IsUpper) && s.expectedTopics.Length != 0 &&
                  !catalog.topics.Any(t => HelpRules.Fields(t).Any(f => f.Contains(s.query)))),
                  "case is ignored");
            // This needs a query whose terms each match some topic alone but never all in one
            // topic.
            check(data.searches.Any(s => s.query.Trim().Contains(' ') && s.expectedTopics.Length == 0 &&
                  s.query.Trim().Split(' ').All(
                      term => catalog.topics.Any(t => HelpRules.Matches(term, HelpRules.Fields(t))))),
                  "every term must be in the same topic");
            check(data.searches.Any(s => s.expectedTopics.Length == 0 && s.query.Trim().Length > 0 &&
                                         s.query.Any(char.IsLetter)),
                  "a query nothing matches");

            // The culture ToLower quirk, on both sides, in the role rule too.
            check(data.tutorials.Any(t => t.officer && t.roleLabel != "Officer") &&
                  data.tutorials.Any(t => !t.officer && t.roleLabel.Contains("Officer")),
                  "the role rule ignores case and nothing else");
            check(data.tutorials.Any(t => t.officer && t.roleLabel.Any(c => c == '\u0131')) &&
                  data.tutorials.Any(t => t.officer && t.roleLabel.Any(c => c == '\u0130')),
                  "the Turkish letters fold as Java folds them");

            // Logging is optional, and a null log skips it.
            if (log != null)
                log("[BarsHelpVerification] PASS " + checks + " checks; " + data.searches.Length +
                    " native help searches over " + catalog.topics.Length + " topics; " +
                    data.tutorials.Length + " role labels");
            return checks;
        }

        /// <summary>
        /// Each UTF-16 unit becomes four hex digits, so "Ab" becomes "0041 0062" and null becomes
        /// an empty string.
        /// </summary>
        internal static string Quote(string text) =>
            string.Join(" ", (text ?? "").Select(c => ((int)c).ToString("x4")));
    }
}
