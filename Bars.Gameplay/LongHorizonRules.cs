/*
 * Career-ending rules for the game: inmates work toward a court release or an escape, and officers
 * work toward retirement. Availability decides for each of the role's actions whether it is
 * enabled and why not, from the room, stamina, thresholds in the catalog and the current state.
 * Apply first asks Availability (passing the moment as the round), then changes a normalized copy
 * for the chosen action and returns it with stamina, discipline and cell-move effects. Reconcile
 * folds outside stats into the state. Every random outcome comes from StableRoll over a string of
 * participant id, action tag and moment, so the same inputs always give the same result.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Bars.Gameplay {
public static class LongHorizonRules {
    public const string Active = "ACTIVE";
    public const string LifeWithoutParoleReason = "Life without parole: no court can grant you release.";
    public const string ConvictionOutcome = "Convicted of killing an officer: life imprisonment without parole. No court can grant you release now.";
    /// <summary>
    /// Together with EscapeChance this is a 1 in 100000 chance per attempt, rolled in Apply.
    /// </summary>
    public const int EscapeRollOutOf = 100000;
    public const int EscapeChance = 1;
    /// <summary>
    /// Measured in the same units as the round passed to EscapeEligible; Apply passes its moment
    /// here.
    /// </summary>
    public const long EscapeAttemptCooldownRounds = 500L;
    public const int EscapePresumptionDays = 150;
    /// <summary>
    /// Same ids, in the same order, as the arrays Availability builds for each role.
    /// </summary>
    public static readonly string[] InmateActions = { "law-library-research", "prepare-legal-filing", "file-judicial-review", "build-escape-readiness", "dig-cell", "attempt-escape" };
    public static readonly string[] OfficerActions = { "retirement-planning", "file-retirement" };

    /// <summary>
    /// Works on a copy. A state already marked life without parole comes back with its earlier
    /// lastLegalOutcome kept. Once set, Availability disables file-judicial-review with
    /// LifeWithoutParoleReason.
    /// </summary>
    public static LongHorizonState ConvictedOfKilling(LongHorizonState state) {
        LongHorizonState s = state.Copy();
        if (s.lifeWithoutParole) return s;
        s.lifeWithoutParole = true;
        s.lastLegalOutcome = ConvictionOutcome;
        return s;
    }
    /// <summary>
    /// With no earlier attempt the cooldown is skipped. With a last attempt at round 1000, round
    /// 1499 fails and round 1500 passes.
    /// </summary>
    public static bool EscapeEligible(LongHorizonCatalog c, int readiness, int opportunity, int secrecy, bool hasLastAttemptRound, long lastAttemptRound, long round) {
        return readiness >= c.escapeReadinessRequired && opportunity >= c.escapeOpportunityRequired && secrecy >= c.escapeSecrecyRequired && (!hasLastAttemptRound || round >= lastAttemptRound + EscapeAttemptCooldownRounds);
    }
    /// <summary>
    /// Reads the first four SHA-256 bytes big-endian into a non-negative value below 2^32, then
    /// takes it modulo, giving 0 to modulus-1. A modulus of 0 throws DivideByZeroException.
    /// </summary>
    public static int StableRoll(string value, int modulus) {
        byte[] digest;
        using (SHA256 sha = SHA256.Create()) digest = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        long result = 0;
        for (int index = 0; index < 4; index++) result = (result << 8) | digest[index];
        return (int)(result % modulus);
    }
    /// <summary>
    /// A percentage compared with a 0 to 99 roll in Apply. Progress 60 and heat 20 give 3 + 5 + 5 =
    /// 13.
    /// </summary>
    public static int DiscoveryChance(int progress, int heat) {
        return Math.Min(40, 3 + Clamp(progress, 0, 100) / 12 + Clamp(heat, 0, 99) / 4);
    }
    /// <summary>
    /// Progress only counts for the cell it was stored under; a blank cell id or another cell gives
    /// 0.
    /// </summary>
    public static int ExcavationIn(LongHorizonState s, string cellId) {
        return !string.IsNullOrWhiteSpace(cellId) && s.excavationCellId == cellId ? s.excavationProgress : 0;
    }
    /// <summary>
    /// Each ratio is clamped to 0..1 before averaging. Knowledge 50, preparation 100, conduct 90,
    /// support 35 and 3 filings give (0.5+1+1+0.5+1)/5 = 80.
    /// </summary>
    public static int LegalProgress(LongHorizonState s) { return Average(s.legalKnowledge / 100f, s.casePreparation / 100f, s.conduct / 90f, s.outsideSupport / 70f, s.filings / 3f); }
    public static int EscapeProgress(LongHorizonState s) { return Average(s.escapeReadiness / 100f, s.escapeOpportunity / 100f, s.escapeSecrecy / 80f); }
    public static int RetirementProgress(LongHorizonState s) { return Average(s.serviceCredits / 50000f, s.pensionStanding / 100f, s.financialReserve / 250000f, s.cleanRecord / 90f); }

    /// <summary>
    /// Any role other than "Officer" is treated as an inmate. A career that is no longer active
    /// comes back normalized but otherwise unchanged.
    /// </summary>
    public static LongHorizonState Reconcile(LongHorizonState raw, string role, int decisions, int credits, int integrity, int discipline, DevelopmentValue[] familyRelationships) {
        LongHorizonState s = Normalize(raw);
        if (s.careerStatus != Active) return s;
        if (role == "Officer") {
            // Service credits, pension standing and reserve only ever rise here; 1000 decisions
            // lift pension standing to at least 40.
            s.serviceCredits = Math.Max(s.serviceCredits, decisions);
            s.pensionStanding = Math.Max(s.pensionStanding, Math.Min(decisions / 25, 100));
            s.financialReserve = Math.Max(s.financialReserve, credits);
            // Recomputed each time, not kept as a maximum: integrity 4 and discipline 2 give 50 +
            // 20 - 12 = 58.
            s.cleanRecord = Clamp(50 + integrity * 5 - discipline * 6, 0, 100);
        } else {
            // With no relationships the bond defaults to 15, which outside support is then raised
            // to at most.
            int highestBond = familyRelationships == null || familyRelationships.Length == 0 ? 15 : familyRelationships.Max((DevelopmentValue v) => v.value);
            // Discipline 3 and integrity 5 give 100 - 30 + 10 = 80.
            s.conduct = Clamp(100 - discipline * 10 + integrity * 2, 0, 100);
            s.outsideSupport = Math.Max(s.outsideSupport, Clamp(highestBond, 0, 100));
        }
        return s;
    }

    public static LongHorizonAvailability[] Availability(LongHorizonCatalog c, LongHorizonState s, string role, string roomId, int stamina, string homeCellId, long round) {
        // An action is enabled only if allowed and affordable; the reason prefers the room or
        // requirement message over the stamina message.
        LongHorizonAvailability Item(string id, bool allowed, string reason) {
            LongHorizonActionDefinition d=c.Action(id); bool ready=stamina>=d.staminaCost;
            return new LongHorizonAvailability { action=id, enabled=allowed&&ready, staminaCost=d.staminaCost, risk=d.risk, reason=!allowed?reason:!ready?"You need at least "+Text(d.staminaCost)+" stamina.":"Ready."};
        }
        // Non-active careers get an empty list, so Apply refuses every action for them.
        if (s.careerStatus != Active) return System.Array.Empty<LongHorizonAvailability>();
        LongHorizonRoom room=c.Room(roomId)??throw new ArgumentException("Unknown lifetime action room");
        if (role == "Officer") {
            // Filing needs all four retirement thresholds and a planning room.
            bool file=s.serviceCredits>=c.serviceCreditsRequired&&s.pensionStanding>=c.pensionStandingRequired&&s.financialReserve>=c.financialReserveRequired&&s.cleanRecord>=c.cleanRecordRequired;
            return new[] { Item("retirement-planning",room.planning,"Move to Administration, Staff Briefing, or Command."), Item("file-retirement",room.planning&&file,!room.planning?"File from an administration or command post.":"The service, pension, savings, or clean-record requirement is incomplete.") };
        }
        bool legal=s.legalKnowledge>=c.legalKnowledgeRequired&&s.casePreparation>=c.casePreparationRequired&&s.conduct>=c.conductRequired&&s.outsideSupport>=c.outsideSupportRequired&&s.filings>=c.filingsRequired;
        // Null means eligible. Thresholds are checked first, so the cooldown message appears only
        // once they are met; with a last attempt at 1000 and round 1200 it reports 300 more
        // rounds.
        string escapeReason=s.escapeReadiness<c.escapeReadinessRequired||s.escapeOpportunity<c.escapeOpportunityRequired||s.escapeSecrecy<c.escapeSecrecyRequired?"Readiness, opportunity, or secrecy is incomplete.":!EscapeEligible(c,s.escapeReadiness,s.escapeOpportunity,s.escapeSecrecy,s.hasLastEscapeAttemptRound,s.lastEscapeAttemptRound,round)?"The last attempt was too recent: "+Text(s.lastEscapeAttemptRound+EscapeAttemptCooldownRounds-round)+" more rounds before another.":null;
        return new[] {
            Item("law-library-research",room.legal,"Move to the Law Library, a Legal Booth, Case Management, or a Hearing Room."),
            Item("prepare-legal-filing",room.legal&&s.legalKnowledge>=10,!room.legal?"Move to a legal-work room.":"Reach 10 legal knowledge first."),
            Item("file-judicial-review",room.filing&&legal&&!s.lifeWithoutParole,s.lifeWithoutParole?LifeWithoutParoleReason:!room.filing?"Move to a filing or hearing room.":"The legal case is not complete."),
            Item("build-escape-readiness",room.escapeWork,"This action is unavailable in medical or official processing."),
            Item("dig-cell",!string.IsNullOrWhiteSpace(homeCellId)&&roomId==homeCellId,"You can only work on your own cell, and you have to be in it."),
            Item("attempt-escape",escapeReason==null,escapeReason??"")
        };
    }

    /// <summary>
    /// Refused results carry a copy of the raw state, applied left false and no stamina or
    /// discipline change.
    /// </summary>
    public static LongHorizonResult Apply(LongHorizonCatalog c, LongHorizonState raw, string role, string actionId, string roomId, long moment, string participantId, DevelopmentValue[] skills, int stamina, string homeCellId, int heat) {
        LongHorizonAvailability available=Availability(c,raw,role,roomId,stamina,homeCellId,moment).FirstOrDefault(a=>a.action==actionId);
        // Reached when the id is not in the role's list, or the career is no longer active and the
        // list is empty.
        if (available==null) return Refused(raw,"Lifetime action unavailable","That action is not available for this career.");
        if (!available.enabled) return Refused(raw,"Lifetime action unavailable",available.reason);
        // The headline defaults to the catalog label; some cases replace it.
        LongHorizonState s=Normalize(raw); int disciplineDelta=0; bool cellMove=false; string headline=c.Action(actionId).label; string narrative=""; string when=Text(moment);
        switch(actionId){
        case "law-library-research":{ int gain=Skill(skills,"LITERACY")>=50?2:1; s.legalKnowledge=Math.Min(100,s.legalKnowledge+gain); narrative="You studied the fictional case record. Legal knowledge increased by "+Text(gain)+"."; break; }
        // A milestone counts when preparation lands on a multiple of 25: 48 + 2 reaches 50 and
        // counts, 49 + 2 reaches 51 and does not.
        case "prepare-legal-filing":{ int gain=Skill(skills,"ACADEMICS")>=50?2:1; int prep=Math.Min(100,s.casePreparation+gain); int milestones=prep>0&&prep%25==0?1:0; s.casePreparation=prep; s.filings=Math.Min(1000,s.filings+milestones); narrative="You prepared one part of the fictional petition. Case preparation increased by "+Text(gain)+(milestones>0?", and a filing milestone was completed":"")+"."; break; }
        // A roll under 50 out of 10000 grants release, 0.5%. The hearing number in the seed gives
        // each petition its own roll even at the same moment.
        case "file-judicial-review":{ int hearing=s.hearings+1; bool granted=StableRoll(participantId+"|court|"+Text(hearing)+"|"+when,10000)<50; string outcome=granted?"The fictional court granted release after reviewing the completed record.":"The fictional court denied release. The legal record remains available for a later petition."; s.careerStatus=granted?"RELEASED_BY_COURT":Active; s.hasAchievedAtMoment=granted; s.achievedAtMoment=granted?moment:0L; s.hearings=hearing; s.lastLegalOutcome=outcome; headline=granted?"Court release granted":"Release denied"; narrative=outcome; break; }
        // Readiness always rises by 1; opportunity rises on a 1 in 9 roll and secrecy on a 1 in 4
        // roll.
        case "build-escape-readiness":{ s.escapeReadiness=Math.Min(100,s.escapeReadiness+1); s.escapeOpportunity=Math.Min(100,s.escapeOpportunity+(StableRoll(participantId+"|opportunity|"+when,9)==0?1:0)); s.escapeSecrecy=Math.Min(100,s.escapeSecrecy+(StableRoll(participantId+"|secrecy|"+when,4)==0?1:0)); narrative="You advanced only an abstract escape-readiness record. No route, tool, method, or real-world vulnerability was modeled."; break; }
        // Stored progress from another cell is not carried over. A discovery clears the work,
        // costs 30 secrecy and adds 5 discipline. Otherwise the gain is 2 to 5, capped at
        // excavationComplete, and the +45 opportunity is given only on the step that first reaches
        // it.
        case "dig-cell":{ if(string.IsNullOrWhiteSpace(homeCellId)||roomId!=homeCellId)return new LongHorizonResult{state=raw.Copy(),headline="",narrative=""}; int current=s.excavationCellId==homeCellId?s.excavationProgress:0; int chance=DiscoveryChance(current,heat); if(StableRoll(participantId+"|dig-discovery|"+homeCellId+"|"+when,100)<chance){ disciplineDelta=5; cellMove=true; s.excavationCellId=""; s.excavationProgress=0; s.excavationDiscoveries++; s.escapeSecrecy=Math.Max(0,s.escapeSecrecy-30); headline="The opening was found"; narrative="The opening was found during a cell search. You were moved to another cell, and the work stayed where it was."; } else { int gain=2+StableRoll(participantId+"|dig-gain|"+homeCellId+"|"+when,4); int progress=Math.Min(c.excavationComplete,current+gain); bool reached=progress>=c.excavationComplete&&current<c.excavationComplete; s.excavationCellId=homeCellId; s.excavationProgress=progress; if(reached)s.escapeOpportunity=Math.Min(100,s.escapeOpportunity+45); headline=reached?"As far as it goes":"You worked at it"; narrative=reached?"The opening in your cell is as far as it goes. Opportunity rose sharply, and it stays in that cell.":"You worked at the opening in your cell. Abstract progress "+Text(progress)+" of "+Text(c.excavationComplete)+". No route, tool, method, or real-world technique was modeled."; } break; }
        // Success or failure, the attempt round is recorded, which starts the cooldown. On failure
        // any excavation in the home cell is lost, counted as a discovery and forces a cell move.
        case "attempt-escape":{ int attempt=s.escapeAttempts+1; bool success=StableRoll(participantId+"|escape|"+Text(attempt)+"|"+when,EscapeRollOutOf)<EscapeChance; string outcome=success?"The fictional escape attempt succeeded. This career reached its rarest inmate ending.":"The fictional attempt failed. Discipline increased and most escape progress was lost."; disciplineDelta=success?0:4; bool lost=!success&&ExcavationIn(s,homeCellId)>0; cellMove=lost; s.careerStatus=success?"ESCAPED":Active; s.hasAchievedAtMoment=success; s.achievedAtMoment=success?moment:0L; s.escapeAttempts=attempt; s.hasLastEscapeAttemptRound=true; s.lastEscapeAttemptRound=moment; if(!success){s.excavationCellId="";s.excavationProgress=0;s.escapeReadiness=Math.Max(0,s.escapeReadiness-75);s.escapeOpportunity=Math.Max(0,s.escapeOpportunity-90);s.escapeSecrecy=Math.Max(0,s.escapeSecrecy-50);} s.excavationDiscoveries+=lost?1:0; s.lastEscapeOutcome=outcome; headline=success?"Escape ending reached":"Escape attempt failed"; narrative=outcome; break; }
        case "retirement-planning":{ s.pensionStanding=Math.Min(100,s.pensionStanding+1); narrative="You reconciled another part of the retirement record. Pension standing increased by 1."; break; }
        // The status leaves ACTIVE, so later Availability calls return nothing for this career.
        case "file-retirement":{ s.careerStatus="RETIRED"; s.hasAchievedAtMoment=true; s.achievedAtMoment=moment; s.retirementFilings++; s.lastRetirementOutcome="The completed retirement package was accepted."; headline="Retirement reached"; narrative=s.lastRetirementOutcome; break; }
        default: throw new ArgumentException("Unknown lifetime action");
        }
        // Stamina cost comes from the Availability entry checked at the start.
        return new LongHorizonResult{state=s,applied=true,headline=headline,narrative=narrative,staminaDelta=-available.staminaCost,disciplineDelta=disciplineDelta,cellMove=cellMove};
    }
    private static LongHorizonResult Refused(LongHorizonState raw,string headline,string narrative)=>new LongHorizonResult{state=raw.Copy(),headline=headline,narrative=narrative};
    /// <summary>
    /// Scores are clamped to 0..100 and counts floored at 0 on a copy, leaving the input untouched.
    /// </summary>
    private static LongHorizonState Normalize(LongHorizonState v) { LongHorizonState s=v.Copy(); s.legalKnowledge=Clamp(v.legalKnowledge,0,100); s.casePreparation=Clamp(v.casePreparation,0,100); s.conduct=Clamp(v.conduct,0,100); s.outsideSupport=Clamp(v.outsideSupport,0,100); s.filings=Math.Max(0,v.filings); s.hearings=Math.Max(0,v.hearings); s.escapeReadiness=Clamp(v.escapeReadiness,0,100); s.escapeOpportunity=Clamp(v.escapeOpportunity,0,100); s.escapeSecrecy=Clamp(v.escapeSecrecy,0,100); s.escapeAttempts=Math.Max(0,v.escapeAttempts); s.serviceCredits=Math.Max(0,v.serviceCredits); s.pensionStanding=Clamp(v.pensionStanding,0,100); s.financialReserve=Math.Max(0,v.financialReserve); s.cleanRecord=Clamp(v.cleanRecord,0,100); s.retirementFilings=Math.Max(0,v.retirementFilings); return s; }
    /// <summary>
    /// The mean is truncated: ratios averaging 0.996 give 99, not 100.
    /// </summary>
    private static int Average(params float[] ratios) { double total=0; foreach(float ratio in ratios)total+=ratio<0?0:ratio>1?1:ratio; return Clamp((int)(total/ratios.Length*100),0,100); }
    /// <summary>
    /// A null array or a missing skill counts as 0.
    /// </summary>
    private static int Skill(DevelopmentValue[] values,string id)=>values?.FirstOrDefault(v=>v!=null&&v.id==id)?.value??0;
    /// <summary>
    /// Invariant culture keeps the numbers inside StableRoll seeds the same on every locale, so
    /// rolls repeat.
    /// </summary>
    private static string Text(long value)=>value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    private static int Clamp(int value,int min,int max)=>value<min?min:value>max?max:value;
}
}
