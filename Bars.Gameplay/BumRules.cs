using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay;

/// <summary>
/// Asking somebody for property: what they have on them, whether they hand it over, and
/// what the asking costs either way. None of it is automatic. People keep a locker and
/// you mostly find out what is in it when you ask for something.
/// </summary>
public static class BumRules
{
    private static int Hash(params object[] parts) => FavourRules.Hash(parts);

    // What a resident tends to have sitting in a locker. Nothing on here is a weapon.
    private static readonly string[] Pantry =
    {
        "ramen-pack", "beef-ramen-pack", "hot-vegetable-ramen", "chili-ramen", "soy-ramen",
        "instant-coffee", "salted-peanuts", "snack-crackers", "nacho-chips", "honey-bun",
        "chocolate-chip-cookies", "graham-crackers", "granola-bar", "protein-bar", "soap-bar",
        "tuna-pouch", "beef-sausage", "hot-cocoa", "green-tea", "plain-chips"
    };

    public static string[] ResidentLocker(string worldSeed, OfflinePopulationResident resident, IEnumerable<string> consumed)
    {
        var owned = new List<string>();
        // Consumed items are filtered at the end rather than skipped when granting, so the seeded
        // rolls for the rest of the locker do not shift as items are taken.
        var gone = new HashSet<string>(consumed ?? Array.Empty<string>(), StringComparer.Ordinal);
        // Grant ignores duplicates, so repeated pantry rolls on the same item yield fewer distinct
        // items.
        void Grant(string id) { if (!owned.Contains(id)) owned.Add(id); }

        NpcBehavior w = resident.persona.behaviorWeights;

        // Everybody has a basic hygiene kit.
        Grant("basic-hygiene-kit");

        // Some cells have toilet paper rolls left over.
        if (Hash(worldSeed, resident.id, "paper") % 100 < 45) Grant("toilet-paper-roll");

        // Officers get a fixed short list and never roll pantry items.
        if (resident.role == "Officer")
        {
            if (Hash(worldSeed, resident.id, "duty-coffee") % 100 < 70) Grant("instant-coffee");
            if (Hash(worldSeed, resident.id, "duty-drink") % 100 < 35) Grant("energy-drink");
            return owned.Where(id => !gone.Contains(id)).ToArray();
        }

        // Inmates accumulate by how good they are at keeping property: patient, ambitious,
        // resilient people and earners have better lockers than the unassigned.
        int pantry = (w.patience + w.ambition + w.resilience) / 3;
        // Both "Unassigned" and "Peer Mentor" are treated as non-earners.
        bool earner = resident.occupation != "Unassigned" && resident.occupation != "Peer Mentor";
        // A resident averaging 60 in the three traits gets 5 rolls, plus 2 as an earner; the loop
        // caps it at 8.
        int rolls = (pantry / 12) + (earner ? 2 : 0);
        for (int i = 0; i < FavourRules.Clamp(rolls, 0, 8); i++)
        {
            Grant(Pantry[Hash(worldSeed, resident.id, "pantry", i) % Pantry.Length]);
        }
        if (earner && Hash(worldSeed, resident.id, "energy") % 100 < 12) Grant("energy-drink");
        if (Hash(worldSeed, resident.id, "writing") % 100 < 30) Grant("writing-supplies");

        return owned.Where(id => !gone.Contains(id)).ToArray();
    }

    /// <summary>
    /// What the resident would set on the table for this ask, and whether they would let
    /// it go, as a percentage. This is the number the player is choosing to spend from.
    /// </summary>
    public static int ChancePercent(FavourCatalog c, BumRequest request, NpcBehavior w, ResidentRelationship relationship,
        int knowledgeLevel, bool inChurch, int respect)
    {
        // Cooperation and empathy count twice each, which is why the divisor is six.
        int character = ((w.cooperation * 2) + w.empathy * 2 + w.sociability + w.loyalty) / 6;
        int grudge = (w.aggression + (100 - w.patience)) / 2;

        // Asking a stranger for something costs. People who know you go further.
        int knowledge = knowledgeLevel >= 3 ? 14 : knowledgeLevel == 2 ? 6 : knowledgeLevel == 1 ? -6 : -c.strangerPenalty;
        // Debt raises the chance here: someone already owed a favour by the player is more
        // inclined to give.
        int ties = (relationship.affinity * 3) + (relationship.trust * 2) + (relationship.debt * 2)
            - (relationship.tension * 3) - relationship.fear;

        // Respect is how you avoid looking like a punk asking for free things.
        int reputation = FavourRules.Clamp(respect / 3, 0, 12);
        int burner = inChurch ? c.churchGenerosityBonus : 0;

        // Clamped to 2..96 so no ask is certain either way.
        return FavourRules.Clamp(character - (grudge / 3) - (request.cost / 2) + knowledge + ties + reputation + burner, 2, 96);
    }

    // Strips a leading article so the label reads inside a sentence.
    private static string Bare(string label)
    {
        string plain = label.ToLowerInvariant();
        // Checked after lowercasing, so "A " and "An " are stripped too; only one article is
        // removed.
        if (plain.StartsWith("a ", StringComparison.Ordinal)) plain = plain[2..];
        if (plain.StartsWith("an ", StringComparison.Ordinal)) plain = plain[3..];
        return plain;
    }

