using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// The rules around the exchange generator: what a held item reads as, and the
    /// move-by-move account of a resolved fight.
    /// </summary>
    public static class PrisonCombat
    {
        /// <summary>What a held item is to the exchange generator, read off the item's id,
        /// name and combat power. A liquid takes precedence over the rest, because identity
        /// is enough to say it is dangerous. Anything else with combat power that is not
        /// identified as a point or edge falls back to blunt.</summary>
        public static string HeldKind(WorldItem item, ConditionCatalog conditions = null)
        {
            if (item == null) return "none";
            string id = (item.id ?? "").ToLowerInvariant();
            string name = (item.name ?? "").ToLowerInvariant();
            // Compared by exact id, before any name checks, so an oil whose name says baton still
            // reads as liquid.
            if (conditions?.oils != null && conditions.oils.Any(o => o != null && string.Equals(o.id, item.id, StringComparison.Ordinal)))
                return "liquid";
            // Baton, spray and shield are checked before combat power, so they keep their kind
            // even at zero power.
            if (id.Contains("baton") || name.Contains("baton")) return "baton";
            if (id.Contains("spray") || name.Contains("spray") || name.Contains("mace")) return "spray";
            if (id.Contains("shield") || name.Contains("shield")) return "shield";
            if (item.combatPower <= 0) return "none";
            if (id.Contains("impact") || name.Contains("impact")) return "blunt";
            // Edge words are matched on the id only, so a name alone never makes an item a shank.
            if (id.Contains("blade") || id.Contains("spike") || id.Contains("point") || id.Contains("shank") || id.Contains("edge")) return "shank";
            // Any powered item not otherwise identified reads as blunt.
            return "blunt";
        }

        /// <summary>A fight as a move-by-move account, composed again from the fight's
        /// record: the same record in gives the same account out.</summary>
        public static CombatExchange ForFight(CombatMoveCatalog catalog, FightRecord fight)
        {
            // A null catalogue is not checked here; CuffedThePlayer checks it before calling.
            if (fight == null) throw new ArgumentException("An exchange needs the fight's record.");
            return CombatExchangeRules.Compose(catalog, fight.seed,
                fight.attacker, fight.defender,
                fight.attackerWon,
                fight.damageToLoser, fight.damageToWinner);
        }

        /// <summary>Whether the fight ended with the attacker losing and the last move
        /// being a handcuff.</summary>
        public static bool CuffedThePlayer(CombatMoveCatalog catalog, FightRecord fight)
        {
            if (catalog == null) throw new ArgumentException("An exchange needs the combat move table.");
            var exchange = ForFight(catalog, fight);
            // The account is rebuilt from the record each time; this relies on Compose giving the
            // same moves for the same seed.
            return exchange.loser == "attacker" && exchange.moves.Length != 0
                && exchange.moves[exchange.moves.Length - 1].moveId == "handcuff";
        }

        /// <summary>An account of a fight between two residents in a room, seeded from the
        /// event's id so that it reads the same every time.</summary>
        public static CombatExchange ForRoomEvent(CombatMoveCatalog catalog, RoomSimulationEvent e,
            Func<string, string> nameOf, Func<string, string> roleOf)
        {
            if (e == null || e.type != "npc-fight" || e.participantStatuses == null || e.participantStatuses.Length < 2)
                throw new ArgumentException("A room exchange needs an npc-fight with two participants.");
            // Hashing the event id keeps the account stable each time the same event is viewed.
            long seed = WorldRules.StableHash(e.id + "|npc-fight");
            return CombatExchangeRules.Compose(catalog, seed,
                Side(e.participantStatuses[0].residentId), Side(e.participantStatuses[1].residentId),
                true,
                18 + (int)CombatExchangeRules.Draw(seed, "roomLoss", 12),
                (int)CombatExchangeRules.Draw(seed, "roomWin", 9));

            // Both sides fight unarmed at level zero, so only names and roles differ between room
            // fights.
            ExchangeSide Side(string id)
            {
                return new ExchangeSide
                {
                    name = nameOf(id) ?? id,
                    role = roleOf(id) ?? "Inmate",
                    held = "none",
                    style = "boxing",
                    technique = 0,
                    level = 0
                };
            }
        }
    }

    /// <summary>
    /// One way something can be made to hurt: a recipe that leaves a finished piece in
    /// the maker's hand.
    /// </summary>
    [Serializable]
    public sealed class WeaponRecipe
    {
        public string id;
        public string name;
        public string description;
        /// <summary>The world item this leaves in the holder's hand, under an id the
        /// catalogue already has, so that it reads as an ordinary held item.</summary>
        public string outputItemId;
        /// <summary>What the finished piece counts as in an exchange, beyond its combat
        /// power.</summary>
        public string weaponClass;
        /// <summary>
        /// A plain integer with no range or unit set here.
        /// </summary>
        public int attentionRisk;
        public int durationMinutes;
        /// <summary>Held by the maker while it is worked, unconsumed.</summary>
        public string[] requiredItemIds = Array.Empty<string>();
    }

    /// <summary>
    /// One thing in the catalogue. A fixture carries its own wording, so the game shell
    /// holds no object text and a new room with new objects is data, not code.
    /// </summary>
    [Serializable]
    public sealed class PropertyFixture { public string id, label, kind, searchPrompt, possibleFinds, tamperPrompt, riskLabel; }

    /// <summary>Which fixtures a room actually has. Kept apart from the fixture text on purpose: the
    /// place dressing row is written to be user-editable, and putting PropertyFixture arrays inside it
    /// would get them stripped to {id,label} by the very conformance pass that guards that table.</summary>
    [Serializable]
    public sealed class PropertyRoomFixtures { public string roomId; public PropertyFixture[] fixtures; }

    [Serializable]
    public sealed class PropertyRule
    {
        public string id, label, shape;
        public string[] itemIds;
        public int withdrawnDay, sunsetDay;

        public const string Current = "CURRENT";
        public const string Permanent = "PERMANENT_GRANDFATHER";
        public const string Sunset = "SUNSET_GRANDFATHER";
        public const string Prohibited = "PROHIBITED";
        /// <summary>
        /// Every shape value, for checking a rule's shape against the allowed set.
        /// </summary>
        public static readonly string[] Shapes = { Current, Permanent, Sunset, Prohibited };
    }

    /// <summary>
    /// Where a piece of property may come in from, and the room where it is screened.
    /// </summary>
    [Serializable]
    public sealed class ContrabandRoute { public string id, name, screenedAtRoomId; }

    [Serializable]
    public sealed class PropertyOrigin
    {
        public string itemId, routeId, ruleId;
        public int day;
        /// <summary>
        /// A field-by-field copy; the strings are shared, which is harmless because strings cannot
        /// change.
        /// </summary>
        public PropertyOrigin Copy() { return new PropertyOrigin { itemId = itemId, routeId = routeId, ruleId = ruleId, day = day }; }
    }

    [Serializable]
    public sealed class UnmodifiedHomeRooms { public string itemId; public string[] roomIds; }
}
