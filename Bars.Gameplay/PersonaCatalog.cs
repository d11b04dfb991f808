/*
 * Serializable data types for NPC personas. Catalog definitions for origins, traits, motivations,
 * quirks and life events share one base: an id, a disclosure tier, favored tags and a twelve-value
 * behavior vector. PersonaCatalog.Validate checks a loaded catalog's version strings, list sizes
 * and cross-references, and throws ArgumentException on any mismatch. PersonaRequest holds seed,
 * keys and count settings with defaults. The remaining types hold persona output and knowledge
 * snapshots, and several of them can copy themselves.
 */
using System;
using System.Linq;
namespace Bars.Gameplay{[Serializable]public sealed class NpcBehavior{public int cooperation,aggression,riskTolerance,honesty,loyalty,empathy,discipline,curiosity,sociability,resilience,ambition,patience;public int[] Values()=>new[]{cooperation,aggression,riskTolerance,honesty,loyalty,empathy,discipline,curiosity,sociability,resilience,ambition,patience};public static NpcBehavior From(int[] v)=>new NpcBehavior{cooperation=v[0],aggression=v[1],riskTolerance=v[2],honesty=v[3],loyalty=v[4],empathy=v[5],discipline=v[6],curiosity=v[7],sociability=v[8],resilience=v[9],ambition=v[10],patience=v[11]};}
[Serializable]public class NpcDefinition{public string id,disclosureTier;public string[] favoredTags;public NpcBehavior behaviorImpact;}
[Serializable]public sealed class NpcOriginDefinition:NpcDefinition{public string title,publicSummary,privateInfluence;}
[Serializable]public sealed class NpcTraitDefinition:NpcDefinition{public string title,description,domain;public string[] conflictsWith;}
[Serializable]public sealed class NpcMotivationDefinition:NpcDefinition{public string title,description,successPicture,domain,approach;}
[Serializable]public sealed class NpcQuirkDefinition:NpcDefinition{public string title,description,trigger,expression,domain;}
[Serializable]public sealed class NpcEventDefinition:NpcDefinition{public string headline,publicSummary,privateMeaning,stage,domain,emotionalTone;public string[] traitAffinityIds;}
[Serializable]public sealed class NpcTier{public string id;public int minimumKnowledge;}
[Serializable]public sealed class NpcAge{public string id;public int maximumLifeStage;}
[Serializable]public sealed class PersonaCatalog{
public int schemaVersion;public string sourceVersion,contentDigest,personaSchemaId,catalogVersion,identityVersion,determinismVersion;public SourceDigest[] sources;
public NpcOriginDefinition[] origins;public NpcTraitDefinition[] traits;public NpcMotivationDefinition[] motivations;public NpcQuirkDefinition[] quirks;public NpcEventDefinition[] lifeEvents;public string[] stageOrder;public NpcAge[] ageBands;public NpcTier[] tiers;
/// <summary>
/// The checks are exact: every version string must match its literal, the digest must be 64
/// characters long, and there must be 5 stages, 4 age bands and 6 tiers. A null digest or null
/// stageOrder fails too, because null never equals a number; sourceVersion and sources are not
/// checked.
/// </summary>
public void Validate(){if(schemaVersion!=1||contentDigest?.Length!=64||personaSchemaId!="zendador.npc-persona.v2"||catalogVersion!="1.0.0"||identityVersion!="zendador-npc-id-v1"||determinismVersion!="fnv1a64-splitmix64-v2"||origins==null||traits==null||motivations==null||quirks==null||lifeEvents==null||stageOrder?.Length!=5||ageBands?.Length!=4||tiers?.Length!=6)throw new ArgumentException("Unsupported persona catalog");
 // Casting to the base type lets all five definition kinds go through one identity check; the
 // arrays themselves were rejected above if null, but null entries inside them are caught only by
 // the next check.
 var definitions=origins.Cast<NpcDefinition>().Concat(traits).Concat(motivations).Concat(quirks).Concat(lifeEvents).ToArray();
 // Ids must be unique across all kinds, so a trait and a quirk may not share one. Every
 // disclosureTier must name a tier. Conflicts must be mutual: if trait A lists B, then B must
 // exist and list A. Each life event's stage must appear in stageOrder, and each affinity id must
 // name a trait.
 if(definitions.Length==0||definitions.Any(d=>d==null||string.IsNullOrEmpty(d.id)||d.favoredTags==null||d.behaviorImpact==null||!tiers.Any(t=>t.id==d.disclosureTier))||definitions.Select(d=>d.id).Distinct().Count()!=definitions.Length||traits.Any(t=>t.conflictsWith==null||t.conflictsWith.Any(id=>!traits.Any(o=>o.id==id&&o.conflictsWith.Contains(t.id))))||lifeEvents.Any(e=>!stageOrder.Contains(e.stage)||e.traitAffinityIds.Any(id=>!traits.Any(t=>t.id==id))))throw new ArgumentException("Invalid persona catalog identities");
}}
/// <summary>
/// Defaults ask for 5 traits, 3 motivations, 3 quirks and 5 life events for an ADULT with no role
/// tags; @ escapes the namespace keyword so it can be used as a field name.
/// </summary>
[Serializable]public sealed class PersonaRequest{public long seed;public string @namespace=null,npcKey=null,ageBand="ADULT";public string[] roleTags=Array.Empty<string>();public int traitCount=5,motivationCount=3,quirkCount=3,lifeEventCount=5;}
[Serializable]public sealed class NpcOrigin{public string id,catalogId,title,publicSummary,privateInfluence,disclosureTier;public NpcOrigin Copy()=>(NpcOrigin)MemberwiseClone();}
/// <summary>
/// MemberwiseClone shares references, so sourceEventIds is cloned separately to keep edits to the
/// copy's array from reaching the original; strings can stay shared because they are immutable.
/// </summary>
[Serializable]public sealed class NpcTrait{public string id,catalogId,title,description,domain,disclosureTier;public int intensity;public string[] sourceEventIds;public NpcTrait Copy(){var c=(NpcTrait)MemberwiseClone();c.sourceEventIds=(string[])sourceEventIds.Clone();return c;}}
[Serializable]public sealed class NpcMotivation{public string id,catalogId,title,description,successPicture,domain,approach,disclosureTier;public int priority;public NpcMotivation Copy()=>(NpcMotivation)MemberwiseClone();}
[Serializable]public sealed class NpcQuirk{public string id,catalogId,title,description,trigger,expression,domain,disclosureTier;public string[] sourceEventIds;public NpcQuirk Copy(){var c=(NpcQuirk)MemberwiseClone();c.sourceEventIds=(string[])sourceEventIds.Clone();return c;}}
/// <summary>
/// As with traits, influencedTraitIds gets its own array so the copy and the original can change it
/// independently.
/// </summary>
[Serializable]public sealed class NpcLifeEvent{public string id,catalogId,headline,publicSummary,privateMeaning,stage,domain,emotionalTone,disclosureTier;public int sequence;public string[] influencedTraitIds;public NpcLifeEvent Copy(){var c=(NpcLifeEvent)MemberwiseClone();c.influencedTraitIds=(string[])influencedTraitIds.Clone();return c;}}
[Serializable]public sealed class NpcBackstory{public NpcOrigin origin;public NpcLifeEvent[] lifeEvents;public string throughLine;}
[Serializable]public sealed class NpcDisclosure{public int openness,guardedness,trustGain,rumorResistance,selfAwareness;}
/// <summary>
/// Every field is an int, so MemberwiseClone alone already gives a fully independent copy.
/// </summary>
[Serializable]public sealed class NpcDecisionProfile{public int impulseControl,authorityTrust,shameSensitivity,retaliationThreshold,disclosureThreshold,moralFlexibility,belongingNeed;public NpcDecisionProfile Copy()=>(NpcDecisionProfile)MemberwiseClone();}
[Serializable]public sealed class NpcPsychology{public string schemaId="zendador.npc-psychology.v1",attachmentStyle,conflictStyle,stressResponse;public string[] copingStrategies,coreValues,trustBuilders,trustBreakers,pressureTriggers,blindSpots;public NpcDecisionProfile decisionProfile;}
/// <summary>
/// Every list except coreValues defaults to an empty array, and schemaId has no default, unlike in
/// NpcPsychology.
/// </summary>
[Serializable]public sealed class NpcPsychologySnapshot{public string schemaId,attachmentStyle,conflictStyle,stressResponse;public string[] copingStrategies=Array.Empty<string>(),coreValues,trustBuilders=Array.Empty<string>(),trustBreakers=Array.Empty<string>(),pressureTriggers=Array.Empty<string>(),blindSpots=Array.Empty<string>();public NpcDecisionProfile decisionProfile;}
[Serializable]public sealed class NpcPersona{public string schemaId,catalogVersion,determinismVersion,personaId,seedFingerprint,ageBand;public string[] roleTags;public NpcBackstory backstory;public NpcTrait[] traits;public NpcMotivation[] motivations;public NpcQuirk[] quirks;public NpcBehavior behaviorWeights;public NpcDisclosure disclosureProfile;public NpcPsychology psychology;}
[Serializable]public sealed class NpcKnowledgeSnapshot{public string personaId,knowledgeLevel,summary,backstoryThroughLine;public NpcOrigin origin;public NpcTrait[] traits;public NpcMotivation[] motivations;public NpcQuirk[] quirks;public NpcLifeEvent[] lifeEvents;public NpcPsychologySnapshot psychology;}
}
