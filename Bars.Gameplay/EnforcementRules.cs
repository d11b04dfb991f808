/*
 * Decides how staff respond when the player commits misconduct. Coverage works out who watches a
 * room from its supervision type, any officer present and crowding. Observe combines that
 * coverage, the action's loudness and a hash of location, action sequence and operation to decide
 * whether the act was seen live, tied to an earlier camera review, or only recorded. AfterAction
 * applies the consequences to a copy of the incoming outcome: confiscation, segregation, incident
 * codes, internal-affairs cases, heat, and a pending camera review carried into later actions.
 * AfterJoiningSeenFight handles the player joining an NPC fight that staff observed. Rolls come
 * from StableHash, so the same inputs give the same result.
 */
using System;
using System.Linq;
using System.Text;

namespace Bars.Gameplay {
    /// <summary>
    /// Result of Coverage: the mode and text shown to the player, plus the flags Observe reads.
    /// cameraRecorded defaults to true, but every Coverage branch sets it from the room's exposure.
    /// </summary>
    [Serializable]
    public sealed class StaffCoverage {
        public string mode, summary, officerName;
        public bool officerPresent, activelyObserved, cameraRecorded = true, interventionLikely;
    }

    [Serializable]
    public sealed class EnforcementWorld {
        public string locationId, notice;
        public int segregationTurns, staffInterventions, investigationCases, pendingShotCode, recoveryTurns, actionSequence;
        public long segregationReleaseAtMillis;
        public string equippedItemId = "", segregationReturnLocationId = "", pendingCameraReviewRoomId = "", pendingCameraReviewDetail = "", lastEnforcementNotice = "";
        public string[] inventoryItemIds = Array.Empty<string>();
        /// <summary>
        /// -1 marks that no camera review is pending; AfterAction tests for a value of at least 0
        /// before using it.
        /// </summary>
        public int pendingCameraReviewSequence = -1;
        public bool pendingShotEvidenceStrong = true;
        /// <summary>
        /// Besides the field-by-field copy, the inventory array is cloned so the copy owns its own
        /// array.
        /// </summary>
        public EnforcementWorld Copy(){var c=(EnforcementWorld)MemberwiseClone();c.inventoryItemIds=(string[])inventoryItemIds.Clone();return c;}
    }

    /// <summary>
    /// Holds everything AfterAction may change. Copy duplicates each part: stats through its own
    /// Copy, and progress and vitals field by field with restrictions cloned. This lets callers
    /// edit the result without touching the input.
    /// </summary>
    [Serializable]
    public sealed class EnforcementOutcome {
        public EnforcementWorld world;
        public CareerMeters stats;
        public ShiftProgress progress;
        public CareerVitals vitals;
        public string notice;
        public EnforcementOutcome Copy(){return new EnforcementOutcome{world=world.Copy(),stats=stats.Copy(),progress=new ShiftProgress{xp=progress.xp,commissaryCredits=progress.commissaryCredits,decisions=progress.decisions},vitals=new CareerVitals{health=vitals.health,stamina=vitals.stamina,discipline=vitals.discipline,condition=vitals.condition,restrictions=(string[])vitals.restrictions.Clone()},notice=notice};}
    }

