/*
 * Advances officer and inmate records one tick at a time, where a tick is (day−1)×5 plus a moment
 * from 0 to 4. Every random outcome comes from a 32-bit FNV-1a hash of the seed, day, moment and
 * resident id, so a replay with the same inputs gives the same records. Advance reuses a saved
 * state only when its version and seed match. For each tick it then skips rostered-off officers,
 * pairs residents who share a room, picks the chow wave, and advances each record with
 * AdvanceRecord. Afterwards it pins player-connected residents to their live rooms and rebalances
 * housing blocks. Aggregate summarizes the result.
 */
using System;using System.Collections.Generic;using System.Linq;
namespace Bars.Gameplay{
 public sealed class NpcLifecycleRules{
  /// <summary>
  /// Capacities line up with the 1..1000 slot range: four housing blocks of 250 cover 1000 slots,
  /// and 11 chow waves of 96 cover them too (999/96+1 = 11).
  /// </summary>
  public const int SimulationVersion=2,MaxBatchSize=125,ChowCapacity=96,HousingBlockCapacity=250,MaxCatchUpMoments=35,MaxDiscipline=99,ChowWaves=11;
  public const string ChowRoom="services-main-chow-hall",SignedOutRoom="administration-staff-briefing",OffDutySummary="Off duty: a rostered day off, away from the institution.";
  /// <summary>
  /// Slots are clamped to 1..1000, then split into runs of 96. For example, slot 96 gives (95/96)+1
  /// = 1 and slot 97 gives (96/96)+1 = 2.
  /// </summary>
  public static int ChowWaveForSlot(int slot)=>(Math.Max(1,Math.Min(1000,slot))-1)/ChowCapacity+1;readonly GameplayCatalog catalog;
  /// <summary>
  /// Construction fails at once if the catalog lacks career rules, since levels and assignments
  /// come from it.
  /// </summary>
  public NpcLifecycleRules(GameplayCatalog catalog){this.catalog=catalog;if(!catalog.HasCareerRules)throw new ArgumentException("Lifecycle requires career rules");}
  static int Clamp(int value,int low,int high)=>Math.Max(low,Math.Min(high,value));
  /// <summary>
  /// TickFor(3,2) = 2×5+2 = 12. Advance undoes this with tick/5+1 and tick%5. The checked context
  /// turns overflow on very large days into an exception rather than wrapping.
  /// </summary>
  public static int TickFor(int day,int moment)=>checked((Math.Max(1,day)-1)*5+Clamp(moment,0,4));
  /// <summary>
  /// The result is compared with a 0..99 roll. Aggression 60, risk 50 and discipline 20 give 90/9 =
  /// 10, about a 10% incident chance; a negative sum clamps to 0.
  /// </summary>
  public static int IncidentThreshold(NpcBehavior behavior)=>Clamp((behavior.aggression+behavior.riskTolerance-behavior.discipline)/9,0,18);
  /// <summary>
  /// The threshold stays within 14..52. Sociability 80 and aggression 30 give 14+20+5 = 39.
  /// </summary>
  public static int SocialThreshold(NpcBehavior behavior)=>Clamp(14+behavior.sociability/4+behavior.aggression/6,14,52);
  /// <summary>
  /// Masking the sign bit keeps the result non-negative, so every "% n" pick made from it lands in
  /// 0..n−1.
  /// </summary>
  static int Hash(string value){unchecked{var h=2166136261u;foreach(var c in value)h=(h^c)*16777619u;return (int)(h&int.MaxValue);}}
  /// <summary>
  /// Indexes moments 0..4 of the catalog's shift list, so that list needs at least five entries.
  /// </summary>
  string MomentTitle(int moment)=>catalog.shifts.moments[Clamp(moment,0,4)].title.ToLowerInvariant();
  static readonly string[]Housing={"north-housing","south-housing","east-housing","west-housing"};
  /// <summary>
  /// Slots 1–250 map to north, 251–500 to south, 501–750 to east and 751–1000 to west; for example,
  /// slot 251 gives 250/250 = 1.
  /// </summary>
  static int Block(int slot)=>Clamp((Clamp(slot,1,1000)-1)/HousingBlockCapacity,0,3);
  static string HousingRoom(int slot,string suffix)=>Housing[Block(slot)]+"-"+suffix;
  /// <summary>
  /// The weights total 41, with the main yard and the gym drawn most often.
  /// </summary>
  static readonly (string Room,int Weight)[]OpenRecreation={("recreation-main-yard",9),("recreation-indoor-gym",8),("recreation-running-track",4),("recreation-basketball-court",4),("recreation-weight-cage",4),("recreation-handball-wall",4),("recreation-bleachers",4),("recreation-garden-plot",4)};
  /// <summary>
  /// Used when outdoor areas are closed: the gym plus every block's dayroom and both tiers, with
  /// weights totalling 80.
  /// </summary>
  static readonly (string Room,int Weight)[]IndoorRecreation=new[]{("recreation-indoor-gym",8)}.Concat(Housing.Select(z=>(z+"-dayroom",6))).Concat(Housing.SelectMany(z=>new[]{(z+"-lower-tier",6),(z+"-upper-tier",6)})).ToArray();
  /// <summary>
  /// Reduces the slot to 0..total−1, even when the slot is negative, then walks the cumulative
  /// weights. With the open list, slot 20 gives mark 20: the yard (9) leaves 11, the gym (8) leaves
  /// 3, and 3 &lt; 4 picks the running track.
  /// </summary>
  static string WeightedRoom(int slot,IReadOnlyList<(string Room,int Weight)>rooms){int total=rooms.Sum(r=>r.Weight),mark=((slot%total)+total)%total;foreach(var room in rooms){if(mark<room.Weight)return room.Room;mark-=room.Weight;}return rooms[^1].Room;}
  /// <summary>
  /// Returns null for rooms outside the four housing blocks; the capacity pass ignores those rooms.
  /// </summary>
  static string HousingZone(string location)=>Housing.FirstOrDefault(z=>location.StartsWith(z+"-",StringComparison.Ordinal));
  /// <summary>
  /// For example, "Kitchen Crew" and "kitchen-crew" both become "kitchencrew".
  /// </summary>
  static string NormalizeLabel(string value)=>new(value.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
  /// <summary>
  /// Only assignments for the resident's role whose minimum level has been reached are considered.
  /// If one's name matches the occupation, it wins. Otherwise a hash of id, occupation and level
  /// picks one, so the choice can change when the level changes.
  /// </summary>
  AssignmentDefinition AssignmentFor(OfflinePopulationResident resident,int level){var candidates=catalog.assignments.Where(a=>a.role==resident.role&&level>=a.minimumLevel).ToArray();return candidates.FirstOrDefault(a=>NormalizeLabel(a.name)==NormalizeLabel(resident.occupation))??candidates[Hash(resident.id+"|"+resident.occupation+"|assignment|"+level)%candidates.Length];}
  /// <summary>
  /// New records start at level-1 assignments. Officers join staff units 1–8. Other residents are
  /// unaffiliated in roughly one case in four (hash%4 == 0) and otherwise join crews 1–18.
  /// </summary>
  NpcLifecycleRecord Initial(OfflinePopulationResident resident,int tick,string seed)=>new()
  {residentId=resident.id,slot=resident.slot,role=resident.role,locationId=resident.locationId,assignmentId=AssignmentFor(resident,1).id,
   lastProcessedTick=tick,
   organizationId=resident.role=="Officer"?"staff-unit-"+(1+Hash(seed+"|staff-unit|"+resident.id)%8):Hash(seed+"|unaffiliated|"+resident.id)%4==0?"":"resident-crew-"+(1+Hash(seed+"|resident-crew|"+resident.id)%18)};
  /// <summary>
  /// Saved input is not written to. The caller stores the returned state, whose lastProcessedTick
  /// becomes the resume point for the next call.
  /// </summary>
  public NpcLifecycleAdvance Advance(NpcLifecycleState saved,string seed,OfflinePopulationResident[]residents,int day,int moment,string playerLocationId,OperationStatus operation=null,bool outdoorClosed=false,bool authoritative=true,ISet<string>connectedIds=null)
  {
   // Rejects a blank seed, a null roster, more than 999 residents, or a player room unknown to the
   // catalog.
   if(string.IsNullOrWhiteSpace(seed)||residents==null||residents.Length>999||catalog.Room(playerLocationId)==null)throw new ArgumentException("Invalid lifecycle request");
   connectedIds??=new HashSet<string>();
   var opStatus=operation??new OperationStatus();
   day=Math.Max(1,day);moment=Clamp(moment,0,4);var target=TickFor(day,moment);
   // Duplicate ids keep their first entry. Sorting by slot fixes the processing order, the pairing
   // order and the capacity order.
   var current=residents.GroupBy(r=>r.id).Select(g=>g.First()).OrderBy(r=>r.slot).ToArray();
   // Connected residents are left out of simulation and are pinned to their live location later.
   var eligible=current.Where(r=>!connectedIds.Contains(r.id)).ToArray();
   // A version or seed mismatch discards the saved state. The fresh state then starts at target−1,
   // so only the target tick is simulated.
   var compatible=saved is {simulationVersion:SimulationVersion} && saved.worldSeed==seed?saved:null;
   bool rollback=compatible!=null&&compatible.lastProcessedTick>target;
   compatible??=new NpcLifecycleState{worldSeed=seed,lastProcessedTick=target-1};
   var prior=compatible.records.ToDictionary(r=>r.residentId,StringComparer.Ordinal);
   // A saved record is reused only if its slot and role are unchanged. Otherwise a fresh one
   // starts at target−1, so catch-up ticks before the target skip it.
   var records=current.ToDictionary(r=>r.id,r=>prior.TryGetValue(r.id,out var p)&&p.slot==r.slot&&p.role==r.role?p.Copy():Initial(r,rollback?compatible.lastProcessedTick:target-1,seed),StringComparer.Ordinal);
   // Orders records by the current roster, which drops saved records for residents who are gone.
   NpcLifecycleState State(int tick)=>new NpcLifecycleState{worldSeed=seed,lastProcessedTick=tick,records=current.Select(r=>records[r.id]).ToArray()};
   // A saved tick ahead of the request, or a non-authoritative call, returns the state unchanged.
   // On rollback it reports at the saved tick; tick 12, for example, is reported as day 3, moment
   // 2.
   if(rollback||!authoritative)
   {var rolled=State(compatible.lastProcessedTick);return new NpcLifecycleAdvance{state=rolled,aggregate=Aggregate(rolled,eligible,rollback?compatible.lastProcessedTick/5+1:day,rollback?compatible.lastProcessedTick%5:moment)};}
   // Catch-up is capped at 35 ticks: last 10 and target 100 give max(11, 66) = 66, so ticks
   // 66..100 run. When already caught up, the result is target+1 and the loop does nothing.
   var first=Math.Min(Math.Max(compatible.lastProcessedTick+1,target-MaxCatchUpMoments+1),target+1);
   var eligibleById=eligible.ToDictionary(r=>r.id,StringComparer.Ordinal);
   for(int tick=first;tick<=target;tick++)
   {
    var tickDay=tick/5+1;var m=tick%5;
    // Officers rostered off for the day don't process this moment at all.
    var offDuty=new HashSet<string>(eligible.Where(r=>r.role=="Officer"&&!OfficerRosterRules.Worked(seed,r.id,tickDay)).Select(r=>r.id),StringComparer.Ordinal);
    var folded=new Dictionary<string,string>(StringComparer.Ordinal);
    // Residents sharing a room at the start of the tick form a ring by slot; slots 3, 7 and 9 pair
    // as 3→7, 7→9 and 9→3. A resident alone in a room gets no counterpart.
    foreach(var grp in eligible.Where(r=>!offDuty.Contains(r.id)).GroupBy(r=>records[r.id].locationId))
    {var ordered=grp.OrderBy(r=>r.slot).ToArray();if(ordered.Length>1)for(int j=0;j<ordered.Length;j++)folded[ordered[j].id]=ordered[(j+1)%ordered.Length].id;}
    // Connected residents in the chow hall, plus the player if there, take seats away from the
    // simulated wave.
    int connected=current.Count(r=>connectedIds.Contains(r.id)&&r.locationId==ChowRoom)+(playerLocationId==ChowRoom?1:0);
    // Held residents are excluded, so they never take a chow seat.
    var chow=ActiveChow(eligible.Where(r=>!Held(records[r.id],tick)).ToArray(),tickDay,m,connected);
    // Processes the slot-ordered roster in chunks of MaxBatchSize; Aggregate reports the chunk
    // count.
    for(int offset=0;offset<eligible.Length;offset+=MaxBatchSize)
      foreach(var resident in eligible.Skip(offset).Take(MaxBatchSize))
      {
       // Skips records already at this tick, such as those created at target−1 during earlier
       // catch-up ticks.
       if(records[resident.id].lastProcessedTick>=tick)continue;
       if(offDuty.Contains(resident.id)){records[resident.id]=OffDutyRecord(records[resident.id],tickDay,m);continue;}
       var foldedTo=folded.TryGetValue(resident.id,out var t)?t:null;
       // Because the roster runs in slot order, the ring's wrap-around counterpart (the lowest
       // slot) has already been advanced in this tick when it is read here.
       records[resident.id]=AdvanceRecord(records[resident.id],resident,foldedTo==null?null:eligibleById[foldedTo],foldedTo==null?null:records[foldedTo],seed,tickDay,m,chow.Contains(resident.id),opStatus,outdoorClosed);
      }
    foreach(var resident in current.Where(r=>connectedIds.Contains(r.id)))
    {var rec=records[resident.id];if(rec.lastProcessedTick<tick){rec.locationId=resident.locationId;rec.lastProcessedTick=tick;rec.day=tickDay;rec.momentIndex=m;rec.lastEarnedXp=rec.lastEarnedCredits=0;rec.lastMealKey="";rec.promotedThisTick=rec.organizationChangedThisTick=false;rec.lastSummary="Nearby player control continued through "+MomentTitle(m)+".";}}
    // Runs after every tick, so the next tick's pairing sees rebalanced rooms.
    EnforceCapacities(records,current,connectedIds,playerLocationId);
   }
   var final=State(Math.Max(compatible.lastProcessedTick,target));
   return new NpcLifecycleAdvance{state=final,aggregate=Aggregate(final,eligible,day,moment)};
  }
  NpcLifecycleRecord AdvanceRecord(NpcLifecycleRecord before,OfflinePopulationResident resident,OfflinePopulationResident other,NpcLifecycleRecord otherRecord,string seed,int day,int moment,bool atChow,OperationStatus operation,bool outdoorClosed)
  {
   // Fatigue of 85 or more at the start makes this a rest tick: no fatigue gain, no duty, and a
   // reduced payout.
   bool officer=resident.role=="Officer";var newDay=before.day!=day;bool wasTired=before.fatigue>=85;
   // Moments 0, 2 and 4 are the breakfast, lunch and dinner slots, using bits 1, 2 and 4. Odd
   // moments have no meal, and the mask resets on a new day.
   int masks=newDay?0:before.mealMask;var slot=moment%2==0?moment/2:-1;int mask=slot<0?0:1<<slot;
   bool meal=slot>=0&&(masks&mask)==0;var mealName=slot<0?"":new[]{"breakfast","lunch","dinner"}[slot];var mealTitle=mealName.Length==0?"":char.ToUpperInvariant(mealName[0])+mealName[1..];
   // Recovery of 24 applies on a new day, at moment 0, or when tired; these cases do not stack.
   var fatigue=(newDay||(moment==0))|wasTired?Math.Max(0,before.fatigue-24):before.fatigue;
   // Pay uses the assignment held before this tick's XP is added; the room uses the level reached
   // after it.
   int beforeLevel=catalog.LevelForXp(before.careerXp);var beforeAssignment=AssignmentFor(resident,beforeLevel);
   var behavior=resident.persona.behaviorWeights;int eventTick=TickFor(day,moment);
   // An encounter needs a counterpart, moment 2 or 3, and a roll under the threshold; roll 20
   // against threshold 39 triggers one.
   var socialRoll=Hash(seed+"|"+day+"|"+moment+"|"+resident.id+"|social")%100;var socialThreshold=SocialThreshold(behavior);var socialIncident=other!=null&&otherRecord!=null&&moment is>=2 and<=3&&socialRoll<socialThreshold;var otherOrg=otherRecord?.organizationId??"";var otherName=other?.displayName??"another resident";
   // The first matching rule decides the kind. For example, an officer with empathy 70 meeting an
   // inmate gets "welfare-check" before "staff-order" is considered.
   string socialKind=!socialIncident?"":officer&&other.role=="Officer"&&behavior.honesty<42?"misconduct-pressure":officer&&other.role=="Inmate"&&behavior.empathy>=62?"welfare-check":officer&&other.role=="Inmate"?"staff-order":before.organizationId.Length>0&&before.organizationId==otherOrg?"crew-check-in":before.organizationId.Length>0&&otherOrg.Length>0&&before.organizationId!=otherOrg&&behavior.aggression>=55?"gang-friction":behavior.honesty<38?"rumor-trade":behavior.cooperation>=58?"favor-exchange":"argument";
   var trustDelta=socialKind is "welfare-check"or"crew-check-in"or"favor-exchange"?2:socialKind=="rumor-trade"?1:socialKind.Length==0?0:-2;
   var tensionDelta=socialKind=="gang-friction"?5:socialKind is "misconduct-pressure"or"staff-order"or"argument"?3:socialKind is "welfare-check"or"crew-check-in"or"favor-exchange"?-2:0;
   // Officers never change unit here. An unaffiliated inmate joins the counterpart's crew if
   // loyalty plus cooperation is at least 120 and roll%5 == 0. A member leaves when tension plus
   // delta reaches 78 and roll%7 == 0; tension 76 with gang-friction (+5) and roll 35 leaves.
   var organizationId=!socialIncident||officer?before.organizationId:before.organizationId.Length==0&&otherOrg.StartsWith("resident-crew-",StringComparison.Ordinal)&&behavior.loyalty+behavior.cooperation>=120&&socialRoll%5==0?otherOrg:before.organizationId.Length>0&&before.socialTension+tensionDelta>=78&&socialRoll%7==0?"":before.organizationId;
   bool organizationChanged=organizationId!=before.organizationId;
   // A separate hash key keeps the incident roll independent of the social roll.
   var discipline=Hash(seed+"|"+day+"|"+moment+"|"+resident.id+"|discipline")%100;var incidentThreshold=IncidentThreshold(behavior);
   bool held=Held(before,eventTick);bool injured=discipline<incidentThreshold;bool work=moment==1;
   // Officers count a shift every moment; inmates only at moment 1, and neither while tired or
   // held.
   bool duty=!wasTired&&!held&&(officer||work);
   // Each moment adds {4, 9, 7, 10, 6} unless tired, plus 4 if injured, minus 9 for a meal.
   // Fatigue 50 at moment 1 with no meal or injury gives 59.
   var nextFatigue=Clamp(fatigue+(wasTired?0:new[]{4,9,7,10,6}[moment])+(injured?4:0)-(meal?9:0),0,100);
   // Injury at fatigue 75 or more costs 3; an injury at lower fatigue, or fatigue of 92 or more,
   // costs 1. A meal restores 1, and health never drops below 1.
   var healthLoss=injured&&nextFatigue>=75?3:!injured&&nextFatigue<92?0:1;var nextHealth=Clamp(before.health-healthLoss+(meal&&before.health<100?1:0),1,100);
   // With threshold 10, a roll under 3 adds two discipline points instead of one.
   var extraIncidents=injured?1+(discipline<incidentThreshold/3?1:0):0;
   // Pay is 0 while held or during an active operation that requires transfer, and 1 while tired.
   // Officers get 2+payBonus/4, at least 2. Inmates get payBonus at work, at least 1, and 1
   // otherwise.
   var cashEarned=held?0:operation.Active&&operation.transferRequired?0:wasTired?1:officer?Math.Max(2,2+beforeAssignment.payBonus/4):work?Math.Max(1,beforeAssignment.payBonus):1;
   // With duty and ambition 70, xp is 4+3+2 = 9; it is never below 2.
   var xpEarned=Math.Max(2,4+(duty?3:1)+behavior.ambition/35-(injured?1:0));var newXp=before.careerXp+xpEarned;var newLevel=catalog.LevelForXp(newXp);var assignment=AssignmentFor(resident,newLevel);
   // Room priority runs: segregation, current room during an operation, rest location, chow hall
   // for the sampled wave, then the schedule.
   var room=held?before.segregationRoomId:operation.Active?before.locationId:wasTired&&officer?SignedOutRoom:wasTired?HousingRoom(resident.slot,resident.slot%2==0?"lower-tier":"upper-tier"):atChow?ChowRoom:ScheduledRoom(resident,assignment,moment,outdoorClosed);
   string mealClause=!meal?"":held?" "+mealTitle+" came by tray to the cell door.":wasTired?" Received "+mealName+" during the rest period.":officer?" Used staff meal relief for "+mealName+".":operation.Active?" "+mealTitle+" arrived by controlled tray.":" Attended "+mealName+" in chow pull "+ChowWaveForSlot(resident.slot)+(atChow?"; this sampled pull is still clearing the chow hall.":", then returned to the scheduled assignment.");
   string incidentClause=injured?" A conduct incident added discipline and fatigue.":"";
   string socialClause=socialKind switch{"misconduct-pressure"=>$" {otherName} pressed for silence about questionable staff conduct.","welfare-check"=>$" Completed a welfare check with {otherName}; trust improved.","staff-order"=>$" Gave {otherName} a direct order; tension rose.","crew-check-in"=>$" Checked in with {otherName} about crew expectations.","gang-friction"=>$" A tense encounter with {otherName} sharpened friction between crews.","rumor-trade"=>$" Traded an uncertain rumor with {otherName}.","favor-exchange"=>$" Exchanged a small favor with {otherName}; trust improved.","argument"=>$" An argument with {otherName} raised tension.",_=>""};
   socialClause+=organizationChanged?organizationId.Length>0?" Joined "+organizationId.Replace('-',' ')+".":" Cut ties with the prior crew.":"";
   var promoted=newLevel>beforeLevel?" Promoted to level "+newLevel+".":"";
   // Room lookups here need every location produced above to exist in the catalog.
   var action=held?$"Held in {catalog.Room(before.segregationRoomId).shortName} on a hearing officer's sanction.":operation.Active?$"Assigned to {operation.phase.ToLowerInvariant()} response during {MomentTitle(moment)}.":wasTired&&officer?$"Slept during authorized staff relief in Staff Briefing after routing from {catalog.Room(before.locationId).shortName}.":wasTired?$"Slept in assigned housing while the institution continued through {MomentTitle(moment)}.":officer?$"Patrolled from {catalog.Room(before.locationId).shortName} to {catalog.Room(room!).shortName} for {assignment.name} duties.":work?$"Completed {assignment.name} work during {MomentTitle(moment)}.":$"Followed the inmate schedule through {MomentTitle(moment)}.";
   action+=mealClause+incidentClause+socialClause+promoted;
   // Counters are capped and the summary is cut to 180 characters. Once the hold has passed, the
   // segregation room clears to "" and the end tick to −1.
   var record=before.Copy();record.assignmentId=assignment.id;record.locationId=room;record.lastProcessedTick=eventTick;record.day=day;record.momentIndex=moment;record.mealMask=masks|mask;record.commissaryCredits=Math.Min(999999,before.commissaryCredits+cashEarned);record.careerXp=Math.Min(9999999,newXp);record.fatigue=nextFatigue;record.health=nextHealth;record.discipline=Clamp(before.discipline+extraIncidents,0,MaxDiscipline);record.shiftsCompleted=record.shiftsCompleted+(duty?1:0);record.mealsCompleted=record.mealsCompleted+(meal?1:0);record.lastEarnedCredits=cashEarned;record.lastEarnedXp=xpEarned;record.lastMealKey=meal?day+":"+mealName:"";record.promotedThisTick=newLevel>beforeLevel;record.organizationId=organizationId;record.socialTrust=Clamp(before.socialTrust+trustDelta,-100,100);record.socialTension=Clamp(before.socialTension+tensionDelta,0,100);record.socialIncidents=record.socialIncidents+(socialIncident?1:0);record.lastCounterpartId=socialIncident?other!.id:before.lastCounterpartId;record.lastIncidentType=socialKind.Length>0?socialKind:before.lastIncidentType;record.lastSocialIncidentTick=socialIncident?eventTick:before.lastSocialIncidentTick;record.organizationChangedThisTick=organizationChanged;record.lastSummary=action[..Math.Min(180,action.Length)];record.segregationRoomId=held?before.segregationRoomId:"";record.segregationUntilTick=held?before.segregationUntilTick:-1;return record;
  }
  /// <summary>
  /// The end tick is exclusive: a record held until tick 20 is free at tick 20.
  /// </summary>
  public static bool Held(NpcLifecycleRecord record,int tick)=>!string.IsNullOrEmpty(record.segregationRoomId)&&tick<record.segregationUntilTick;
  // Rostered-off entry: the record is parked in staff briefing for the tick with no earnings;
  // fatigue recovers on a new day or at the first moment.
  static NpcLifecycleRecord OffDutyRecord(NpcLifecycleRecord before,int day,int moment)
  {var newDay=before.day!=day;var record=before.Copy();record.locationId=SignedOutRoom;record.lastProcessedTick=TickFor(day,moment);record.day=day;record.momentIndex=moment;record.mealMask=newDay?0:before.mealMask;record.fatigue=newDay||moment==0?Math.Max(0,before.fatigue-24):before.fatigue;record.lastEarnedCredits=0;record.lastEarnedXp=0;record.lastMealKey="";record.promotedThisTick=false;record.organizationChangedThisTick=false;record.lastSummary=OffDutySummary;return record;}
  /// <summary>
  /// Officers rotate through rooms by slot%3 at moments 2 and 3 and are signed out at moment 4.
  /// Inmates get the lower tier, work, recreation, dayroom, then a tier chosen by slot parity.
  /// </summary>
  static string ScheduledRoom(OfflinePopulationResident r,AssignmentDefinition assignment,int moment,bool closed)
  {
   if(r.role=="Officer")return moment switch{3=>new[]{"health-triage-desk","administration-interview-room","movement-central-control"}[r.slot%3],2=>new[]{"recreation-recreation-office","services-mail-room","movement-central-control"}[r.slot%3],1=>OfficerDutyRoom(assignment.id,r.slot),0=>HousingRoom(r.slot,"officer-station"),_=>SignedOutRoom};
   return moment switch{3=>HousingRoom(r.slot,"dayroom"),2=>WeightedRoom(r.slot,closed?IndoorRecreation:OpenRecreation),1=>InmateWorkRoom(assignment.id,r.slot),0=>HousingRoom(r.slot,"lower-tier"),_=>HousingRoom(r.slot,r.slot%2==0?"lower-tier":"upper-tier")};
  }
  /// <summary>
  /// Unknown assignments fall back to the dayroom of the resident's housing block.
  /// </summary>
  static string InmateWorkRoom(string assignment,int slot)=>assignment switch
  {"kitchen-crew"=>"services-kitchen-line",
   "laundry-worker"=>"north-housing-laundry-cage",
   "grounds-crew"=>"recreation-garden-plot",
   "chapel-orderly"=>"services-chapel",
   "industries-assembler"=>"industries-assembly-floor",
   "warehouse-clerk"=>"industries-warehouse-aisle",
   "maintenance-helper"=>"industries-maintenance-bay",
   "library-aide"=>"education-law-library",
   "education-tutor"=>"education-main-classroom",
   "barber"=>"services-barber-station",
   "peer-mentor"=>"education-instructor-office",
   _=>HousingRoom(slot,"dayroom")
  };
  /// <summary>
  /// Unlisted posts fall back to the officer station of the resident's block.
  /// </summary>
  static string OfficerDutyRoom(string assignment,int slot)=>assignment switch{"yard-officer"=>"recreation-recreation-office","visitation-officer"=>"visitation-staff-post","receiving-officer"or"transport-officer"=>"movement-transfer-bay","hospital-officer"=>"health-triage-desk","control-room-operator"=>"movement-central-control","programs-officer"=>"education-program-corridor","intelligence-officer"or"headquarters-investigator"=>"administration-internal-review","shift-commander" or "operations-chief" or "executive-command"or"headquarters-liaison"=>"administration-command-corridor",_=>HousingRoom(slot,"officer-station")};
  /// <summary>
  /// Waves rotate three per day: day 1 serves waves 1, 2 and 3, day 2 starts at wave 4, and wave 11
  /// wraps to 1. The lowest slots are seated first, and connected seats shrink the wave.
  /// </summary>
  static HashSet<string> ActiveChow(OfflinePopulationResident[] residents,int day,int moment,int connected)
  {if(moment%2!=0)return new();var wave=((day-1)*3+moment/2)%ChowWaves+1;return new HashSet<string>(residents.Where(r=>r.role=="Inmate"&&ChowWaveForSlot(r.slot)==wave).OrderBy(r=>r.slot).Take(Math.Max(0,ChowCapacity-connected)).Select(r=>r.id),StringComparer.Ordinal);}
  /// <summary>
  /// The player and connected residents are counted first. Then each other resident in slot order
  /// keeps a block with room, moves to the first block with room, or stays put if all are full;
  /// every resident is counted either way.
  /// </summary>
  static void EnforceCapacities(Dictionary<string,NpcLifecycleRecord> records,OfflinePopulationResident[] residents,ISet<string> connected,string playerLocation)
  {var counts=Housing.ToDictionary(z=>z,z=>0);void Count(string location){var z=HousingZone(location);if(z!=null)counts[z]++;}Count(playerLocation);foreach(var r in residents.Where(r=>connected.Contains(r.id)))Count(r.locationId);foreach(var resident in residents.Where(r=>!connected.Contains(r.id)).OrderBy(r=>r.slot)){var record=records[resident.id];var housing=HousingZone(record.locationId);if(housing!=null){var zone=counts[housing]<HousingBlockCapacity?housing:Housing.FirstOrDefault(z=>counts[z]<HousingBlockCapacity)??housing;counts[zone]++;if(zone!=housing)record.locationId=zone+"-lower-tier";}}}
  /// <summary>
  /// Processed counts only include records stamped at the reported tick, while chow, fatigue,
  /// injury and discipline figures cover all simulated records. Average fatigue uses integer
  /// division.
  /// </summary>
  NpcLifecycleAggregate Aggregate(NpcLifecycleState state,OfflinePopulationResident[] eligible,int day,int moment)
  {int tick=TickFor(day,moment);var ids=new HashSet<string>(eligible.Select(r=>r.id));var simulated=state.records.Where(r=>ids.Contains(r.residentId)).ToArray();var current=simulated.Where(r=>r.lastProcessedTick==tick).ToArray();return new NpcLifecycleAggregate{day=day,momentIndex=moment,momentTitle=MomentTitle(moment),simulatedResidents=simulated.Length,processedResidents=current.Length,boundedBatches=(current.Length+MaxBatchSize-1)/MaxBatchSize,mealsResolved=current.Count(r=>r.lastMealKey.StartsWith(day+":",StringComparison.Ordinal)),inmateJobsCompleted=current.Count(r=>r.role=="Inmate"&&moment==1),officerDutiesCompleted=current.Count(r=>r.role=="Officer"&&OfficerRosterRules.Worked(state.worldSeed,r.residentId,day)),creditsEarned=current.Sum(r=>r.lastEarnedCredits),xpEarned=current.Sum(r=>r.lastEarnedXp),promotions=current.Count(r=>r.promotedThisTick),residentsAtChow=simulated.Count(r=>r.locationId==ChowRoom),averageFatigue=simulated.Length==0?0:simulated.Sum(r=>r.fatigue)/simulated.Length,residentsInjured=simulated.Count(r=>r.health<100),disciplineCases=simulated.Count(r=>r.discipline>0),socialIncidents=current.Count(r=>r.lastSocialIncidentTick==tick),organizationChanges=current.Count(r=>r.organizationChangedThisTick)};}
  // Applies room-incident injuries to the matching records of a copy of the state.
  public static NpcLifecycleState RecordRoomIncident(NpcLifecycleState state,IReadOnlyDictionary<string,int> injuries,int fatigue=8,int discipline=1,string type="room-fight",int? tick=null)
  {if(injuries.Count==0)return state.Copy();var copy=state.Copy();foreach(var r in copy.records)if(injuries.TryGetValue(r.residentId,out var hit)){r.health=Clamp(r.health-Math.Max(0,hit),1,100);r.fatigue=Clamp(r.fatigue+fatigue,0,100);r.discipline=Clamp(r.discipline+discipline,0,99);r.socialIncidents++;r.lastIncidentType=type;r.lastSocialIncidentTick=tick??state.lastProcessedTick;r.lastSummary=r.health<=20?"Needs medical attention after a room incident.":"Marked by a room incident; carrying on.";}return copy;}
 }
}
