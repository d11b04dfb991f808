using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    // What one played turn LOOKS like, laid on a clock. Kept apart from the
    // resolver so every caller plays the identical timeline, and so the
    // pacing rules (how far an answer overlaps the hit, how long the thrower
    // holds, how long the fallen take to rise) have one home instead of
    // being re-derived per caller.
    //
    // A segment is one uninterrupted clip on one side. The answer clip RUNS
    // INTO its hit rather than replacing it, and a fall carries the fallen
    // body down while the thrower holds the lock.
    //
    // Timing here is decided, never invented — there are no randomised shakes
    // or skips that could sync two players differently.
    public static class ExchangeTimelineRules
    {
        // Seconds of air between one clip's hands dropping and the next
        // clip's going up — the pause that reads as "your move / my move"
        // instead of one animation cutting into the next.
        public const float Gap = 0.1f;

        // How far into its own clip a movement lands: the catalog's contact
        // point for the clip, never past the clip's end.
        public static float TakeSeconds(CombatMoveCatalog catalog, string clip, float clipLength)
            => Math.Min(catalog.ContactSeconds(clip), clipLength);

        // An answer lands as the hit does. This is how early the defender's
        // clip starts, relative to the clip that deserves it — a defence reads
        // as the reaction to what it meets, not as a second strike.
        public const float DefenceLead = 0.1f;

        // How long the loser stays down after a knockout's final fall.
        public const float DownSeconds = 3f;

        // Extra time a projectile spends in the air before it lands.
        public const float ThrowFlight = 0.15f;

        // What the fallen play to get back up after a fall.
        public const string StandUp = "Escape";

        // What the thrower plays while holding the fallen body down.
        public const string Hold = "Pin";

        /// <summary>
        /// The clip a hip-throw's fall plays, once it is built.
        /// </summary>
        public const string Thrown = "Thrown";

        // The reaction to a move that burns.
        public const string Scald = "Scald";

        /// <summary>
        /// Picks the mover's clip. The authored clip is used only when it is marked built and the
        /// catalog lists it as built. Otherwise a defence, or a control move that holds, plays
        /// Block, a shank plays Stab, and anything else plays Punch. A null move also plays Punch.
        /// </summary>
        public static string ClipFor(CombatMoveCatalog catalog, CombatMove move)
        {
            if (move == null) return "Punch"; // safe fallback
            if (move.clipStatus == "built" && catalog.builtClips.Contains(move.clip)) return move.clip;
            if (move.family == "defence" || (move.family == "control" && move.hold)) return "Block";
            return move.held == "shank" ? "Stab" : "Punch";
        }

        // The reaction's own authored clip — except a move that BURNS plays in
        // the flame wherever it lands.
        public static string ReactionClipFor(
            CombatMoveCatalog catalog, CombatMove move, string reaction)
        {
            bool built(string clip)
                => catalog?.builtClips != null && catalog.builtClips.Contains(clip);
            if (move?.effects != null && move.effects.Contains("burn") && built(Scald))
                return Scald;
            // A heavy throw reads as a fall, not a civilian's "WHOA" recoil —
            // Thrown is movement the mover surrendered to, which is the read.
            if (reaction == "fall" && move != null && move.id == "hip-throw"
                && built(Thrown)) return Thrown;
            return ReactionClip(catalog, reaction);
        }

        // Reactions that have a clip of their own, used once that clip is built.
        private static readonly Dictionary<string, string> OwnReactions =
            new Dictionary<string, string>
            {
                { "hobble", "Hobble" },
                { "restrained", "Restrained" },
                { "groggy", "GroggyIdle" },
            };

        // A reaction's own clip when it is built; until then the shared hit
        // reactions stand in for it.
        public static string ReactionClip(CombatMoveCatalog catalog, string reaction)
        {
            // A null reaction looks up the empty key, so it falls through to the shared clips.
            if (!OwnReactions.TryGetValue(reaction ?? "", out string own))
                return ReactionClip(reaction);
            return catalog?.builtClips != null && catalog.builtClips.Contains(own)
                ? own
                : ReactionClip(reaction); // shared hit reaction until the frames land
        }

        /// <summary>
        /// This overload ignores the catalog and returns only shared hit reactions.
        /// </summary>
        public static string ReactionClip(string reaction)
        {
            // Any reaction without a shared clip falls back to HitReactFront.
            return Reactions.TryGetValue(reaction ?? "", out string clip)
                ? clip
                : "HitReactFront";
        }

        private static readonly Dictionary<string, string> Reactions =
            new Dictionary<string, string>
            {
                { "stagger", "HitReactFront" },
                { "winded", "HitReactGut" },
                { "hobble", "HitReactGut" },
                { "fall", "FallBack" },
                { "knockout", "FallBack" },
                { "groggy", "HitReactFront" },
            };

        /// <summary>
        /// Lays the exchange's moves one after another. Each move gets its own clip, the other
        /// side's reaction or answer, and, after a fall, a hold, a down and a getting-up. The
        /// result is sorted by start. This throws when the catalog, the exchange, its moves or
        /// clipSeconds is null.
        /// </summary>
        public static TimelineSegment[] Build(
            CombatMoveCatalog catalog, CombatExchange exchange,
            Func<string, float> clipSeconds)
        {
            if (catalog == null || exchange == null || exchange.moves == null
                || clipSeconds == null)
                throw new ArgumentException(
                    "A timeline needs the catalog, the exchange and the clip lengths.");
            var segments = new List<TimelineSegment>();
            float t = 0f; // the next aggressor clip's slot
            foreach (var em in exchange.moves)
            {
                var move = catalog.Move(em.moveId);
                string clip = ClipFor(catalog, move);
                // The reacting side is always the one opposite the actor.
                string side = em.actor == "attacker" ? "defender" : "attacker";
                // Clip lengths are clamped to at least 0.1s, so a zero or negative length still
                // takes room on the clock.
                float own = Math.Max(0.1f, clipSeconds(clip));
                // How much of the movement's OWN CLIP sits before it lands —
                // the catalog knows it per clip, and a projectile adds its
                // flight. Every side glues to this from its own clip's start,
                // so it is what keeps the two bodies moving together.
                float contact = TakeSeconds(catalog, clip, own)
                                + (move != null && move.projectile ? ThrowFlight : 0f);
                segments.Add(new TimelineSegment
                {
                    side = em.actor, clip = clip, kind = "move", move = em.index,
                    start = t, seconds = own,
                });
                string reclip;
                float rt;
                if (em.landed)
                {
                    reclip = ReactionClipFor(catalog, move, em.reaction);
                    // The hit lands on contact — with the action, not a beat
                    // after it. A projectile lands with ITSELF: the body
                    // reacts the instant the bottle does, which is the read
                    // that says "hit by a thrown bottle".
                    rt = t + contact;
                }
                else
                {
                    reclip = ClipFor(catalog, catalog.Move(em.answer));
                    // The answer starts DefenceLead ahead of contact but never before the move
                    // itself. With contact at 0.4 it starts at t+0.3. With contact at 0.05 it
                    // starts at t.
                    rt = Math.Max(t, t + contact - DefenceLead);
                }
                float rs = Math.Max(0.1f, clipSeconds(reclip));
                segments.Add(new TimelineSegment
                {
                    side = side, clip = reclip,
                    kind = em.landed ? "reaction" : "answer",
                    move = em.index, start = rt, seconds = rs,
                });
                // Without a built StandUp there is no hold, down or getting-up. The fall is just
                // the reaction clip.
                if (em.landed && em.reaction == "fall"
                    && catalog.builtClips.Contains(StandUp))
                {
                    // A grapple or control move keeps the thrower on the lock
                    // while the fallen body stays down.
                    if (move != null && (move.family == "grapple" || move.family == "control")
                        && catalog.builtClips.Contains(Hold))
                    {
                        // The fallen body stays down from the end of its
                        // reaction until the Pin ends, so the Pin fills the
                        // hold EXACTLY.
                        float downStart = rt + rs;
                        // The pin waits for both the thrower's own clip to end and the fallen body
                        // to be down. Take t=0, own=1.0, rt=0.4 and rs=0.8. Then downStart is 1.2
                        // and pinStart is max(1.0, 1.2) = 1.2.
                        float pinStart = Math.Max(t + own, downStart);
                        float pinSeconds = Math.Max(0.1f, clipSeconds(Hold));
                        segments.Add(new TimelineSegment
                        {
                            side = em.actor, clip = Hold, kind = "hold", move = em.index,
                            start = pinStart, seconds = pinSeconds,
                        });
                        // The down segment repeats the reaction clip and fills the span from
                        // downStart until the pin ends.
                        segments.Add(new TimelineSegment
                        {
                            side = side, clip = reclip, kind = "down", move = em.index,
                            start = downStart, seconds = pinStart + pinSeconds - downStart,
                        });
                        // Both sides are stretched to the pin's end, so the getting-up and the
                        // next slot wait for it. With a 1.5s pin in the example above the pin ends
                        // at 2.7, so own becomes 2.7 and rs becomes 2.3. StandUp then starts at
                        // 2.7.
                        own = pinStart + pinSeconds - t;
                        rs = pinStart + pinSeconds - rt;
                    }
                    float su = Math.Max(0.1f, clipSeconds(StandUp));
                    segments.Add(new TimelineSegment
                    {
                        side = side, clip = StandUp, kind = "up", move = em.index,
                        start = rt + rs, seconds = su,
                    });
                    // The getting-up counts toward the reacting side's time, so the next move
                    // waits for the body to be up.
                    rs += su;
                }
                // The next slot opens after both sides have finished, plus Gap. With t+own at 1.0
                // and rt+rs at 1.2, the next t is 1.3.
                t = Math.Max(t + own, rt + rs) + Gap;
            }
            if (exchange.knockout)
            {
                // The final fall plays past the run's end. It is timed after
                // the last segment of whoever actually WENT DOWN.
                string loser = exchange.moves.Last().actor == "attacker"
                    ? "defender" : "attacker";
                // Last follows insertion order, so this is the segment added last for the loser. A
                // knockout needs at least one move; Last throws on an empty sequence.
                var ending = segments.Last(s => s.side == loser);
                segments.Add(new TimelineSegment
                {
                    side = loser, clip = "FallBack", kind = "down",
                    move = exchange.moves.Last().index,
                    start = ending.start + ending.seconds, seconds = DownSeconds,
                });
                t = Math.Max(t, ending.start + ending.seconds + DownSeconds);
            }
            // Ties on start are broken by side with ordinal comparison, so "attacker" comes before
            // "defender" on every machine. OrderBy is stable, so ties within one side keep the
            // order they were built in.
            return segments
                .OrderBy(s => s.start)
                .ThenBy(s => s.side, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// An empty timeline is 0 long. Otherwise the length is the latest end of any segment,
        /// which includes the knockout fall past the run's end.
        /// </summary>
        public static float Length(TimelineSegment[] segments)
            => segments.Length == 0
                ? 0f
                : segments.Max(s => s.start + s.seconds);

        // What one side is doing at an instant — the latest-started segment
        // on it that covers that instant.
        public static TimelineSegment At(
            TimelineSegment[] segments, string side, float time)
            => segments
                .Where(s => s.side == side
                            && time >= s.start && time < s.start + s.seconds)
                .OrderBy(s => s.start)
                .LastOrDefault();
    }
}
