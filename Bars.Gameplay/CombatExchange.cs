using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>One fighter's side of a composed exchange.</summary>
    [Serializable]
    public sealed class ExchangeSide
    {
        public int technique;
        public int level;
        public string name = "";
        public string role = "Inmate";
        public string held = "none";
        /// <summary>The style the fighter leads with: boxing, wrestling or prison.</summary>
        public string style = "boxing";
    }

    /// <summary>One move of a composed exchange and what happened to it.</summary>
    [Serializable]
    public sealed class ExchangeMove
    {
        public int index;
        public string actor;
        public string moveId;
        public string target;
        /// <summary>The defence the other side answered with, when the move did not land.</summary>
        public string answer;
        /// <summary>The reaction the other side showed, when the move landed: stagger, fall,
        /// winded, hobble, groggy, knockout or restrained.</summary>
        public string reaction;
        public bool landed;
        /// <summary>The named outcomes this move produced.</summary>
        public string[] effects;
    }

    /// <summary>
    /// A whole fight composed from the resolved outcome plus seed-derived movement.
    /// Re-derivable from the same inputs. Pure and Unity-free.
    /// </summary>
    [Serializable]
    public sealed class CombatExchange
    {
        public long seed;
        public string winner;
        public string loser;
        public ExchangeMove[] moves;
        public int damageToWinner;
        public int damageToLoser;
        /// <summary>True when the winner's final strike left the loser on the floor.</summary>
        public bool knockout;
        /// <summary>One readable line describing the exchange.</summary>
        public string summary;
        /// <summary>Which side's hand broke on a head punch, "attacker" or "defender": one in eight
        /// landed bare-knuckle punches to the head. Empty when nobody's hand did.</summary>
        public string fracturedHand = "";
    }

    public static class CombatExchangeRules
    {
        public const int MinMoves = 3;
        public const int MaxMoves = 6;
        /// <summary>Damage the loser must have taken before the final strike can knock them out.</summary>
        public const int KnockoutDamage = 18;
        /// <summary>A landed bare-knuckle punch to the head breaks the hand one time in eight.</summary>
        public const int HandFractureOneIn = 8;

        /// <summary>The styles a fighter may lead with.</summary>
        public static readonly string[] Styles = { "boxing", "wrestling", "prison" };

        /// <summary>The style used when none is named: boxing below technique 40, else prison
        /// for an inmate and wrestling for anyone else.</summary>
        public static string DefaultStyle(string role, int technique)
        {
            // Technique 40 is the cut between a boxer and a style's advanced form; 39 still boxes.
            return role != "Inmate" ? (technique >= 40 ? "wrestling" : "boxing") : (technique >= 40 ? "prison" : "boxing");
        }

        /// <summary>Each style is a move in the catalog (family "style"), named "style-" plus the style.</summary>
        public static CombatMove StyleOf(CombatMoveCatalog catalog, string style)
        {
            return catalog.Move("style-" + style);
        }

        private static string[] Preferred(CombatMoveCatalog catalog, ExchangeSide side)
        {
            // A style missing from the catalog yields no preferred moves rather than failing here.
            return StyleOf(catalog, side.style)?.defaults ?? Array.Empty<string>();
        }

        private static string[] Defences(CombatMoveCatalog catalog, ExchangeSide side)
        {
            return StyleOf(catalog, side.style)?.defences ?? Array.Empty<string>();
        }

        private static readonly Dictionary<string, string[]> HeldMoves = new Dictionary<string, string[]>
        {
            ["shank"] = new[] { "shank-thrust", "slash" },
            ["blunt"] = new[] { "blunt-swing", "throw-object" },
            ["baton"] = new[] { "baton-strike", "baton-jab" },
            ["spray"] = new[] { "oc-spray" },
            ["shield"] = new[] { "shield-push" },
            ["liquid"] = new[] { "throw-hot-liquid" },
        };

        /// <summary>Every attack the fighter can throw from the catalog: basic strikes always,
        /// second-priority strikes from the feint technique on, standing grapples only for a
        /// skilled wrestler, the held item's own moves, and an officer's control moves except
        /// the handcuff. The feint itself is never picked here.</summary>
        public static CombatMove[] Attacks(CombatMoveCatalog catalog, ExchangeSide side)
        {
            // Priority 1 strikes are open to everyone; priority 2 strikes need technique 20, the
            // same bar as feinting.
            var moves = catalog.moves.Where(m => m.family == "strike" && m.id != Feint && (m.priority == 1 || (m.priority == 2 && side.technique >= FeintTechnique))).ToList();
            // Standing grapples need both the wrestling style and technique 40, the same threshold
            // that picks a default style.
            if (side.style == "wrestling" && side.technique >= 40)
            {
                moves.AddRange(catalog.moves.Where(m => m.family == "grapple" && !m.hold && m.priority == 2));
            }
            // A null held item is treated as "none", which has no moves of its own.
            if (HeldMoves.TryGetValue(side.held ?? "none", out var held))
            {
                // Held-item ids that the catalog lacks are dropped instead of failing.
                moves.AddRange(held.Select(catalog.Move).Where(m => m != null));
            }
            if (side.role == "Officer")
            {
                moves.AddRange(catalog.moves.Where(m => m.family == "control" && m.id != Handcuff));
            }
            return moves.ToArray();
        }

        /// <summary>Handcuffing closes an exchange won by an officer that did not end in a knockout.</summary>
        public const string Handcuff = "handcuff";

        /// <summary>The move a skilled winner may throw on a beat that does not land.</summary>
        public const string Feint = "feint";

        /// <summary>Technique at which a fighter feints.</summary>
        public const int FeintTechnique = 20;

        /// <summary>Picks the move a fighter is able to throw: the held item's own first when
        /// they hold one, then their style's own list, else their full repertoire.</summary>
        private static CombatMove Choose(CombatMoveCatalog catalog, ExchangeSide side, long seed, int index)
        {
            var attacks = Attacks(catalog, side);
            var held = HeldMoves.TryGetValue(side.held ?? "none", out var heldIds)
                ? attacks.Where(m => heldIds.Contains(m.id)).ToArray() : Array.Empty<CombatMove>();
            var own = Preferred(catalog, side);
            var styled = attacks.Where(m => own.Contains(m.id) || (side.role == "Officer" && m.family == "control")).ToArray();
            // The held item's moves are taken two times in three; a draw of 0 falls through to the
            // style list.
            if (held.Length > 0 && Draw(seed, "held|" + index, 3) != 0)
            {
                return held[Draw(seed, "heldpick|" + index, held.Length)];
            }
            // An officer's control moves count as styled moves regardless of their style's
            // defaults.
            if (styled.Length > 0 && Draw(seed, "style|" + index, 3) != 0)
            {
                return styled[Draw(seed, "stylepick|" + index, styled.Length)];
            }
            // Each pick draws under its own label, so changing one preference does not shift the
            // others' draws.
            return attacks[Draw(seed, "pick|" + index, attacks.Length)];
        }

        /// <summary>FNV-1a over the string's characters, kept to a non-negative value.</summary>
        public static long StableHash(string value)
        {
            long hash = 2166136261L;
            foreach (var character in value)
            {
                // Masking to 63 bits keeps the hash non-negative so the ulong cast in Draw never
                // wraps a sign.
                hash = ((hash ^ character) * 16777619) & 0x7fffffffffffffff;
            }
            return hash;
        }

        /// <summary>Draw one 0..(<paramref name="modulus"/> - 1) value from <paramref name="seed"/>
        /// under a label: every draw is a pure function of the seed, the label and the draw's own
        /// range, so the same exchange replays bit for bit.</summary>
        public static long Draw(long seed, string label, int modulus)
        {
            // A modulus of 0 or 1 always yields 0, so empty or single lists never divide by zero.
            return modulus <= 1 ? 0 : (long)(Mix((ulong)StableHash(seed.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + label)) % (ulong)modulus);
        }

        /// <summary>MurmurHash3's 64-bit finalizer: a strong avalanche with no state, so draws
        /// under different labels do not correlate.</summary>
        public static ulong Mix(ulong h)
        {
            h ^= h >> 33;
            h *= 0xff51afd7ed558ccdUL;
            h ^= h >> 33;
            h *= 0xc4ceb9fe1a85ec53UL;
            return h ^ (h >> 33);
        }

        /// <summary>Composes a fight's shape from earned inputs plus seed-derived movement.
        /// <paramref name="attackerWon"/> and the two damages come from the resolved outcome, so
        /// animation and consequence always tell the same story.</summary>
        public static CombatExchange Compose(CombatMoveCatalog catalog, long seed, ExchangeSide attacker, ExchangeSide defender, bool attackerWon, int damageToLoser, int damageToWinner)
        {
            if (catalog == null || attacker == null || defender == null)
            {
                throw new ArgumentException("An exchange needs the move catalog and both sides.");
            }
            // Styles are checked before lookups, so a null or unknown style fails with its own
            // message.
            if (!Styles.Contains(attacker.style) || !Styles.Contains(defender.style))
            {
                throw new ArgumentException("An exchange side's style is boxing, wrestling or prison.");
            }
            // A style'd side draws on a catalog row, so a catalog without it must refuse
            // loudly rather than draw into the plain attack list.
            if (StyleOf(catalog, attacker.style) == null || StyleOf(catalog, defender.style) == null)
            {
                throw new ArgumentException("The move catalog carries no row for an exchange side's style.");
            }
            var winner = attackerWon ? attacker : defender;
            var loser = attackerWon ? defender : attacker;
            // The move count is 3 to 6 inclusive; the draw range is 6 - 3 + 1 = 4 values, so a
            // draw of 2 gives five moves.
            var count = MinMoves + (int)Draw(seed, "count", MaxMoves - MinMoves + 1);
            // With an odd count the winner opens and, alternating, also throws the last move; with
            // an even count the loser opens, and the winner still throws last because the beats
            // alternate.
            var winnerFirst = count % 2 == 1;
            // The loser lands one or two of their own moves only when the winner took damage.
            var loserLands = damageToWinner > 0 ? 1 + (int)Draw(seed, "loserLands", 2) : 0;
            // Only the loser's beats are candidates; they are shuffled by a per-index draw and the
            // first one or two kept, so which loser moves land is fixed by the seed alone.
            var loserLanding = new HashSet<int>(Enumerable.Range(0, count).Where(i => (i % 2 == 0) != winnerFirst).OrderBy(i => Draw(seed, "loserOrder|" + i, 1000)).Take(loserLands));
            var recorded = new List<ExchangeMove>();
            var fracturedHand = "";
            var knockout = false;
            for (var i = 0; i < count; i++)
            {
                var winnerAttacking = (i % 2 == 0) == winnerFirst;
                var side = winnerAttacking ? winner : loser;
                var other = winnerAttacking ? loser : winner;
                // The winner's last move always lands, and every winner move lands in short
                // exchanges of three or four; from five moves on, each earlier winner move misses
                // one time in three.
                var lands = winnerAttacking ? (i == count - 1 || count < 5 || Draw(seed, "winnerMiss|" + i, 3) != 0) : loserLanding.Contains(i);
                // A feint is only considered on a winner beat that misses and only from technique
                // 20; it then replaces the chosen move half the time.
                var move = winnerAttacking && !lands && side.technique >= FeintTechnique && Draw(seed, "feint|" + i, 2) == 0 ? catalog.Move(Feint) : null;
                // A catalog with no feint row leaves move null here, so the fight falls back to
                // the normal choice.
                move ??= Choose(catalog, side, seed, i);
                // A move with no targets records an empty target, which the summary and reactions
                // must tolerate.
                var target = move.targets.Length == 0 ? "" : move.targets[Draw(seed, "target|" + i, move.targets.Length)];
                // The chance markers are stripped from the recorded effects; only the outcome they
                // actually produced, knockout or hand-fracture, is added back.
                var effects = new List<string>(move.effects.Where(e => e != "knockout-chance" && e != "hand-fracture-chance"));
                string answer = "";
                string reaction = "";
                if (lands)
                {
                    // A move that lands shows what it did to the other side.
                    reaction = Reaction(catalog, move, target);
                    var landed = catalog.Target(target);
                    // All four conditions are needed: last beat, a move able to knock out, a
                    // rotation target and at least 18 damage on the loser; 17 damage never knocks
                    // out.
                    if (i == count - 1 && move.effects.Contains("knockout-chance") && landed is { rotation: true } && damageToLoser >= KnockoutDamage)
                    {
                        // Only the exchange's last, decisive blow to a rotation target knocks out,
                        // and only when the loser took enough damage.
                        knockout = true;
                        reaction = "knockout";
                        effects.Add("knockout");
                    }
                    // Bare-knuckle punching to the head can break the hand it lands with, one
                    // time in eight: a whiffed punch risks nothing, and only the first
                    // fracture of the exchange stands.
                    if (move.effects.Contains("hand-fracture-chance") && landed is { } t && t.id.StartsWith("head-", StringComparison.Ordinal)
                        && fracturedHand == "" && Draw(seed, "hand|" + i, HandFractureOneIn) == 0)
                    {
                        // The fracture is recorded against the acting fighter, attacker or
                        // defender, not against winner or loser.
                        fracturedHand = ReferenceEquals(side, attacker) ? "attacker" : "defender";
                        effects.Add("hand-fracture");
                    }
                }
                else
                {
                    // A move that does not land is answered with one of the defences it lists
                    // as counters, preferring those the other side's style knows, else a cover.
                    var counters = move.counters.Select(catalog.Move).Where(c => c != null).ToArray();
                    // The other side's style narrows the counters only when at least one listed
                    // counter belongs to it; otherwise every counter stays eligible.
                    var styled = counters.Where(c => Defences(catalog, other).Contains(c.id)).ToArray();
                    if (styled.Length > 0)
                    {
                        counters = styled;
                    }
                    // With no counters at all the answer falls back to "cover", which need not be
                    // a catalog row.
                    answer = counters.Length == 0 ? "cover" : counters[Draw(seed, "answer|" + i, counters.Length)].id;
                }
                recorded.Add(new ExchangeMove { index = i, actor = ReferenceEquals(side, attacker) ? "attacker" : "defender", moveId = move.id, target = target, landed = lands, answer = answer, reaction = reaction, effects = effects.ToArray() });
            }
            // A catalog without a handcuff row leaves the officer's win uncuffed rather than
            // failing.
            var restrained = winner.role == "Officer" && !knockout ? catalog.Move(Handcuff) : null;
            if (restrained != null)
            {
                // An officer who wins without a knockout closes the exchange by cuffing the loser.
                recorded.Add(new ExchangeMove { index = count, actor = attackerWon ? "attacker" : "defender", moveId = restrained.id, target = restrained.targets[0], landed = true, answer = "", reaction = "restrained", effects = restrained.effects.ToArray() });
            }
            // The summary is built from the last composed beat, not the cuffing move appended
            // after it.
            var final = recorded[count - 1];
            var finalName = catalog.Move(final.moveId).name.ToLowerInvariant();
            // The article only checks the first letter against lowercase vowels, so a name like
            // "uppercut" gives "an uppercut".
            var article = "aeiou".IndexOf(finalName[0]) >= 0 ? "an " : "a ";
            // A knockout always has a rotation target, so its target is never empty; the plain
            // branch guards the empty target.
            var summary = knockout ? $"{winner.name} ended it with {article}{finalName} to the {final.target.Replace("-", " ")}; {loser.name} went down and stayed down." : $"{winner.name} ended it with {article}{finalName}" + (final.target == "" ? "" : " to the " + final.target.Replace("-", " ")) + ".";
            if (restrained != null)
            {
                summary += $" {loser.name} was cuffed.";
            }
            if (fracturedHand != "")
            {
                summary += $" A bare-knuckle punch to the head cost {(fracturedHand == "attacker" ? attacker.name : defender.name)} a hand.";
            }
            return new CombatExchange
            {
                seed = seed,
                winner = attackerWon ? "attacker" : "defender",
                loser = attackerWon ? "defender" : "attacker",
                moves = recorded.ToArray(),
                damageToWinner = damageToWinner,
                damageToLoser = damageToLoser,
                knockout = knockout,
                fracturedHand = fracturedHand,
                summary = summary,
            };
        }

        /// <summary>A landed move carries a reaction: a thrown or swept man falls, a cuffed man is
        /// restrained, a wound to the trunk winds him, to the leg hobbles him, to the head staggers
        /// or dazes him.</summary>
        private static string Reaction(CombatMoveCatalog catalog, CombatMove move, string target)
        {
            // A fall effect wins over every target-based reaction.
            if (move.effects != null && move.effects.Contains("fall"))
            {
                return "fall";
            }
            if (move.hold && move.effects != null && move.effects.Contains("restrained"))
            {
                return "restrained"; // a cuffed man
            }
            var landed = catalog.Target(target);
            if (landed is { rotation: true })
            {
                // A rotation target gives a stagger, or groggy when the move carries that effect.
                return (move.effects == null || !move.effects.Contains("groggy")) ? "stagger" : "groggy";
            }
            if (target == "abdomen" || target == "torso-front" || target == "flank" || target == "back")
            {
                return "winded";
            }
            if (target == "thigh" || target == "calf" || target == "legs")
            {
                return "hobble";
            }
            // An unlisted target falls back by family: a grapple throws the man down, anything
            // else staggers.
            return move.family == "grapple" ? "fall" : "stagger";
        }
    }

    /// <summary>One body target a move can hit, with its wound sockets.</summary>
    [Serializable]
    public sealed class CombatTarget
    {
        public string id;
        public bool rotation;
        public string[] sockets;
    }

    /// <summary>The frames at which a fight clip makes contact with the target.</summary>
    [Serializable]
    public sealed class ClipContact
    {
        public string clip;
        public int[] frames;
    }

    /// <summary>One move row: the reference's fields, effects held as named strings.</summary>
    [Serializable]
    public sealed class CombatMove
    {
        public string id;
        public string name;
        public string family;
        public int priority;
        public int startupFrames;
        public int activeFrames;
        public int recoveryFrames;
        /// <summary>A style's defaults (ids of attack moves): what a fighter of that style throws.
        /// A style's defences (defence ids): the answers that style prefers. Only a style has
        /// defaults / defences; every other move leaves both empty.</summary>
        public string[] defaults = Array.Empty<string>();
        public string[] defences = Array.Empty<string>();
        public string[] targets;
        public string[] effects;
        public string[] counters;
        public int TotalFrames => startupFrames + activeFrames + recoveryFrames;
        public string clip;
        public string clipStatus;
        public string skill;
        public string held;
        public bool hold;
        public bool projectile;
        public string note;
    }

    /// <summary>The resolver's side of the tables: schema 1, digest-pinned against the
    /// reference, strictly validated for drift. Consumers index without re-validating.</summary>
    [Serializable]
    public sealed class CombatMoveCatalog
    {
        public int schemaVersion;
        public SourceDigest[] sources;
        public int framesPerSecond;
        public int reactionFrames;
        public int[] defenceWindowFrames;
        public string[] families;
        public string[] skills;
        public string[] held;
        public string[] effects;
        public string[] builtClips;
        public CombatTarget[] targets;
        public CombatMove[] moves;
        public int clipFramesPerSecond;
        public ClipContact[] clipContacts;

        /// <summary>The attack families an exchange draws from.</summary>
        public static readonly string[] AttackFamilies = { "strike", "grapple", "weapon", "thrown", "control", "team" };
        public static readonly string[] Throwable = { "object", "liquid" };

        /// <summary>A built clip's contact frames, 30 fps.</summary>
        public int[] Contacts(string clip)
        {
            // A clip with no contact row gives an empty list and ContactSeconds then gives 0.
            return clipContacts?.FirstOrDefault(c => c.clip == clip)?.frames ?? Array.Empty<int>();
        }

        /// <summary>The first contact as seconds into the clip.</summary>
        public float ContactSeconds(string clip)
        {
            var frames = Contacts(clip);
            // Contacts are in clip frames at 30 fps, so frame 15 is 0.5 seconds.
            return frames.Length > 0 && clipFramesPerSecond > 0 ? (float)frames[0] / clipFramesPerSecond : 0f;
        }

        public CombatMove Move(string id)
        {
            return moves.FirstOrDefault(m => m.id == id);
        }

        public CombatTarget Target(string id)
        {
            return targets.FirstOrDefault(t => t.id == id);
        }

        /// <summary>Frames at the reference rate, rounded to whole milliseconds.</summary>
        public int Milliseconds(int frames)
        {
            // At 60 fps, 15 frames round to 250 ms.
            return (int)Math.Round(frames * 1000.0 / framesPerSecond);
        }

        public void Validate()
        {
            Require(schemaVersion == 1
                    && sources is { Length: 1 }
                    && sources[0].path == "docs/MARTIAL-ARTS-REFERENCE.md"
                    && sources[0].sha256?.Length == 64,
                "the reference is the one source");
            Require(framesPerSecond == 60 && reactionFrames >= 12 && reactionFrames <= 18,
                "60 frames per second and a reaction near a quarter second");
            Require(defenceWindowFrames is { Length: 2 } && defenceWindowFrames[0] == 6 && defenceWindowFrames[1] == 18,
                "the defence window is 100-300 ms");
            Require(families is { } && AttackFamilies.All(f => families.Contains(f))
                    && families.Contains("defence") && families.Contains("reaction")
                    && families.Contains("team") && families.Contains("style"), "families");
            Require(skills is { Length: > 0 } && held is { } && held.Contains("none")
                    && effects is { Length: > 0 } && builtClips is { Length: > 0 }, "vocabularies");
            Require(targets is { Length: > 0 } && targets.Select(t => t.id).Distinct().Count() == targets.Length
                    && targets.All(t => !Empty(t.id) && t.sockets is { } && t.sockets.All(s => s.StartsWith("socket_wound_", StringComparison.Ordinal))),
                "targets and their sockets");
            // Only head targets may rotate, so the knockout and hand fracture rules both tie to
            // the head.
            Require(targets.Any(t => t.rotation) && targets.Where(t => t.rotation).All(t => t.id.StartsWith("head-", StringComparison.Ordinal)), "rotation belongs to head targets");
            Require(moves is { Length: >= 30 } && moves.Select(m => m.id).Distinct().Count() == moves.Length, "moves with distinct ids");
            Require(clipFramesPerSecond == 30 && clipContacts is { } && clipContacts.All(c => !Empty(c.clip) && builtClips.Contains(c.clip) && c.frames is { Length: >= 1 } && c.frames.All(f => f >= 1 && f < 120)) && clipContacts.Select(c => c.clip).Distinct().Count() == clipContacts.Length, "contact frames name built clips at 30 frames per second");
            Require(moves.Where(m => AttackFamilies.Contains(m.family) && m.clipStatus == "built" && builtClips.Contains(m.clip) && !m.hold && !m.projectile).All(m => Contacts(m.clip).Length >= 1), "every built attack clip has a contact");
            // Each priority from 1 to 6 needs at least one move.
            for (var priority = 1; priority <= 6; priority++)
            {
                Require(moves.Any(m => m.priority == priority), $"priority {priority} has a move");
            }
            foreach (var move in moves)
            {
                var where = $"move {move.id}: ";
                Require(!Empty(move.id) && !Empty(move.name) && families.Contains(move.family) && move.priority >= 1 && move.priority <= 6, where + "identity");
                Require(move.startupFrames >= 0 && move.activeFrames >= 0 && move.recoveryFrames >= 0, where + "frames");
                // A move may not list itself as a counter, and every counter must exist.
                Require(move.targets is { } && move.targets.All(t => Target(t) != null) && move.effects is { } && move.effects.All(e => effects.Contains(e)) && move.counters is { } && move.counters.All(c => Move(c) != null && c != move.id), where + "targets, effects and counters");
                Require(skills.Contains(move.skill) && held.Contains(move.held), where + "a skill gate and a held item, never a tool gate");
                Require(move.clipStatus == "built" || move.clipStatus == "to-build" || move.clipStatus == "none", where + "clip status");
                Require(move.clipStatus != "built" || builtClips.Contains(move.clip), where + "a built clip exists");
                Require(move.clipStatus != "none" || move.family == "style", where + "only a style has no clip");
                var attack = AttackFamilies.Contains(move.family);
                Require(!attack || move.hold || move.family == "team" || move.startupFrames >= 3, where + "a readable startup");
                Require(!attack || move.hold || move.projectile || move.family == "control" || move.family == "team" || move.activeFrames >= 1 || move.id == "feint", where + "an attack has active frames");
                Require(move.family != "defence" || (move.activeFrames >= defenceWindowFrames[0] && move.activeFrames <= defenceWindowFrames[1]), where + "a defence window inside 6-18 frames");
                // Target lookups are safe here because the line above already checked every target
                // exists.
                var rotation = move.targets.Any(t => Target(t).rotation);
                Require(move.family != "strike" || !move.targets.Contains("head-front") || rotation || !move.effects.Contains("knockout-chance"), where + "a straight never knocks out");
                Require(!move.effects.Contains("knockout-chance") || rotation, where + "a knockout needs a rotation target");
                Require(move.family != "strike" || move.held != "none" || !(move.targets.Any(t => t.StartsWith("head-", StringComparison.Ordinal)) && (move.id.EndsWith("hook", StringComparison.Ordinal) || move.id == "jab" || move.id == "cross" || move.id == "uppercut")) || move.effects.Contains("hand-fracture-chance"), where + "a bare-knuckle head punch rolls a hand fracture");
                Require(move.family != "weapon" || move.held != "none", where + "a weapon move holds its weapon");
                Require(move.family != "thrown" || (move.projectile && Throwable.Contains(move.held)), where + "a thrown move throws something throwable");
                Require(move.family != "style" || move.TotalFrames == 0, where + "a style has no frames");
                Require(move.family == "style"
                        ? (move.defaults is { Length: > 0 } && move.defaults.All(d => { var row = Move(d); return row is { } && AttackFamilies.Contains(row.family) && !row.hold; })) : (move.defaults == null || move.defaults.Length == 0), where + "a style's defaults are attacks it can throw, and only a style has defaults");
                Require(move.family == "style"
                        ? (move.defences is { Length: > 0 } && move.defences.All(d => Move(d) is { family: "defence" })) : (move.defences == null || move.defences.Length == 0), where + "a style's defences are defences, and only a style has them");
                Require(!move.projectile || move.family == "thrown", where + "only a thrown move is a projectile");
            }
            // A defence that no attack lists as a counter could never be drawn as an answer.
            Require(moves.Where(m => m.family == "defence").All(m => moves.Any(a => a.counters.Contains(m.id))), "every defence answers some attack");
        }

        private static void Require(bool condition, string what)
        {
            if (!condition)
            {
                throw new ArgumentException("Combat move catalog: " + what);
            }
        }

        internal static bool Empty(string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }
    }
}
