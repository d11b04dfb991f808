/*
 * Works out which reactions a player may take to a room incident, and turns a chosen reaction into
 * an outcome. Choices filters the catalog's actions for the incident type by role and tags each
 * one as enabled or disabled with a reason. Resolve calls Choices again to check the request,
 * takes a seeded hash roll, and runs a branch per reaction id that fills the outcome and gathers
 * relationship, knowledge, status and injury changes. Branches that use chance compare the roll
 * against a clamped chance built from the player's level and stats and the participants' behavior
 * weights. The gathered changes are copied into the outcome, witnesses are resolved, and a
 * successful result is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    public static class RoomReactionRules
    {
        /// <summary>
        /// Reaction window of 120,000 ms, which is two minutes.
        /// </summary>
        public const long WindowMillis = 120_000L;
        /// <summary>
        /// A timestamp of zero or less is never live. The end of the window is exclusive: for an
        /// event at 1,000, a now of 120,999 is live and 121,000 is expired.
        /// </summary>
        public static bool IsLive(RoomSimulationEvent e, long now) { return e.occurredAtMillis>0 && now < e.occurredAtMillis + WindowMillis; }
        /// <summary>
        /// Returns one choice per catalog action visible to the role. Disabled actions are kept
        /// with a reason instead of being dropped.
        /// </summary>
        public static RoomReactionChoice[] Choices(RoomReactionCatalog catalog,RoomSimulationEvent e,string role,CareerVitals vitals,bool blocked,string blockReason,long now)
        {
            // Any role other than these two gets no choices at all.
            if(role!="Inmate" && role!="Officer") return Array.Empty<RoomReactionChoice>();
            // A reaction whose residentId is "you" is the player's own, so once one is recorded no
            // further choices are offered. Confrontations and staff searches offer choices only
            // when aimed at the player.
            if(e.reactions.Any(r=>r.residentId=="you") || ((e.type=="confrontation"||e.type=="staff-search") && !e.targetedAtYou)) return Array.Empty<RoomReactionChoice>();
            // Expiry does not remove choices; it only disables them through the reason below.
            bool expired=!IsLive(e,now);
            // A missing catalog entry or null action list yields no choices. Officers see actions
            // not marked inmateOnly, and inmates see actions not marked officerOnly, so an action
            // with neither flag reaches both roles.
            return (catalog.For(e.type)?.actions??Array.Empty<RoomReactionDefinition>()).Where(d=>role=="Officer"?!d.inmateOnly:!d.officerOnly).Select(d=>{
                // The first matching reason wins, in this order: expired, blocked (custom reason,
                // or the default when it is blank), stamina below a positive minimum, then
                // side-with with fewer than two participant statuses. Example: with stamina 3 and
                // minimum 5 the reason reads "You need at least 5 stamina for this."
                string why = expired?"The moment has passed. The room already moved on." : blocked?String.IsNullOrWhiteSpace(blockReason)?"Your current restrictions prevent a reaction.":blockReason : d.minimumStamina>0&&vitals.stamina<d.minimumStamina?"You need at least "+d.minimumStamina+" stamina for this." : d.id=="side-with"&&e.participantStatuses.Length<2?"There is no clear side to join.":null;
                // A choice is enabled exactly when no reason was found.
                return new RoomReactionChoice{id=d.id,label=d.label,risk=d.risk,category=d.category,description=d.description,staminaCost=d.staminaCost,enabled=why==null,disabledReason=why};
            }).ToArray();
        }
        /// <summary>
        /// Builds a result carrying only a code and a message; no outcome is attached.
        /// </summary>
        static RoomReactionResult Reject(string code,string message){ return new RoomReactionResult{code=code,message=message}; }
        /// <summary>
        /// A missing resident counts as 50 for every behavior weight.
        /// </summary>
        static int Weight(OfflinePopulationResident p,Func<NpcBehavior,int> f){ return p==null?50:f(p.persona.behaviorWeights); }
        static int Aggression(OfflinePopulationResident p){ return Weight(p,w=>w.aggression); }
        /// <summary>
        /// Example: a null resident gives 8+50/8+50/12 = 8+6+4 = 18; aggression 80 and resilience
        /// 60 give 8+10+5 = 23.
        /// </summary>
        static int OpponentPower(OfflinePopulationResident m){ return 8+Aggression(m)/8+Weight(m,w=>w.resilience)/12; }
        /// <summary>
        /// Clamps value into [min, max]; callers always pass min below max.
        /// </summary>
        static int Bound(int value,int min,int max){ return Math.Max(min,Math.Min(max,value)); }
        /// <summary>
        /// Validates the request, then applies the reaction's branch and packs the collected
        /// effects into the outcome.
        /// </summary>
        public static RoomReactionResult Resolve(GameplayCatalog gameplay,RoomReactionCatalog catalog,RoomReactionRequest r)
        {
            // Running Choices again means the expiry, block, stamina and role checks apply at
            // resolve time too. An unknown id is rejected as unavailable, and a disabled one
            // returns its own reason.
            var choice=Choices(catalog,r.incident,r.role,r.vitals,r.blocked,r.blockReason,r.nowMillis).FirstOrDefault(c=>c.id==r.reactionId);
            if(choice==null) return Reject("reaction_unavailable","That reaction is not available for this incident.");
            if(!choice.enabled) return Reject("reaction_disabled",choice.disabledReason??"That reaction is unavailable right now.");
            // Uses the same role filter as Choices, which already found this id, so First has a
            // match here.
            var action=catalog.For(r.incident.type).actions.First(d=>d.id==r.reactionId&&(r.role=="Officer"?!d.inmateOnly:!d.officerOnly));
            // The roll depends only on seed, incident id and reaction id, so resolving the same
            // request twice gives the same roll. Success is always tested as roll < chance.
            int roll=(int)(RoomActivityRules.StableHash(r.seed+"|"+r.incident.id+"|"+r.reactionId)%100);
            // The first two participants, or null when there are fewer. The helpers below skip
            // null residents, and Weight treats null as 50.
            var left=r.participants.ElementAtOrDefault(0);  var right=r.participants.ElementAtOrDefault(1);
            // success starts true, so reactions with no roll count as successful unless their
            // branch changes it. The stamina cost is charged whatever the result.
            var o=new RoomReactionOutcome{reactionId=r.reactionId,label=action.label,risk=action.risk,roll=roll,staminaDelta=-action.staminaCost,hasResponse=true,success=true};
            // The dictionaries are keyed by resident id, so a later write for the same resident
            // replaces the earlier one. The two lists simply accumulate.
            var changes=new List<RoomReactionChange>(); var relationships=new List<RoomRelationshipChange>(); var knowledge=new Dictionary<string,int>(); var statuses=new Dictionary<string,string>(); var injuries=new Dictionary<string,int>();
            // Example: level 3, resolve 2, respect 1 and an equipped weapon give 6+2+1+6 = 15.
            int level=gameplay.LevelForXp(r.progress.xp); int power=level*2+r.stats.resolve+r.stats.respect+(r.equippedWeapon?6:0);
            // A null delta sets hasDelta false and delta 0. positive=false marks an increase as
            // bad, as with Attention or Room tension.
            void Change(string label,string detail=null,int? delta=null,bool positive=true){ changes.Add(new RoomReactionChange{label=label,detail=detail,hasDelta=delta.HasValue,delta=delta??0,positiveIsGood=positive}); }
            void All(Action<OfflinePopulationResident> body){ foreach(var p in r.participants) body(p); }
            void Rel(OfflinePopulationResident p,int affinity=0,int trust=0,int tension=0,int fear=0,int respect=0,int debt=0){ if(p!=null) relationships.Add(new RoomRelationshipChange{residentId=p.id,affinity=affinity,trust=trust,tension=tension,fear=fear,respect=respect,debt=debt}); }
            void Set(OfflinePopulationResident p,string value){ if(p!=null) statuses[p.id]=value; }
            void Learned(OfflinePopulationResident p,int value){ if(p!=null) knowledge[p.id]=value; }
            void Injured(OfflinePopulationResident p,int value){ if(p!=null) injuries[p.id]=value; }
            var equippedWeapon = r.equippedWeapon;
            // Looks up the player's stored relationship with a resident; callers treat a missing
            // one as 0 through ?? 0.
            ResidentRelationship Att(OfflinePopulationResident p)=>p==null?null:r.relationships.FirstOrDefault(v=>v.residentId==p.id);
            // Each channel hashes on its own, so damage is independent of the main roll. Example:
            // start 6 and spread 9 give 6 plus the hash remainder modulo 9.
            int StableCost(string channel,int start,int spread){ return start+(int)(RoomActivityRules.StableHash(r.seed+"|"+r.incident.id+"|"+channel)%spread); }
            // Each call replaces any earlier rumor. The rumor is built from the request, not from
            // this outcome.
            void Rumor(string kind,string detail){ o.hasRumor=true; o.rumor=RoomEventEffectRules.FromReaction(gameplay,r,kind,detail); }
            // Case ids must match catalog action ids; a catalog action with no case here falls
            // through to the rejection in default.
            switch(r.reactionId){
                case "back-away": o.heatDelta=-1; o.summary="You back out of the fight's reach before anyone can put you in it."; Change("Attention","Nobody links you to the fight.",-1,false); break;
                case "watch": All(p=>{Learned(p,1);Rel(p,tension:1);}); Rumor("witnessed","how the fight started and who came out of it standing"); o.summary="You watch every move. You now know how both of them fight, and both of them noticed you watching."; Change("Knowledge","You learned how the fighters carry themselves.",r.participants.Length); break;
                // Example: level 3, resolve 2 and two null fighters give 45+6+4-10-10 = 35,
                // clamped to 10..90.
                case "separate": o.chance=Bound(45+level*2+r.stats.resolve*2-Aggression(left)/5-Aggression(right)/5,10,90); o.success=roll<o.chance;
                    // On success the branch breaks early. A resident-resolved staff outcome is
                    // recorded only when no officer is present.
                    if(o.success){o.heatDelta=-1;o.respectDelta=1;o.xp=6;o.standingDelta=2;All(p=>{Rel(p,affinity:1,tension:-1,respect:2);Set(p,"separated_by_resident");});o.roomTensionDelta=-2;if(!r.officerPresent)o.staffOutcomeOverride="RESOLVED_BY_RESIDENTS";o.summary="You get between them and hold the gap until both back off. The room saw you stop it.";Change("Respect","Both fighters now respect you.",2);Change("Room tension","The room settles.",-2,false); break;}
                    // On failure the player takes 6 plus a hash remainder below 9 as damage.
                    int spoil=StableCost("separate-damage",6,9); o.healthDelta=-spoil;o.heatDelta=1;All(p=>Rel(p,tension:1,respect:1)); o.summary=$"You step in and catch an elbow for it. You lose {spoil} health and neither fighter thanks you."; Change("Health","You were hit while separating them.",-spoil); break;
                case "side-with":
                    // The right fighter's power is scaled by 115/100 with integer division.
                    // Example: power 10 with two null fighters gives 18*115/100 = 20, then
                    // 50+(10+18-20)*3 = 74, clamped to 15..88.
                    o.chance=Bound(50+(power+OpponentPower(left)-OpponentPower(right)*115/100)*3,15,88); o.success=roll<o.chance;
                    // Heat, integrity, tension and misconduct apply whether or not the roll
                    // succeeds; discipline rises only when observed.
                    o.heatDelta=3;o.integrityDelta=-1;o.disciplineDelta=r.observed?1:0;o.roomTensionDelta=1;o.standingDelta=o.success?4:1;o.misconduct=true;
                    // The left fighter is the side joined. The right fighter takes injury 8 on
                    // success or 2 on failure. Both damage rolls share one channel with different
                    // bases and spreads: 3 plus remainder mod 5, or 10 plus remainder mod 10.
                    Rel(left,affinity:3,trust:2,respect:2);Set(left,o.success?"won_with_help":"lost_despite_help");Rel(right,affinity:-4,tension:4,fear:o.success?2:0);Set(right,o.success?"beaten_by_two":"held_off_two");Injured(right,o.success?8:2);int paid=o.success?StableCost("side-damage",3,5):StableCost("side-damage",10,10);o.healthDelta=-paid;o.xp=o.success?5:2;
                    o.summary=o.success?$"You join the first fighter's side and the two of you end it. You lose {paid} health; the loser will remember your face.":$"You join the fight and the other side holds. You lose {paid} health and gain an enemy.";
                    Change("Health","You took hits while fighting.",-paid);Change("Attention",r.observed?"Staff saw you join a fight.":"Cameras may have recorded you joining.",3,false);break;
                case "alert-staff": o.heatDelta=-1;o.integrityDelta=1;o.standingDelta=-6;All(p=>{Rel(p,tension:2,trust:-2);Set(p,"stopped_after_shout");});o.staffOutcomeOverride=r.officerPresent?"INTERVENED":"RADIO_RESPONSE";Rumor("snitch","someone shouted for staff during the fight");o.roomTensionDelta=-1;o.summary="Your shout brings staff. The fight ends faster, and both fighters mark you as the reason.";Change("Integrity","You chose the rulebook.",1);Change("Standing","Your own people dislike a shout for staff.",-6,false);break;
                // Chance is clamped to 20..92, and the duty counts as completed even on failure,
                // with fewer points.
                case "intervene": o.chance=Bound(55+level*2+r.stats.resolve*2-Aggression(left)/6-Aggression(right)/6,20,92); o.success=roll<o.chance; o.dutyLabel="Intervened in a fight"; o.dutyPoints=o.success?3:2;o.dutyCompleted=true;
                    // The first participant is marked separated and every other one gets a medical
                    // check.
                    for(int i=0;i<r.participants.Length;i++)Set(r.participants[i],i==0?"separated_by_officer":"medical_check");All(p=>{Rel(p,tension:1,respect:1);});o.staffOutcomeOverride="INTERVENED";o.roomTensionDelta=-2;o.xp=o.success?8:4;o.respectDelta=1;
                    if(o.success)o.summary="You move in, split the fighters, and hold them apart until medical arrives. The intervention is logged.";else {int hurt=StableCost("intervene-damage",6,9);o.healthDelta=-hurt;o.summary=$"You separate them, but not before taking a hit. You lose {hurt} health; the intervention is still logged.";Change("Health","You were struck during the intervention.",-hurt);}Change("Duty","Fight response completed and logged.",o.success?3:2);break;
                case "radio-backup": o.dutyLabel="Radioed for backup"; o.dutyPoints=2; o.dutyCompleted=true; o.staffOutcomeOverride="RADIO_RESPONSE"; o.xp=4; o.summary="You radio for backup and hold the doorway. Support arrives and the response is on record."; Change("Duty","Backup request logged.",2); break;
                case "document": o.dutyLabel="Documented an incident"; o.dutyPoints=2; o.dutyCompleted=true; All(p=>Learned(p,2)); o.xp=3; Rumor("documented","an officer wrote down who was involved"); o.summary="You record names, positions, and the sequence. The file now has a witness statement."; Change("Duty","Incident documented.",2); break;
                // Standing rises by 2 only when an organization is active.
                case "look-away": case "let-it-go": o.integrityDelta=-2; o.dutyLabel="Ignored a visible incident"; o.dutyPoints=-2; o.misconduct=true; o.standingDelta=r.organizationActive?2:0; All(p=>Rel(p,trust:1,respect:-1)); o.summary="You look away. The people involved owe you a little; anyone documenting the room owes you nothing."; Change("Integrity","You ignored misconduct on duty.",-2); break;
                // Each participant adds twice the player's stored trust with them. Example: trust
                // stat 3 with stored trust 2 and 1 gives 40+12+6 = 58.
                case "mediate": o.chance=Bound(40+r.stats.trust*4+r.participants.Sum(p=>(Att(p)?.trust??0)*2),10,88);o.success=roll<o.chance;
                    if(o.success){All(p=>{Rel(p,affinity:1,trust:1,tension:-1);Set(p,"calmed_down");});o.roomTensionDelta=-1;o.xp=4;o.standingDelta=1;o.summary="You talk both sides down. The argument ends and both of them trust you a little more.";Change("Trust","Both residents trust you more.",1);break;}
                    All(p=>Rel(p,tension:1));o.summary="You try to mediate and both sides turn on you for a moment. Nothing settles."; Change("Tension","Both residents are annoyed with you.",1,false); break;
                case "egg-on": o.roomTensionDelta=2;o.heatDelta=1;o.integrityDelta=-1; Rel(left,affinity:1,respect:1);Rel(right,affinity:-1,tension:1);All(p=>Set(p,"arguing_louder")); Rumor("instigator","someone kept the argument going from the side"); o.summary="You feed the argument. The louder side likes you for it and the room gets hotter."; Change("Room tension","The argument grows.",2,false); break;
                // Only an officer ignoring an argument is penalized; every other case changes
                // nothing.
                case "keep-moving": case "ignore": if(r.role=="Officer"&&r.incident.type=="argument"){o.dutyLabel="Ignored an argument";o.dutyPoints=-1;o.integrityDelta=-1;o.summary="You let the argument run. Nothing changes for you now; a supervisor may see it differently.";Change("Duty","Argument ignored on duty.",-1);break;} o.summary="You keep to yourself. Nothing about you changes."; break;
                case "warn-both": o.dutyLabel="Warned arguing residents"; o.dutyPoints=2;o.dutyCompleted=true;All(p=>{Rel(p,tension:1,respect:1);Learned(p,2);Set(p,"warned");});o.roomTensionDelta=-1;o.xp=3;o.summary="You order both residents apart and note their names. The argument stops.";Change("Duty","Warning issued and logged.",2); break;
                // The first participant is walked out and gains tension 2; the rest are held in
                // place.
                case "separate-argument": o.dutyLabel="Separated an argument";o.dutyPoints=2;o.dutyCompleted=true; for(int i=0;i<r.participants.Length;i++){Set(r.participants[i],i==0?"escorted_out":"held_in_place");Rel(r.participants[i],tension:i==0?2:0,respect:1);}o.roomTensionDelta=-2;o.xp=4;o.summary="You split the argument and walk one of them out. The room settles behind you.";Change("Duty","Separation logged.",2); break;
                case "ask-in": All(p=>{Learned(p,2);Rel(p,affinity:1,trust:1);}); Rumor("trade","what the traders are moving and who wants it");o.summary="You ask what is moving. Both traders tell you enough to know who to see later.";Change("Knowledge","You learned what the traders deal in.",r.participants.Length);break;
                case "report-trade":o.heatDelta=-1;o.integrityDelta=1;o.standingDelta=-5;
                    All(p=>{Rel(p,trust:-3,tension:3);Set(p,"searched_after_report");});o.staffOutcomeOverride=r.officerPresent?"SEARCH_ORDERED":"REPORT_LOGGED";Rumor("snitch","someone reported the trade"); o.summary="You point the trade out. Staff attention shifts to the traders, and the traders shift theirs to you."; Change("Standing","Your own people dislike a report to staff.",-5,false); break;
                // Uses only the first participant's honesty and is not clamped. Example: a null
                // first participant gives 40+50/4 = 52, and honesty 20 gives 40+80/4 = 60.
                case "search-both":o.success=roll<40+(100-Weight(left,w=>w.honesty))/4;o.dutyLabel=o.success?"Search found contraband":"Search completed";o.dutyPoints=o.success?3:2;o.dutyCompleted=true;All(p=>{Rel(p,trust:-1,tension:2);Set(p,o.success?"contraband_seized":"searched_clean");Learned(p,2);});o.xp=o.success?6:3;o.summary=o.success?"You stop the trade and the search turns up a wrapped item. It goes into the property chain and both names go in the log.":"You stop the trade and search both residents. Nothing prohibited turns up, and the search is still logged.";Change("Duty",o.success?"Contraband seized.":"Search logged.",o.success?3:2);break;
                // Being caught needs heat of at least 6 and roll < heat*4, so heat 6 catches on
                // rolls 0..23 and lower heat is never caught. A catch sets success false and
                // requests a search.
                case "act-natural":bool caught=r.stats.heat>=6&&roll<r.stats.heat*4;o.success=!caught;if(caught){o.searchRequested=true;o.heatDelta=-2;o.summary="The officer looks twice and pats you down. Your attention level drops after the search.";Change("Attention","A patrol search cleared some scrutiny.",-2,false);break;}o.summary="The officer passes without a second look."; break;
                // Acts on the first participant only.
                case "greet-officer":Rel(left,respect:1,trust:1);Learned(left,1);o.summary="You nod to the officer. Small, but remembered.";Change("Relationship","The officer registers you as civil.",1);break;
                case "join-patrol":o.dutyLabel="Walked a patrol stop";o.dutyPoints=1;o.dutyCompleted=true;o.xp=2;Rel(left,respect:1,trust:1);o.summary="You walk the stop with the other officer and log it.";Change("Duty","Patrol stop logged.",1);break;
                case "hold-post":o.dutyLabel="Held a post during a patrol";o.dutyPoints=1;o.dutyCompleted=true;o.summary="You hold the room while the patrol passes. Coverage stays continuous.";Change("Duty","Post coverage logged.",1);break;
                case "listen-in":All(p=>Learned(p,1));Rumor("overheard",r.incident.type=="conversation"?"a piece of news that changed hands quietly":"who moved toward whom and why");o.summary=r.incident.type=="conversation"?"You catch the news before it becomes a rumor.":"You note who moved toward whom.";Change("Rumor","You heard something worth repeating.",1);break;
                case "lend-a-hand":o.credits=3;o.xp=2;All(p=>Rel(p,affinity:1,respect:1));o.summary="You help move the load. The crew pays you a little and remembers the help.";Change("Commissary credits","Paid for the help.",3);break;
                case "investigate":o.heatDelta=1;All(p=>Learned(p,1));Rumor("overheard","what made the room turn");o.summary="You find the cause of the noise. You learn something and draw a little attention doing it.";Change("Attention","You were seen looking.",1,false);break;
                // Twice the stored fear adds to the chance. Example: power 15 against a null left
                // fighter (18) with fear 2 gives 45-9+4 = 40.
                case "stand-ground": o.chance=Bound(45+(power-OpponentPower(left))*3+(Att(left)?.fear??0)*2,10,90);o.success=roll<o.chance;
                    if(o.success){o.respectDelta=1;o.standingDelta=3;Rel(left,fear:2,respect:2,tension:-1);Set(left,"backed_down");o.summary="You do not move. They do. The room saw who blinked.";Change("Respect","You held your ground.",2);break;}
                    int hit=StableCost("stand-damage",5,8);o.healthDelta=-hit;o.heatDelta=2;o.roomTensionDelta=2;Rel(left,affinity:-2,tension:2);Set(left,"shoved_you");Injured(left,2);o.summary=$"You stand your ground and they shove first. You lose {hit} health before people pull you apart.";Change("Health","You were shoved and hit.",-hit);break;
                // Example: trust stat 2, no stored relationship and a null resident give
                // 35+8+0-10+10 = 43, clamped to 10..88.
                case "defuse":o.chance=Bound(35+r.stats.trust*4+(Att(left)?.trust??0)*3-Aggression(left)/5+Weight(left,w=>w.cooperation)/5,10,88);o.success=roll<o.chance;
                    // Debt rises by 1 only when the stored debt is already -3 or lower.
                    if(o.success){Rel(left,trust:1,tension:-2,debt:(Att(left)?.debt??0)<=-3?1:0);Set(left,"talked_down");o.roomTensionDelta=-1;o.xp=4;o.summary="You talk it down. They step back, and the tension between you eases.";Change("Tension","The confrontation cooled.",-2,false);break;}
                    Rel(left,tension:1,respect:-1);o.summary="Your words land badly. They take it as weakness and the tension stays."; Change("Tension","They were not convinced.",1,false); break;
                case "walk-away": o.standingDelta=-2;Rel(left,tension:-1,respect:-1);Set(left,"let_you_go");o.summary="You walk away. Safe now, and the room files it under weakness.";Change("Standing","Walking away costs a little standing.",-2,false);break;
                case "call-staff":o.heatDelta=-1;o.standingDelta=-4;Rel(left,trust:-2,tension:2);Set(left,"warned_by_staff");o.staffOutcomeOverride=r.officerPresent?"WARNING_GIVEN":"RADIO_RESPONSE";Rumor("snitch","someone called staff over a stare-down");o.summary="You bring an officer over. The confrontation ends and the room calls it what it is.";Change("Standing","Calling staff costs standing.",-4,false);break;
                // The weapon only changes the summary text; every outcome field is the same either
                // way.
                case "comply":o.searchRequested=true;o.heatDelta=-2;Rel(left,respect:1,trust:1);o.summary=equippedWeapon?"You stand for the search. Whatever you carried openly is now in the property chain, and your attention level drops.":"You stand for the search. Nothing is found and your attention level drops.";Change("Attention","The search cleared some scrutiny.",-2,false);break;
                case "stall":o.heatDelta=2;o.disciplineDelta=1;Rel(left,trust:-1,tension:2);o.summary="You stall. The officer finishes anyway and writes down that you did.";Change("Attention","Stalling raised scrutiny.",2,false);break;
                // success is set false directly because this branch has no roll.
                case "refuse":o.success=false;o.heatDelta=3;o.disciplineDelta=2;o.misconduct=true;Rel(left,trust:-2,tension:3,respect:-1);Set(left,"called_backup");o.staffOutcomeOverride="BACKUP_CALLED";o.summary="You refuse. Backup arrives, the search happens anyway, and the refusal is now on your record.";Change("Discipline","Refusing a search is a violation.",2,false);break;
                // Reached for catalog actions that have no case above.
                default: return Reject("reaction_unavailable","That reaction is not available for this incident.");
            }
            // Flattens the gathered changes into arrays on the outcome; each dictionary
            // contributes one entry per resident.
            o.relationshipChanges=relationships.ToArray(); o.knowledgeGains=knowledge.Select(k=>new ResidentIntValue{residentId=k.Key,value=k.Value}).ToArray(); o.participantStatuses=statuses.Select(k=>new ResidentTextValue{residentId=k.Key,value=k.Value}).ToArray(); o.npcInjuries=injuries.Select(k=>new ResidentIntValue{residentId=k.Key,value=k.Value}).ToArray(); o.changes=changes.ToArray();
            // Witness rules get the success flag, or null when hasResponse is false.
            o.witnesses=RoomWitnessRules.Resolve(catalog,r,o.hasResponse?o.success:(bool?)null);
            return new RoomReactionResult{ok=true,outcome=o};
        }
    }
}
