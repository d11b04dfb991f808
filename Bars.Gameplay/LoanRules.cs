/*
 * Keeps the player's record of credits lent to inmates and moves each loan through its statuses.
 * Lend checks the ask with LendReason, then appends a new Open loan to a copy of the book. Advance
 * runs once per action window: it rolls repayment for each Open or Late loan and gives back a
 * rebuilt book plus one event per loan that changed. Collect settles a Late or Defaulted loan by a
 * quiet payment or a fight. Every roll is a hash modulo 100 over the world seed, loan id and tick,
 * and each outcome reports credit, stamina and relationship changes as values for the caller to
 * apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay;

/// <summary>
/// A debt a competent fish remembers. The <see cref="FavourRules.Debt"/> counter says
/// somebody owes you; this says what, how much, by when, and what happens if they do not.
/// Everything here is a lent handoff on the record: put the money out where the room saw it
/// and it is no longer a conversation you get to deny.
/// </summary>
public static class LoanRules
{
    /// <summary>
    /// Open and Late loans are still being rolled by Advance. Defaulted loans are skipped by
    /// Advance and wait for Collect. Paid, Collected and WrittenOff are final, since neither
    /// Advance nor Collect acts on them again.
    /// </summary>
    public const string Open = "OPEN";
    public const string Paid = "PAID";
    public const string Late = "LATE";
    public const string Defaulted = "DEFAULTED";
    public const string WrittenOff = "WRITTEN_OFF";
    public const string Collected = "COLLECTED";

    /// <summary>Stamina for going to somebody's door and taking your money back.</summary>
    public const int CollectStamina = 12;

    /// <summary>Keep the record bounded; the oldest entries fall off first.</summary>
    public const int MaxLoans = 24;

    /// <summary>
    /// Rolls come from this hash rather than from a random source, so the seed, loan id, tick and a
    /// tag string pick each result.
    /// </summary>
    private static int Hash(params object[] parts) => FavourRules.Hash(parts);

    /// <summary>
    /// Interest uses integer division and truncates. Principal 50 at 20 percent owes 50 + 1000/100
    /// = 60. Principal 7 at 15 percent owes 7 + 105/100 = 8.
    /// </summary>
    public static int OwedFor(FavourCatalog c, int principal) => principal + (principal * c.interestPercent / 100);

    /// <summary>
    /// How likely somebody is to honour a debt when the term is up without anybody coming
    /// for them. Loyalty and honesty against vindictiveness and caution, read through how
    /// the relationship has actually been going.
    /// </summary>
    public static int Reliability(OfflinePopulationResident resident, ResidentRelationship relationship)
    {
        // Character counts honesty twice. For example, honesty 60, loyalty 50, discipline 40 and
        // patience 50 give (120+50+40+50)/5 = 52.
        NpcBehavior w = resident.persona.behaviorWeights;
        int character = ((w.honesty * 2) + w.loyalty + w.discipline + w.patience) / 5;
        // Trust 2, affinity 1, respect 0, tension 0 and debt 2 give 6+2+0-0-2 = 6, so an existing
        // debt pulls reliability down a little.
        int ties = (relationship.trust * 3) + (relationship.affinity * 2) + relationship.respect
            - (relationship.tension * 3) - relationship.debt;
        int caution = (w.riskTolerance + w.aggression) / 2;
        // With riskTolerance 40 and aggression 20, caution is 30 and takes off 10, so 52+6-10 =
        // 48. The clamp to 3..97 keeps every repayment roll from being certain either way.
        return FavourRules.Clamp(character + ties - (caution / 3), 3, 97);
    }

    /// <summary>Can the player put this out now, and why not if they cannot.</summary>
    public static string LendReason(FavourCatalog c, LoanBook book, OfflinePopulationResident? resident,
        int amount, int credits, bool segregated)
    {
        // The checks run in this order and the first one that fails is the answer. Lend compares
        // the result against the exact string "Ready.", so rewording it would stop every loan.
        if (resident is null) return "Choose somebody in the room.";
        if (segregated) return "No business runs from a segregation cell.";
        if (resident.role != "Inmate") return "Officers do not borrow from residents.";
        if (book.OpenLoans().Length >= c.maxOpenLoans)
            return $"You already have {c.maxOpenLoans} debts on the street. Collect before lending more.";
        // A resident can hold only one outstanding loan, counting both Open and Late ones.
        if (book.loans.Any(l => l.residentId == resident.id && (l.status == Open || l.status == Late)))
            return $"{resident.displayName} already owes you.";
        // Both limits are inclusive, so exactly minLoan or maxLoan credits is allowed.
        if (amount < c.minLoan || amount > c.maxLoan)
            return $"A loan runs between {c.minLoan} and {c.maxLoan} credits.";
        if (credits < amount) return $"You do not have {amount} credits to put out.";
        return "Ready.";
    }

    /// <summary>
    /// Put credits out with somebody. The room sees the handoff, which is what makes it a
    /// fact instead of a rumour.
    /// </summary>
    public static LoanOutcome Lend(FavourCatalog c, LoanBook book, OfflinePopulationResident? resident,
        int amount, int credits, bool segregated, ResidentRelationship relationship, int tick, string worldSeed)
    {
        string reason = LendReason(c, book, resident, amount, credits, segregated);
        if (reason != "Ready.")
        {
            // A refused loan returns an unchanged copy of the book with applied false and no
            // changes.
            return new LoanOutcome { applied = false, book = book.Copy(), headline = "Not lent", notice = reason };
        }

        int owed = OwedFor(c, amount);
        // Resident is non-null here because LendReason returns "Ready." only after its null check.
        // The id joins the tick with a five-digit hash remainder.
        var loan = new LoanRecord
        {
            id = "loan_" + tick + "_" + (Hash(worldSeed, resident!.id, tick, amount) % 100000),
            residentId = resident.id,
            residentName = resident.displayName,
            principal = amount,
            owed = owed,
            dueTick = tick + c.termTicks,
            status = Open,
            lastWord = "Took " + amount + ", owes " + owed + " in " + c.termTicks + " action windows."
        };

        // The new loan goes on the end, which keeps the list oldest first. The MaxLoans trim in
        // Advance depends on that order. Lend itself does not trim.
        var next = book.Copy();
        next.loans = next.loans.Append(loan).ToArray();
        next.lentTotal = book.lentTotal + amount;
        return new LoanOutcome
        {
            applied = true,
            book = next,
            headline = amount + " out to " + resident.displayName,
            notice = "You put " + amount + " credits in " + resident.displayName + "'s hand. They owe " + owed +
                " by the end of " + c.termTicks + " action windows. Everybody in the room saw the handoff, which is" +
                " the point: paper only works if people know you keep a book.",
            changes = new[] { FavourRules.Change("Credits", -amount), FavourRules.Change("On the street", owed, "Due in " + c.termTicks + " windows") },
            creditsDelta = -amount,
            relationshipChange = new RelationshipChangeRecord { present = true, residentId = resident.id, debt = 2 }
        };
    }

    /// <summary>
    /// Apply one action window to every open loan. Some people pay before the term is up,
    /// some pay on the day, some talk their way to another week, and some simply do not pay,
    /// which opens collecting or writing it off.
    /// </summary>
    public static LoanAdvance Advance(FavourCatalog c, LoanBook book, OfflinePopulationResident[] residents,
        ResidentRelationship[] relationships, int tick, string worldSeed)
    {
        // With no open loans, nothing is rolled and the result carries only a copy of the book.
        if (book.OpenLoans().Length == 0)
        {
            return new LoanAdvance { book = book.Copy() };
        }

        var events = new List<LoanOutcome>();
        // Running total that each repayment in this pass adds to. It becomes collectedTotal on the
        // new book.
        int collected = book.collectedTotal;
        var next = new List<LoanRecord>();
        foreach (LoanRecord loan in book.loans)
        {
            // Loans that are not Open or Late are copied through untouched.
            if (loan.status != Open && loan.status != Late) { next.Add(loan.Copy()); continue; }
            // If the borrower is not in the resident list, reliability is fixed at 40. If there is
            // no relationship record, a blank one with only the resident id is used.
            OfflinePopulationResident? resident = residents.FirstOrDefault(r => r.id == loan.residentId);
            ResidentRelationship relationship = relationships.FirstOrDefault(r => r.residentId == loan.residentId)
                ?? new ResidentRelationship { residentId = loan.residentId };
            int reliability = resident is null ? 40 : Reliability(resident, relationship);
            // One roll per loan per tick serves both the early-payment check and the on-the-day
            // check.
            int roll = Hash(worldSeed, loan.id, tick, "repay") % 100;
            LoanRecord updated = loan.Copy();

            // Early payment needs all three conditions. For example, at reliability 80 a roll of
            // 15 pays early, while a roll of 30 leaves the loan as it is until the next window.
            if (tick < loan.dueTick && reliability >= 70 && roll < 22)
            {
                collected += loan.owed;
                events.Add(new LoanOutcome
                {
                    applied = true,
                    book = book.Copy(),
                    headline = loan.residentName + " paid early",
                    notice = loan.residentName + " found you before the term was up and paid the whole " + loan.owed +
                        ". People who do that once are worth lending to twice.",
                    changes = new[] { FavourRules.Change("Credits", loan.owed, "Paid early") },
                    creditsDelta = loan.owed,
                    relationshipChange = new RelationshipChangeRecord { present = true, residentId = loan.residentId, trust = 2, affinity = 1, debt = -2 }
                });
                updated.status = Paid;
                updated.lastWord = "Paid " + loan.owed + " early.";
            }
            else if (tick >= loan.dueTick)
            {
                // From the due tick onward, a loan already marked Late is rolled again every
                // window, so a later roll under reliability can still pay it.
                if (roll < reliability)
                {
                    collected += loan.owed;
                    events.Add(new LoanOutcome
                    {
                        applied = true,
                        book = book.Copy(),
                        headline = loan.residentName + " paid up",
                        notice = loan.residentName + " paid the " + loan.owed + " on the day it was due. No speech, " +
                            "no story, just the money.",
                        changes = new[] { FavourRules.Change("Credits", loan.owed, "Paid on time") },
                        creditsDelta = loan.owed,
                        relationshipChange = new RelationshipChangeRecord { present = true, residentId = loan.residentId, trust = 1, debt = -2 }
                    });
                    updated.status = Paid;
                    updated.lastWord = "Paid " + loan.owed + " on time.";
                }
                else
                {
                    // Each failed roll adds one excuse. The first and second leave the loan Late,
                    // and the third marks it Defaulted, which stops further rolls.
                    int excuses = loan.excuses + 1;
                    // The excuse is picked by hashing the excuse count modulo the catalog list, so
                    // c.excuses must hold at least one entry.
                    string excuse = c.excuses[Hash(worldSeed, loan.id, excuses, "excuse") % c.excuses.Length];
                    string status = excuses >= 3 ? Defaulted : Late;
                    events.Add(new LoanOutcome
                    {
                        applied = true,
                        book = book.Copy(),
                        headline = status == Defaulted ? loan.residentName + " is not paying" : loan.residentName + " put you off",
                        notice = status == Defaulted
                            ? "\"" + excuse + "\" That is the third time from " + loan.residentName + ". They are not going to pay unless you make them, and the tier is watching to see whether you will."
                            : "\"" + excuse + "\" " + loan.residentName + " still owes " + loan.owed + ".",
                        changes = new[] { FavourRules.Change("Owed", loan.owed, loan.residentName) },
                        relationshipChange = new RelationshipChangeRecord { present = true, residentId = loan.residentId, tension = 1 }
                    });
                    updated.status = status;
                    updated.excuses = excuses;
                    updated.lastWord = excuse;
                }
            }
            // Every loan, changed or not, goes back in its original position.
            next.Add(updated);
        }

        // The trim keeps only the last MaxLoans entries whatever their status. For example, 30
        // entries skip the first 6. The lent and written-off totals carry over unchanged.
        var book2 = new LoanBook
        {
            loans = next.Skip(Math.Max(0, next.Count - MaxLoans)).ToArray(),
            lentTotal = book.lentTotal,
            collectedTotal = collected,
            writtenOff = book.writtenOff
        };
        return new LoanAdvance { book = book2, events = events.ToArray() };
    }

    /// <summary>Can the player go and collect this loan.</summary>
    public static string CollectReason(LoanRecord? loan, OfflinePopulationResident? resident, int stamina, bool segregated)
    {
        // Checked in this order. Collect compares the result against the exact "Ready." string.
        if (loan is null) return "Nothing is owed there.";
        if (segregated) return "You cannot collect from a segregation cell.";
        // Only Late or Defaulted loans can be collected. Open ones must first fail a repayment
        // roll in Advance.
        if (loan.status is not Late and not Defaulted) return "That debt is not late yet.";
        if (resident is null) return loan.residentName + " is not in this room.";
        // The message hardcodes 12, which matches CollectStamina.
        if (stamina < CollectStamina) return "Collecting takes 12 stamina and you do not have it.";
        return "Ready.";
    }

    /// <summary>
    /// Copies the book and then sets the new status and note on the entry whose id matches. Totals
    /// are left for the caller to adjust.
    /// </summary>
    private static LoanBook WithStatus(LoanBook book, LoanRecord loan, string status, string lastWord)
    {
        var next = book.Copy();
        foreach (LoanRecord l in next.loans) if (l.id == loan.id) { l.status = status; l.lastWord = lastWord; }
        return next;
    }

    /// <summary>
    /// Go and get the money. Most people pay once somebody shows up and stands there;
    /// some do not, and then the settlement is the thing that happened in the yard.
    /// </summary>
    public static LoanOutcome Collect(FavourCatalog c, LoanBook book, LoanRecord? loan, OfflinePopulationResident? resident,
        ResidentRelationship relationship, int stamina, bool segregated, int playerPower, string worldSeed, int tick)
    {
        string reason = CollectReason(loan, resident, stamina, segregated);
        if (reason != "Ready.")
        {
            return new LoanOutcome { applied = false, book = book.Copy(), headline = "Not collected", notice = reason };
        }

        // Resident and loan are non-null here because CollectReason returned "Ready.".
        int reliability = Reliability(resident!, relationship);
        // This fold roll decides the quiet payment. A separate roll decides the fight.
        int fold = Hash(worldSeed, loan!.id, tick, "fold") % 100;

        // A late debt is paid up quietly most of the time.
        if (loan.status == Late && fold < reliability + 25)
        {
            // This branch is only for Late loans, and it adds 25 to reliability. For example, at
            // reliability 48 any fold under 73 pays. Defaulted loans always go on to the fight.
            var cleared = new LoanBook
            {
                loans = book.loans.Select(l =>
                {
                    LoanRecord copy = l.Copy();
                    if (l.id == loan.id)
                    {
                        copy.status = Paid;
                        copy.lastWord = "Paid " + l.owed + " once you came to find them.";
                    }
                    return copy;
                }).ToArray(),
                lentTotal = book.lentTotal,
                collectedTotal = book.collectedTotal + loan.owed,
                writtenOff = book.writtenOff
            };
            return new LoanOutcome
            {
                applied = true,
                book = cleared,
                headline = resident!.displayName + " paid up",
                notice = "You found " + resident.displayName + " and stood there. They paid the " + loan.owed +
                    " without anything else happening, which is how most of it goes if people know you will come.",
                changes = new[] { FavourRules.Change("Credits", loan.owed, "Collected"), FavourRules.Change("Stamina", -4) },
                creditsDelta = loan.owed,
                relationshipChange = new RelationshipChangeRecord { present = true, residentId = resident.id, tension = 2, fear = 1, debt = -2 }
            };
        }

        // Some dig in. This is where reputation pays out, one way or the other.
        NpcBehavior w = resident!.persona.behaviorWeights;
        // For example, aggression 60 and resilience 40 give strength 50. With playerPower 20, the
        // chance is 50+20-25 = 45. The clamp keeps it between 15 and 88.
        int residentStrength = (w.aggression + w.resilience) / 2;
        int chance = FavourRules.Clamp(50 + playerPower - (residentStrength / 2), 15, 88);
        int fightRoll = Hash(worldSeed, loan.id, tick, "fight") % 100;
        // A win marks the loan Collected and adds the owed amount to collectedTotal on the copied
        // book.
        if (fightRoll < chance)
        {
            LoanBook paid = WithStatus(book, loan, Collected, "Taken back by force.");
            paid.collectedTotal = book.collectedTotal + loan.owed;
            return new LoanOutcome
            {
                applied = true,
                book = paid,
                headline = "You took it back",
                notice = resident.displayName + " was not going to pay, so you took it. You have the " + loan.owed +
                    " and whatever they were carrying. Everyone in the room saw it, which settles the book and starts" +
                    " something else.",
                changes = new[]
                {
                    FavourRules.Change("Credits", loan.owed, "Taken"),
                    FavourRules.Change("Stamina", -12),
                    FavourRules.Change("Heat", 3, "Violence over a debt"),
                    FavourRules.Change("Respect", 2, "The tier saw it")
                },
                creditsDelta = loan.owed,
                relationshipChange = new RelationshipChangeRecord { present = true, residentId = resident.id, tension = 4, fear = 3, affinity = -3 },
                fight = true
            };
        }

        // A loss marks the loan WrittenOff and adds the owed amount to writtenOff. No credits come
        // back, so no creditsDelta is set.
        LoanBook lost = WithStatus(book, loan, WrittenOff, "You went to collect and lost.");
        lost.writtenOff = book.writtenOff + loan.owed;
        return new LoanOutcome
        {
            applied = true,
            book = lost,
            headline = "It went badly",
            notice = "You went to collect from " + resident.displayName + " and came off worse. The " + loan.owed +
                " is gone, and so is the part of your reputation that made people pay in the first place.",
            changes = new[]
            {
                FavourRules.Change("Written off", -loan.owed, resident.displayName),
                FavourRules.Change("Stamina", -12),
                FavourRules.Change("Heat", 3, "Violence over a debt"),
                FavourRules.Change("Respect", -3, "You lost in front of the room")
            },
            relationshipChange = new RelationshipChangeRecord { present = true, residentId = resident.id, tension = 4, affinity = -3 },
            fight = true
        };
    }

    /// <summary>
    /// All six status values, in the order they are declared above.
    /// </summary>
    public static readonly string[] Statuses = { Open, Paid, Late, Defaulted, WrittenOff, Collected };

    /// <summary>One line for the screen.</summary>
    public static string Summary(LoanBook book)
    {
        // An empty loan list gets a fixed line. Otherwise the line is built from the book's own
        // OnTheStreet and OpenLoans results and the collected total.
        if (book.loans.Length == 0) return "No paper out";
        return book.OnTheStreet() + " CR on the street • " + book.OpenLoans().Length + " open • " + book.collectedTotal + " collected";
    }
}
