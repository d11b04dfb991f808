/*
 * Applies a player's room actions as transactions over a serializable state snapshot: walking,
 * reacting to the newest incident in the current room, and an automatic default reaction once a
 * targeted incident has gone unanswered. Each public method first validates the context, which
 * throws on bad input. A refusal returns a deep copy of the incoming state with a message, so
 * callers can always adopt the returned state. A successful call builds its new state on a Copy,
 * merges results from the room, reaction, medical, duty and enforcement rule classes, and advances
 * actionSequence, which also seeds reaction resolution.
 */
namespace Bars.Gameplay {
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Persistent per-player state carried between transactions; every array field defaults to empty
/// and every string to "", except locationId, which has no default.
/// </summary>
[Serializable] public sealed class RoomTransactionState {
    public string locationId;
    public int actionSequence;
    public int hospitalVisits;
    public int recoveryTurns;
    public string equippedItemId = "";
    public string lastEnforcementNotice = "";
    public int segregationTurns;
    public int investigationCases;
    public int gangStanding;
    public bool organizationActive;
    public long segregationReleaseAtMillis;
    public string segregationReturnLocationId = "";
    public int staffInterventions;
    public int pendingShotCode;
    public bool pendingShotEvidenceStrong = true;
    public string notice = "";
    public RoomSimulationState room = new RoomSimulationState();
    public string[] inventoryItemIds = Array.Empty<string>();
    public ResidentRelationship[] relationships = Array.Empty<ResidentRelationship>();
    public ResidentKnowledgeRecord[] knowledge = Array.Empty<ResidentKnowledgeRecord>();
    public NpcLifecycleState lifecycle = new NpcLifecycleState();
    public DutyLedger duty = new DutyLedger();
    public RoomRumor[] rumors = Array.Empty<RoomRumor>();
    public RoomIncidentLogEntry[] incidents = Array.Empty<RoomIncidentLogEntry>();
    public CareerMeters stats = new CareerMeters();
    public ShiftProgress progress = new ShiftProgress();
    public CareerVitals vitals = new CareerVitals();
    /// <summary>
    /// Deep copy used both for refusals and as the base of every change. Arrays are rebuilt with
    /// each element's own Copy, and progress and vitals are rebuilt field by field with the
    /// restrictions array cloned, so replacing or reordering n's collections leaves s's arrays
    /// untouched.
    /// </summary>
    public RoomTransactionState Copy() => new RoomTransactionState {
        locationId=locationId, equippedItemId=equippedItemId,
        lastEnforcementNotice=lastEnforcementNotice, notice=notice,
        actionSequence=actionSequence, hospitalVisits=hospitalVisits,
        recoveryTurns=recoveryTurns,
        segregationTurns=segregationTurns, investigationCases=investigationCases,
        gangStanding=gangStanding, organizationActive=organizationActive,
        segregationReturnLocationId=segregationReturnLocationId,
        segregationReleaseAtMillis=segregationReleaseAtMillis,
        staffInterventions=staffInterventions,
        pendingShotCode=pendingShotCode,
        pendingShotEvidenceStrong=pendingShotEvidenceStrong,
        room=room.Copy(), inventoryItemIds=(string[])inventoryItemIds.Clone(),
        relationships=relationships.Select(r=>r.Copy()).ToArray(),
        knowledge=knowledge.Select(k=>k.Copy()).ToArray(),
        lifecycle=lifecycle.Copy(), duty=duty.Copy(),
        rumors=rumors.Select(r=>r.Copy()).ToArray(),
        incidents=incidents.Select(i=>i.Copy()).ToArray(),
        stats=stats.Copy(),
        progress=new ShiftProgress{
            xp=progress.xp,
            commissaryCredits=progress.commissaryCredits,
            decisions=progress.decisions},
        vitals=new CareerVitals{
            health=vitals.health,
            stamina=vitals.stamina,
            discipline=vitals.discipline,
            condition=vitals.condition,
            restrictions=(string[])vitals.restrictions.Clone()}};
}

/// <summary>
/// Per-call inputs that are not persisted. ValidateContext requires role "Inmate" or "Officer", a
/// non-blank playerName, day of at least 1, momentIndex from 0 to 5, a positive nowMillis, and a
/// population of non-null residents that have personas and distinct ids.
/// </summary>
public sealed class RoomTransactionContext {
    public string role;
    public string playerName;
    public int day;
    public int momentIndex;
    public int crowdTrouble;
    public long nowMillis;
    public OperationStatus operations = new OperationStatus();
    public OfflinePopulationResident[] population = Array.Empty<OfflinePopulationResident>();
}

/// <summary>
/// applied is false on every refusal, while state is always filled. The flags, reaction and
/// closedObligations are set only by React.
/// </summary>
public sealed class RoomTransactionResult {
    public bool applied;
    public string message;
    public RoomTransactionState state;
    public RoomReactionOutcome reaction;
    public bool searched;
    public bool investigationOpened;
    public bool commendation;
    public bool admitted;
    public int closedObligations;
}

public static class RoomTransactionRules {
    /// <summary>
    /// Clamps v into [min, max], so Bound(105,0,99) gives 99 and Bound(-3,0,99) gives 0; if min
    /// exceeded max the result would be min.
    /// </summary>
    static int Bound(int v,int min,int max)=>Math.Max(min,Math.Min(max,v));
    /// <summary>
    /// Any positive recovery or segregation turn count blocks room actions, as does an emergency
    /// status that disallows actions in the current catalog room.
    /// </summary>
    static bool Blocked(GameplayCatalog c,RoomTransactionState s,RoomTransactionContext x)=>
        s.recoveryTurns>0 || s.segregationTurns>0 || !EmergencyRules.RoomActionsAllowed(x.operations,c.Room(s.locationId));
    /// <summary>
    /// Throws instead of refusing, so malformed input never yields a result. The location must also
    /// resolve to a room in the catalog.
    /// </summary>
    static void ValidateContext(GameplayCatalog c,RoomTransactionState s,RoomTransactionContext x){
        if(!(s!=null && x!=null && c.Room(s.locationId)!=null &&
          (x.role=="Inmate"||x.role=="Officer") &&
          !string.IsNullOrWhiteSpace(x.playerName) && x.day>=1 &&
          x.momentIndex>=0 && x.momentIndex<=5 && x.nowMillis>0 &&
          x.population!=null && x.population.All(p=>p!=null && p.persona!=null) &&
          x.population.Select(p=>p.id).Distinct().Count()==x.population.Length))
            throw new ArgumentException("Room transactions require a valid offline authority context");
    }

