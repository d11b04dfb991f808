/*
 * Runs emergency operations. It looks up an emergency definition in the event catalog, turns it
 * into a countdown status with a phase label, and advances that status each turn. A new emergency
 * replaces the running one only when its rarity ranks at least as high. While a status is active,
 * the other methods answer what it permits: whether a room can be used, whether meals must be
 * delivered, which notices to show, and whether a move between rooms is allowed. Travel checks use
 * a breadth-first search over connected rooms that routes around closed rooms, so people may only
 * step closer to an allowed room.
 */
using System;
using System.Linq;

namespace Bars.Gameplay {
    public static class EmergencyRules {
        /// <summary>
        /// Room id used as the relocation target. ShelterRoom and SecureRoom accept it even when
        /// its type is in neither list.
        /// </summary>
        public const string StagingRoom = "movement-emergency-staging";
        /// <summary>
        /// Room types an officer may enter during shelter-in-place or secure recall, regardless of
        /// distance.
        /// </summary>
        static readonly string[] Essential = {"housing","program","work","medical","official","service","movement"};
        /// <summary>
        /// Room types officers head for during an evacuation; no other role may travel at all in
        /// that mode.
        /// </summary>
        static readonly string[] EvacuationDuty = {"medical","official","service"};
        static readonly string[] Shelter = {"housing","program","work","medical","official","social","service"};
        static readonly string[] Secure = {"housing","medical","official","service"};
        /// <summary>
        /// Any other rarity string ranks 0, so it can only replace a running emergency that also
        /// ranks 0.
        /// </summary>
        static int Priority(string rarity){return rarity=="CRITICAL"?3:rarity=="MAJOR"?2:rarity=="OPERATIONAL"?1:0;}
        /// <summary>
        /// Starts an emergency at its full catalog duration, which Restore then clamps; an unknown
        /// type yields a default status.
        /// </summary>
        public static OperationStatus Activate(EventCatalog c,string type){
            var p=c.emergencies.FirstOrDefault(e=>e.eventType==type);
            return p==null?new OperationStatus():Restore(c,type,p.durationTurns,p.durationTurns);
        }
        /// <summary>
        /// Rebuilds a status from a type and a countdown, re-reading the definition from the
        /// catalog so only the counts need storing. Array fields are cloned so later edits to the
        /// status leave the catalog definition untouched.
        /// </summary>
        public static OperationStatus Restore(EventCatalog c,string type,int remaining,int total){
            var p=c.emergencies.FirstOrDefault(e=>e.eventType==type);
            // Clamps total to 1..12 and remaining to 0..total. For example, remaining 5 of total
            // 20 becomes 5 of 12, and remaining 15 of 20 becomes 12 of 12.
            total=Math.Max(1,Math.Min(12,total));remaining=Math.Max(0,Math.Min(total,remaining));
            // A zero countdown or an unknown type ends the emergency with a default status.
            if(p==null||remaining==0)return new OperationStatus();
            // The order of checks matters. Remaining 1 is always RECOVERY REVIEW, even when total
            // is 1, so a one-turn emergency skips its opening phase. A full count gets the mode's
            // opening phase, and anything between gets its sustained phase. Unlisted modes fall
            // back to ALERT, then MONITORING.
            string phase=remaining<=1?"RECOVERY REVIEW":remaining==total?(p.movementMode=="EVACUATION"?"SECURE EVACUATION":p.movementMode=="SHELTER_IN_PLACE"?"IMMEDIATE SHELTER":p.movementMode=="SECURE_RECALL"?"CONTROLLED RECALL":p.movementMode=="MODIFIED_OPERATIONS"?"LOCALIZED RESPONSE":"ALERT"):(p.movementMode=="EVACUATION"?"TRANSFER AND ACCOUNTABILITY":p.movementMode=="SHELTER_IN_PLACE"?"SUSTAINED SHELTER":p.movementMode=="SECURE_RECALL"?"ESSENTIAL SERVICES":p.movementMode=="MODIFIED_OPERATIONS"?"MODIFIED OPERATIONS":"MONITORING");
            return new OperationStatus{eventType=type,title=p.title,rarity=p.rarity,phase=phase,movementMode=p.movementMode,turnsRemaining=remaining,totalTurns=total,affectedServices=(string[])p.affectedServices.Clone(),inmateImpact=p.inmateImpact,officerDuty=p.officerDuty,closedRoomTypes=(string[])p.closedRoomTypes.Clone(),closedRoomIds=(string[])p.closedRoomIds.Clone(),relocateFromRoomTypes=(string[])p.relocateFromRoomTypes.Clone(),relocateFromRoomIds=(string[])p.relocateFromRoomIds.Clone(),emergencyMealDelivery=p.emergencyMealDelivery,relocateAll=p.relocateAll,transferRequired=p.transferRequired};
        }
        public static OperationStatus AfterTurn(EventCatalog c,OperationStatus previous,string incomingType){
            // Counts the running emergency down by one; with one turn left, Restore receives 0 and
            // returns a default status.
            var kept=previous.Active?Restore(c,previous.eventType,previous.turnsRemaining-1,previous.totalTurns):new OperationStatus();
            var incoming=c.emergencies.FirstOrDefault(e=>e.eventType==incomingType);
            // The same type arriving again does not restart the countdown.
            if(incoming==null || (previous.Active && incoming.eventType==previous.eventType))return kept;
            // A lower-ranked arrival is dropped, and an equal or higher one replaces the current
            // emergency at its full duration. For example, with MAJOR running, an OPERATIONAL
            // arrival scores 1 against 2 and MAJOR is kept.
            if(kept.Active && Priority(incoming.rarity)<Priority(kept.rarity))return kept;
            return Activate(c,incoming.eventType);
        }
        /// <summary>
        /// People in relocated rooms report the staging room as their location; everyone else keeps
        /// their own room.
        /// </summary>
        public static string RelocatedRoom(OperationStatus status,RoomDefinition room){return status.Active && (status.relocateAll || status.relocateFromRoomTypes.Contains(room.type) || status.relocateFromRoomIds.Contains(room.id))?StagingRoom:room.id;}
        public static string MovementLabel(string mode){return mode=="MODIFIED_OPERATIONS"?"Modified operations":mode=="SECURE_RECALL"?"Secure recall":mode=="SHELTER_IN_PLACE"?"Shelter in place":mode=="EVACUATION"?"Institution evacuation":"Normal operations";}
        public static string NextReview(OperationStatus status){return status.Active?"After the next resolved turn":"Normal schedule";}
        public static string StatusNotice(OperationStatus previous,OperationStatus selected,RoomDefinition room){
            // An empty string means no notice; the resumed message appears only on the turn an
            // active status ends.
            if(!selected.Active)return previous.Active?"Normal operations resumed after command completed its recovery review.":"";
            string prefix=selected.title+": "+selected.phase+". ";string tail=" Next review: "+NextReview(selected).ToLowerInvariant()+".";
            // Checks run from widest to narrowest: transfer, full relocation, the viewer's own
            // room being relocated, then the plain mode label.
            if(selected.transferRequired)return prefix+"The full population is at Emergency Staging; an external transfer is required."+tail;
            if(selected.relocateAll)return prefix+"The full 1000-resident population is accounted for at Emergency Staging."+tail;
            if(selected.relocateFromRoomTypes.Contains(room.type)||selected.relocateFromRoomIds.Contains(room.id))return prefix+"People from the affected area were counted into Emergency Staging while the rest of the institution remains sheltered in place."+tail;
            return prefix+MovementLabel(selected.movementMode)+"."+tail;
        }
        /// <summary>
        /// Joins a notice and a status update under a heading, returning whichever is non-blank
        /// alone when the other is blank.
        /// </summary>
        public static string ComposeNotice(string notice,string status){return string.IsNullOrWhiteSpace(notice)?status:string.IsNullOrWhiteSpace(status)?notice:notice+"\n\nOPERATIONS UPDATE\n"+status;}

