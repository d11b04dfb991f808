/*
 * Holds the crew-leadership rules: a validated catalog of matter kinds and rulings, a copyable
 * CrewCommand state, and static rules that turn it into outcomes. RaiseMatter puts one matter on
 * the desk, Rule settles it with one of five rulings, and Advance rolls the periodic walk-outs and
 * the transfer. Every chance comes from CrewDisciplineRules.Hash over the world seed, the day or
 * matter id, and a salt string, so the same inputs always give the same result. Each rule copies
 * the command it is given and returns the new state inside a CrewCommandOutcome, so callers must
 * store outcome.command to keep the change.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class CrewLeadershipCatalog
    {
        public int schemaVersion;
        public string sourceVersion;
        public string contentDigest;
        public SourceDigest[] sources;
        public int leaderRank;
        public int ordersToLead;
        public int daysToLead;
        public int initialTerritory;
        public int initialMorale;
        public int initialPurse;
        public CrewMatterKindInfo[] matterKinds;
        public CrewLabelInfo[] rulings;

        /// <summary>
        /// Returns the first kind whose id matches exactly, or null when none does. Callers that
        /// read .label straight away rely on Validate having required all six kind ids.
        /// </summary>
        public CrewMatterKindInfo Kind(string id)
        {
            return matterKinds.FirstOrDefault(k => k.id == id);
        }

        /// <summary>
        /// Runs as a single short-circuited condition, so the order matters. SequenceEqual first
        /// checks that rulings and matterKinds hold exactly these ids in this order with no null
        /// entries, and only then are labels read. For example, a kind with rulings {"PAY","PAY"}
        /// fails the Distinct count, and one listing "BRIBE" fails because no catalog ruling has
        /// that id.
        /// </summary>
        public void Validate()
        {
            if (schemaVersion != 1
                || !Hex(contentDigest)
                || sources == null
                || sources.Length != 2
                || sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || !Hex(s.sha256))
                || ordersToLead < 1 || daysToLead < 1
                || initialTerritory < 0 || initialTerritory > 100
                || initialMorale < 0 || initialMorale > 100
                || initialPurse < 0
                || rulings == null || !new[] { "PROTECT", "PAY", "PUNISH", "NEGOTIATE", "IGNORE" }
                    .SequenceEqual(rulings.Select(r => r == null ? null : r.id)) || rulings.Any(r => string.IsNullOrWhiteSpace(r.label))
                || matterKinds == null || !new[] { "MEMBER_JUMPED", "MEMBER_SHORT", "RIVAL_PRESSURE",
                    "STAFF_SWEEP", "MEMBER_TALKING", "RECRUIT_OFFER" }
                    .SequenceEqual(matterKinds.Select(k => k == null ? null : k.id))
                || matterKinds.Any(k => string.IsNullOrWhiteSpace(k.label) || k.rulings == null || k.rulings.Length == 0
                    || k.rulings.Distinct().Count() != k.rulings.Length
                    || k.rulings.Any(r => !rulings.Any(x => x.id == r))))
                throw new InvalidOperationException("Invalid crew leadership catalog");
        }

        /// <summary>
        /// Accepts exactly 64 characters of lowercase hex. Uppercase letters fail, so "AB…" is
        /// rejected where "ab…" passes.
        /// </summary>
        internal static bool Hex(string v)
        {
            return v != null && v.Length == 64 && v.All(ch =>
                (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f'));
        }
    }

    [Serializable]
    public sealed class CrewMatter
    {
        public string id = "";
        public string kind = "";
        public int raisedDay;
        public string aboutName = "";
        public string zoneName = "";
        public string detail = "";
        public int credits;

        /// <summary>
        /// A shallow clone is enough here because every field is an int or an immutable string.
        /// </summary>
        public CrewMatter Copy() { return (CrewMatter)MemberwiseClone(); }
    }

    [Serializable]
    public sealed class CrewCommand
    {
        public int territory = 30;
        public int morale = 50;
        public int purse;
        public bool hasOpenMatter;
        public CrewMatter openMatter = new CrewMatter();
        public int mattersSettled;
        public int mattersIgnored;
        public int membersLost;
        public int recruited;
        public int lastMatterDay;
        public bool markedForTransfer;

        /// <summary>
        /// After the memberwise clone, openMatter is copied separately so the two commands never
        /// share a matter. A null matter becomes a fresh empty one.
        /// </summary>
        public CrewCommand Copy()
        {
            var c = (CrewCommand)MemberwiseClone();
            c.openMatter = (openMatter ?? new CrewMatter()).Copy();
            return c;
        }
    }

    [Serializable]
    public sealed class CrewCommandOutcome
    {
        public bool applied;
        public CrewCommand command;
        public string headline = "";
        public string notice = "";
        public FavourChange[] changes = Array.Empty<FavourChange>();
        public int creditsDelta;
        public int heatDelta;
        public int respectDelta;

        /// <summary>
        /// Protect sets this to 201 when its roll is under 30. Every other path leaves it at 0.
        /// </summary>
        public int shotCode;
    }

    public static class CrewLeadershipRules
    {
        // ================= The kinds here, fixed, by name =================

        public const string MemberJumped = "MEMBER_JUMPED";
        public const string MemberShort = "MEMBER_SHORT";
        public const string RivalPressure = "RIVAL_PRESSURE";
        public const string StaffSweep = "STAFF_SWEEP";
        public const string MemberTalking = "MEMBER_TALKING";
        public const string RecruitOffer = "RECRUIT_OFFER";

        public const string Protect = "PROTECT";
        public const string Pay = "PAY";
        public const string Punish = "PUNISH";
        public const string Negotiate = "NEGOTIATE";
        public const string Ignore = "IGNORE";

        public const string OneOfYours = "one of yours";

        /// <summary>
        /// Uses the invariant culture, so day strings that feed the hash and the matter ids come
        /// out the same whatever the machine locale is.
        /// </summary>
        static string N(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clamps to 0..100. For example, morale 96 + 7 gives 100, and territory 3 - 6 gives 0.
        /// </summary>
        static int Bound(int value)
        {
            return Math.Max(0, Math.Min(100, value));
        }

        /// <summary>
        /// A null value records hasValue false with value 0, which gives a change line that carries
        /// only a label and detail.
        /// </summary>
        static FavourChange Change(string label, int? value, string detail = "")
        {
            return new FavourChange { label = label, detail = detail, hasValue = value.HasValue, value = value ?? 0 };
        }

        /// <summary>
        /// Returns a copy of the unchanged command with applied left false and all deltas left at
        /// zero.
        /// </summary>
        static CrewCommandOutcome Refused(CrewCommand command, string headline, string notice)
        {
            return new CrewCommandOutcome { command = command.Copy(), headline = headline, notice = notice };
        }

        /// <summary>
        /// Gives a copy with the desk emptied. The rulings build on it, so the caller's command is
        /// never modified.
        /// </summary>
        static CrewCommand Cleared(CrewCommand command)
        {
            var next = command.Copy();
            next.hasOpenMatter = false;
            next.openMatter = new CrewMatter();
            return next;
        }

        // ================= Leading =================

        public static bool Leads(CrewLeadershipCatalog c, int playerRankIndex)
        {
            // True when the player's rank index is at or below the catalog's leaderRank.
            return playerRankIndex <= c.leaderRank;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure wins, so a dropout gets the dropout
        /// reason even if every other test also fails. Refusals block from three upward, and
        /// respect needs at least 25. Only "Ready." means every check passed.
        /// </summary>
        public static string ReadinessReason(CrewLeadershipCatalog c, CrewStanding standing,
            int daysServed, int respect)
        {
            if (standing.dropout)
                return "You debriefed. There is nothing to lead.";
            if (!standing.validated)
                return "Staff have not identified you as a member. Nobody hands the whole thing to " +
                    "somebody who has not been seen carrying it.";
            if (standing.ordersCompleted < c.ordersToLead)
                return "You have carried " + N(standing.ordersCompleted) + " of " + N(c.ordersToLead) +
                    ". Nobody is handed this early.";
            if (standing.refusals > 2)
                return "You have refused " + N(standing.refusals) + " times. People remember which way " +
                    "you went when it was your turn.";
            if (daysServed < c.daysToLead)
                return "You have been down " + N(daysServed) + " days. This takes at least " + N(c.daysToLead) + ".";
            if (respect < 25)
                return "You do not have the standing yet. Respect is " + N(respect) + " and it needs 25.";
            return "Ready.";
        }

        // ================= What comes to your desk =================

        public static CrewCommandOutcome RaiseMatter(CrewLeadershipCatalog c, CrewCommand command,
            string crewName, string[] members, string zoneName, int day, string worldSeed)
        {
            // Allows at most one open matter at a time and at most one matter per day. Repeating a
            // call for the same or an earlier day returns null.
            if (command.hasOpenMatter || day <= command.lastMatterDay)
                return null;

            string today = N(day);
            // Buckets of the hash remainder weight the kinds at 20, 18, 18, 16, 14 and 14 out of
            // 100. For example, 45 falls in 38..55 and gives RivalPressure.
            int pick = CrewDisciplineRules.Hash(worldSeed, today, "matter") % 100;
            string kind = pick < 20 ? MemberJumped
                : pick < 38 ? MemberShort
                : pick < 56 ? RivalPressure
                : pick < 72 ? StaffSweep
                : pick < 86 ? MemberTalking
                : RecruitOffer;

            if (members == null)
                members = Array.Empty<string>();

            // With no members the modulus is 1, so who is 0, fails the bounds test, and the name
            // becomes OneOfYours.
            int who = CrewDisciplineRules.Hash(worldSeed, today, "who") % Math.Max(1, members.Length);
            string name = who < members.Length ? members[who] : OneOfYours;
            // % and * bind left to right, so this is 15 + (remainder × 10). A remainder of 3 gives
            // 45 credits.
            int cost = 15 + CrewDisciplineRules.Hash(worldSeed, today, "cost") % 6 * 10;

            string detail;
            switch (kind)
            {
                case MemberJumped:
                    detail = name + " was jumped in " + zoneName + " by people who are not yours. He is in " +
                        "medical and he is asking what " + crewName + " is going to do about it. Everybody is " +
                        "asking.";
                    break;
                case MemberShort:
                    detail = name + " is " + N(cost) + " short on what he owes the crew. He has a reason. He " +
                        "always has a reason, and the rest of them are watching to see whether a reason " +
                        "works.";
                    break;
                case RivalPressure:
                    detail = "Another crew has started working " + zoneName + " as though it is theirs. " +
                        "Nothing has happened yet. That is what makes it a decision rather than a fight.";
                    break;
                case StaffSweep:
                    detail = "Staff are turning over every cell in " + zoneName + " and they are not doing it " +
                        "at random. Somebody told them where to look. Whatever is in those lockers is on you.";
                    break;
                case MemberTalking:
                    detail = name + " has been seen coming out of the intelligence corridor twice this week. He " +
                        "says it was about his visits. Maybe it was.";
                    break;
                // Reached only by RecruitOffer, since kind is always one of the six constants.
                default:
                    detail = name + " wants in. He is useful and he is also the kind of useful that gets " +
                        "people charged. Bringing him in is your name on him.";
                    break;
            }

            // The matter id includes a hash keyed by kind, and Rule later uses that id to seed its
            // roll, so the ruling's luck is fixed once the matter is raised.
            var next = command.Copy();
            next.hasOpenMatter = true;
            next.lastMatterDay = day;
            next.openMatter = new CrewMatter
            {
                id = "matter_" + today + "_" + N(CrewDisciplineRules.Hash(worldSeed, today, kind) % 100000),
                kind = kind,
                raisedDay = day,
                aboutName = name,
                zoneName = zoneName,
                detail = detail,
                credits = cost,
            };

            // Kind is non-null here when the catalog has passed Validate, because every kind
            // RaiseMatter can choose is required there.
            string label = c.Kind(kind).label;
            return new CrewCommandOutcome
            {
                applied = true,
                command = next,
                headline = label,
                notice = detail + " They brought it to you because you are the one it gets brought to now.",
                changes = new[] { Change("On your desk", null, label) },
            };
        }

        // Choosing one of five things, one of which is nothing.
        public static CrewCommandOutcome Rule(CrewLeadershipCatalog c, CrewCommand command, string ruling,
            int credits, int day, string worldSeed)
        {
            // Three refusals come before any change: an empty desk, a ruling the kind does not
            // offer, and Pay with too few credits. Each returns an unapplied copy.
            if (!command.hasOpenMatter)
                return Refused(command, "Nothing on your desk", "Nobody has brought you anything.");

            CrewMatter matter = command.openMatter;
            // An open matter whose kind is missing from the catalog throws instead of returning a
            // refusal.
            CrewMatterKindInfo kind = c.Kind(matter.kind)
                ?? throw new ArgumentException("Unknown crew matter kind " + matter.kind);
            if (!kind.rulings.Contains(ruling))
                return Refused(command, "Not an option", "That is not one of the ways this goes.");
            // The check uses the credits argument, not command.purse. The Pay branch then takes
            // the cost from the purse, floored at zero.
            if (ruling == Pay && credits < matter.credits)
                return Refused(command, "The purse is short", "Covering it takes " + N(matter.credits) +
                    " credits and you do not have them.");

            // The roll is keyed by matter id and ruling, so different rulings on the same matter
            // roll independently, and the same ruling always rolls the same number.
            int roll = CrewDisciplineRules.Hash(worldSeed, matter.id, ruling) % 100;
            CrewCommand next = Cleared(command);
            // Counts as settled for every branch that returns next. The ignore branch builds its
            // own cleared copy, so an ignored matter raises only mattersIgnored.
            next.mattersSettled = command.mattersSettled + 1;

            switch (ruling)
            {
                case Protect:
                {
                    // Holds when the roll is 0..61. For example, territory 50 and morale 45 become
                    // 58 and 52 on a hold, or 44 and 41 with one member lost on a failure.
                    bool held = roll < 62;
                    next.territory = Bound(command.territory + (held ? 8 : -6));
                    next.morale = Bound(command.morale + (held ? 7 : -4));
                    next.membersLost = command.membersLost + (held ? 0 : 1);
                    var protect = new CrewCommandOutcome
                    {
                        applied = true,
                        command = next,
                        headline = held ? "You put people on it" : "It went badly",
                        notice = held
                            ? "You sent four of them and it was settled by the afternoon. " + matter.zoneName +
                                " is yours again and everybody saw that being one of yours means something when " +
                                "it goes wrong."
                            : "You sent people and it did not go the way you said it would. One of them is in " +
                                "medical and one of them is gone, and the room knows you were the one who sent them.",
                        changes = new[]
                        {
                            Change("Territory", held ? 8 : -6, matter.zoneName),
                            Change("Morale", held ? 7 : -4),
                        },
                        heatDelta = 5,
                        respectDelta = held ? 3 : -3,

                        shotCode = roll < 30 ? 201 : 0,
                    };
                    return protect;
                }
                case Pay:
                {
                    next.morale = Bound(command.morale + 5);
                    // With a purse of 20 and a cost of 45, the purse stops at 0. creditsDelta
                    // still reports the full -45.
                    next.purse = Math.Max(0, command.purse - matter.credits);
                    return new CrewCommandOutcome
                    {
                        applied = true,
                        command = next,
                        headline = "You covered it",
                        notice = "You paid the " + N(matter.credits) + " out of your own and did not make " +
                            "anybody say thank you for it. That is the kind of thing people remember about " +
                            "whoever is running things, and it is also the kind of thing they start expecting.",
                        changes = new[] { Change("Credits", -matter.credits, "Covered"), Change("Morale", 5) },
                        creditsDelta = -matter.credits,
                    };
                }
                case Punish:
                {
                    next.morale = Bound(command.morale - 9);
                    next.territory = Bound(command.territory + 3);
                    // A roll under 35 costs a member and also adds the transfer line to the
                    // notice, so the two always agree.
                    next.membersLost = command.membersLost + (roll < 35 ? 1 : 0);
                    return new CrewCommandOutcome
                    {
                        applied = true,
                        command = next,
                        headline = "You handled it yourself",
                        notice = "You had " + matter.aboutName + " corrected in front of enough people that it " +
                            "did not need explaining twice. Nobody argues with it and nobody looks at you the " +
                            "same way afterwards either. That is the trade and you do not get to make it " +
                            "without paying for it." +
                            (roll < 35 ? " He has asked to be moved to another unit." : ""),
                        changes = new[] { Change("Morale", -9), Change("Territory", 3, "Nobody tests it") },
                        heatDelta = 3,
                        respectDelta = 2,
                    };
                }
                case Negotiate:
                {
                    // Succeeds when the roll is under 55. This is the only ruling with no heat
                    // change.
                    bool got = roll < 55;
                    next.territory = Bound(command.territory + (got ? 3 : -4));
                    next.morale = Bound(command.morale + (got ? 2 : -6));
                    return new CrewCommandOutcome
                    {
                        applied = true,
                        command = next,
                        headline = got ? "You worked it out" : "They would not have it",
                        notice = got
                            ? "You sat down with the other side on the yard where everybody could see you doing " +
                                "it and came away with something both of you can live with. Nobody got hurt, " +
                                "which some of yours will read as sense and some of yours will read as soft."
                            : "You sat down with them and they let you sit there. Word got round that you asked " +
                                "and did not get, which is the worst outcome of the three and the one nobody " +
                                "warns you about.",
                        changes = new[] { Change("Territory", got ? 3 : -4, matter.zoneName), Change("Morale", got ? 2 : -6) },
                        respectDelta = got ? 1 : -2,
                    };
                }
                // Handles Ignore. Validate limits kind rulings to the five catalog ids, so no
                // other string reaches this branch.
                default:
                {
                    CrewCommand ignored = Cleared(command);
                    ignored.mattersIgnored = command.mattersIgnored + 1;
                    ignored.morale = Bound(command.morale - 12);
                    ignored.territory = Bound(command.territory - 5);
                    return new CrewCommandOutcome
                    {
                        applied = true,
                        command = ignored,
                        headline = "You let it sit",
                        notice = "You did nothing and it resolved itself the way things resolve themselves when " +
                            "nobody decides: badly, and slowly, and in front of everybody. " + matter.aboutName +
                            " has not said anything about it and that is the problem. People stop bringing " +
                            "things to somebody who does not answer.",
                        changes = new[] { Change("Morale", -12), Change("Territory", -5, matter.zoneName) },
                        respectDelta = -2,
                    };
                }
            }
        }

        // ================= The month, in the shape of the month =================

        public static CrewCommandOutcome Advance(CrewCommand command, int playerHeat, int day, string worldSeed)
        {
            // Once a transfer is marked, this returns null on every later call for that command.
            if (command.markedForTransfer)
                return null;

            string today = N(day);
            // The collapse check runs first and wins over the transfer on the same day. It fires
            // when morale is 18 or less, or four or more matters were ignored, and the day's hash
            // remainder is under 30. The new morale is old morale + 8, so 15 becomes 23.
            if ((command.morale <= 18 || command.mattersIgnored >= 4)
                && CrewDisciplineRules.Hash(worldSeed, today, "collapse") % 100 < 30)
            {
                CrewCommand c = command.Copy();
                c.morale = Bound(command.morale + 8);
                c.membersLost = command.membersLost + 2;
                c.territory = Bound(command.territory - 10);
                return new CrewCommandOutcome
                {
                    applied = true,
                    command = c,
                    headline = "Two of them walked",
                    notice = "Two of yours attached themselves to another crew this week and did not tell you " +
                        "first. That is what happens when things get brought to you and nothing comes back. " +
                        "The ones who stayed are waiting to see whether you noticed.",
                    changes = new[] { Change("Members lost", 2), Change("Territory", -10) },
                    respectDelta = -3,
                };
            }

            // Needs player heat of 60 or more and territory of 55 or more, plus a separate day
            // roll under 22 with its own salt. It only sets the flag and leaves all other stats
            // alone.
            if (playerHeat >= 60 && command.territory >= 55
                && CrewDisciplineRules.Hash(worldSeed, today, "behead") % 100 < 22)
            {
                CrewCommand c = command.Copy();
                c.markedForTransfer = true;
                return new CrewCommandOutcome
                {
                    applied = true,
                    command = c,
                    headline = "They are moving you",
                    notice = "Staff have worked out that the quickest way to take a crew apart is to remove " +
                        "whoever is running it, and this week that is you. The transfer is approved and the " +
                        "paperwork is done. Everything you built is still here and you will not be, which is " +
                        "the point of doing it that way.",
                    changes = new[] { Change("Transfer", null, "Approved — leadership removal") },
                };
            }

            // Null means nothing happened that day, which is the usual result when neither
            // condition and roll lines up.
            return null;
        }

        /// <summary>
        /// Returns the first match in this order: not leading gives an empty string, then the
        /// transfer line, then the open matter's label, and otherwise stats such as "58% held •
        /// morale 52 • 3 settled".
        /// </summary>
        public static string Summary(CrewLeadershipCatalog c, CrewCommand command, bool leading)
        {
            if (!leading)
                return "";
            if (command.markedForTransfer)
                return "Transfer approved — they are removing you";
            if (command.hasOpenMatter)
                return c.Kind(command.openMatter.kind).label;
            return N(command.territory) + "% held • morale " + N(command.morale) + " • " +
                N(command.mattersSettled) + " settled";
        }
    }
}