    /// <summary>
    /// Refusals still hand back a fresh copy rather than s itself, so the caller never ends up
    /// sharing the old object.
    /// </summary>
    static RoomTransactionResult Refuse(RoomTransactionState s,string message)=>
        new RoomTransactionResult{state=s.Copy(), message=message};

    /// <summary>
    /// Delegates movement to RoomSimulationRules.Walk, then layers event effects and, for NPC
    /// fights, injuries and sanctions on top.
    /// </summary>
    public static RoomTransactionResult Walk(GameplayCatalog c,RoomTransactionState s,RoomTransactionContext x,RoomPoint destination){
        ValidateContext(c,s,x);
        if(Blocked(c,s,x)) return Refuse(s,"Medical, restricted-housing or emergency orders prevent room movement.");
        // Coverage is computed from the location and sequence before the move.
        var coverage=EnforcementRules.Coverage(c,s.locationId,s.actionSequence,x.population,x.day,x.momentIndex);
        var walk=RoomSimulationRules.Walk(c,new RoomWalkRequest{locationId=s.locationId,role=x.role,sequence=s.actionSequence,recoveryTurns=s.recoveryTurns,segregationTurns=s.segregationTurns,room=s.room,destination=destination,stats=s.stats,progress=s.progress,vitals=s.vitals,population=x.population,activity=new RoomActivityContext{relationships=s.relationships,lifecycle=s.lifecycle,officerPresent=coverage.officerPresent,observed=coverage.activelyObserved,day=x.day,momentIndex=x.momentIndex,nowMillis=x.nowMillis,crowdTrouble=x.crowdTrouble}});
        // An unchanged sequence is how the simulation signals that no walk happened; its notice
        // becomes the refusal text.
        if(walk.sequence==s.actionSequence) return Refuse(s,walk.notice);
        var n=s.Copy();
        n.room=walk.room;
        n.actionSequence=walk.sequence;
        n.stats=walk.stats;
        n.progress=walk.progress;
        n.vitals=walk.vitals;
        n.notice=walk.notice;
        // Relies on a successful walk having placed its event at index 0 of recentEvents.
        var @event=n.room.recentEvents[0];
        var eventEffect=RoomEventEffectRules.Resolve(@event,c.Room(s.locationId),x.day,x.momentIndex);
        // Rumor and log are passed only when the effect flags them; otherwise null is passed.
        n.rumors=RoomEventEffectRules.Learn(n.rumors,eventEffect.hasRumor?eventEffect.rumor:null);
        n.incidents=RoomEventEffectRules.Log(n.incidents,eventEffect.hasLog?eventEffect.log:null);
        // Injury values come from each participant's position in participantStatuses. Ids must be
        // distinct, since ToDictionary throws on a repeated key.
        if(@event.type=="npc-fight"){
            n.lifecycle=NpcLifecycleRules.RecordRoomIncident(
                n.lifecycle,
                @event.participantStatuses.Select((p,i)=>new KeyValuePair<string,int>(
                    p.residentId,SanctionRules.RoomFightInjury(i))).ToDictionary(
                        p=>p.Key,p=>p.Value),8,1,"room-fight",NpcLifecycleRules.TickFor(x.day,x.momentIndex));
            // Sanctions are evaluated against the lifecycle that already includes the injuries,
            // and their notices are appended to the walk notice separated by spaces.
            var sanction=SanctionRules.ForRoomFight(c,n.lifecycle,s.locationId,@event,
                x.population,x.day,x.momentIndex);
            n.lifecycle=sanction.state;
            n.notice=string.Join(" ",new[]{n.notice}.Concat(sanction.notices));
        }
        return new RoomTransactionResult{applied=true,state=n,message=n.notice};
    }

