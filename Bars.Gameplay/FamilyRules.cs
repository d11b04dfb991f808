/*
 * Deterministic rules for the approved contact list: phone calls, money requests, mail, adding and
 * removing people, and closeness decay between contacts. Each check method returns the shared
 * Ready string or a refusal message, and the matching action reruns that check, so a caller can
 * show the reason before acting. Actions never change the state they are given; they copy it,
 * change the copy and return it in a FamilyOutcome, and credit and stamina costs are reported
 * there as deltas rather than applied here. Random-looking results come from hashing the world
 * seed, contact id, day and a tag, so the same inputs always give the same outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Bars.Gameplay{public static class FamilyRules{public const string Ready="Ready.";
/// <summary>
/// Initial picks relation and first name by hash modulo these lengths, so an entry may repeat among
/// the three starting contacts; only "Old friend" is used without a surname.
/// </summary>
static readonly string[] Relations=new[]{"Mother","Father","Sister","Brother","Partner","Aunt","Cousin","Old friend","Grandmother"};
static readonly string[] Firsts=new[]{"Renee","Marcus","Dolores","Terrence","Nadine","Curtis","Yvonne","Lamar","Bernice"};
/// <summary>
/// Both helpers delegate to FavourRules, so family and favour rolls share one hash and one clamp.
/// </summary>
public static int Hash(params object[] parts)=>FavourRules.Hash(parts);
static int Clamp(int value,int min,int max)=>FavourRules.Clamp(value,min,max);
/// <summary>
/// Invariant formatting keeps ids and messages free of culture-specific digits.
/// </summary>
static string N(int value)=>value.ToString(System.Globalization.CultureInfo.InvariantCulture);
/// <summary>
/// Counts space, tab through carriage return, code points 28 to 31, and any Unicode space, line or
/// paragraph separator, so a no-break space is whitespace too.
/// </summary>
public static bool KotlinWhitespace(char c){if(c==' '||(c>='\t'&&c<='\r')||(c>=28&&c<=31))return true;var u=System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);return u==System.Globalization.UnicodeCategory.SpaceSeparator||u==System.Globalization.UnicodeCategory.LineSeparator||u==System.Globalization.UnicodeCategory.ParagraphSeparator;}
/// <summary>
/// Walks inward from both ends; an all-whitespace string comes back empty, and a null value throws.
/// </summary>
public static string KotlinTrim(string value){int a=0,b=value.Length;while(a<b&&KotlinWhitespace(value[a]))a++;while(b>a&&KotlinWhitespace(value[b-1]))b--;return value.Substring(a,b-a);}
/// <summary>Empty or nothing but whitespace.</summary>
public static bool KotlinBlank(string value)=>value.All(KotlinWhitespace);

public static FamilyState Initial(string worldSeed,string characterName){
// Surname is the last single-space-separated token of the trimmed name, so "  Ana Lee " gives Lee;
// an empty or all-whitespace name leaves an empty token, which falls back to Vance.
var surname=KotlinTrim(characterName).Split(' ').Last();if(KotlinBlank(surname))surname="Vance";
// Three contacts with ids family-0 to family-2, each rolled from seed, name, a tag and the index,
// so the same character always starts with the same list. Closeness lands in 35..74 and means in
// 15..69.
return new FamilyState{contacts=Enumerable.Range(0,3).Select(index=>
{var relation=Relations[Hash(worldSeed,characterName,"relation",index)%Relations.Length];var first=Firsts[Hash(worldSeed,characterName,"first",index)%Firsts.Length];
return new FamilyContact{id="family-"+N(index),name=relation=="Old friend"?first:first+" "+surname,relation=relation,
closeness=35+Hash(worldSeed,characterName,"closeness",index)%40,means=15+Hash(worldSeed,characterName,"means",index)%55,
note="On your approved list since intake."};}).ToArray()};}
/// <summary>
/// Returns the first contact with the id, or null; every action catches null through its reason
/// method.
/// </summary>
public static FamilyContact Contact(FamilyState state,string id)=>state.contacts.FirstOrDefault(c=>c.id==id);

/// <summary>
/// Decays closeness only for contacts reached at least once: a gap of 7 to 20 days costs 1, 21 or
/// more costs 3, floored at 0. Example: last contact on day 10 and day 31 give a gap of 21 and
/// minus 3. The decay is applied on each call.
/// </summary>
public static FamilyState Reconcile(FamilyState state,int day){var s=state.Copy();
foreach(var contact in s.contacts){if(contact.lastContactDay<=0)continue;var gap=day-contact.lastContactDay;
if(gap>=21)contact.closeness=Clamp(contact.closeness-3,0,100);else if(gap>=7)contact.closeness=Clamp(contact.closeness-1,0,100);}
return s;}

/// <summary>
/// Checks run in this order and the first failure wins, so a segregated player with no credits sees
/// the segregation message.
/// </summary>
public static string CallReason(FamilyCatalog c,FamilyContact contact,int credits,bool segregated,int stamina){if(contact==null)return"Choose somebody on your list.";if(segregated)return"The segregation cell has no phone.";if(contact.inside)return"They are inside with you. Send mail or find them in the unit.";if(credits<c.callCost)return"A call costs "+N(c.callCost)+" credits.";if(stamina<2)return"You need 2 stamina to stand in the phone line.";return Ready;}

public static FamilyOutcome Call(FamilyCatalog c,FamilyState state,string contactId,string worldSeed,int day,int credits,bool segregated,int stamina){var contact=Contact(state,contactId);var reason=CallReason(c,contact,credits,segregated,stamina);
// Refused returns an unapplied copy with no deltas.
if(reason!=Ready||contact==null)return Refused(state,"Call not placed",reason);
// Answer chance is 35 plus half the closeness, kept within 20..95 percent; closeness 50 gives 60.
// Because the roll hashes the day, calling the same contact again that day gives the same answer.
var answered=Hash(worldSeed,contactId,day,"answer")%100<Clamp(35+contact.closeness/2,20,95);
// Answering raises closeness by 4, no answer lowers it by 2; the Closeness change reports the
// clamped difference from the original contact.
var closeness=Clamp(contact.closeness+(answered?4:-2),0,100);var s=state.Copy();
foreach(var c2 in s.contacts.Where(x=>x.id==contactId)){c2.closeness=closeness;c2.lastContactDay=day;c2.note=(answered?"Spoke on day ":"No answer on day ")+N(day)+".";}
// An unanswered call counts as a refusal; credits and 2 stamina are charged either way.
s.callsMade++;s.refusals+=answered?0:1;
return new FamilyOutcome{applied=true,state=s,headline=answered?contact.name+" answered":"No answer",
notice=answered?contact.name+" picked up. Fifteen minutes of ordinary life from the other side of the wall, and the line cut you off mid-sentence like it always does.":"The phone rang out. "+contact.name+" did not pick up, and the credits are spent either way.",
changes=new[]{FavourRules.Change("Credits",-c.callCost),FavourRules.Change("Closeness",closeness-contact.closeness,contact.name),FavourRules.Change("Stamina",-2)},
creditsDelta=-c.callCost,staminaDelta=-2};}

/// <summary>
/// Closeness must be at least 25, and a contact last reached more than 21 days ago needs a call
/// first; a gap of exactly 21 still passes. Never-contacted people skip the gap check.
/// </summary>
public static string MoneyReason(FamilyContact contact,int day,bool segregated){if(contact==null)return"Choose somebody on your list.";if(segregated)return"Nothing can be asked for from a segregation cell.";if(contact.inside)return"People inside cannot put money on your books.";if(contact.closeness<25)return"You are not close enough to ask "+contact.name+" for money.";if(contact.lastContactDay>0&&day-contact.lastContactDay>21)return"You have not spoken since day "+N(contact.lastContactDay)+". Call first.";return Ready;}

public static FamilyOutcome RequestMoney(FamilyState state,string contactId,string worldSeed,int day,bool segregated){var contact=Contact(state,contactId);var reason=MoneyReason(contact,day,segregated);
if(reason!=Ready||contact==null)return Refused(state,"Not asked",reason);
// Give chance is three quarters of closeness plus a quarter of means, within 10..92 percent;
// closeness 60 and means 40 give 45 + 10 = 55.
var gave=Hash(worldSeed,contactId,day,"money")%100<Clamp(contact.closeness*3/4+contact.means/4,10,92);
// Amount is a third of means plus a roll below half the means plus 6, clamped to 5..120; means 40
// gives 13 plus 0..25, so 13..38. The plus 6 keeps the modulus above zero.
var amount=gave?Clamp(contact.means/3+Hash(worldSeed,contactId,day,"amount")%(contact.means/2+6),5,120):0;
// Asking always costs closeness: 1 when they give, 4 when they cannot.
var closeness=Clamp(contact.closeness-(gave?1:4),0,100);var s=state.Copy();
foreach(var c in s.contacts.Where(x=>x.id==contactId)){c.closeness=closeness;c.lastContactDay=day;c.note=gave?"Sent "+N(amount)+" credits on day "+N(day)+".":"Could not send money on day "+N(day)+".";}
s.creditsReceived+=amount;s.refusals+=gave?0:1;
// A Credits change is listed only when money was sent; the Closeness change is always present.
var changes=new List<FavourChange>();if(gave)changes.Add(FavourRules.Change("Credits",amount,contact.name));changes.Add(FavourRules.Change("Closeness",closeness-contact.closeness,contact.name));
return new FamilyOutcome{applied=true,state=s,headline=gave?N(amount)+" credits sent":"They could not send it",
notice=gave?contact.name+" put "+N(amount)+" credits on your books. Asking costs something even when the answer is yes; they will remember that you needed it.":contact.name+" does not have it this month. The asking is what people outside remember, and it wears through faster than anyone admits.",
changes=changes.ToArray(),creditsDelta=amount};}

/// <summary>
/// Capacity is checked before duplicates, so a full list reports full even for someone already on
/// it. Residents join as inside contacts with closeness 45, no means and last contact set to today,
/// and being inside blocks calls and money requests to them.
/// </summary>
public static FamilyOutcome AddResident(FamilyCatalog c,FamilyState state,string residentId,string displayName,int day)
{if(state.contacts.Length>=c.maxContacts)return Refused(state,"List is full","Your approved list holds "+N(c.maxContacts)+" people. Remove somebody first.");
if(state.contacts.Any(x=>x.id==residentId))return Refused(state,"Already listed",displayName+" is already on your list.");
var s=state.Copy();s.contacts=s.contacts.Append(new FamilyContact{id=residentId,name=displayName,relation="Inside family",closeness=45,means=0,inside=true,lastContactDay=day,note="Added on day "+N(day)+"."}).ToArray();
return new FamilyOutcome{applied=true,state=s,headline=displayName+" added",notice=displayName+" is on your list now. People who do a sentence together end up counting each other as family, and the mail room treats it the same way.",changes=new[]{FavourRules.Change("Family list",1,displayName)}};}

/// <summary>
/// Refuses when the id is absent; otherwise filters out every contact with that id.
/// </summary>
public static FamilyOutcome RemoveContact(FamilyState state,string contactId){var contact=Contact(state,contactId);if(contact==null)return Refused(state,"Not listed","That person is not on your list.");
var s=state.Copy();s.contacts=s.contacts.Where(x=>x.id!=contactId).ToArray();
return new FamilyOutcome{applied=true,state=s,headline=contact.name+" removed",notice=contact.name+" came off your approved list.",changes=new[]{FavourRules.Change("Family list",-1,contact.name)}};}

/// <summary>
/// Unlike calls and money, mail is open to inside contacts; checks stop at the first failure in the
/// order null, segregation, supplies, postage.
/// </summary>
public static string MailReason(FamilyCatalog c,FamilyContact contact,int credits,bool hasWritingSupplies,bool segregated)
{if(contact==null)return"Choose somebody on your list.";if(segregated)return"Mail from segregation waits until the lock ends.";if(!hasWritingSupplies)return"You need writing supplies from the store.";if(credits<c.letterCost)return"Postage costs "+N(c.letterCost)+" credit.";return Ready;}

public static FamilyOutcome SendLetter(FamilyCatalog c,FamilyState state,string contactId,string text,string worldSeed,int day,int credits,bool hasWritingSupplies,bool segregated)
{var contact=Contact(state,contactId);var reason=MailReason(c,contact,credits,hasWritingSupplies,segregated);
if(reason!=Ready||contact==null)return Refused(state,"Not sent",reason);
// The letter keeps at most 280 characters after trimming, and an empty result is replaced by a
// stock description.
var clean=KotlinTrim(text);if(clean.Length>280)clean=clean.Substring(0,280);if(KotlinBlank(clean))clean="You wrote about the ordinary things: the food, the yard, the count times, and when you might be moved.";
// The id suffix hashes the raw text, before trimming and truncation.
var sent=new FamilyLetter{id="mail_"+N(day)+"_"+N(Hash(worldSeed,contactId,day,text)%100000),contactId=contactId,day=day,fromThem=false,text=clean};
var closenessGain=Clamp(contact.closeness+3,0,100);
// Reply chance is 30 plus half the closeness before the gain; closeness 40 gives 50 percent.
var replies=Hash(worldSeed,contactId,day,"reply")%100<30+contact.closeness/2;
// A reply is dated 2 to 4 days after sending, and its text depends on whether the contact is
// inside.
var back=replies?new[]{new FamilyLetter{id="mail_"+N(day)+"_r"+N(Hash(worldSeed,contactId,day,"r")%100000),contactId=contactId,day=day+2+Hash(worldSeed,contactId,day,"delay")%3,fromThem=true,
text=contact.inside?contact.name+" wrote back on a torn half sheet. Short, and it said they got yours.":contact.name+" wrote back about home: who is working, who asked after you, and a photograph the mail room would not pass."}}:new FamilyLetter[0];
var s=state.Copy();
foreach(var c2 in s.contacts.Where(x=>x.id==contactId)){c2.closeness=closenessGain;c2.lastContactDay=day;c2.note="Wrote on day "+N(day)+".";}
// The sent letter goes in before any reply, then only the newest maxLetters entries are kept; with
// a limit of 20 and 21 letters, the oldest is skipped. Math.Max stops a negative skip when the
// list is short.
var all=s.letters.Append(sent).Concat(back).ToArray();s.letters=all.Skip(Math.Max(0,all.Length-c.maxLetters)).ToArray();
return new FamilyOutcome{applied=true,state=s,headline="Letter to "+contact.name,
notice="You wrote to "+contact.name+" and dropped it in the mail room."+(replies?" Something will come back in a few days.":" Whether anything comes back is up to them."),
changes=new[]{FavourRules.Change("Credits",-c.letterCost,"Postage"),FavourRules.Change("Closeness",3,contact.name)},creditsDelta=-c.letterCost};}

/// <summary>
/// The empty case returns early because Aggregate throws on an empty sequence. Ties keep the
/// earlier contact, since a later one replaces it only with strictly higher closeness.
/// </summary>
public static string Summary(FamilyState state){if(state.contacts.Length==0)return"No approved contacts";var inside=state.contacts.Count(x=>x.inside);var closest=state.contacts.Aggregate((a,b)=>b.closeness>a.closeness?b:a);return N(state.contacts.Length-inside)+" outside • "+N(inside)+" inside • closest "+(closest.name??"nobody");}
/// <summary>
/// applied stays false and the state is still copied, so callers always get a fresh state.
/// </summary>
static FamilyOutcome Refused(FamilyState state,string headline,string notice)=>new FamilyOutcome{state=state.Copy(),headline=headline,notice=notice};
}}
