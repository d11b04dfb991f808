/*
 * Data shapes and helpers for lending and bumming favours: a serializable catalog checked against
 * fixed tuning values, loan records and books with copy methods, and outcome records that report
 * deltas and change lines. The shared hash, clamp and change helpers at the end are also used by
 * FamilyRules. The catalog lookups assume their arrays are present, which Validate checks.
 */
using System;using System.Collections.Generic;using System.Globalization;using System.Linq;
namespace Bars.Gameplay{
[Serializable]public sealed class BumRequest{public string id;public string label;public string pitch;public int cost;public string[] itemIds=Array.Empty<string>();}
[Serializable]public sealed class FavourItemName{public string id;public string name;public bool food;}
[Serializable]public sealed class FavourCatalog{public int schemaVersion;public int interestPercent;public int termTicks;public int maxOpenLoans;public int minLoan;public int maxLoan;public int bumStaminaCost;public int strangerPenalty;public int churchGenerosityBonus;public string sourceVersion;public string contentDigest;public SourceDigest[] sources;public string[] excuses;public string[] worshipRoomIds;public BumRequest[] requests;public FavourItemName[] itemNames;
/// <summary>
/// Request and Item return null for an unknown id.
/// </summary>
public BumRequest Request(string id) => requests.FirstOrDefault(r => r.id == id);
public FavourItemName Item(string id) => itemNames.FirstOrDefault(i => i.id == id);
public bool IsPlaceOfWorship(string roomId) => worshipRoomIds.Contains(roomId);
/// <summary>
/// Throws ArgumentException unless each tuning number matches its fixed value, there are exactly 5
/// sources with distinct paths and 64-character hashes, 8 non-blank excuses, 6 requests with
/// distinct ids, costs in 0..100 and non-empty item lists, unique item ids covering every requested
/// item, and at least one worship room the game catalog knows. Null checks come before Any or
/// Select on each array, so a missing array fails validation instead of throwing a null reference.
/// </summary>
public void Validate(GameplayCatalog game){if(schemaVersion!=1||sourceVersion!=game.sourceVersion||contentDigest?.Length!=64||sources?.Length!=5||sources.Any(s=>s==null||!HasText(s.path)||s.sha256?.Length!=64)||sources.Select(s=>s.path).Distinct().Count()!=5||interestPercent!=50||termTicks!=4||maxOpenLoans!=6||minLoan!=5||maxLoan!=60||excuses?.Length!=8||excuses.Any(e=>!HasText(e))||bumStaminaCost!=2||strangerPenalty!=26||churchGenerosityBonus!=30||requests?.Length!=6||requests.Any(r=>r==null||!HasText(r.id)||!HasText(r.label)||!HasText(r.pitch)||r.itemIds==null||r.itemIds.Length==0||r.cost<0||r.cost>100)||requests.Select(r=>r.id).Distinct().Count()!=6||itemNames==null||itemNames.Any(i=>i==null||!HasText(i.id)||!HasText(i.name))||itemNames.Select(i=>i.id).Distinct().Count()!=itemNames.Length||requests.SelectMany(r=>r.itemIds).Any(id=>Item(id)==null)||worshipRoomIds==null||worshipRoomIds.Length==0||worshipRoomIds.Any(id=>game.Room(id)==null))throw new ArgumentException("Unsupported favour catalog");}
internal static bool HasText(string v)=>!string.IsNullOrWhiteSpace(v);
}

/// <summary>
/// MemberwiseClone suffices because every field is an int or an immutable string; status starts as
/// OPEN.
/// </summary>
[Serializable]public sealed class LoanRecord{public string id;public string residentId;public string residentName;public int principal;public int owed;public int dueTick;public string status="OPEN";public int excuses;public string lastWord="";public LoanRecord Copy()=>(LoanRecord)MemberwiseClone();}
[Serializable]public sealed class LoanBook{public LoanRecord[] loans=Array.Empty<LoanRecord>();public int lentTotal;public int collectedTotal;public int writtenOff;
/// <summary>
/// Open means OPEN or LATE, and OnTheStreet sums what is owed on those loans only.
/// </summary>
public LoanRecord[] OpenLoans()=> loans.Where(l=>l.status=="OPEN"||l.status=="LATE").ToArray();
public int OnTheStreet()=> OpenLoans().Sum(l=>l.owed);
/// <summary>
/// Each record is cloned, so changes to the copy never reach this book's loans.
/// </summary>
public LoanBook Copy()=>new LoanBook{loans=loans.Select(l=>l.Copy()).ToArray(),lentTotal=lentTotal,collectedTotal=collectedTotal,writtenOff=writtenOff};}

/// <summary>
/// hasValue separates a zero value from a change that carries no number.
/// </summary>
[Serializable]public sealed class FavourChange{public string label;public bool hasValue;public int value;public string detail="";}
[Serializable]public sealed class RelationshipChangeRecord{public bool present;public string residentId="";public int affinity;public int trust;public int tension;public int fear;public int respect;public int debt;}
[Serializable]public sealed class RelationshipDeltaRecord{public int affinity;public int respect;public int tension;public int trust;public int fear;public int debt;}
[Serializable]public sealed class LoanOutcome{public bool applied;public LoanBook book;public string headline;public string notice;public int creditsDelta;public bool fight;public FavourChange[] changes=Array.Empty<FavourChange>();public RelationshipChangeRecord relationshipChange=new RelationshipChangeRecord();}
[Serializable]public sealed class LoanAdvance{public LoanBook book;public LoanOutcome[] events=Array.Empty<LoanOutcome>();}
[Serializable]public sealed class ConsumedEntry{public string residentId;public string[] itemIds=Array.Empty<string>();}
[Serializable]public sealed class BumOption{public string requestId;public string label;public string pitch;public int cost;public bool theyHaveIt;public string itemId="";public string itemName="";public int chancePercent;public string reason;}
[Serializable]public sealed class BumOutcome{public bool applied;public bool given;public string headline;public string notice;public int staminaDelta;public int heatDelta;public string itemId="";public string itemName="";public FavourChange[] changes=Array.Empty<FavourChange>();public RelationshipDeltaRecord relationshipDelta=new RelationshipDeltaRecord();public ConsumedEntry[] consumedByResident=Array.Empty<ConsumedEntry>();}

public static class FavourRules{
/// <summary>
/// Each part becomes text: ints in invariant form, strings as they are, anything else as "null".
/// Characters are mixed in by xor then a wrapping multiply, and the sign bit is masked off so the
/// result can index an array by modulo. Parts are joined with no separator, so the same characters
/// split differently hash alike.
/// </summary>
internal static int Hash(params object[] parts){var h=unchecked((int)2166136261);foreach(var part in parts){foreach(var c in ((part is int)?((int)part).ToString(CultureInfo.InvariantCulture):part as string??"null")){h^=c;unchecked{h*=16777619;}}}return h&int.MaxValue;}
/// <summary>
/// Values outside the bounds snap to the nearer one; 130 with 0..100 gives 100.
/// </summary>
internal static int Clamp(int value,int min,int max)=>value<min?min:value>max?max:value;
/// <summary>
/// A null value gives hasValue false and value 0; a null detail becomes an empty string.
/// </summary>
internal static FavourChange Change(string label,int? value,string detail=null)=>new FavourChange{label=label,hasValue=value!=null,value=value??0,detail=detail??""};
}}