    /// <summary>
    /// Answers only the newest event in the player's current room. It refuses if the id no longer
    /// matches, if the player ("you") already reacted, or if eight reactions are recorded.
    /// </summary>
    public static RoomTransactionResult React(GameplayCatalog c,RoomReactionCatalog reactions,RoomTransactionState s,RoomTransactionContext x,string eventId,string reactionId){
        ValidateContext(c,s,x);
        var @event=s.room.locationId==s.locationId?s.room.recentEvents.FirstOrDefault():null;
        if(@event==null || @event.id!=eventId || @event.reactions.Any(r=>r.residentId=="you") ||
           @event.reactions.Length>=8)
            return Refuse(s,"That incident was replaced, answered or cannot record another reaction.");
        var coverage=EnforcementRules.Coverage(c,s.locationId,s.actionSequence,x.population,x.day,x.momentIndex);
        // Maps participants to population residents in event order, dropping any not present; the
        // first remaining one is treated as the shover later on.
        var participants=@event.participantStatuses
            .Select(p=>x.population.FirstOrDefault(r=>r.id==p.residentId)).Where(p=>p!=null).ToArray();
        // Residents sharing the player's location are the pool for witnesses.
        var residents=x.population.Where(p=>p.locationId==s.locationId).ToArray();
        // The seed joins player name, sequence and event id, for example "P|4|e1", so the same
        // request resolves the same way.
        var resolved=RoomReactionRules.Resolve(c,reactions,new RoomReactionRequest{incident=@event,reactionId=reactionId,
            role=x.role,seed=x.playerName+"|"+s.actionSequence+"|"+eventId,locationId=s.locationId,
            stats=s.stats,progress=s.progress,vitals=s.vitals,
            equippedWeapon=!string.IsNullOrWhiteSpace(s.equippedItemId),
            organizationActive=s.organizationActive,officerPresent=coverage.officerPresent,
            observed=coverage.activelyObserved,blocked=Blocked(c,s,x),
            blockReason="Your current medical, custody or emergency restrictions prevent a reaction.",
            nowMillis=x.nowMillis,participants=participants,residents=residents,
            relationships=s.relationships});
        if(!resolved.ok) return Refuse(s,resolved.message);
        var o=resolved.outcome;
        var n=s.Copy();
        // Keyed by resident id with ordinal comparison; duplicate ids in stored relationships
        // would make ToDictionary throw.
        var relations=n.relationships.ToDictionary(r=>r.residentId,StringComparer.Ordinal);
        // Normalizes the relationship, caps the four memory counters to 0..20 (a snitch count of
        // 21 becomes 20) and replaces any earlier entry for that resident.
        void Remember(ResidentRelationship r){
            r=r.Normalized();
            r.memorySnitch=Bound(r.memorySnitch,0,20); r.memoryBrave=Bound(r.memoryBrave,0,20);
            r.memoryWeak=Bound(r.memoryWeak,0,20); r.memoryKind=Bound(r.memoryKind,0,20);
            relations[r.residentId]=r;
        }
        // Changes for residents who are not participants are skipped. A stored relationship whose
        // personaId differs from the resident's current persona is discarded and started fresh.
        foreach(var change in o.relationshipChanges){
            var participant=participants.FirstOrDefault(p=>p.id==change.residentId); if(participant==null) continue;
            var r=relations.TryGetValue(participant.id,out var old) && old.personaId==participant.persona.personaId ? old.Copy() : new ResidentRelationship{residentId=participant.id,personaId=participant.persona.personaId};
            r.affinity+=change.affinity;r.trust+=change.trust;r.tension+=change.tension;r.fear+=change.fear;r.respect+=change.respect;r.debt+=change.debt;
            // Encounter counts and other counters use checked arithmetic, so overflow throws
            // instead of wrapping.
            r.encounters=checked(r.encounters+1);r.lastMemory=o.label+": "+o.summary;r.lastActionId="reaction:"+o.reactionId;r.lastSeenDay=x.day;
            Remember(r);
        }
        // Witness changes leave debt alone and bump at most one memory counter, chosen by the
        // memory tag.
        foreach(var witness in o.witnesses){
            var resident=residents.FirstOrDefault(p=>p.id==witness.residentId); if(resident==null) continue;
            var r=relations.TryGetValue(resident.id,out var old) && old.personaId==resident.persona.personaId ? old.Copy() : new ResidentRelationship{residentId=resident.id,personaId=resident.persona.personaId};
            var change=witness.change;
            r.affinity+=change.affinity;r.trust+=change.trust;r.tension+=change.tension;r.fear+=change.fear;r.respect+=change.respect;
            r.encounters=checked(r.encounters+1);r.lastMemory=witness.text;r.lastActionId="witnessed:"+o.reactionId;r.lastSeenDay=x.day;
            if(witness.memory=="snitch") r.memorySnitch++; if(witness.memory=="brave") r.memoryBrave++;
            if(witness.memory=="weak") r.memoryWeak++; if(witness.memory=="kind") r.memoryKind++;
            Remember(r);
        }
        // Ordinal sorting keeps the stored array order stable no matter the insertion order.
        n.relationships=relations.Values.OrderBy(r=>r.residentId,StringComparer.Ordinal).ToArray();
        var knowledge=n.knowledge.ToDictionary(k=>k.residentId,StringComparer.Ordinal);
        // Gains apply only to participants; record stays null when the resident has no prior
        // knowledge entry.
        foreach(var gain in o.knowledgeGains){
            var resident=participants.FirstOrDefault(p=>p.id==gain.residentId); if(resident==null) continue;
            knowledge.TryGetValue(resident.id,out var record); knowledge[resident.id]=KnowledgeRules.Learn(record,resident,x.day,gain.value);
        }
        n.knowledge=knowledge.Values.OrderBy(k=>k.residentId,StringComparer.Ordinal).ToArray();
        int tick=NpcLifecycleRules.TickFor(x.day,x.momentIndex);
        // The injury entry is tagged "room-" plus the reaction id and stamped with the day and
        // moment tick.
        n.lifecycle=NpcLifecycleRules.RecordRoomIncident(n.lifecycle,o.npcInjuries.ToDictionary(i=>i.residentId,i=>i.value),8,1,"room-"+o.reactionId,tick);
        int closed=0;
        bool commendation=false;
        // Only officers earn duty credit. A completed duty first closes obligations at this
        // location, then points are awarded; a commendation later adds 10 xp.
        if(x.role=="Officer" && o.dutyLabel!=null){
            if(o.dutyCompleted){
                var duty=DutyRules.Complete(n.duty,s.locationId,o.reactionId,tick,2);
                n.duty=duty.ledger; closed=duty.count;
            }
            var award=DutyRules.Award(n.duty,o.dutyLabel,o.dutyPoints,tick,DutyRules.CounterFor(o.reactionId));n.duty=award.ledger;
            commendation=award.commendation;
        }
        // Misconduct opens a case when actively observed, or otherwise when the stable hash of
        // event and reaction falls in buckets 0–34 of 100. A hash ending in 34 opens one; one
        // ending in 35 does not.
        bool opened=o.misconduct && (coverage.activelyObserved || RoomActivityRules.StableHash(eventId+"|"+o.reactionId+"|investigation")%100<35);
        // Recording the reaction as "you" is what makes a second React on this event refuse.
        n.room=RoomSimulationRules.RecordLatestReaction(n.room,s.locationId,eventId,new RoomReactionRecord{
            residentId="you",reactionId=o.reactionId,label=o.label,hasResponse=o.hasResponse,
            success=o.success,summary=o.summary},o);
        n.rumors=RoomEventEffectRules.Learn(n.rumors,o.hasRumor?o.rumor:null);
        // Standing changes only while an organization is active and stays within 0..100.
        if(n.organizationActive) n.gangStanding=Bound(n.gangStanding+o.standingDelta,0,100);
        if(opened) n.investigationCases=checked(n.investigationCases+1);
        // A search needs a request and an equipped item. It removes every inventory entry equal to
        // the equipped id and clears the slot.
        bool searched=o.searchRequested && !string.IsNullOrWhiteSpace(s.equippedItemId);
        if(searched){
            n.inventoryItemIds=n.inventoryItemIds.Where(id=>id!=n.equippedItemId).ToArray();
            n.equippedItemId="";
            n.lastEnforcementNotice="A pat search removed your equipped item.";
        }
        n.actionSequence=checked(n.actionSequence+1);
        // Stats stay within 0..99; heat 98 plus a delta of 1 plus 2 for an opened case gives 101,
        // stored as 99.
        n.stats.respect=Bound(n.stats.respect+o.respectDelta,0,99);
        n.stats.integrity=Bound(n.stats.integrity+o.integrityDelta,0,99);
        n.stats.heat=Bound(n.stats.heat+o.heatDelta+(opened?2:0),0,99);
        n.vitals=ShiftRules.NormalizeVitals(x.role,n.vitals.health+o.healthDelta,
            n.vitals.stamina+o.staminaDelta,n.vitals.discipline+o.disciplineDelta);
        n.progress.xp=checked(n.progress.xp+o.xp+(commendation?10:0));
        n.progress.commissaryCredits=checked(n.progress.commissaryCredits+o.credits);
        n.progress.decisions=checked(n.progress.decisions+1);
        // Appends clauses in a fixed order; for example, closed=2 adds " 2 open obligations
        // closed."
        string outcomeMessage=o.summary+(searched?" Your equipped item went into the property chain.":"")
            +(closed>0?" "+closed+" open obligation"+(closed==1?"":"s")+" closed.":"")
            +(commendation?" Promotion review noted a commendation.":"")
            +(opened?" The conduct was documented for a later investigation.":"");
        // Admission is judged from the normalized health before stabilization runs.
        bool admitted=n.vitals.health<=0;
        // Stabilization may change location, recovery and room simulation, and its notice replaces
        // the composed outcome message.
        var medical=MedicalRules.Stabilize(new MedicalWorld{locationId=n.locationId,
            hospitalVisits=n.hospitalVisits,recoveryTurns=n.recoveryTurns,roomSimulation=n.room},
            x.role,n.stats,n.progress,n.vitals,outcomeMessage);
        n.locationId=medical.world.locationId;n.hospitalVisits=medical.world.hospitalVisits;
        n.recoveryTurns=medical.world.recoveryTurns;n.room=medical.world.roomSimulation;
        n.stats=medical.stats;n.progress=medical.progress;n.vitals=medical.vitals;n.notice=medical.notice;
        // Joining a fight runs enforcement with the pre-transaction location as the origin and the
        // post-medical state as the outcome. Only the world fields, vitals and notice are copied
        // back, not stats or progress.
        if(o.reactionId=="side-with"){
            var joined=EnforcementRules.AfterJoiningSeenFight(new EnforcementWorld{locationId=s.locationId},
                new EnforcementOutcome{world=new EnforcementWorld{locationId=n.locationId,
                    equippedItemId=n.equippedItemId,inventoryItemIds=n.inventoryItemIds,
                    segregationTurns=n.segregationTurns,segregationReleaseAtMillis=n.segregationReleaseAtMillis,
                    segregationReturnLocationId=n.segregationReturnLocationId,
                    staffInterventions=n.staffInterventions,lastEnforcementNotice=n.lastEnforcementNotice,
                    pendingShotCode=n.pendingShotCode,pendingShotEvidenceStrong=n.pendingShotEvidenceStrong,
                    recoveryTurns=n.recoveryTurns,actionSequence=n.actionSequence,notice=n.notice},
                    stats=n.stats,progress=n.progress,vitals=n.vitals,notice=n.notice},
                @event,coverage.activelyObserved,x.nowMillis);
            var joinedWorld=joined.world;
            n.locationId=joinedWorld.locationId;n.equippedItemId=joinedWorld.equippedItemId;
            n.inventoryItemIds=joinedWorld.inventoryItemIds;
            n.segregationTurns=joinedWorld.segregationTurns;
            n.segregationReleaseAtMillis=joinedWorld.segregationReleaseAtMillis;
            n.segregationReturnLocationId=joinedWorld.segregationReturnLocationId;
            n.staffInterventions=joinedWorld.staffInterventions;
            n.lastEnforcementNotice=joinedWorld.lastEnforcementNotice;
            n.pendingShotCode=joinedWorld.pendingShotCode;
            n.pendingShotEvidenceStrong=joinedWorld.pendingShotEvidenceStrong;
            n.vitals=joined.vitals;n.notice=joined.notice;
        }
        // A failed stand-ground sanctions the first matched participant; notices are appended only
        // when there are any.
        if(o.reactionId=="stand-ground" && !o.success){
            var shover=participants.FirstOrDefault();
            if(shover!=null){
                var sanction=SanctionRules.ForShove(c,n.lifecycle,s.locationId,@event,shover,
                    coverage.activelyObserved,x.population,x.day,x.momentIndex);
                n.lifecycle=sanction.state;
                if(sanction.notices.Length>0)
                    n.notice=string.Join(" ",new[]{n.notice}.Concat(sanction.notices));
            }
        }
        // The message is always the final notice after the medical, enforcement and sanction
        // steps.
        return new RoomTransactionResult{applied=true,state=n,message=n.notice,reaction=o,
            searched=searched,investigationOpened=opened,commendation=commendation,
            admitted=admitted,
            closedObligations=closed};
    }