    /// <summary>
    /// Every way of asking somebody for property in the room, with what they actually have
    /// already worked out, so the screen shows the same probabilities the resolution rolls.
    /// </summary>
    public static BumOption[] Options(FavourCatalog c, string worldSeed, OfflinePopulationResident resident,
        ResidentRelationship relationship, int knowledgeLevel, bool inChurch, int respect, IEnumerable<string> consumed)
    {
        string[] locker = ResidentLocker(worldSeed, resident, consumed);
        return c.requests.Select(request =>
        {
            // The same ChancePercent feeds both the screen and Ask, so the shown odds are the
            // rolled odds.
            int chance = ChancePercent(c, request, resident.persona.behaviorWeights, relationship, knowledgeLevel, inChurch, respect);
            // The ask names a few items; the one they hold is what they would hand over.
            string itemId = request.itemIds.FirstOrDefault(locker.Contains) ?? request.itemIds[0];
            bool theyHaveIt = locker.Contains(itemId);
            string outcome = !theyHaveIt
                ? "They do not have it on them right now."
                : chance >= 82 ? "They would hand it over."
                : chance >= 55 ? "Decent chance they hand it over."
                : chance >= 28 ? "They might let you keep it. They might not."
                : "They would turn you down.";
            return new BumOption
            {
                requestId = request.id,
                label = request.label,
                pitch = request.pitch,
                itemId = itemId,
                itemName = c.Item(itemId).name,
                cost = request.cost,
                chancePercent = chance,
                theyHaveIt = theyHaveIt,
                reason = outcome
            };
        }).ToArray();
    }

    public static BumOutcome Ask(FavourCatalog c, string worldSeed, OfflinePopulationResident resident,
        string requestId, ResidentRelationship relationship, int knowledgeLevel, bool inChurch, int respect, int stamina,
        int moment, ConsumedEntry[] consumed)
    {
        BumRequest? request = c.Request(requestId ?? "");
        if (request is null)
        {
            return new BumOutcome { headline = "Unknown ask", notice = "Choose something to ask for." };
        }
        if (stamina < c.bumStaminaCost)
        {
            return new BumOutcome { headline = "Too tired", notice = "You need " + c.bumStaminaCost + " stamina to work a room for a favor." };
        }

        string[] taken = consumed?.FirstOrDefault(e => e.residentId == resident.id)?.itemIds ?? Array.Empty<string>();
        // Options is rebuilt with this resident's consumed items so the roll sees the same locker
        // the screen showed; First throws if requestId is not among the catalog's requests, which
        // the null check above prevents.
        BumOption option = Options(c, worldSeed, resident, relationship, knowledgeLevel, inChurch, respect, taken)
            .First(o => o.requestId == requestId);

        var spent = FavourRules.Change("Stamina", -c.bumStaminaCost);

        // Asking for something they do not have is not a refusal, it is information: the
        // next answer never was going to be yes, so the player stops buying guesses.
        if (!option.theyHaveIt)
        {
            return new BumOutcome
            {
                applied = true,
                headline = "Nothing to give",
                notice = resident.displayName + " opens the locker and shows you: there is no " + Bare(request.label) +
                    " in it. You cannot be given what nobody has.",
                changes = new[] { spent },
                staminaDelta = -c.bumStaminaCost
            };
        }

        // The moment in the hash lets the same ask be retried later with a new roll, while a
        // repeat in the same moment gives the same answer.
        int roll = Hash(worldSeed, resident.id, requestId, moment, "bum") % 100;
        if (roll >= option.chancePercent)
        {
            // A long-shot ask of somebody already tense with you costs face in front of the room.
            bool ignored = option.chancePercent < 25 && relationship.tension >= 2;
            return new BumOutcome
            {
                applied = true,
                headline = "Turned down",
                notice = request.pitch + " " + resident.displayName + " says no." +
                    (ignored ? " Asking again after that is how people get a reputation for begging." :
                        knowledgeLevel <= 0 ? " You are a stranger asking a stranger for property." :
                        " Nothing is broken between you; the answer is just no."),
                changes = ignored
                    ? new[] { spent, FavourRules.Change("Respect", -1, "Refused in front of the room") }
                    : new[] { spent },
                relationshipDelta = new RelationshipDeltaRecord { tension = ignored ? 1 : 0 },
                staminaDelta = -c.bumStaminaCost
            };
        }

        string itemName = option.itemName;
        return new BumOutcome
        {
            applied = true,
            given = true,
            itemId = option.itemId,
            itemName = itemName,
            headline = itemName + " given",
            notice = request.pitch + " " + resident.displayName + " hands you " + itemName.ToLowerInvariant() + "." +
                (inChurch ? " The chapel is where that happens without a speech attached." :
                    " It goes in your locker, and they will remember they carried you."),
            changes = new[]
            {
                FavourRules.Change("Property", 1, itemName),
                spent,
                FavourRules.Change("Debt", 1, "You owe " + resident.displayName)
            },
            relationshipDelta = new RelationshipDeltaRecord { affinity = 1, trust = 1, debt = -1 },
            staminaDelta = -c.bumStaminaCost,
            consumedByResident = new[]
            {
                new ConsumedEntry
                {
                    residentId = resident.id,
                    itemIds = taken.Contains(option.itemId) ? taken.ToArray() : taken.Append(option.itemId).ToArray()
                }
            }
        };
    }
}