        static bool Closed(OperationStatus status,RoomDefinition room){return status.closedRoomTypes.Contains(room.type)||status.closedRoomIds.Contains(room.id);}
        static bool ShelterRoom(RoomDefinition r){return r.id==StagingRoom||Shelter.Contains(r.type);}
        static bool SecureRoom(RoomDefinition r){return r.id==StagingRoom||Secure.Contains(r.type);}
        /// <summary>
        /// Shelter, recall and evacuation block room actions everywhere; other modes block them
        /// only in closed rooms.
        /// </summary>
        public static bool RoomActionsAllowed(OperationStatus status,RoomDefinition room){return !status.Active || (!Closed(status,room) && (status.movementMode=="NORMAL"||status.movementMode=="MODIFIED_OPERATIONS"));}
        /// <summary>
        /// Meals are delivered at staging, when the emergency says so, or whenever the main chow
        /// hall is closed.
        /// </summary>
        public static bool RequiresMealDelivery(GameplayCatalog c,OperationStatus status,string locationId){return status.Active && (locationId==StagingRoom || status.emergencyMealDelivery || Closed(status,c.Room("services-main-chow-hall")));}
        public static bool CanTravel(GameplayCatalog c,OperationStatus status,RoomDefinition current,RoomDefinition destination,string role){
            // Staying in place is always permitted, and without an emergency any move is.
            if(!status.Active || destination.id==current.id)return true;
            if(Closed(status,destination))return false;
            bool staff=role=="Officer" && Essential.Contains(destination.type);
            if(status.movementMode=="EVACUATION"){
                // Officers are steered toward a duty room of a different type than their current
                // one, so an officer in a medical room heads for official or service rooms.
                string[] targets=EvacuationDuty.Where(t=>t!=current.type).ToArray();
                return role=="Officer" && (destination.type=="movement" || EvacuationDuty.Contains(destination.type) || Advances(c,status,current,destination,r=>targets.Contains(r.type)));
            }
            // Officers may enter essential rooms. Anyone else may move only when not yet in a
            // shelter room, and only if the step strictly shortens the route to one; once
            // sheltered, they stay put.
            if(status.movementMode=="SHELTER_IN_PLACE")return staff || (!ShelterRoom(current) && Advances(c,status,current,destination,ShelterRoom));
            if(status.movementMode=="SECURE_RECALL")return staff || (!SecureRoom(current) && Advances(c,status,current,destination,SecureRoom));
            // Normal and modified operations leave travel unrestricted apart from closed
            // destinations.
            return true;
        }
        /// <summary>
        /// Needs a strictly shorter distance. If neither room can reach an allowed room, both
        /// distances are int.MaxValue and the step is refused.
        /// </summary>
        static bool Advances(GameplayCatalog c,OperationStatus s,RoomDefinition current,RoomDefinition target,Func<RoomDefinition,bool> allowed){return Distance(c,s,target,allowed)<Distance(c,s,current,allowed);}
        /// <summary>
        /// Breadth-first search for the step count to the nearest allowed, open room; closed rooms
        /// are neither targets nor passed through, though a closed start still expands. For
        /// example, if A connects to B and B to shelter C, this returns 2 from A and 1 from B, so
        /// moving from A to B advances.
        /// </summary>
        static int Distance(GameplayCatalog c,OperationStatus s,RoomDefinition start,Func<RoomDefinition,bool> allowed){
            if(allowed(start)&&!Closed(s,start))return 0;
            var seen=new System.Collections.Generic.HashSet<string>{start.id};
            var q=new System.Collections.Generic.Queue<(RoomDefinition room,int distance)>();q.Enqueue((start,0));
            // Ids are added to seen before the closed check, so a closed room is skipped once and
            // never revisited.
            while(q.Count>0){var n=q.Dequeue();foreach(string id in n.room.connectedLocationIds) if(seen.Add(id)){var r=c.Room(id);if(Closed(s,r))continue;if(allowed(r))return n.distance+1;q.Enqueue((r,n.distance+1));}}
            return int.MaxValue;
        }
    }
}
