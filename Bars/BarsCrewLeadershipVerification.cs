/*
 * Replays a fixture of native crew leadership cases against the Unity rule functions and throws on
 * the first difference. Validate checks the catalog and the fixture's shape, then runs each case's
 * operation and compares the result through encode. It also confirms the inputs were left
 * unchanged, and asks Branches which labels the case reached. The label tallies must equal the
 * fixture's coverage list entry for entry, so Branches' labels and the fixture ids must change
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars
{
    public static class BarsCrewLeadershipVerification
    {
        /// <summary>
        /// Exact fixture sizes; Validate rejects a fixture whose case or coverage count differs.
        /// </summary>
        public const int CaseCount = 1103, CoverageCount = 41;

        /// <summary>
        /// Derives coverage labels for one case from its inputs and the outcome Validate already
        /// computed; it calls no rules itself. Any operation other than the five named ones falls
        /// to the advance labels.
        /// </summary>
        public static IEnumerable<string> Branches(Gameplay.CrewLeadershipCatalog c, CrewLeadershipCase row,
            string[] members, Gameplay.CrewCommandOutcome result, bool leads)
        {
            switch (row.operation)
            {
                case "leads": yield return leads ? "leads-yes" : "leads-no"; break;
                case "readiness":
                    var standing = row.standing;
                    // Only the first failing test names the label: an unvalidated standing with 3
                    // refusals yields "readiness-not-validated", not "readiness-refusals".
                    yield return "readiness-" + (standing.dropout ? "dropout" :
                        !standing.validated ? "not-validated" : standing.ordersCompleted < c.ordersToLead ? "orders" :
                        standing.refusals > 2 ? "refusals" : row.daysServed < c.daysToLead ? "days" :
                        row.respect < 25 ? "respect" : "ready");
                    break;
                case "summary":
                    yield return "summary-" + (!row.leading ? "not-leading" : row.command.markedForTransfer ? "marked" :
                        row.command.hasOpenMatter ? "open" : "quiet");
                    break;
                case "raise":
                    // A null outcome is labelled by the input command: an existing open matter,
                    // otherwise the same-day case.
                    if (result == null) yield return row.command.hasOpenMatter ? "raise-null-open" : "raise-null-same-day";
                    else
                    {
                        yield return "raise-" + result.command.openMatter.kind;
                        // Validate passes an empty array when the member set is null, so this also
                        // counts null sets.
                        if (members.Length == 0) yield return "raise-no-members";
                    }

                    break;
                case "rule":
                    // A refused ruling yields one label carrying the headline and stops, so the
                    // bound and floor labels below count applied rulings only.
                    if (!result.applied)
                    {
                        yield return "rule-refused-" + result.headline;
                        yield break;
                    }
                    else
                    {
                        // Several sub-labels hinge on exact headline or notice text, so rewording
                        // those strings in the rules shifts coverage.
                        yield return row.ruling switch
                        {
                            "PROTECT" => result.headline == "You put people on it"
                                ? "rule-PROTECT-held" : "rule-PROTECT-failed",
                            "PAY" => "rule-PAY",
                            "PUNISH" => result.notice.EndsWith("He has asked to be moved to another unit.",
                                StringComparison.Ordinal) ? "rule-PUNISH-moved" : "rule-PUNISH",
                            "NEGOTIATE" => result.headline == "You worked it out"
                                ? "rule-NEGOTIATE-agreed" : "rule-NEGOTIATE-refused",
                            _ => "rule-IGNORE"
                        };
                    }

                    // These labels stack on the ruling label; reaching 0 or 100 counts as hitting
                    // a bound.
                    if (result.shotCode > 0) yield return "rule-PROTECT-written-up";
                    if (result.command.territory == 0 || result.command.territory == 100) yield return "rule-territory-bound";
                    if (result.command.morale == 0 || result.command.morale == 100) yield return "rule-morale-bound";
                    // Compares the input command's purse, not the result's, with the open matter's
                    // credits.
                    if (row.ruling == "PAY" && row.command.purse < row.command.openMatter.credits) yield return "rule-purse-floor";
                    break;
                default:
                    yield return result == null ? row.command.markedForTransfer ? "advance-null-marked" : "advance-null-quiet" :
                        result.headline == "Two of them walked" ? "advance-collapse" : "advance-behead";
                    break;
            }
        }

        /// <summary>
        /// Returns the number of checks run; any failed check throws instead of returning.
        /// </summary>
        public static int Validate(Gameplay.CrewLeadershipCatalog catalog, CrewLeadershipNativeCases data,
            Func<object, string> encode, Action<string> log)
        {
            var checks = 0;
            // Counts every check and throws with the label when it fails.
            void Check(bool ok, string label)
            {
                checks++;
                if (!ok) throw new InvalidOperationException("Native crew leadership mismatch: " + label);
            }

            // On a mismatch, p is the first differing index and each excerpt starts 80 characters
            // before it, up to 240 long: p = 300 shows 220 onward, p = 50 shows from 0.
            void Equal(object actual, object expected, string label)
            {
                checks++;
                var a = encode(actual); var e = encode(expected);
                if (a == e) return;
                int p = 0; while (p < a.Length && p < e.Length && a[p] == e[p]) p++;
                int start = Math.Max(0, p - 80);
                throw new InvalidOperationException("Native crew leadership mismatch: " + label + " at " + p +
                    "; actual " + a.Substring(start, Math.Min(240, a.Length - start)) + "; expected " +
                    e.Substring(start, Math.Min(240, e.Length - start)));
            }

            catalog.Validate();
            // Counts catalog.Validate as one check; it runs before any case.
            checks++;
            var fresh = new Gameplay.CrewCommand();
            // The catalog's starting values must equal a freshly constructed command.
            Check(catalog.initialTerritory == fresh.territory && catalog.initialMorale == fresh.morale &&
                catalog.initialPurse == fresh.purse, "Unity's new command is native's");
            // The null-conditional lengths make a missing array fail the comparison, and && then
            // skips the coverage All.
            Check(data.schemaVersion == 1 && data.sources?.Length == 2 && data.memberSets?.Length == 4 &&
                data.cases?.Length == CaseCount && data.coverage?.Length == CoverageCount &&
                data.coverage.All(v => v.value > 0), "fixture shape covers every native crew leadership branch");
            // Ordinal sorting gives the key order the Zip below expects from the fixture's
            // coverage list.
            var coverage = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var row in data.cases)
            {
                // Encoded snapshots taken before the call, compared after it to prove the rules
                // did not mutate their inputs.
                var beforeCommand = encode(row.command);
                var beforeStanding = encode(row.standing);
                var members = data.memberSets[row.memberSet].members ?? Array.Empty<string>();
                Gameplay.CrewCommandOutcome result = null;
                var leads = false;
                switch (row.operation)
                {
                    case "leads":
                        leads = Gameplay.CrewLeadershipRules.Leads(catalog, row.rankIndex);
                        Check(leads == row.leads, row.name); break;
                    case "readiness":
                        Check(Gameplay.CrewLeadershipRules.ReadinessReason(catalog, row.standing,
                            row.daysServed, row.respect) == row.reason, row.name); break;
                    case "summary":
                        Check(Gameplay.CrewLeadershipRules.Summary(catalog, row.command, row.leading) ==
                            row.summary, row.name); break;
                    case "raise":
                        result = Gameplay.CrewLeadershipRules.RaiseMatter(catalog, row.command, row.crewName,
                            members, row.zoneName, row.day, row.worldSeed); break;
                    case "rule":
                        result = Gameplay.CrewLeadershipRules.Rule(catalog, row.command, row.ruling,
                            row.credits, row.day, row.worldSeed); break;
                    case "advance":
                        result = Gameplay.CrewLeadershipRules.Advance(row.command, row.heat, row.day,
                            row.worldSeed); break;
                    default: throw new InvalidOperationException("Unknown crew leadership operation " + row.operation);
                }

                // Only these three operations produce an outcome; the others were checked inside
                // the switch.
                if (row.operation == "raise" || row.operation == "rule" || row.operation == "advance")
                {
                    if (row.returnsNull) Check(result == null, row.name + " returns nothing");
                    else
                    {
                        Check(result != null, row.name + " returns an outcome");
                        // Outcomes are compared by their encoded form, so encode decides what
                        // counts as equal.
                        Equal(result, row.expected, row.name);
                    }
                }

                Check(encode(row.command) == beforeCommand && encode(row.standing) == beforeStanding,
                    row.name + " leaves its inputs untouched");
                foreach (var branch in Branches(catalog, row, members, result, leads))
                    coverage[branch] = coverage.TryGetValue(branch, out var count) ? count + 1 : 1;
            }

            // The equal count plus the pairwise Zip require the same ids in the same order with
            // the same tallies.
            Check(coverage.Count == data.coverage.Length && coverage.Zip(data.coverage, (mine, native) =>
                mine.Key == native.id && mine.Value == native.value).All(same => same),
                "the Unity results reproduce the native branch coverage");
            // Reached only when every check passed.
            log("[BarsCrewLeadershipVerification] PASS " + checks + " checks; " + data.cases.Length +
                " native crew leadership cases over " + data.coverage.Length + " covered branches; detached rules only");
            return checks;
        }
    }
}