    public static class EnforcementRules {
        /// <summary>
        /// Heat gained in a place of worship is multiplied by this.
        /// </summary>
        public const int ChurchHeatMultiplier = 5;
        /// <summary>
        /// Chance out of 100 that a rounds-supervised room has an officer passing at this moment.
        /// </summary>
        const long PatrolPassPercent = 15L;
        /// <summary>
        /// Segregation turns for joining an observed fight, against 2 to 4 for the player's own
        /// actions.
        /// </summary>
        public const int JoinedFightSentence = 3;
        /// <summary>
        /// Passed to GameplayCatalog.SegregationRange together with a seed to choose the cell.
        /// </summary>
        internal static readonly string[] SegregationRanges = {"segregation-a-range","segregation-b-range"};
        /// <summary>
        /// For these operations, segregation comes from SeenFightRules rather than a plain roll,
        /// and StaffSaw reports only these.
        /// </summary>
        public static readonly string[] Fights = {"room-fight","jump"};
        /// <summary>
        /// Evidence from one action. Detected counts a live witness or a matched earlier review; a
        /// recording alone is not detection, and recorded is set only when not live.
        /// </summary>
        struct Evidence {
            public StaffCoverage coverage;
            public long seed;
            public int loudness;
            public bool live,priorReview,recorded;
            public bool Detected{get{return live||priorReview;}}
        }
        /// <summary>
        /// Deterministic hash that XORs in each UTF-8 byte and then multiplies, unlike
        /// string.GetHashCode, which .NET may randomize per process. The mask clears the sign bit
        /// so seed%100 and seed/k%100 fall in 0..99; dividing by different k reads different digits
        /// of one seed as separate rolls.
        /// </summary>
        public static long StableHash(string value){unchecked{long h=(long)0xcbf29ce484222325;foreach(byte b in Encoding.UTF8.GetBytes(value)){h=(h^b)*0x100000001b3;}return h&long.MaxValue;}}
        /// <summary>
        /// Matches the lowercased room id and short name against worship words; an unknown id falls
        /// back to the first room.
        /// </summary>
        public static bool IsPlaceOfWorship(GameplayCatalog c,string locationId){var r=c.Room(locationId)??c.rooms[0];string key=(r.id+" "+r.shortName).ToLowerInvariant();return new[]{"chapel","multi-faith","worship","faith"}.Any(key.Contains);}
        /// <summary>
        /// The same room, day, moment and action sequence always give the same coverage.
        /// </summary>
        public static StaffCoverage Coverage(GameplayCatalog c,string locationId,int sequence,OfflinePopulationResident[] population,int day,int moment){
            RoomDefinition room=c.Room(locationId)??c.rooms[0];
            long seed=StableHash(room.id+"|"+day+"|"+moment+"|"+sequence+"|coverage");
            RoomExposure exposure=c.Exposure(room.id);
            // A room counts as crowded once the residents in it reach the catalog threshold;
            // crowding cancels intervention in every branch.
            bool crowded=population.Count(p=>p.locationId==room.id)>=c.roomExposure.crowdThatHidesOnePerson;
            bool record=!exposure.outOfSight;
            // When several officers are present, the one with the lowest hash of seed and id is
            // picked.
            var officer=population.Where(p=>p.locationId==room.id && p.role=="Officer").OrderBy(p=>StableHash(seed+"|"+p.id)).FirstOrDefault();
            if(officer!=null){
                NpcBehavior behavior=officer.persona.behaviorWeights;
                // The officer intervenes when discipline+cooperation+empathy is at least
                // riskTolerance+patience+120. For example, 90+80+70=240 against 60+50+120=230
                // intervenes.
                bool intervenes=behavior.discipline+behavior.cooperation+behavior.empathy>=behavior.riskTolerance+behavior.patience+120 && !crowded;
                return new StaffCoverage{mode="OFFICER_IN_ROOM",summary=intervenes?"An officer in the room is inclined to intervene in visible misconduct.":crowded?"An officer is in the room, but there are too many people in it for one person to be watched.":"An officer is in the room, but personality and workload make the response uncertain.",officerName=officer.displayName,officerPresent=true,activelyObserved=true,cameraRecorded=record,interventionLikely=intervenes};
            }
            // With no officer in the room, the supervision type decides; unlisted values give
            // camera-only coverage with no observer.
            switch(exposure.supervision){
                case "DIRECT":return new StaffCoverage{mode="FIXED_POST",summary=crowded?"A staff post covers this room, but it is full enough that one person is not being watched.":"A staff post covers this room with no barrier between staff and the people in it.",activelyObserved=true,cameraRecorded=record,interventionLikely=!crowded};
                case "REMOTE":return new StaffCoverage{mode="TOWER_OBSERVED",summary=crowded?"This is watched from a post you cannot reach, and there are too many people in it to pick one out.":"This is watched constantly from a post behind glass. Seen at once, reached slowly.",activelyObserved=true,cameraRecorded=record,interventionLikely=!crowded};
                case "ROUNDS":
                    // An officer is passing when seed%100 is under 15; intervention then also
                    // needs a separate roll, (seed/17)%100, under 72.
                    bool passing=seed%100L<PatrolPassPercent;
                    return new StaffCoverage{mode=passing?"PATROL_POSSIBLE":"CAMERA_OBSERVED",summary=passing?"An officer is passing close enough to hear raised voices or see obvious misconduct.":record?"Nobody is here between passes. Cameras record the room, and later incidents can trigger a review.":"Nobody is here between passes, and nothing records this room.",officerPresent=passing,activelyObserved=passing,cameraRecorded=record,interventionLikely=passing && !crowded && (seed/17L%100L)<72L};
                default:return new StaffCoverage{mode="CAMERA_OBSERVED",summary=record?"No officer is posted here. Cameras record the room, and later incidents can trigger a review.":"No officer is posted here and nothing records this room.",cameraRecorded=record};
            }
        }
        /// <summary>
        /// Key for SeenFightRules; the same location, action sequence and operation give the same
        /// key.
        /// </summary>
        public static string FightKey(EnforcementWorld before,string operation){return before.locationId+"|"+before.actionSequence+"|"+operation;}
        /// <summary>
        /// Uses its own seed that includes the operation, so different operations at the same
        /// moment roll differently.
        /// </summary>
        static Evidence Observe(GameplayCatalog c,EnforcementWorld before,OfflinePopulationResident[] population,int day,int moment,string operation){
            RoomDefinition room=c.Room(before.locationId)??c.rooms[0];
            StaffCoverage coverage=Coverage(c,before.locationId,before.actionSequence,population,day,moment);
            long seed=StableHash(before.locationId+"|"+before.actionSequence+"|"+operation+"|enforcement");
            // Louder acts are likelier to be seen and recorded, ranging from jump at 92 down to 38
            // for unlisted operations.
            int loudness=operation=="jump"?92:operation=="room-fight"?82:operation=="rob"?61:operation=="cell-shakedown"?48:38;
            // Strength of live observation: 94 for an officer likely to intervene, 72 for any
            // active observer, 55 for a present officer, 0 for none.
            int exposure=coverage.officerPresent && coverage.interventionLikely?94:coverage.activelyObserved?72:coverage.officerPresent?55:0;
            // The live chance is the average of exposure and loudness, capped at 98. For example,
            // a likely-to-intervene officer and a jump give (94+92)/2=93, so 93 in 100; with no
            // observer the act is never seen live.
            bool live=exposure>0 && seed/7L%100L<Math.Min(98,(exposure+loudness)/2);
            // A pending review from an earlier action in this same room links to this act 24 times
            // in 100.
            bool priorReview=before.pendingCameraReviewRoomId==room.id && before.pendingCameraReviewSequence>=0 && before.pendingCameraReviewSequence<before.actionSequence && seed/13L%100L<24L;
            // Camera evidence arises only when the act was not seen live, with a chance equal to
            // loudness, e.g. 61 in 100 for a rob.
            bool recorded=!live && coverage.cameraRecorded && seed/19L%100L<loudness;
            return new Evidence{coverage=coverage,seed=seed,loudness=loudness,live=live,priorReview=priorReview,recorded=recorded};
        }
        /// <summary>
        /// Only inmate fight operations can report a sighting. This uses the same Observe roll as
        /// AfterAction, so the two agree.
        /// </summary>
        public static bool StaffSaw(GameplayCatalog c,EnforcementWorld before,string role,OfflinePopulationResident[] population,int day,int moment,string operation){
            return role=="Inmate" && Fights.Contains(operation) && Observe(c,before,population,day,moment,operation).Detected;
        }
        /// <summary>
        /// before is the state the action started from, and input is the outcome after it. All
        /// changes go to a copy, so input is left unmodified.
        /// </summary>
        public static EnforcementOutcome AfterAction(GameplayCatalog c,EnforcementWorld before,EnforcementOutcome input,string role,OfflinePopulationResident[] population,int day,int moment,string operation,long nowMillis){
            Func<int,int,int> clamp=(value,max)=>Math.Max(0,Math.Min(max,value));
            if(role!="Officer"&&role!="Inmate")throw new ArgumentException("Unknown enforcement actor role");
            var output=input.Copy();
            // Returns the copy unchanged unless the action sequence advanced, so an action that
            // did not go through brings no consequences.
            if(output.world.actionSequence<=before.actionSequence)return output;
            bool inmateAction=role=="Inmate" && new[]{"room-fight","rob","jump","extort"}.Contains(operation);
            bool officerAction=role=="Officer" && (operation=="cell-shakedown" || operation=="extort");
            if(!(inmateAction || officerAction))return output;
            RoomDefinition room=c.Room(before.locationId)??c.rooms[0];
            bool worship=IsPlaceOfWorship(c,before.locationId);
            Evidence evidence=Observe(c,before,population,day,moment,operation);
            StaffCoverage coverage=evidence.coverage;long seed=evidence.seed;
            bool live=evidence.live,priorReview=evidence.priorReview,recorded=evidence.recorded;
            bool detected=evidence.Detected;
            // Detection, or a pending review at least five actions old, clears the pending review;
            // otherwise it is carried forward unchanged.
            bool review=detected || (before.pendingCameraReviewSequence>=0 && before.actionSequence-before.pendingCameraReviewSequence>=5);
            var world=output.world;
            if(officerAction){
                // An officer faces a case when detected, or when only recorded and a further 35 in
                // 100 roll succeeds.
                bool open=detected || (recorded && seed/31L%100L<35L);
                string evidenceText=live?"Another staff member witnessed the conduct.":priorReview?"Investigators connected earlier camera footage to this action.":recorded?"The conduct remains on recorded video and may surface during a later review.":"No formal witness or camera review surfaced yet.";
                string caseText=open?" An internal-affairs case was opened and the action is now part of your promotion record.":"";
                string churchText=worship?" Doing it inside "+room.shortName+" is its own charge: the congregation watched a uniform break the one room they trusted, and the report says where it happened.":"";
                world.investigationCases+=open?1:0;
                // Recorded evidence without a case becomes the new pending review, replacing any
                // older one.
                world.pendingCameraReviewRoomId=recorded && !open?room.id:(review?"":before.pendingCameraReviewRoomId);
                world.pendingCameraReviewDetail=recorded && !open?"Suspected officer misconduct in "+room.shortName:(review?"":before.pendingCameraReviewDetail);
                world.pendingCameraReviewSequence=recorded && !open?before.actionSequence:(review?-1:before.pendingCameraReviewSequence);
                world.lastEnforcementNotice=(evidenceText+caseText+churchText).Trim();
                world.notice=output.notice+" "+evidenceText+caseText+churchText;output.notice=world.notice;
                // An opened case adds 4 heat, or 20 in a worship room, capped at 99. Integrity
                // drops by 1 in a worship room whether or not a case opened.
                output.stats.heat=clamp(output.stats.heat+(open?4:0)*(worship?ChurchHeatMultiplier:1),99);
                output.stats.integrity=clamp(output.stats.integrity-(worship?1:0),20);
                // Distinct keeps the restriction from being listed twice across repeated cases.
                if(open){output.vitals.condition="Administrative review";output.vitals.restrictions=output.vitals.restrictions.Concat(new[]{"Internal affairs review"}).Distinct().ToArray();}
                return output;
            }
            // Recovering players are not segregated, but confiscation and incident codes still
            // apply.
            bool inRecovery=world.recoveryTurns>0 || world.locationId=="health-observation-bay";
            bool fight=Fights.Contains(operation);
            int baseDanger=operation=="rob"?58:38;
            // Segregation needs detection. Fights are decided by SeenFightRules, with the player
            // as the starter who hit back; rob and extort roll (seed/29)%100 under 58 and 38
            // respectively.
            bool segregate=!inRecovery && detected && (fight?SeenFightRules.Decide(FightKey(before,operation),new[]{new SeenFightRules.Fighter{id="you",started=true,hitBack=true}}).GoesFor("you"):seed/29L%100L<baseDanger);
            int days=operation=="jump"?4:operation=="room-fight"?3:2;
            // Computed on every pass but used only when segregate holds.
            string assignedCell=GameplayCatalog.SegregationRange(SegregationRanges,seed);
            string observerText=live && coverage.officerName!=null?"The officer in the room intervened and filed an incident report.":live?"Staff intervened and filed an incident report.":priorReview?"A camera review tied earlier recorded misconduct in this room to you.":recorded?"No officer stopped it, but the room camera recorded evidence for later review.":"No staff response or usable camera evidence surfaced yet.";
            // A code is written whenever there is any evidence, including camera-only evidence;
            // for a jump, the code depends on whether health is at least 55.
            int code=(detected||recorded)?(operation=="jump"?(output.vitals.health>=55?224:101):operation=="room-fight"?201:operation=="rob"?219:operation=="extort"?204:0):0;
            string incidentText=code==0?"an incident report":"incident report "+code;
            // Recovery text overrides everything, then segregation text, then detection text, then
            // recording-only text.
            string restrictedText=inRecovery?" Medical treatment takes priority; discipline can follow after clearance.":(segregate?" "+(fight?"You started it. ":"")+"You were searched, your equipped contraband was confiscated, and you were escorted to segregation for a 60-minute lock. Staff wrote "+incidentText+".":detected?" You were searched and staff wrote "+incidentText+", but you remained in the unit.":(code>0?" No officer stopped it, but staff wrote "+incidentText+" off the recording.":""));
            string inmateChurchText=worship?" You did it inside "+room.shortName+". Everyone at the service saw it, the room emptied around you, and staff treat violence in the chapel as its own aggravated incident.":"";
            // Confiscation follows detection even without segregation, removing every inventory
            // entry equal to the equipped id.
            if(detected && !string.IsNullOrWhiteSpace(world.equippedItemId))world.inventoryItemIds=world.inventoryItemIds.Where(id=>id!=world.equippedItemId).ToArray();
            if(detected)world.equippedItemId="";
            if(segregate){
                // Release is one hour after nowMillis; checked arithmetic throws on overflow
                // instead of wrapping to an earlier time.
                if(nowMillis<0)throw new ArgumentOutOfRangeException("nowMillis");
                world.locationId=assignedCell;world.segregationTurns=days;world.segregationReleaseAtMillis=checked(nowMillis+3600000L);world.segregationReturnLocationId=before.locationId;
                // Discipline rises by 2 up to a cap of 10, and the restriction list is replaced
                // rather than extended.
                output.vitals.discipline=clamp(output.vitals.discipline+2,10);output.vitals.condition="In segregation";output.vitals.restrictions=new[]{"Restricted housing","Movement, locker, combat, and development unavailable"};
            }
            world.staffInterventions+=detected?1:0;
            // Same pending-review rule as the officer branch, but keyed on detection instead of an
            // opened case.
            world.pendingCameraReviewRoomId=recorded && !detected?room.id:(review?"":before.pendingCameraReviewRoomId);
            world.pendingCameraReviewDetail=recorded && !detected?operation+" in "+room.shortName:(review?"":before.pendingCameraReviewDetail);
            world.pendingCameraReviewSequence=recorded && !detected?before.actionSequence:(review?-1:before.pendingCameraReviewSequence);
            // pendingShotCode holds the incident code; pendingShotEvidenceStrong records whether
            // it rests on detection rather than only a recording.
            world.lastEnforcementNotice=(observerText+restrictedText+inmateChurchText).Trim();world.pendingShotCode=code;world.pendingShotEvidenceStrong=detected;world.notice=output.notice+" "+observerText+restrictedText+inmateChurchText;output.notice=world.notice;
            // Because ?: binds looser than +, this adds 3 when detected and otherwise adds 1 only
            // in a worship room. The multiplier then turns these into 15 or 5 there. Respect falls
            // by 2 in a worship room.
            output.stats.heat=clamp(output.stats.heat+(detected?3:0+(worship?1:0))*(worship?ChurchHeatMultiplier:1),99);output.stats.respect=clamp(output.stats.respect-(worship?2:0),20);
            return output;
        }
        /// <summary>
        /// Acts only on an observed npc-fight event; anything else returns an unchanged copy.
        /// </summary>
        public static EnforcementOutcome AfterJoiningSeenFight(EnforcementWorld before,EnforcementOutcome input,RoomSimulationEvent e,bool observed,long nowMillis){
            var output=input.Copy();if(e==null || e.type!="npc-fight" || !observed)return output;
            var world=output.world;
            bool inRecovery=world.recoveryTurns>0 || world.locationId=="health-observation-bay";
            // Segregation comes from SeenFightRules keyed on the event id, with the player treated
            // as having started their part.
            bool segregate=!inRecovery && SeenFightRules.Decide(e.id,new[]{new SeenFightRules.Fighter{id="you",started=true,hitBack=true}}).GoesFor("you");
            string incidentText="incident report "+201;
            string base_=output.notice;
            string restrictedText=inRecovery?"Staff saw you join it. Medical treatment takes priority; discipline can follow after clearance.":(segregate?"Staff saw you join it, and joining a fight is starting your part in it. You were searched, your equipped contraband was confiscated, and you were escorted to segregation for a 60-minute lock. Staff wrote "+incidentText+".":"Staff saw you join it. You were searched and staff wrote "+incidentText+", but you remained in the unit.");
            string notice=base_+" "+restrictedText;
            // Joining a seen fight always costs the equipped item, even during recovery.
            if(!string.IsNullOrWhiteSpace(world.equippedItemId))world.inventoryItemIds=world.inventoryItemIds.Where(id=>id!=world.equippedItemId).ToArray();
            world.equippedItemId="";
            if(segregate){
                if(nowMillis<0)throw new ArgumentOutOfRangeException("nowMillis");
                // The cell is seeded from the event id, not from the player's location.
                world.locationId=GameplayCatalog.SegregationRange(SegregationRanges,StableHash(e.id+"|you|cell"));
                world.segregationTurns=JoinedFightSentence;
                world.segregationReleaseAtMillis=checked(nowMillis+3600000L);
                world.segregationReturnLocationId=before.locationId;
                output.vitals.discipline=Math.Max(0,Math.Min(10,output.vitals.discipline+2));
                output.vitals.condition="In segregation";output.vitals.restrictions=new[]{"Restricted housing","Movement, locker, combat, and development unavailable"};
            }
            // Unlike AfterAction, the intervention count and evidence strength are set
            // unconditionally, and heat and the pending review are left as they were.
            world.staffInterventions++;world.lastEnforcementNotice=restrictedText;world.pendingShotCode=201;world.pendingShotEvidenceStrong=true;world.notice=notice;output.notice=notice;
            return output;
        }
    }
}
