/*
 * Models a player's dealings with prison officers as functions that never write to the state they
 * are given. Each action takes a catalog and a StaffConductState, works on a copy, and returns a
 * StaffOutcome holding the new state plus deltas for the caller to apply. Approach rolls against
 * ApproachOdds and either deepens one officer's compromise or burns that officer. RequestDelivery
 * gates items by compromise threshold and price. AnswerProposition handles an officer's move, and
 * a report it opens is later closed by AdvanceReport. Upsert and Logged are the shared helpers
 * that replace one relation and cap the log.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>One item an officer can be asked to bring in, and what that costs.</summary>
    [Serializable]
    public sealed class StaffDeliverable
    {
        /// <summary>The item that comes through the door.</summary>
        public string id;
        /// <summary>Credits the delivery costs.</summary>
        public int price;
    }

    /// <summary>
    /// Tuning data for the rules below, read by serialization; Validate should pass before any rule
    /// reads its thresholds or deliverables.
    /// </summary>
    [Serializable]
    public sealed class StaffConductCatalog
    {
        /// <summary>
        /// Validate accepts only 1.
        /// </summary>
        public int schemaVersion;

        /// <summary>At or above this an officer brings in ordinary items.</summary>
        public int compromiseToAsk;

        /// <summary>At or above this an officer brings in the dear items too.</summary>
        public int compromiseToSmuggle;

        /// <summary>Days a report stays open before it closes.</summary>
        public int reportDays;

        public int deliveryMarkup;

        public string sourceVersion;
        /// <summary>
        /// Must be exactly 64 lowercase hex characters, as checked by Sha.
        /// </summary>
        public string contentDigest;
        /// <summary>
        /// Validate requires exactly one entry, each with a non-blank path and a sha256 that passes
        /// Sha.
        /// </summary>
        public SourceDigest[] sources;
        /// <summary>
        /// Ids must be non-blank and unique and each price at least 1, so a 0 from DeliveryPrice
        /// can only mean the id is not listed.
        /// </summary>
        public StaffDeliverable[] deliverables;
        /// <summary>
        /// Must be SmallFavour, Compromise, Cash in exactly that order; answers must be Refuse,
        /// Report, Comply in that order.
        /// </summary>
        public string[] approaches;
        public string[] answers;

        /// <summary>The price of one deliverable, or 0 when nobody will bring it in.</summary>
        public int DeliveryPrice(string itemId)
        {
            // Linear scan by string equality; needs Validate to have rejected a null array, since
            // FirstOrDefault throws on a null source. An id not listed gives null and so price 0.
            var hit = deliverables.FirstOrDefault(x => x.id == itemId);
            return hit == null ? 0 : hit.price;
        }

        /// <summary>
        /// Throws InvalidOperationException at the first failing group: schema and digest, sources,
        /// thresholds, deliverables, then the fixed approach and answer lists. Every throw has the
        /// same message, so it does not say which rule failed.
        /// </summary>
        public void Validate()
        {
            if (schemaVersion != 1 || !Sha(contentDigest))
            {
                throw new InvalidOperationException("Invalid staff conduct catalog");
            }
            if ((sources == null) || sources.Length != 1
                                  || sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path)
                                                                || !Sha(s.sha256)))
            {
                throw new InvalidOperationException("Invalid staff conduct catalog");
            }
            // Requires 1 <= compromiseToAsk < compromiseToSmuggle <= 100, so the smuggling tier
            // stays reachable under the cap of 100 that Approach puts on compromise. Example: ask
            // 30 with smuggle 30 fails; ask 30 with smuggle 60 passes.
            if (compromiseToAsk < 1 || compromiseToSmuggle <= compromiseToAsk
                                    || compromiseToSmuggle > 100 || reportDays < 1
                                    || deliveryMarkup < 0)
            {
                throw new InvalidOperationException("Invalid staff conduct catalog");
            }
            if (deliverables == null || deliverables.Length == 0
                                     || deliverables.Any(d => d == null
                                                              || string.IsNullOrWhiteSpace(d.id)
                                                              || d.price < 1)
                                     || deliverables.Select(d => d.id).Distinct().Count()
                                     != deliverables.Length)
            {
                throw new InvalidOperationException("Invalid staff conduct catalog");
            }
            // SequenceEqual makes order and count matter, not just membership.
            if (approaches == null || !approaches.SequenceEqual(new[]
                    { StaffConductRules.SmallFavour, StaffConductRules.Compromise,
                      StaffConductRules.Cash })
                || answers == null || !answers.SequenceEqual(new[]
                    { StaffConductRules.Refuse, StaffConductRules.Report, StaffConductRules.Comply }))
            {
                throw new InvalidOperationException("Invalid staff conduct catalog");
            }
        }

        /// <summary>
        /// True only for a 64-character string of 0-9 and a-f; uppercase hex fails, and null fails
        /// without throwing.
        /// </summary>
        internal static bool Sha(string v)
            => v != null && v.Length == 64 && v.All(ch => (ch >= '0' && ch <= '9')
                                                          || (ch >= 'a' && ch <= 'f'));
    }

    /// <summary>
    /// One officer's standing with the player; the rules never edit a stored instance, they copy it
    /// and swap it in through Upsert.
    /// </summary>
    [Serializable]
    public sealed class StaffRelation
    {
        /// <summary>
        /// Key used by Relation and Upsert to find this officer.
        /// </summary>
        public string officerId = "";
        public string officerName = "";

        /// <summary>0 until the player has done something for this specific person.</summary>
        public int compromise;

        /// <summary>Small favours taken.</summary>
        public int favoursTaken;

        /// <summary>Deliveries actually made.</summary>
        public int deliveries;

        /// <summary>Set once this officer wrote the player up; they will not deal with the
        ///   player again.</summary>
        public bool burned;

        /// <summary>
        /// A shallow clone is a full copy here because every field is a value type or an immutable
        /// string.
        /// </summary>
        public StaffRelation Copy() => (StaffRelation)MemberwiseClone();
    }

    /// <summary>
    /// The whole staff-conduct record; each rule returns a Copy rather than changing the one it was
    /// given.
    /// </summary>
    [Serializable]
    public sealed class StaffConductState
    {
        /// <summary>One per officer met. No entry means compromise 0.</summary>
        public StaffRelation[] relations = Array.Empty<StaffRelation>();

        /// <summary>
        /// Only AnswerProposition changes these: received rises on every answer, and exactly one of
        /// refused, reported or complied rises with it.
        /// </summary>
        public int propositionsReceived;
        public int propositionsRefused;
        public int propositionsReported;
        public int propositionsComplied;

        /// <summary>A report is open. While this is set no new proposition arises.</summary>
        public bool reportOpen;
        /// <summary>
        /// Day the open report started; AdvanceReport measures reportDays from here.
        /// </summary>
        public int reportOpenedDay;

        /// <summary>
        /// Newest line last, trimmed by Logged to the last LogLimit lines.
        /// </summary>
        public string[] log = Array.Empty<string>();

        /// <summary>
        /// First relation with a matching id, or null for an officer never met; Upsert leaves at
        /// most one per id.
        /// </summary>
        public StaffRelation Relation(string officerId)
            => relations.FirstOrDefault(r => r.officerId == officerId);

        public StaffConductState Copy()
        {
            // MemberwiseClone carries the counters and flags; both arrays are then replaced so the
            // copy shares no array or relation object with the original.
            var c = (StaffConductState)MemberwiseClone();
            c.relations = relations.Select(r => r.Copy()).ToArray();
            c.log = (string[])log.Clone();
            return c;
        }
    }

    /// <summary>What one staff-conduct action did. The caller applies these deltas itself, and
    ///   a result that was not applied changes nothing.</summary>
    [Serializable]
    public sealed class StaffOutcome
    {
        /// <summary>
        /// False for refusals built by Refused, whose state is an unchanged copy; true whenever an
        /// action took effect.
        /// </summary>
        public bool applied;
        public StaffConductState state;

        /// <summary>
        /// Signed amounts for the caller to add to its own stats; zero means no change.
        /// </summary>
        public int creditsDelta;
        public int heatDelta;
        public int respectDelta;
        public int integrityDelta;
        public int resolveDelta;

        /// <summary>Staff trust only - what the officers make of the player from here on.</summary>
        public int staffTrustDelta;

        /// <summary>A report moves the player off the unit while it is looked at.</summary>
        public bool protectiveMove;

        public int shotCode;

        public string headline = "";
        public string notice = "";

        /// <summary>What, if anything, came through the gate as a result.</summary>
        public string deliveredItemId = "";
    }

    public static class StaffConductRules
    {
        /// <summary>
        /// Keys that ApproachOdds switches on and that Validate requires in catalog.approaches, in
        /// this order.
        /// </summary>
        public const string SmallFavour = "SMALL_FAVOUR";
        public const string Compromise = "COMPROMISE";
        public const string Cash = "CASH";

        /// <summary>
        /// Answers AnswerProposition switches on; any other string throws.
        /// </summary>
        public const string Refuse = "REFUSE";
        public const string Report = "REPORT";
        public const string Comply = "COMPLY";

        /// <summary>
        /// Maximum number of log lines Logged keeps.
        /// </summary>
        public const int LogLimit = 30;

        /// <summary>Credits a cash approach costs. The odds never depend on this number.</summary>
        public const int CashOffer = 400;

        /// <summary>At or above this price a delivery needs the smuggling threshold.</summary>
        public const int DearPrice = 1000;

        /// <summary>
        /// Formats with the invariant culture so notice text does not vary with the machine's
        /// locale.
        /// </summary>
        private static string N(int value)
            => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Outcome for an action that did not happen: applied stays false, every delta is zero, and
        /// the state is a copy, so the caller can store it either way.
        /// </summary>
        private static StaffOutcome Refused(StaffConductState state, string headline, string notice)
            => new StaffOutcome { state = state.Copy(), headline = headline, notice = notice };

        /// <summary>
        /// Appends, then keeps only the last LogLimit lines. Example: a log of 30 becomes 31 and
        /// Skip(1) drops the oldest, leaving 30; a log of 5 becomes 6 and nothing is skipped.
        /// </summary>
        private static string[] Logged(string[] log, string line)
        {
            var all = log.Append(line).ToArray();
            return all.Skip(Math.Max(0, all.Length - LogLimit)).ToArray();
        }

        /// <summary>Nothing here mutates the caller's relation object.</summary>
        private static StaffConductState Upsert(StaffConductState state, string officerId,
            string officerName, Func<StaffRelation, StaffRelation> change)
        {
            // Works on a copy of the officer's relation, or on a fresh one at compromise 0 with
            // the given name, so the change callback can edit it freely.
            var existing = state.Relation(officerId)?.Copy()
                           ?? new StaffRelation { officerId = officerId, officerName = officerName };
            var updated = change(existing);
            var next = state.Copy();
            // Drops every relation with this id and appends the updated one, so the officer moves
            // to the end and duplicates collapse to one. The others are copied so the new state
            // shares nothing with the old.
            next.relations = state.relations.Where(r => r.officerId != officerId)
                                  .Select(r => r.Copy()).Append(updated).ToArray();
            return next;
        }

        /// <summary>Percent out of 100, clamped so the dice can always go either way.</summary>
        public static int ApproachOdds(StaffRelation relation, string approach,
            int persuasion, int heat)
        {
            // A burned officer gives 0, below the floor of 3 applied at the end.
            if (relation != null && relation.burned)
            {
                return 0;
            }
            // An officer with no relation counts as compromise 0.
            int compromise = relation?.compromise ?? 0;
            int baseScore;
            switch (approach)
            {
                case SmallFavour:
                    baseScore = 46;
                    break;
                case Compromise:
                    baseScore = 26;
                    break;
                case Cash:
                    baseScore = 18;
                    break;
                default:
                    throw new ArgumentException($"Unknown staff approach {approach}");
            }
            // The divisions are integer divisions and truncate. Example: SmallFavour with
            // compromise 20, persuasion 40 and heat 30 gives 46 + 10 + 10 - 10 = 56.
            int odds = baseScore + compromise / 2 + persuasion / 4 - heat / 3;
            // Example: Cash with compromise 0, persuasion 0 and heat 60 gives 18 - 20 = -2, raised
            // to 3; anything above 92 comes down to 92.
            return Math.Max(3, Math.Min(92, odds));
        }

        /// <summary>Asking an officer for something: a taken approach leaves them more
        ///   compromised, a refused one gets the player written up.</summary>
        public static StaffOutcome Approach(StaffConductCatalog c, StaffConductState state,
            string officerId, string officerName, string approach, int persuasion, int heat,
            int credits, int roll, int day)
        {
            var relation = state.Relation(officerId);
            if (relation != null && relation.burned)
            {
                // Checked before money, so asking a burned officer costs nothing and leaves the
                // state unchanged.
                return Refused(state, "Not that one",
                    $"{officerName} already turned you in once. They watch for you now.");
            }
            // Only Cash costs credits, and only when it is taken; the refusal branch charges
            // nothing.
            int cost = approach == Cash ? CashOffer : 0;
            if (cost > credits)
            {
                return Refused(state, "Not enough",
                    $"Offering money means having it. That is {N(cost)} credits.");
            }

            // An unknown approach string throws here, before gained would give it Cash's 34.
            int odds = ApproachOdds(relation, approach, persuasion, heat);
            int gained = approach == SmallFavour ? 14 : approach == Compromise ? 26 : 34;

            // With odds 56, any roll below 56 succeeds.
            if (roll < odds)
            {
                var accepted = Upsert(state, officerId, officerName, existing =>
                {
                    // Capped at 100. Example: compromise 80 plus Cash's 34 stops at 100.
                    existing.compromise = Math.Min(100, existing.compromise + gained);
                    existing.favoursTaken++;
                    return existing;
                });
                accepted.log = Logged(accepted.log, $"Day {N(day)}: {officerName} took it.");
                // Reads the new level back to pick one of three notices, highest tier first.
                int level = accepted.Relation(officerId)?.compromise ?? 0;
                string notice = level >= c.compromiseToSmuggle
                    ? $"{officerName} is in far enough that they cannot report any of it without reporting themselves. They will carry almost anything now."
                    : level >= c.compromiseToAsk
                        ? $"{officerName} took it and did not write it down. That omission is the thing you actually bought."
                        : $"{officerName} accepted a small thing and thought nothing of it. That is how it starts, and it is why the first one is worth more than it looks.";
                return new StaffOutcome
                {
                    applied = true,
                    state = accepted,
                    headline = "They took it",
                    notice = notice,
                    creditsDelta = -cost,
                    integrityDelta = -2,
                    heatDelta = 1,
                };
            }

            // Any failed approach burns the officer, whatever their compromise; from then on
            // Approach and RequestDelivery both refuse them.
            var refused = Upsert(state, officerId, officerName,
                existing =>
                {
                    existing.burned = true;
                    return existing;
                });
            refused.log = Logged(refused.log,
                $"Day {N(day)}: {officerName} refused and wrote it.");
            return new StaffOutcome
            {
                applied = true,
                state = refused,
                headline = "They wrote it up",
                notice = $"{officerName} heard you out, said nothing, and filed it before the shift ended. Attempting to compromise staff is its own charge and it is not a small one.",
                heatDelta = 14,
                integrityDelta = -3,
                shotCode = 216,
            };
        }

        /// <summary>Bringing something in. Refused outright below the tier's threshold rather than
        ///   made slightly unlikely.</summary>
        public static StaffOutcome RequestDelivery(StaffConductCatalog c,
            StaffConductState state, string officerId, string itemId, int credits, int day)
        {
            // Only officers already met can deliver; unlike Approach, no fresh relation is made
            // here.
            var relation = state.Relation(officerId);
            if (relation == null)
            {
                return Refused(state, "Not your officer", "You have nothing on them and nothing with them.");
            }
            if (relation.burned)
            {
                return Refused(state, "Not that one", $"{relation.officerName} turned you in once already.");
            }
            // A 0 means the item is not in the catalog.
            int price = c.DeliveryPrice(itemId);
            if (price <= 0)
            {
                return Refused(state, "They will not carry that", "There are things nobody brings through the door.");
            }
            // Example: price 1200 needs compromiseToSmuggle and price 300 needs compromiseToAsk; a
            // price of exactly 1000 counts as dear.
            int threshold = price >= DearPrice ? c.compromiseToSmuggle : c.compromiseToAsk;
            if (relation.compromise < threshold)
            {
                return Refused(state, "Not far enough in",
                    $"{relation.officerName} is at {N(relation.compromise)} and this needs {N(threshold)}. Asking too early is how you turn somebody who was useful into somebody who reports you.");
            }
            // Credits are checked last, so a player who is short still learns whether the officer
            // would carry the item.
            if (credits < price)
            {
                return Refused(state, "Not for what you have", $"That runs {N(price)} credits through the door. Officers charge for the risk, and the risk is their pension.");
            }

            // Only the deliveries count changes; a delivery neither spends nor raises compromise.
            var done = Upsert(state, officerId, relation.officerName,
                existing =>
                {
                    existing.deliveries++;
                    return existing;
                });
            done.log = Logged(done.log, $"Day {N(day)}: {relation.officerName} carried something in.");
            return new StaffOutcome
            {
                applied = true,
                state = done,
                headline = "It came through the door",
                notice = $"{relation.officerName} brought it in on their shift and left it where you would find it. It did not pass through property and it is not on any list, which is the whole point and also the problem if it is ever found on you.",
                creditsDelta = -price,
                heatDelta = 4,
                integrityDelta = -2,
                deliveredItemId = itemId,
            };
        }

        /// <summary>Whether an officer makes their move right now. Separate from
        ///   <see cref="AnswerProposition"/> on purpose: "will this happen at all" and "what does
        ///   the player do about it" are different rolls.</summary>
        public static bool PropositionArises(StaffConductState state,
            bool officerPresent, int othersPresent, bool observed, int roll)
            => !state.reportOpen && officerPresent && othersPresent <= 0 && !observed
               && roll < 6;

        /// <summary>How the player answers an officer's proposition: refuse, report or go
        ///   along.</summary>
        public static StaffOutcome AnswerProposition(StaffConductCatalog c, StaffConductState state,
            string officerId, string officerName, string answer, int day)
        {
            // Every valid answer starts from this copy with the proposition already counted; an
            // unknown answer throws before anything is returned.
            var received = state.Copy();
            received.propositionsReceived = state.propositionsReceived + 1;

            switch (answer)
            {
                case Refuse:
                {
                    // The unchanged callback still records the officer: a new relation at
                    // compromise 0 is added if none exists, and an existing one is moved to the
                    // end.
                    var refused = Upsert(received, officerId, officerName,
                        existing => { return existing; });
                    refused.propositionsRefused = received.propositionsRefused + 1;
                    refused.log = Logged(received.log, $"Day {N(day)}: refused {officerName}.");
                    return new StaffOutcome
                    {
                        applied = true,
                        state = refused,
                        headline = "You said no",
                        notice = $"{officerName} did not argue. They did not need to - they write the reports, they call the searches, and your cell is going to be tossed twice this month for no reason anybody will write down.",
                        heatDelta = 8,
                        resolveDelta = 2,
                        integrityDelta = 2,
                        staffTrustDelta = -6,
                    };
                }

                case Report:
                {
                    // Report adds no relation, so an officer never met leaves no entry in
                    // relations.
                    var reported = received.Copy();
                    // While this is set, PropositionArises returns false and Summary reports the
                    // open report above everything else.
                    reported.reportOpen = true;
                    reported.reportOpenedDay = day;
                    reported.propositionsReported = received.propositionsReported + 1;
                    reported.log = Logged(received.log, $"Day {N(day)}: reported {officerName}.");
                    return new StaffOutcome
                    {
                        applied = true,
                        state = reported,
                        headline = "You reported it",
                        notice = $"It goes to the PREA coordinator and out of the hands of anybody on this unit. You are moved while it is looked at - protective, they call it, though it looks exactly like segregation from the inside - and it takes about {N(c.reportDays)} days. Retaliation is against the rules and the rules are not the same thing as what happens.",
                        resolveDelta = 3,
                        integrityDelta = 4,
                        staffTrustDelta = -10,
                        protectiveMove = true,
                    };
                }

                case Comply:
                {
                    // Raises this officer's compromise, capped at 100, and creates the relation if
                    // needed.
                    var complied = Upsert(received, officerId, officerName,
                        existing =>
                        {
                            existing.compromise = Math.Min(100, existing.compromise + LogLimit);
                            return existing;
                        });
                    complied.propositionsComplied = received.propositionsComplied + 1;
                    complied.log = Logged(received.log, $"Day {N(day)}: went along with {officerName}.");
                    return new StaffOutcome
                    {
                        applied = true,
                        state = complied,
                        headline = "You went along with it",
                        notice = $"Nothing about your situation improved. They have more on you than you have on them, they know it, and they will ask again. What you gained is one officer who now has their own reason to keep you quiet.",
                        resolveDelta = -4,
                        integrityDelta = -3,
                        staffTrustDelta = 2,
                    };
                }

                default:
                    throw new ArgumentException($"Unknown proposition answer {answer}");
            }
        }

        /// <summary>A report happens over time and then closes. Returns the state and a line for
        ///   the narrative log, or null while it is still open.</summary>
        public static (StaffConductState State, string Line) AdvanceReport(
            StaffConductCatalog c, StaffConductState state, int day)
        {
            // Closes once reportDays days have passed since it opened. Example: opened on day 10
            // with reportDays 14, day 23 still returns a null line and day 24 closes it.
            if (!state.reportOpen || day - state.reportOpenedDay < c.reportDays)
            {
                // Returns a copy here too, with a null line, so the caller can always store the
                // result.
                return (state.Copy(), null);
            }
            var closed = state.Copy();
            closed.reportOpen = false;
            return (closed,
                $"The PREA review closed. You were told the outcome is confidential, which means you will not be told whether anything happened to anybody. You go back to a unit.");
        }

        /// <summary>
        /// Picks one status line, and the first match wins: open report, then any officer at the
        /// smuggling threshold, then any at the asking threshold, then any burned officer, then a
        /// count of relations.
        /// </summary>
        public static string Summary(StaffConductCatalog c, StaffConductState state)
        {
            if (state.reportOpen)
            {
                return "PREA report open";
            }
            if (state.relations.Any(r => r.compromise >= c.compromiseToSmuggle))
            {
                return "An officer will carry anything";
            }
            if (state.relations.Any(r => r.compromise >= c.compromiseToAsk))
            {
                return "An officer owes you a silence";
            }
            if (state.relations.Any(r => r.burned))
            {
                return "One officer has your name";
            }
            return state.relations.Length == 0 ? "Nothing with staff" :
                $"{N(state.relations.Length)} officer(s) know you";
        }
    }
}
