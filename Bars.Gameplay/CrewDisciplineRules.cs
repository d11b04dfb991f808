using System;
using System.Globalization;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// A member's life in a crew: orders handed down, carried or refused, the crew's answer to a
    /// refusal, staff validating the member, collective punishment, and intelligence asking for a
    /// debrief. Each step works on a copy of the standing, so the caller's record never changes.
    /// </summary>
    public static class CrewDisciplineRules
    {
        /// <summary>Stamina it takes to carry out any order but dues.</summary>
        public const int CarryStamina = 10;

        /// <summary>The stable roll every crew step uses, shared with the favour rules' hash.</summary>
        public static int Hash(string first, string second, string third) => FavourRules.Hash(first, second, third);

        static string N(int value) => value.ToString(CultureInfo.InvariantCulture);

        /// <summary>LIGHT 1, MEDIUM 2, HEAVY 3: how much an order weighs, carried or refused.</summary>
        static int Weight(string infraction) => infraction == "HEAVY" ? 3 : infraction == "MEDIUM" ? 2 : 1;

        static CrewOutcome Refused(CrewStanding z, string notice) => new CrewOutcome { standing = z.Copy(), notice = notice };

        /// <summary>An order left past its due day is answered as a refusal. Null while nothing is overdue.</summary>
        public static CrewOutcome ExpireOrder(CrewDisciplineCatalog c, CrewStanding z, string crewName, int day, string seed)
        {
            if (!z.hasOrder || day <= z.order.dueDay) return null;
            return Answered(c, z, crewName, day, seed, "The order ran out",
                "Day " + N(z.order.dueDay) + " came and went, and " + crewName + " noticed.");
        }

        public static CrewOutcome RefuseOrder(CrewDisciplineCatalog c, CrewStanding z, string crewName, int day, string seed)
        {
            if (!z.hasOrder) return Refused(z, "You have no order to refuse.");
            return Answered(c, z, crewName, day, seed, "You refused", "You told " + crewName + " no.");
        }

        /// <summary>
        /// The crew answers a refusal as hard as the order weighed. A third refusal, or a second one
        /// on a heavy order half the time, and the crew turns on its own: staff then have to move
        /// the member.
        /// </summary>
        static CrewOutcome Answered(CrewDisciplineCatalog c, CrewStanding z, string crewName, int day, string seed, string headline, string lead)
        {
            string infraction = c.Kind(z.order.kind)?.infractionIfRefused ?? "LIGHT";
            int weight = Weight(infraction);
            var next = z.Copy();
            next.hasOrder = false;
            next.order = new CrewOrder();
            next.refusals = z.refusals + 1;
            next.lastDiscipline = infraction;
            next.lastDisciplineDay = day;
            bool greenLit = next.refusals >= 3
                || weight == 3 && next.refusals >= 2 && Hash(seed, z.order.id, "green-light") % 100 < 50;
            if (greenLit)
            {
                next.greenLitByOwnCrew = true;
                next.transferRequired = true;
            }
            string correction = weight == 3 ? " They put you in medical so that everybody would hear about it."
                : weight == 2 ? " Two of them caught you in the shower and made the point properly."
                : " They slapped you around to make the point.";
            return new CrewOutcome
            {
                applied = true,
                standing = next,
                headline = headline,
                notice = lead + correction + (greenLit
                    ? " Now " + crewName + " has a green light on you, and staff say you have to transfer." : ""),
                healthDelta = -6 * weight,
                staminaDelta = -5 * weight,
                respectDelta = -2 * weight,
            };
        }

        /// <summary>
        /// A new order from above: dues to the crew, or an order about an inmate in the room. Nobody
        /// orders whoever runs the crew (rank index 4), and an order about somebody needs somebody
        /// here; otherwise it is dues.
        /// </summary>
        public static CrewOutcome IssueOrder(CrewDisciplineCatalog c, CrewStanding z, string crewName, int rankIndex,
            ConflictResident[] room, int day, string seed)
        {
            if (z.dropout) return Refused(z, "You are out of the crew.");
            if (z.hasOrder) return Refused(z, "You already have an order open.");
            if (rankIndex >= 4) return Refused(z, "Nobody gives orders to whoever runs " + crewName + ".");
            string today = N(day);
            var inmates = (room ?? Array.Empty<ConflictResident>()).Where(r => r.role == "Inmate").ToArray();
            var kind = c.kinds[Hash(seed, today, "order") % c.kinds.Length];
            if (kind.id != "DUES" && inmates.Length == 0) kind = c.Kind("DUES");
            bool dues = kind.id == "DUES";
            string target = dues ? crewName : inmates[Hash(seed, today, "target") % inmates.Length].displayName;
            int due = day + c.orderTermDays;
            string detail = dues
                ? crewName + " wants " + N(c.duesCredits) + " credits in dues by day " + N(due) + "."
                : kind.label + ": " + target + ", for " + crewName + ", by day " + N(due) + ".";
            var next = z.Copy();
            next.hasOrder = true;
            next.order = new CrewOrder
            {
                id = "order_" + today + "_" + N(Hash(seed, today, kind.id) % 100000),
                kind = kind.id,
                targetName = target,
                detail = detail,
                issuedDay = day,
                dueDay = due,
                creditsDemanded = dues ? c.duesCredits : 0,
            };
            return new CrewOutcome { applied = true, standing = next, headline = kind.label, notice = detail };
        }

        /// <summary>
        /// Dues are paid in credits; any other order costs stamina and draws heat by its weight, and
        /// a heavy one is written up a quarter of the time.
        /// </summary>
        public static CrewOutcome CompleteOrder(CrewDisciplineCatalog c, CrewStanding z, int credits, int stamina, string seed, int day)
        {
            if (!z.hasOrder) return Refused(z, "You have no order to carry.");
            var order = z.order;
            bool dues = order.kind == "DUES";
            if (dues && credits < order.creditsDemanded)
                return Refused(z, "The dues are " + N(order.creditsDemanded) + " credits and you do not have them.");
            if (!dues && stamina < CarryStamina)
                return Refused(z, "You need at least " + N(CarryStamina) + " stamina to carry it out.");
            int weight = Weight(c.Kind(order.kind)?.infractionIfRefused);
            bool caught = weight == 3 && Hash(seed, order.id, "caught") % 100 < 25;
            var next = z.Copy();
            next.hasOrder = false;
            next.order = new CrewOrder();
            next.ordersCompleted = z.ordersCompleted + 1;
            return new CrewOutcome
            {
                applied = true,
                standing = next,
                headline = "You carried it",
                notice = dues ? "You paid " + N(order.creditsDemanded) + " credits in dues."
                    : "You did what was asked about " + order.targetName + "." + (caught ? " A camera caught it and you were written up." : ""),
                creditsDelta = dues ? -order.creditsDemanded : 0,
                staminaDelta = dues ? 0 : -CarryStamina,
                respectDelta = weight,
                heatDelta = dues ? 0 : 2 * weight,
                shotCode = caught ? 224 : 0,
            };
        }

        public static CrewOutcome ValidateMember(CrewStanding z, string crewName, int day)
        {
            if (z.validated) return Refused(z, "Staff already have you down as " + crewName + ".");
            var next = z.Copy();
            next.validated = true;
            next.validatedDay = day;
            return new CrewOutcome
            {
                applied = true,
                standing = next,
                headline = "Staff validated you",
                notice = "Security has you on paper as a member of " + crewName + " now, and that follows you to every housing decision.",
                heatDelta = 5,
                respectDelta = 3,
            };
        }

        /// <summary>
        /// Three or more incidents in a week put staff on the crew: a fifth of those days, every
        /// validated member goes to segregation for two days. Null when nothing happens.
        /// </summary>
        public static CrewOutcome CollectivePunishment(CrewStanding z, string crewName, int incidentsLast7Days, int day, string seed)
        {
            if (!z.validated || z.dropout || incidentsLast7Days < 3 || Hash(seed, N(day), "collective") % 100 >= 20) return null;
            return new CrewOutcome
            {
                applied = true,
                standing = z.Copy(),
                headline = "Staff locked the crew down",
                notice = "After " + N(incidentsLast7Days) + " incidents in a week, staff put every validated member of " + crewName + " in segregation for two days.",
                heatDelta = 3,
                segregationDays = 2,
            };
        }

        /// <summary>
        /// Intelligence asks a validated member to debrief. In segregation nobody sees it; elsewhere
        /// each inmate in the room makes it likelier that somebody did.
        /// </summary>
        public static CrewOutcome IntelligenceApproach(CrewStanding z, bool inSensoryDeprivation, int inmatesHere, string seed, int day)
        {
            if (!z.validated || z.dropout || z.debrief != "NONE") return null;
            bool seen = !inSensoryDeprivation && inmatesHere > 0 && Hash(seed, N(day), "seen") % 100 < Math.Min(90, 15 * inmatesHere);
            var next = z.Copy();
            next.debrief = "APPROACHED";
            if (seen) next.seenWithIntelligence = z.seenWithIntelligence + 1;
            return new CrewOutcome
            {
                applied = true,
                standing = next,
                headline = "Intelligence wants a word",
                notice = "An intelligence officer asked whether you would debrief." + (seen ? " Somebody saw you talking to him." : " Nobody saw it."),
                heatDelta = seen ? 2 : 0,
            };
        }

        /// <summary>Answers an intelligence approach: a completed debrief takes the member out of the crew for good.</summary>
        public static CrewOutcome Debrief(CrewStanding z, string crewName, bool complete, int day)
        {
            if (z.dropout || z.debrief != "APPROACHED") return Refused(z, "Nobody from intelligence is waiting on an answer.");
            var next = z.Copy();
            if (!complete)
            {
                next.debrief = "ABANDONED";
                return new CrewOutcome { applied = true, standing = next, headline = "You said nothing", notice = "You told intelligence you had nothing to say. They wrote that down too." };
            }
            next.debrief = "COMPLETE";
            next.dropout = true;
            next.hasOrder = false;
            next.order = new CrewOrder();
            next.greenLitByOwnCrew = false;
            return new CrewOutcome
            {
                applied = true,
                standing = next,
                headline = "You debriefed",
                notice = "You told intelligence what you know about " + crewName + ". You are out, and " + crewName + " will know it.",
                heatDelta = -10,
                respectDelta = -10,
            };
        }

        public static string Summary(CrewDisciplineCatalog c, CrewStanding z)
        {
            if (z.dropout) return "You debriefed. You are out of the crew, and it knows.";
            if (z.greenLitByOwnCrew) return "Your own crew has a green light on you. Staff say you have to transfer.";
            string order = z.hasOrder
                ? (c.Kind(z.order.kind)?.label ?? z.order.kind) + " for " + z.order.targetName + ", due day " + N(z.order.dueDay) + "."
                : "No order open.";
            return order + " Carried " + N(z.ordersCompleted) + ", refused " + N(z.refusals) + "."
                + (z.validated ? " Staff have you validated." : "");
        }
    }
}
