/*
 * Gameplay rules written as functions over serializable data: commissary purchases, catalog
 * checks, room-catalog migration, condition and injury updates, jacket and weather effects, and
 * located combat damage. Each catalog class is filled from data, then its Validate throws
 * ArgumentException on any shape it does not accept, and the rule classes read it afterwards. The
 * rule methods work on copies of meters, conditions and jackets and return new results, while
 * Migrate edits the passed state in place. Scar rolls come from StableHash over a seed string, so
 * the same seed, resident and day always give the same roll.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    [Serializable] public sealed class CommissaryCatalog
    {
        /// <summary>
        /// Validate requires exactly 20 items, meters fixed to the range 0..99, and a 64-character
        /// content digest.
        /// </summary>
        public int schemaVersion; public int meterMinimum; public int meterMaximum; public string sourceVersion; public string contentDigest; public SourceDigest[] sources; public CommissaryItem[] items;
        /// <summary>
        /// Returns the first item whose id matches, or null when the id is absent or the item array
        /// is null; Purchase treats null as an unknown item.
        /// </summary>
        public CommissaryItem Item(string id){ return items == null ? null : items.FirstOrDefault(i=>i.id==id); }
        public void Validate()
        {
            var axes=new[]{"respect","trust","integrity","heat","resolve","purpose"};
            // Every item must raise one of the six axes that Purchase's switch handles, by 1 or 2,
            // at a price of at least 1. Ids must also be unique.
            if (schemaVersion!=1 || contentDigest == null || contentDigest.Length!=64 || sources == null || sources.Length==0 || items == null || items.Length!=20 || meterMinimum!=0 || meterMaximum!=99 || items.Select(i=>i.id).Distinct().Count()!=items.Length || items.Any(i=>i==null || string.IsNullOrWhiteSpace(i.id) || string.IsNullOrWhiteSpace(i.name) || i.price<1 || i.boostAmount<1 || i.boostAmount>2 || !axes.Contains(i.boostAxis) || string.IsNullOrWhiteSpace(i.axisLabel))) throw new ArgumentException("Unsupported commissary catalog");
        }
    }
    /// <summary>
    /// On success refused stays false and meters, credits and ownedItemIds hold the new values; on
    /// refusal only the flags and message are set.
    /// </summary>
    public sealed class CommissaryOutcome { public bool refused; public bool unknownItem; public string message; public CareerMeters meters; public int credits; public string[] ownedItemIds; }
    public static class CommissaryRules
    {
        public const string UnknownItem="That commissary item does not exist.", AlreadyOwned="That property is already in your locker.", MoreCredits="More earned commissary credits are required.";
        /// <summary>
        /// The checks run in order (unknown item, already owned, too few credits), so an owned item
        /// is refused before its price is checked. The inputs are not changed: meters are copied
        /// and a new owned array is built.
        /// </summary>
        public static CommissaryOutcome Purchase(CommissaryCatalog catalog,string itemId,CareerMeters current,int credits,IReadOnlyList<string> owned)
        {
            // Keeps a boosted meter inside the catalog range, e.g. respect 98 plus a boost of 2
            // gives 99, not 100.
            int Clamp(int value)=>Math.Max(catalog.meterMinimum,Math.Min(catalog.meterMaximum,value));
            var item=catalog.Item(itemId);
            if(item==null)return new CommissaryOutcome{refused=true,unknownItem=true,message=UnknownItem};
            if(owned.Contains(item.id))return new CommissaryOutcome{refused=true,message=AlreadyOwned};
            if(credits<item.price)return new CommissaryOutcome{refused=true,message=MoreCredits};
            var updated=current.Copy();
            // Only the meter named by boostAxis changes. An axis outside the six raises
            // ArgumentException, which Validate already rules out for a validated catalog.
            switch(item.boostAxis){case "respect":updated.respect=Clamp(updated.respect+item.boostAmount);break;case "trust":updated.trust=Clamp(updated.trust+item.boostAmount);break;case "integrity":updated.integrity=Clamp(updated.integrity+item.boostAmount);break;case "heat":updated.heat=Clamp(updated.heat+item.boostAmount);break;case "resolve":updated.resolve=Clamp(updated.resolve+item.boostAmount);break;case "purpose":updated.purpose=Clamp(updated.purpose+item.boostAmount);break;default:throw new ArgumentException("Unsupported commissary axis");}
            // The price is subtracted here after the credit check above, so credits never go
            // negative, and the item id is appended to a new owned array.
            return new CommissaryOutcome{meters=updated,credits=credits-item.price,ownedItemIds=owned.Concat(new[]{item.id}).ToArray(),message=item.name+" is now in your locker. "+item.axisLabel+" +"+item.boostAmount+"."};
        }
    }
    public static class CompatibleRoomCatalogs
    {
        public const string PreviousGeometry="8e780f6464055da3f5ca1569bb83c60e25b9d4ceeb53aef2696d5a3e21052e79";
        public const string PreviousAuthority="c3ff332d0d8b614555713c0a00649ffe9154fe00047867a0f104d6be3026be91";
        public const string Geometry="aaec9d72d268042333f0b2cca71e9bf5999f32aabc2eb3dc1793a72c688e2657";
        public const string Authority="eb39517a85c5c34d78da6465b01a4cf9dd5ff7b291be3582d849a7661c0b66df";
        /// <summary>
        /// Rewrites a saved room's digests only when the catalog already carries the current pair
        /// and the state still carries the previous pair. Any other mix, or a null catalog, state
        /// or room, leaves the state untouched.
        /// </summary>
        public static void Migrate(GameplayCatalog catalog,CareerState state)
        {
            if(catalog?.roomGeometry?.contentDigest!=Geometry||catalog.roomAuthority?.contentDigest!=Authority||state?.room?.geometryDigest!=PreviousGeometry||state.room.authorityDigest!=PreviousAuthority)return;
            state.room.geometryDigest=Geometry;state.room.authorityDigest=Authority;
        }
    }

    [Serializable] public sealed class GameConditionDefinition { public string id; public string name; public string kind; public string symptoms; public bool contagious; public int dailyHealth; public int staminaCeiling; public int minimumDays; public int maximumDays; public int weight; public int minimumAge; public int recoveryPenalty; public int severityBonus; public double yearlyChancePercent; }
    [Serializable] public sealed class GameScaldingOil { public string id; public int burnHeat; public int scarChancePercent; }
    [Serializable] public sealed class ConditionCatalog {
        public int schemaVersion; public string sourceVersion; public string contentDigest; public SourceDigest[] sources; public GameConditionDefinition[] conditions; public GameScaldingOil[] oils;
        public GameConditionDefinition Definition(string id)=>conditions.FirstOrDefault(c=>c.id==id);
        /// <summary>
        /// Requires 3 distinct sources, 14 conditions and 3 oils with unique ids, and both the
        /// "scald-burn" and "burn-scarring" definitions that Burn looks up. Kinds must be ACUTE or
        /// CHRONIC, heat 1..10 and scar chance 0..100.
        /// </summary>
        public void Validate(){ if(schemaVersion!=1||contentDigest?.Length!=64||sources?.Length!=3||sources.Any(s=>s==null||string.IsNullOrWhiteSpace(s.path)||s.sha256?.Length!=64)||sources.Select(s=>s.path).Distinct().Count()!=3||conditions?.Length!=14||oils?.Length!=3||conditions.Any(c=>c==null)||conditions.Select(c=>c.id).Distinct().Count()!=14||oils.Select(o=>o.id).Distinct().Count()!=3||Definition("scald-burn")==null||Definition("burn-scarring")==null||conditions.Any(c=>c.kind!="ACUTE"&&c.kind!="CHRONIC")||oils.Any(o=>o.burnHeat<1||o.burnHeat>10||o.scarChancePercent<0||o.scarChancePercent>100)) throw new ArgumentException("Unsupported game condition catalog"); }
    }
    [Serializable] public sealed class GameCondition { public string id="", name="", kind="ACUTE", symptoms="", source=""; public bool contagious; public bool treated; public int startedOnDay; public int daysRemaining; public int severity; public GameCondition Copy()=>(GameCondition)MemberwiseClone(); }
    /// <summary>
    /// present stays false in a default result, which Injury returns when it refuses the injury id.
    /// </summary>
    [Serializable] public sealed class GameInjuryResult { public bool present; public bool hasBurn; public bool scarred; public bool hasNewScar; public int heat; public GameCondition[] conditions=Array.Empty<GameCondition>(); public GameCondition burn=new GameCondition(); public GameCondition newScar=new GameCondition(); }
    public static class ConditionRules {
        /// <summary>
        /// Round adds 0.5 and floors, so halves round upward: 2.5 gives 3 and -0.5 gives 0.
        /// </summary>
        static int Clamp(int n,int lo,int hi)=>Math.Max(lo,Math.Min(hi,n)); static int Round(double n)=>(int)Math.Floor(n+0.5);
        /// <summary>
        /// Hashes by XOR then multiply for each code point, with 32-bit wraparound. A surrogate
        /// pair counts as one code point. The uint result is widened to long, so it is never
        /// negative.
        /// </summary>
        public static long StableHash(string text){uint hash=2166136261u;for(int i=0;i<text.Length;i++){int code=text[i];if(char.IsHighSurrogate(text[i])&&i+1<text.Length&&char.IsLowSurrogate(text[i+1]))code=char.ConvertToUtf32(text[i],text[++i]);hash=(hash^(uint)code)*16777619u;}return hash;}
        /// <summary>
        /// Frailty grows 0.02 per year above 20 and is rounded to two places, with age clamped to
        /// 18..100. Age 50 gives 0.6 + 30*0.02 = 1.2; age 18 gives 0.56.
        /// </summary>
        public static double AgeFrailty(int age)=>Round((0.6+(Clamp(age,18,100)-20)*0.02)*100)/100.0;
        /// <summary>
        /// Returns null for an unknown id. Chronic conditions always get 0 days remaining. Severity
        /// is clamped to 1..10, the start day is at least 1 and the source is cut to 32 characters.
        /// </summary>
        public static GameCondition NormalizeCondition(ConditionCatalog c,string id,int day=1,int daysRemaining=0,int severity=1,bool treated=false,string source="unknown"){var d=c.Definition(id);return d==null?null:new GameCondition{id=d.id,name=d.name,kind=d.kind,contagious=d.contagious,symptoms=d.symptoms,startedOnDay=Math.Max(1,day),daysRemaining=d.kind=="CHRONIC"?0:Math.Max(0,daysRemaining),severity=Clamp(severity,1,10),treated=treated,source=source.Length>32?source.Substring(0,32):source};}
        /// <summary>
        /// Keeps the first entry for each id, caps the list at 14 and returns copies, so later
        /// edits never reach the caller's array.
        /// </summary>
        public static GameCondition[] NormalizeConditions(GameCondition[] conditions)=>conditions.GroupBy(c=>c.id).Select(g=>g.First().Copy()).Take(14).ToArray();
        /// <summary>
        /// Heat is clamped to 1..10 and sets both duration and severity; frailty adds days and
        /// severity. Example with a definition of 3..9 days, heat 5 and age 50: 3 + Round(6*5/10.0)
        /// + Round(0.2*4) = 3 + 3 + 1 = 7 days, and severity Round(5*1.2) = 6.
        /// </summary>
        public static GameInjuryResult Burn(ConditionCatalog catalog,string worldSeed,string residentId,int day,int age,GameCondition[] conditions,int heat=5,int scarChance=0){
            // The duration is capped at six days beyond the definition's maximum.
            int score=Clamp(heat,1,10);double frailty=AgeFrailty(age);var current=NormalizeConditions(conditions);var burnDef=catalog.Definition("scald-burn");int extra=burnDef.maximumDays-burnDef.minimumDays;int days=Math.Min(burnDef.maximumDays+6,burnDef.minimumDays+Round(extra*score/10.0)+Round((frailty-1)*4));
            // An existing burn with at least as many days left is kept as it is; otherwise the new
            // burn replaces it. Burns never stack.
            var burn=NormalizeCondition(catalog,burnDef.id,day,Math.Max(1,days),Math.Min(10,Round(score*frailty)),source:"scald");var existing=current.FirstOrDefault(c=>c.id==burnDef.id);var usedBurn=existing!=null&&existing.daysRemaining>=burn.daysRemaining?existing:burn;
            // The hash maps to 0.00..99.99 and the roll succeeds when that is below the clamped
            // chance, so a chance of 0 never scars and 100 always does. A new scar is only created
            // when the resident has no burn scar yet.
            var kept=current.Where(c=>c.id!=burnDef.id).ToArray();bool roll=StableHash(worldSeed+"|"+residentId+"|scar|"+day)%10000/100.0<Clamp(scarChance,0,100);GameCondition newScar=roll&&!kept.Any(c=>c.id=="burn-scarring")?NormalizeCondition(catalog,"burn-scarring",day,0,Math.Min(10,score),source:"scald"):null;
            // scarred is also true when an earlier scar was already present, while hasNewScar
            // marks only one created by this call.
            return new GameInjuryResult{present=true,hasBurn=true,conditions=NormalizeConditions(kept.Append(usedBurn).Concat(newScar==null?Array.Empty<GameCondition>():new[]{newScar}).ToArray()),burn=usedBurn.Copy(),scarred=newScar!=null||kept.Any(c=>c.id=="burn-scarring"),hasNewScar=newScar!=null,newScar=newScar?.Copy()??new GameCondition(),heat=score};
        }
        /// <summary>
        /// Only ACUTE definitions are accepted; an unknown or chronic id returns an empty result
        /// with present false. Duration, severity and the keep-longer rule follow the same formulas
        /// as Burn, without a scar roll.
        /// </summary>
        public static GameInjuryResult Injury(ConditionCatalog catalog,string worldSeed,string residentId,int day,int age,GameCondition[] conditions,string injuryId="recovering-injury",int severity=5){
            var definition=catalog.Definition(injuryId); if(definition==null||definition.kind!="ACUTE")return new GameInjuryResult(); int score=Clamp(severity,1,10); double frailty=AgeFrailty(age); var current=NormalizeConditions(conditions);
            int extra=definition.maximumDays-definition.minimumDays; int days=Math.Min(definition.maximumDays+6,definition.minimumDays+Round(extra*score/10.0)+Round((frailty-1)*4));
            var injury=NormalizeCondition(catalog,definition.id,day,Math.Max(1,days),Math.Min(10,Round(score*frailty)),source:"injury"); var existing=current.FirstOrDefault(c=>c.id==definition.id); var used=existing!=null&&existing.daysRemaining>=injury.daysRemaining?existing:injury;
            return new GameInjuryResult{present=true,hasBurn=true,conditions=NormalizeConditions(current.Where(c=>c.id!=definition.id).Append(used).ToArray()),burn=used.Copy()};
        }
    }

    [Serializable] public sealed class ConflictCatalog {
        public int schemaVersion; public string sourceVersion; public string contentDigest; public SourceDigest[] sources; public string[] contrabandIds; public string[] firstNames; public string[] lastNames;
        /// <summary>
        /// Needs the game catalog: the source version must match it, there must be 8 distinct
        /// sources, and every contraband id must resolve through its world rules.
        /// </summary>
        public void Validate(GameplayCatalog game){ if(schemaVersion!=1||sourceVersion!=game.sourceVersion||contentDigest?.Length!=64||sources?.Length!=8||sources.Any(s=>s==null||string.IsNullOrWhiteSpace(s.path)||s.sha256?.Length!=64)||sources.Select(s=>s.path).Distinct().Count()!=8||contrabandIds==null||contrabandIds.Length==0||contrabandIds.Distinct().Count()!=contrabandIds.Length||contrabandIds.Any(id=>game.worldRules.Item(id)==null)||firstNames==null||firstNames.Length==0||lastNames==null||lastNames.Length==0) throw new ArgumentException("Unsupported conflict catalog"); }
    }
    [Serializable] public sealed class ConflictResident { public string id, displayName, role, locationId; }
    /// <summary>
    /// A crew counts as active only while it has a non-blank name. Copy clones the member and rank
    /// arrays so the copy can change on its own.
    /// </summary>
    [Serializable] public sealed class ConflictCrew { public string name=""; public string[] members=Array.Empty<string>(); public DevelopmentValue[] memberRanks=Array.Empty<DevelopmentValue>(); public int influence; public int treasury; public int playerRankIndex; public bool playerFounded; public bool Active=>!string.IsNullOrWhiteSpace(name); public ConflictCrew Copy()=>new ConflictCrew{name=name,influence=influence,treasury=treasury,playerRankIndex=playerRankIndex,playerFounded=playerFounded,members=(string[])members.Clone(),memberRanks=DevelopmentState.CopyValues(memberRanks)}; }
    /// <summary>
    /// SameAs compares every field by value and is false for null.
    /// </summary>
    [Serializable] public sealed class ConflictGreenLight { public string targetResidentId, targetName, reason; public int rewardCredits; public bool claimed; public ConflictGreenLight Copy()=>(ConflictGreenLight)MemberwiseClone(); public bool SameAs(ConflictGreenLight other)=>other!=null&&targetResidentId==other.targetResidentId&&targetName==other.targetName&&reason==other.reason&&rewardCredits==other.rewardCredits&&claimed==other.claimed; }
    [Serializable] public sealed class JacketState { public bool issued; public bool worn; public int issuedOnDay; public int hitsBlunted; public int damagePrevented; public JacketState Copy()=>(JacketState)MemberwiseClone(); }
    public static class JacketRules {
        public const int ColdF=45,HotF=82; static readonly string[] OutdoorNames={"yard","track","garden","bleacher","handball","dock","sally port"},IndoorNames={"indoor","office","cage","control","corridor","tunnel"},OutdoorTypes={"recreation","movement"};
        /// <summary>
        /// When worn against an armed hit above 1, a quarter of the damage is absorbed, at least 1
        /// and leaving at least 1. Damage 8 gives (6, 2); damage 3 gives (2, 1).
        /// </summary>
        public static (int dealt,int credited) Blunt(int damage,JacketState jacket,bool armed){if(!jacket.worn||!armed||damage<=1)return(damage,0);var prevented=Math.Max(1,Math.Min(damage-1,(int)(damage*0.25f)));return(damage-prevented,prevented);}
        /// <summary>
        /// Returns a copy and counts a hit only when some damage was prevented.
        /// </summary>
        public static JacketState Credit(JacketState jacket,int prevented){var u=jacket.Copy();if(prevented>0){u.hitsBlunted++;u.damagePrevented+=prevented;}return u;}
        /// <summary>
        /// The room name is matched by lowercase substring, with outdoor words checked first, so
        /// "yard office" counts as outdoors. Only when no word matches does the zone type decide.
        /// </summary>
        public static bool Outdoors(string zoneType,string roomName){var n=(roomName??"").ToLowerInvariant();if(OutdoorNames.Any(n.Contains))return true;if(IndoorNames.Any(n.Contains))return false;return OutdoorTypes.Contains((zoneType??"").ToLowerInvariant());}
        /// <summary>
        /// The cost applies only outdoors with a known temperature: cold without the coat, or heat
        /// with it. At 30F without a coat: (45-30)/6 + 2 = 4, capped at 9. At 96F with a coat:
        /// (96-82)/7 + 1 = 3, capped at 5.
        /// </summary>
        public static int WeatherBite(int? temperatureF,JacketState jacket,string zoneType,string roomName){if(!temperatureF.HasValue||!Outdoors(zoneType,roomName))return 0;int f=temperatureF.Value;if(f<=ColdF&&!jacket.worn)return Math.Min(9,(ColdF-f)/6+2);if(f>=HotF&&jacket.worn)return Math.Min(5,(f-HotF)/7+1);return 0;}
        /// <summary>
        /// Uses the same thresholds as WeatherBite but does not check whether the room is outdoors;
        /// it returns null when no notice applies.
        /// </summary>
        public static string WeatherNotice(int? temperatureF,JacketState jacket,string roomName){if(!temperatureF.HasValue)return null;int f=temperatureF.Value;if(f<=ColdF&&!jacket.worn)return f+" degrees on "+roomName+" and your coat is on your bunk. You stand it, but it takes something out of you.";if(f>=HotF&&jacket.worn)return f+" degrees and you are the only one out here in a coat. It is hot, and it is noticed.";return null;}
        /// <summary>
        /// An unknown temperature counts as 60F, so a worn coat is conspicuous only at 82F or
        /// above.
        /// </summary>
        public static bool Conspicuous(int? temperatureF,JacketState jacket)=>jacket.worn&&!((temperatureF??60)<HotF);
    }
    public static class LocatedCombatRules {
        public const int AverageSeverityPercent=100,BuildingMeanResistance=15,HandFractureDamage=6;
        public const string HandFractureLine=" A bare-knuckle punch to the head cost you a hand.";
        /// <summary>
        /// Rooms with less strong-arm resistance than the building mean hit harder: resistance 20
        /// gives 95 percent and resistance 10 gives 105.
        /// </summary>
        public static int SeverityPercent(RoomExposure room)=>AverageSeverityPercent+(BuildingMeanResistance-room.strongArmResistance);
        /// <summary>
        /// The order of checks matters. Baton, spray and shield names win first, then oils from the
        /// condition catalog, then items without combat power count as none. Point words such as
        /// "blade" or "shank" make a shank; anything else with power is blunt.
        /// </summary>
        public static string HeldKind(WorldItem item,ConditionCatalog conditions){if(item==null||string.IsNullOrWhiteSpace(item.id))return "none";if(conditions?.oils==null)throw new ArgumentException("A located fight needs the condition catalog's scalding oils");var text=(item.id.ToLowerInvariant()+" "+(item.name??"").ToLowerInvariant());if(text.Contains("baton"))return "baton";if(text.Contains("spray")||text.Contains("mace"))return "spray";if(text.Contains("shield"))return "shield";if(conditions.oils.Any(o=>o!=null&&o.id==item.id&&o.burnHeat>0))return "liquid";if(item.combatPower<=0)return "none";if(text.Contains("impact"))return "blunt";if(new[]{"blade","spike","point","shank","edge"}.Any(text.Contains))return "shank";return "blunt";}
        public static int WeaponPercent(string held)=>held=="shank"?165:held=="blunt"?130:held=="object"?115:held=="baton"?110:held=="spray"?60:held=="shield"?60:held=="liquid"?55:100;
        /// <summary>
        /// Both percentages scale the raw damage with half-up rounding and a floor of 1. Raw 10,
        /// resistance 20, shank: 10*95*165 = 156750, /10000 = 15.675, which rounds to 16.
        /// </summary>
        public static int Damage(int rawDamage,RoomExposure room,string held){if(rawDamage<=0)return 0;long numerator=(long)rawDamage*SeverityPercent(room)*WeaponPercent(held);return Math.Max(1,(int)Math.Floor(numerator/10000.0+0.5));}
    }
    [Serializable] public sealed class ConflictWorld {
        public string locationId; public string equippedItemId=""; public string notice=""; public string[] inventoryItemIds=Array.Empty<string>();
        public JacketState jacket=new JacketState(); public ConflictCrew crew=new ConflictCrew(); public ConflictGreenLight[] greenLights=Array.Empty<ConflictGreenLight>();
        public int segregationTurns,interactions,fightsWon,fightsLost,fightTechnique,extortions,robberies,shakedowns,jumps,hospitalVisits,recoveryTurns,actionSequence;
        public RoomSimulationState roomSimulation=new RoomSimulationState();
        /// <summary>
        /// Deep copy: the arrays, jacket, crew, green lights and room simulation are copied, so
        /// changing the result leaves the source world unchanged.
        /// </summary>
        public ConflictWorld Copy()=>new ConflictWorld{locationId=locationId,equippedItemId=equippedItemId,notice=notice,inventoryItemIds=(string[])inventoryItemIds.Clone(),jacket=jacket.Copy(),crew=crew.Copy(),greenLights=greenLights.Select(g=>g.Copy()).ToArray(),segregationTurns=segregationTurns,interactions=interactions,fightsWon=fightsWon,fightsLost=fightsLost,fightTechnique=fightTechnique,extortions=extortions,robberies=robberies,shakedowns=shakedowns,jumps=jumps,hospitalVisits=hospitalVisits,recoveryTurns=recoveryTurns,actionSequence=actionSequence,roomSimulation=roomSimulation.Copy()};
    }
    [Serializable] public sealed class FightRecord { public ExchangeSide attacker,defender; public long seed; public bool attackerWon; public int damageToLoser,damageToWinner; }
    [Serializable] public sealed class ConflictOutcome { public ConflictWorld world; public CareerMeters stats; public ShiftProgress progress; public CareerVitals vitals; public string notice; public bool handFracture; }
}
