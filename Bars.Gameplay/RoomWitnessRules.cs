using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// What the inmates standing around make of the player's reaction to an incident: a memory of
    /// the player as a snitch, brave, weak or kind, and the relationship change that goes with it.
    /// Only the incident's bystanders remember; the people in it answer through the reaction itself.
    /// </summary>
    public static class RoomWitnessRules
    {
        public const int MaxWitnesses = 6;

        /// <summary>Per reaction, what bystanders remember when it works and when it does not; null for nothing.</summary>
        static readonly Dictionary<string, (string success, string failure)> Memories = new Dictionary<string, (string, string)>
        {
            ["call-staff"] = ("snitch", "snitch"), ["alert-staff"] = ("snitch", "snitch"), ["report-trade"] = ("snitch", "snitch"),
            ["stand-ground"] = ("brave", "weak"), ["separate"] = ("brave", "weak"), ["intervene"] = ("brave", "weak"),
            ["side-with"] = ("brave", "weak"), ["refuse"] = ("brave", "brave"),
            ["walk-away"] = ("weak", "weak"), ["back-away"] = ("weak", "weak"), ["look-away"] = ("weak", "weak"),
            ["defuse"] = ("kind", "weak"), ["lend-a-hand"] = ("kind", "kind"), ["mediate"] = ("kind", "weak"),
            ["separate-argument"] = ("kind", "weak"),
        };

        public static RoomWitnessEffect[] Resolve(RoomReactionCatalog catalog, RoomReactionRequest r, bool? success)
        {
            if (!Memories.TryGetValue(r.reactionId, out var memories)) return Array.Empty<RoomWitnessEffect>();
            string memory = success ?? true ? memories.success : memories.failure;
            string subject = catalog.For(r.incident.type)?.witnessSubject ?? "it";
            string text = memory switch
            {
                "snitch" => "Saw you bring staff into " + subject + ".",
                "brave" => "Saw you stand up in " + subject + ".",
                "weak" => "Saw you back down from " + subject + ".",
                _ => "Saw you look out for somebody in " + subject + ".",
            };
            var involved = r.participants.Select(p => p.id).ToHashSet();
            return r.residents.Where(p => p.role == "Inmate" && !involved.Contains(p.id))
                .OrderBy(p => p.id, StringComparer.Ordinal).Take(MaxWitnesses)
                .Select(p => new RoomWitnessEffect
                {
                    residentId = p.id,
                    memory = memory,
                    text = text,
                    change = memory switch
                    {
                        "snitch" => new RoomRelationshipChange { residentId = p.id, trust = -2, tension = 1 },
                        "brave" => new RoomRelationshipChange { residentId = p.id, respect = 2, fear = 1 },
                        "weak" => new RoomRelationshipChange { residentId = p.id, respect = -1 },
                        _ => new RoomRelationshipChange { residentId = p.id, affinity = 1, trust = 1 },
                    },
                }).ToArray();
        }
    }
}
