using System;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// The family inside: who takes the player in, what the kin do for the player day by day, and
    /// what they ask in return. Every step works on a copy of the family, so the caller's record
    /// never changes; present is false when nothing happened.
    /// </summary>
    public static class KinshipRules
    {
        /// <summary>The role each new member takes, in the order they come: a mother first, then the rest.</summary>
        static readonly string[] JoiningRoles = { "MOTHER", "SISTER", "AUNT", "GRANDMOTHER", "SISTER", "SISTER" };
        static readonly int[] AskedCredits = { 10, 15, 20, 25 };

        static string N(int value) => value.ToString(CultureInfo.InvariantCulture);

        static int Roll(string seed, int day, string purpose) => FavourRules.Hash(seed, N(day), purpose) % 100;

        static KinOutcome Nothing(KinshipState state) => new KinOutcome { kinship = state.Copy(), headline = "", notice = "" };

        static KinOutcome Refused(KinshipState state, string headline, string notice)
            => new KinOutcome { kinship = state.Copy(), headline = headline, notice = notice };

        /// <summary>
        /// At most one act a day. Heat at the stepping-in line brings the kin in (or one of them
        /// takes the write-up); low stamina gets the player fed; any heat may get a warning; and now
        /// and then one of them asks for credits.
        /// </summary>
        public static KinOutcome Advance(KinshipCatalog c, KinshipState state, int day, int daysIn, int heat, bool lowStamina, string seed)
        {
            if (!state.Active || state.lastActDay == day) return Nothing(state);
            var next = state.Copy();
            var member = next.members[FavourRules.Hash(seed, N(day), "member") % next.members.Length];
            int roll = Roll(seed, day, "act");
            var outcome = new KinOutcome { present = true, applied = true, kinship = next };
            if (heat >= c.steppingInHeat && roll < 75)
            {
                bool writeUp = roll >= 60;
                next.interventions++;
                member.closeness = Math.Min(100, member.closeness + 5);
                outcome.act = writeUp ? "TOOK_THE_WRITE_UP" : roll < 15 ? "GOT_HURT" : "STEPPED_IN";
                outcome.heatDelta = -c.steppingInHeatRelief;
                outcome.headline = member.name + (writeUp ? " took the write-up" : " stepped in");
                outcome.notice = writeUp ? member.name + " told staff it was hers, so it is not yours."
                    : outcome.act == "GOT_HURT" ? member.name + " stepped in for you and got hurt doing it."
                    : member.name + " stepped in before it went any further.";
            }
            else if (lowStamina && roll < 50)
            {
                outcome.act = "FED_YOU";
                outcome.staminaDelta = 15;
                outcome.headline = member.name + " fed you";
                outcome.notice = member.name + " saw you were running on nothing and shared what she had.";
            }
            else if (heat > 0 && roll < 20)
            {
                outcome.act = "WARNED_YOU";
                outcome.heatDelta = -c.warningHeatRelief;
                outcome.headline = member.name + " warned you";
                outcome.notice = member.name + " told you who is watching and where not to be today.";
            }
            else if (!next.hasRequest && roll >= 90)
            {
                int credits = AskedCredits[FavourRules.Hash(seed, N(day), "credits") % AskedCredits.Length];
                next.hasRequest = true;
                next.openRequest = new KinRequest
                {
                    id = "kin_ask_" + N(day) + "_" + N(FavourRules.Hash(seed, N(day), member.residentId) % 100000),
                    fromResidentId = member.residentId,
                    fromName = member.name,
                    detail = member.name + " needs " + N(credits) + " credits and did not want to ask.",
                    askedDay = day,
                    credits = credits,
                };
                outcome.act = "ASKED_YOU";
                outcome.headline = member.name + " asked you for something";
                outcome.notice = next.openRequest.detail;
            }
            else return Nothing(state);
            next.lastActDay = day;
            return outcome;
        }

        /// <summary>
        /// Only a woman who has been inside long enough to be read is taken in, by the warmest inmate
        /// here who is not kin already, and no more often than the catalog allows.
        /// </summary>
        public static KinOutcome FormIfItHappens(KinshipCatalog c, KinshipState state, string sex, int day, int daysIn,
            KinCandidate[] candidates, string seed)
        {
            if (sex != "Female" || daysIn < c.daysBeforeAnyoneReadsYou || state.members.Length >= c.maxMembers
                || state.Active && day - state.members.Max(m => m.joinedDay) < c.daysBetweenTakingSomebodyIn)
                return Nothing(state);
            var chosen = (candidates ?? Array.Empty<KinCandidate>())
                .Where(k => !state.members.Any(m => m.residentId == k.residentId))
                .OrderByDescending(k => k.warmth).ThenBy(k => k.residentId, StringComparer.Ordinal).FirstOrDefault();
            if (chosen == null || Roll(seed, day, "form") >= Math.Min(90, chosen.warmth)) return Nothing(state);
            var next = state.Copy();
            string role = JoiningRoles[next.members.Length % JoiningRoles.Length];
            next.members = next.members.Append(new KinMember { residentId = chosen.residentId, name = chosen.displayName, role = role, joinedDay = day }).ToArray();
            return new KinOutcome
            {
                present = true,
                applied = true,
                kinship = next,
                headline = chosen.displayName + " took you in",
                notice = chosen.displayName + " has decided she is your " + c.Role(role).label.ToLowerInvariant() + " in here.",
            };
        }

        /// <summary>Covering what was asked costs the credits and draws the kin closer; refusing costs closeness.</summary>
        public static KinOutcome AnswerRequest(KinshipCatalog c, KinshipState state, bool cover, int credits)
        {
            if (!state.hasRequest) return Refused(state, "Nothing asked", "Nobody in the family is waiting on you.");
            var request = state.openRequest;
            if (cover && credits < request.credits)
                return Refused(state, "Not enough credits", "You do not have " + N(request.credits) + " credits.");
            var next = state.Copy();
            next.hasRequest = false;
            next.openRequest = new KinRequest();
            var member = next.members.FirstOrDefault(m => m.residentId == request.fromResidentId);
            if (cover) next.kept++;
            else next.refusals++;
            if (member != null) member.closeness = Math.Max(0, Math.Min(100, member.closeness + (cover ? 10 : -15)));
            return new KinOutcome
            {
                present = true,
                applied = true,
                kinship = next,
                creditsDelta = cover ? -request.credits : 0,
                headline = cover ? "You covered " + request.fromName : "You told " + request.fromName + " no",
                notice = cover ? request.fromName + " will not forget it." : CareerSession.KinRefusalWarning,
            };
        }

        public static string Summary(KinshipCatalog c, KinshipState state)
        {
            if (!state.Active) return "Nobody in here has taken you in.";
            return "You are the " + c.Role(state.playerRole).label.ToLowerInvariant() + " of "
                + string.Join(", ", state.members.Select(m => m.name + " (" + c.Role(m.role).label.ToLowerInvariant() + ")")) + "."
                + (state.hasRequest ? " " + state.openRequest.detail : "");
        }
    }
}
