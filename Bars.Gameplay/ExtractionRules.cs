using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;

namespace Bars.Gameplay
{
    // One officer in the six-man team that comes for an inmate when the officer in charge orders it.
    [Serializable]
    public sealed class ExtractionOfficer
    {
        public string id = "";
        public string name = "";
        public string role = "";
    }

    // One step of the sequence: the officer's move, the place it was aimed, and what the subject did.
    [Serializable]
    public sealed class ExtractionStep
    {
        public int index;
        public string kind = "";
        public string role = "";
        public string moveId = "";
        public string target = "";
        public string reaction = "";
        public bool landed;
        public float holdSeconds;
    }

    // An extraction of a subject: the leader's order and the six-officer team that answers it.
    [Serializable]
    public sealed class Extraction
    {
        public long seed;
        public bool complied;
        public string subjectId = "";
        public string subjectName = "";
        public ExtractionOfficer[] team = Array.Empty<ExtractionOfficer>();
        public ExtractionStep[] steps = Array.Empty<ExtractionStep>();
        public string summary = "";
    }

    public static class ExtractionRules
    {
        // The extraction sequence's own move identifiers, resolved against the move catalog.
        public const string Extraction = "extraction";
        public const string ShieldPush = "shield-push";
        public const string Handcuff = "handcuff";

        // The six roles a team fills; every team has six distinct officers.
        public static readonly string[] Roles = { "leader", "shield", "left-arm", "right-arm", "left-leg", "right-leg" };

        // The sequence's own step-kind and reaction names.
        public const string Order = "order";
        public const string Pin = "pin";
        public const string TakeArm = "take-arm";
        public const string TakeLeg = "take-leg";
        public const string Removal = "removal";
        public const string Comply = "comply";
        public const string Refuse = "refuse";
        public const string Winded = "winded";
        public const string Restrained = "restrained";
        public const string Cuff = "cuff";
        public const string LegRestraint = "leg-restraint";

        // How long an officer holds for, in quarter-second steps above a one-second minimum.
        public const float HoldMin = 1.0f;
        public const float HoldStep = 0.25f;
        public const int HoldSteps = 5;

        public static long Roll(long seed, string label, int modulus) => Draw(seed, label, modulus);

        private static long Draw(long seed, string label, int modulus) =>
            modulus > 1 ? Math.Abs(WorldRules.StableHash(seed.ToString(CultureInfo.InvariantCulture) + "|" + label)) % modulus : 0L;

        // The officer holding a given role in this team, or null when the team does not carry one.
        public static ExtractionOfficer Officer(Extraction extraction, string role)
        {
            var team = extraction?.team;
            return team?.FirstOrDefault(o => o != null && o.role == role);
        }

        // The sequence from the seed alone: the order, then on a refusal the pin and the four limbs, the cuffs,
        // the leg restraint on a refusal, and the removal. A step that carries no move does not land.
        public static Extraction Compose(CombatMoveCatalog catalog, long seed, ExtractionOfficer[] team, string subjectId, string subjectName, bool complied)
        {
            if (catalog == null || team == null || string.IsNullOrEmpty(subjectId)) throw new ArgumentException("An extraction needs the move catalog, the team and the subject.");
            // Each role must appear exactly once, and because copy uses First per role, this check
            // is what makes that lookup complete.
            if (team.Length != Roles.Length || team.Any(o => o == null || string.IsNullOrEmpty(o.id)) ||
                Roles.Any(r => team.Count(o => o.role == r) != 1) ||
                team.Select(o => o.id).Distinct().Count() != team.Length ||
                team.Any(o => o.id == subjectId)) throw new ArgumentException("An extraction team is six officers with distinct ids, one per role - leader, shield, left-arm, right-arm, left-leg, right-leg - none of them the subject.");

            var extraction = catalog.Move(Extraction);
            var push = catalog.Move(ShieldPush);
            var cuff = catalog.Move(Handcuff);
            if (extraction == null || push == null || cuff == null) throw new ArgumentException("The catalog names no extraction, shield push or handcuff.");
            // The steps below aim at these targets, so a catalog lacking any of them is refused
            // before a single step is built.
            if (!extraction.targets.Contains("upper-arm") || !extraction.targets.Contains("legs") || !push.targets.Contains("torso-front") || !cuff.targets.Contains("hand"))
                throw new ArgumentException("The catalog's extraction, shield push and handcuff do not name the sequence's targets.");

            var steps = new List<ExtractionStep>();
            void Step(string kind, string role, string moveId, string target, string reaction) =>
                steps.Add(new ExtractionStep { index = steps.Count, kind = kind, role = role, moveId = moveId, target = target, reaction = reaction, landed = moveId != "", holdSeconds = moveId == "" ? 0f : HoldMin + HoldStep * Draw(seed, "hold|" + steps.Count, HoldSteps) });

            Step("order", "leader", "", "", complied ? Comply : Refuse);
            if (!complied)
            {
                Step("pin", "shield", ShieldPush, "torso-front", Winded);
                Step("take-arm", "left-arm", Extraction, "upper-arm", Restrained);
                Step("take-arm", "right-arm", Extraction, "upper-arm", Restrained);
                Step("take-leg", "left-leg", Extraction, "legs", Restrained);
                Step("take-leg", "right-leg", Extraction, "legs", Restrained);
            }
            // The cuff happens even on compliance, so a compliant extraction has three steps and a
            // refusal has nine.
            Step("cuff", "right-arm", Handcuff, "hand", Restrained);
            if (!complied) Step("leg-restraint", "left-leg", Extraction, "legs", Restrained);
            Step("removal", "leader", "", "", Restrained);

            // The report carries a copy of each officer, in role order.
            var copy = Roles.Select(r => team.First(o => o.role == r)).Select(o => new ExtractionOfficer { id = o.id, name = o.name ?? "", role = o.role }).ToArray();
            var leader = copy[0].name == "" ? "the leader" : copy[0].name;
            var summary = complied ?
                subjectName + " cuffed up at the door for " + leader + "'s team." :
                subjectName + " refused " + leader + "'s order: the shield pinned them to the wall, both arms and both legs were taken, and the restraints went on.";
            return new Extraction { seed = seed, subjectId = subjectId, subjectName = subjectName, complied = complied, team = copy, steps = steps.ToArray(), summary = summary };
        }
    }
}
