/*
 * Builds and checks a character's intake profile, then turns personality traits into behaviour
 * weights. IntakeDraft holds the editable state: Roll must run before Allocate, and Complete
 * checks the finished draft against an IAppearancePalette and returns a separate copy.
 * PersonalityWeights maps a trait dictionary through fixed linear rows centred on 50. It produces
 * client values in 0–100 and server values in 5–95.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay;

[Serializable] public sealed class StockModel{public string id,name,summary;public int heightCm,weightKg,muscle,faceShape,shoulderWidth;}
[Serializable] public sealed class CharacterProfile
{
 public string sex="Male",modelId="balanced",skinTone="#C68642",hairColor="#17120F",hairStyle="crop";
 public int intakeAge=30,heightCm=175,weightKg=78,muscleArms=50,muscleTorso=50,muscleLegs=50,faceShape=50,shoulderWidth=50;
 public int[] attributes,rolledAttributes;
 /// <summary>
 /// Clones both arrays so the copy and the source never share attribute storage; the other fields
 /// are copied shallowly.
 /// </summary>
 public CharacterProfile Copy(){var c=(CharacterProfile)MemberwiseClone();c.attributes=attributes==null?null:(int[])attributes.Clone();c.rolledAttributes=rolledAttributes==null?null:(int[])rolledAttributes.Clone();return c;}
 public void Validate(IAppearancePalette palette)
 {
  // A null attributes or rolledAttributes array makes the Length test true, so the call throws
  // before any indexing. The final attributes must each be at least the rolled value and must
  // total exactly 6 more than the roll.
  if((sex!="Male"&&sex!="Female")||!palette.StockModels.Any(m=>m.id==modelId)||!palette.SkinTones.Contains(skinTone)||!palette.HairColors.Contains(hairColor)||!palette.HairStyles.Contains(hairStyle)||intakeAge<18||intakeAge>85||heightCm<145||heightCm>213||weightKg<45||weightKg>181||new[]{muscleArms,muscleTorso,muscleLegs,faceShape,shoulderWidth}.Any(v=>v<0||v>100)||attributes?.Length!=4||rolledAttributes?.Length!=4||attributes.Any(v=>v<3||v>18)||rolledAttributes.Any(v=>v<3||v>18)||attributes.Where((v,i)=>v<rolledAttributes[i]).Any()||attributes.Sum()-rolledAttributes.Sum()!=6)throw new ArgumentException("Incomplete or invalid intake profile.");
 }
}
public sealed class IntakeDraft
{
 public string Name="";
 public CharacterProfile Profile=new();
 public int EscapeBonus;
 public bool Rolled=>Profile.rolledAttributes!=null;
 /// <summary>
 /// Gives the bonus points still unspent. For example, a rolled sum of 40 with attributes summing
 /// to 43 leaves 6-43+40 = 3.
 /// </summary>
 public int Remaining=>Rolled?6-Profile.attributes.Sum()+Profile.rolledAttributes.Sum():6;
 /// <summary>
 /// Clamps to the same 18–85 range that Validate enforces.
 /// </summary>
 public static int NormalizeAge(int value)=>Math.Max(18,Math.Min(85,value));
 public void Roll(Func<int> die)
 {
  var rolled=new int[4];
  // Consumes 12 dice, and i/3 sends each run of three consecutive dice to one attribute. Each
  // attribute therefore starts between 3 and 18.
  for(int i=0;i<12;i++){int roll=die();if(roll<1||roll>6)throw new ArgumentException("Each die must be in 1–6.");rolled[i/3]+=roll;}
  // The bonus is added to every attribute but never lifts one above 18, so 17 plus a bonus of 2
  // gives 18.
  if(EscapeBonus>0)for(int i=0;i<4;i++)rolled[i]=Math.Min(18,rolled[i]+EscapeBonus);
  // Rerolling resets attributes to the new roll and discards earlier allocations. The clone keeps
  // rolledAttributes as a fixed floor that Allocate cannot lower.
  Profile.rolledAttributes=rolled;Profile.attributes=(int[])rolled.Clone();
 }
 public bool Allocate(int axis,int delta)
 {
  // Bad input returns false instead of throwing; only single-point steps on axes 0–3 are accepted.
  if(!Rolled||axis<0||axis>3||delta!=1&&delta!=-1)return false;
  if(delta>0&&(Remaining<=0||Profile.attributes[axis]>=18))return false;
  // A point can be taken back only down to the rolled value, never below it.
  if(delta<0&&Profile.attributes[axis]<=Profile.rolledAttributes[axis])return false;
  Profile.attributes[axis]+=delta;return true;
 }
 public void Apply(StockModel model)
 {
  Profile.modelId=model.id;Profile.heightCm=model.heightCm;Profile.weightKg=model.weightKg;
  // One muscle value from the model is written to all three muscle fields.
  Profile.muscleArms=Profile.muscleTorso=Profile.muscleLegs=model.muscle;Profile.faceShape=model.faceShape;Profile.shoulderWidth=model.shoulderWidth;
 }
 public CharacterProfile Complete(IAppearancePalette palette,Func<string,string> normalizeName)
 {
  // normalizeName runs before the roll and point checks, and its return value is not used. The
  // returned copy stays unaffected by later edits to the draft.
  normalizeName(Name);if(!Rolled)throw new ArgumentException("Roll 3D6 for your four starting attributes first.");if(Remaining!=0)throw new ArgumentException("Allocate your six bonus points. Each attribute is capped at 18; reroll if necessary.");Profile.Validate(palette);return Profile.Copy();
 }
}

[Serializable] public sealed class WeightTerm{public string trait;public double coefficient;}
[Serializable] public sealed class WeightRow{public string weight;public WeightTerm[] terms;}
[Serializable] public sealed class WeightValue{public string weight;public int value;}
/// <summary>
/// Pairs one trait set with client and server weight values under an id.
/// </summary>
[Serializable] public sealed class WeightsCase{public string id;public UniverseTrait[] traits;public WeightValue[] client;public WeightValue[] server;}
[Serializable] public sealed class PersonalityWeightsGolden
{
 public int mappingVersion;public string[] traits;public int[] clientRange,serverRange;public WeightRow[] clientRows,serverRows;
 public WeightsCase example;public WeightsCase[] drafts;
}
public static class PersonalityWeights
{
 /// <summary>
 /// Client weights use the range 0–100 and server weights use 5–95.
 /// </summary>
 public const int MappingVersion=1;public const int ClientLow=0,ClientHigh=100,ServerLow=5,ServerHigh=95;
 public static readonly string[] ClientWeights=["cooperation","aggression","riskTolerance","honesty","loyalty","empathy","discipline","curiosity","sociability","resilience","ambition","patience"];
 public static readonly string[] ServerAxes=["openness","conscientiousness","extraversion","agreeableness","emotionalStability","trust","aggression","empathy","caution","loyalty","ambition","ruleAdherence","sociability","resilience","impulsivity"];
 static WeightRow Row(string weight,params (string trait,double coefficient)[] terms)=>new(){weight=weight,terms=terms.Select(t=>new WeightTerm{trait=t.trait,coefficient=t.coefficient}).ToArray()};
 /// <summary>
 /// Each row starts at 50 and adds coefficient × (trait − 50). The traits dictionary must hold
 /// every trait named here, including risk, trust and resilience.
 /// </summary>
 public static readonly WeightRow[]ClientRows=
 {
  Row("cooperation",("trust",.45),("sociability",.25),("loyalty",.2),("aggression",-.4)), Row("aggression",("aggression",1)), Row("riskTolerance",("risk",1)),
  Row("honesty",("loyalty",.45),("trust",.3),("risk",-.35)), Row("loyalty",("loyalty",1)), Row("empathy",("trust",.45),("sociability",.3),("aggression",-.35)),
  Row("discipline",("resilience",.45),("ambition",.3),("risk",-.35)), Row("curiosity",("ambition",.4),("sociability",.3),("risk",.3)), Row("sociability",("sociability",1)),
  Row("resilience",("resilience",1)), Row("ambition",("ambition",1)), Row("patience",("resilience",.4),("trust",.2),("aggression",-.35),("risk",-.25))
 };
 public static readonly WeightRow[]ServerRows=
 {
  Row("openness",("ambition",.35),("sociability",.25),("risk",.25)), Row("conscientiousness",("resilience",.45),("ambition",.25),("risk",-.3)), Row("extraversion",("sociability",.6),("ambition",.15)),
  Row("agreeableness",("trust",.4),("sociability",.25),("aggression",-.4)), Row("emotionalStability",("resilience",.5),("aggression",-.25),("trust",.15)), Row("trust",("trust",1)),
  Row("aggression",("aggression",1)), Row("empathy",("trust",.45),("sociability",.3),("aggression",-.35)), Row("caution",("risk",-.55),("resilience",.2),("trust",-.1)),
  Row("loyalty",("loyalty",1)), Row("ambition",("ambition",1)), Row("ruleAdherence",("loyalty",.35),("resilience",.3),("risk",-.35),("aggression",-.2)),
  Row("sociability",("sociability",1)), Row("resilience",("resilience",1)), Row("impulsivity",("risk",.45),("aggression",.35),("resilience",-.3))
 };
 public static int Weight(WeightRow row,Dictionary<string,int>traits,int low,int high)
 {
  // Worked example for cooperation with trust 70, sociability 50, loyalty 60 and aggression 40: 50
  // + 9 + 0 + 2 + 4 = 65. A trait missing from the dictionary throws from the indexer.
  double value=50;foreach(var term in row.terms)value+=term.coefficient*(traits[term.trait]-50);
  // Rounding to six places removes floating-point noise. After clamping, floor(x+.5) rounds halves
  // upward, so 62.5 becomes 63.
  value=Math.Round(value,6,MidpointRounding.AwayFromZero);return (int)Math.Floor(Math.Max(low,Math.Min(high,value))+.5);
 }
 /// <summary>
 /// Uses the chargen traits when chargen is present and falls back to the personality traits
 /// otherwise.
 /// </summary>
 public static Dictionary<string,int>Traits(CharacterDocument d)=>Traits(d.chargen!=null?d.chargen.traits.traits:d.personality.traits);
 /// <summary>
 /// Trait names compare ordinally, and a repeated trait name makes ToDictionary throw.
 /// </summary>
 public static Dictionary<string,int>Traits(UniverseTrait[]traits)=>traits.ToDictionary(t=>t.trait,t=>t.value,StringComparer.Ordinal);
 public static WeightValue[]ClientValues(Dictionary<string,int>traits)=>ClientRows.Select(r=>new WeightValue{weight=r.weight,value=Weight(r,traits,0,ClientHigh)}).ToArray();
 public static WeightValue[]ServerValues(Dictionary<string,int>traits)=>ServerRows.Select(r=>new WeightValue{weight=r.weight,value=Weight(r,traits,ServerLow,ServerHigh)}).ToArray();
 /// <summary>
 /// The twelve values reach NpcBehavior.From in ClientRows order.
 /// </summary>
 public static NpcBehavior Client(CharacterDocument d)=>NpcBehavior.From(ClientValues(Traits(d)).Select(w=>w.value).ToArray());
 public static WeightValue[]Server(CharacterDocument d)=>ServerValues(Traits(d));
}

/// <summary>
/// Supplies the permitted models, skin tones, hair colours and hair styles that Validate checks
/// against.
/// </summary>
public interface IAppearancePalette
{
 StockModel[]StockModels{get;}string[]SkinTones{get;}string[]HairColors{get;}string[]HairStyles{get;}
}