    /// <summary>
    /// Lets an inmate's targeted incident resolve with the event type's default reaction once the
    /// response window has passed.
    /// </summary>
    public static RoomTransactionResult Silence(GameplayCatalog c,RoomReactionCatalog reactions,RoomTransactionState s,RoomTransactionContext x){
        ValidateContext(c,s,x);
        var e=s.room.locationId==s.locationId?s.room.recentEvents.FirstOrDefault():null;
        string fallback=e==null?null:reactions.For(e.type)?.defaultReactionId;
        // The window is 120000 ms after the event. With occurredAtMillis 1,000,000, a now of
        // 1,119,999 is refused and 1,120,000 proceeds.
        if(x.role!="Inmate" || e==null || !e.targetedAtYou || string.IsNullOrWhiteSpace(fallback) || e.occurredAtMillis<=0 || x.nowMillis<checked(e.occurredAtMillis+120000))
            return Refuse(s,"No unanswered targeted incident has reached its response deadline.");
        // Copies the context but sets the clock to one millisecond before the deadline (1,119,999
        // in the example), so React and reaction resolution see that moment rather than the real
        // time.
        var due=new RoomTransactionContext{role=x.role,playerName=x.playerName,day=x.day,momentIndex=x.momentIndex,operations=x.operations,population=x.population,crowdTrouble=x.crowdTrouble,nowMillis=checked(e.occurredAtMillis+120000-1)};
        return React(c,reactions,s,due,e.id,fallback);
    }
}
}
