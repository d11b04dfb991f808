/*
 * Builds a repeatable NPC persona from a content catalog and a request, and produces views of it
 * gated by knowledge level. Generate normalizes the request and hashes it into a fingerprint that
 * seeds a private generator. It then draws the origin, life events, traits, motivations and quirks
 * in a fixed order using tag-weighted picks, so the same request against the same catalog gives
 * the same persona. The chosen definitions' behavior impacts are summed into twelve clamped
 * weights, and Disclosure and Psychology derive scores and text from them. Knowledge takes a
 * finished persona and a level from 0 to 6 and returns copies with fields hidden until the level
 * and each item's tier allow them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Bars.Gameplay;

public static partial class PersonaRules
{
    /// <summary>
    /// Indexed by knowledge level, so position 0 is level 0 and position 6 is level 6; Knowledge
    /// uses the level directly as the index.
    /// </summary>
    public static readonly string[] KnowledgeLevels = { "UNKNOWN", "RECOGNIZED", "INTRODUCED", "FAMILIAR", "UNDERSTOOD", "TRUSTED", "CONFIDANT" };

    /// <summary>
    /// 64-bit FNV-1a over the UTF-8 bytes: each byte is XORed in and then multiplied by the prime,
    /// with ulong wraparound. The result is reinterpreted as a signed long, so it may be negative.
    /// </summary>
    public static long Hash(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        const ulong offset = 14695981039346656037UL;
        const ulong prime = 1099511628211UL;
        var h = offset;
        foreach (var b in bytes)
        {
            h ^= b;
            h *= prime;
        }
        return unchecked((long)h);
    }

    private static string Base36(long value)
    {
        var alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";
        // Reading the bits as unsigned means a negative hash renders as a large positive number
        // with no minus sign.
        var n = unchecked((ulong)value);
        var result = new StringBuilder();

        // Digits are inserted at the front, so the most significant digit comes first. The
        // do-while makes zero render as "0" rather than an empty string.
        do
        {
            result.Insert(0, alphabet[(int)(n % 36UL)]);
            n /= 36UL;
        }
        while (n != 0UL);

        return result.ToString();
    }

    /// <summary>
    /// Gives a persona-scoped id that is stable for the same persona, kind and catalog id. Traits,
    /// events and quirks built separately can therefore reference each other by recomputing the
    /// same call.
    /// </summary>
    private static string Component(string persona, string kind, string id)
    {
        return persona + "_" + kind + "_" + Base36(Hash(persona + "|" + kind + "|" + id));
    }

    /// <summary>
    /// Example: "  Night Guard! " becomes "night-guard". Any character outside ASCII a-z and 0-9
    /// becomes a hyphen, so a value made only of such characters ends up as an empty tag.
    /// </summary>
    private static string Tag(string value)
    {
        var text = value.Trim().ToLowerInvariant();
        return Regex.Replace(text, "[^a-z0-9]+", "-").Trim('-');
    }

    /// <summary>
    /// This nested type shadows System.Random inside this class, so every Random in the class
    /// refers to this generator.
    /// </summary>
    private sealed class Random
    {
        private ulong state;

        public Random(long seed)
        {
            state = unchecked((ulong)seed);
        }

        /// <summary>
        /// Follows the SplitMix64 steps: add the golden-ratio increment to the state, then mix with
        /// shifts and multiplies. The result is reduced into 0 to bound-1, with a negative
        /// remainder shifted up by bound. Each call advances the state, so results depend on how
        /// many draws came before.
        /// </summary>
        public int Next(int bound)
        {
            if (bound <= 0) throw new ArgumentOutOfRangeException(nameof(bound));
            unchecked
            {
                state += 0x9E3779B97F4A7C15UL;
                var z = state;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                var v = unchecked((long)(z ^ (z >> 31))) % bound;
                return (int)(v < 0 ? v + bound : v);
            }
        }
    }

    /// <summary>
    /// How well a quirk fits a life event: 2 for a shared domain, plus 1 for each tag both favour.
    /// Never negative.
    /// </summary>
    private static int Affinity(NpcQuirkDefinition quirk, NpcEventDefinition lifeEvent)
        => (quirk.domain == lifeEvent.domain ? 2 : 0) + quirk.favoredTags.Intersect(lifeEvent.favoredTags).Count();

    /// <summary>
    /// Roulette-wheel pick. Each value starts at weight 10 and gains 12 per request tag it favours,
    /// 8 if its id is in preferred, plus any extra. Example: weights 10, 22 and 18 give a total of
    /// 50; a roll of 25 leaves 15 after the first and -7 after the second, so the second value is
    /// returned.
    /// </summary>
    private static T Weighted<T>(T[] values, string[] tags, Random random, string[]? preferred = null, Func<T, int>? extra = null) where T : NpcDefinition
    {
        if (values.Length == 0) throw new ArgumentException("Empty persona selection");

        var weights = values.Select(v =>
        {
            var w = 10;
            w += 12 * v.favoredTags.Intersect(tags).Count();
            if (preferred != null && preferred.Contains(v.id)) w += 8;
            if (extra != null) w += extra(v);
            return w;
        }).ToArray();

        var total = weights.Sum();
        // Consumes exactly one draw from the shared generator per pick.
        var roll = random.Next(total);
        for (var i = 0; i < values.Length; i++)
        {
            roll -= weights[i];
            if (roll < 0) return values[i];
        }
        // Reached only if subtracting every weight never takes the roll below zero.
        return values[^1];
    }

    /// <summary>
    /// Picks count items without repeating an id, preferring items whose group key is not yet used.
    /// Once every remaining item shares a used group, any unused item may be picked. If the pool
    /// runs dry before count is reached, Weighted throws on the empty array.
    /// </summary>
    private static T[] Distinct<T>(T[] pool, int count, string[] tags, Random random, Func<T, string> group)
    where T : NpcDefinition
    {
        var selected = new List<T>();
        var groups = new HashSet<string>(StringComparer.Ordinal);

        while (selected.Count < count)
        {
            var unused = pool.Where(p => selected.All(s => s.id != p.id)).ToArray();
            var separate = unused.Where(p => !groups.Contains(group(p))).ToArray();
            var choice = Weighted(separate.Length == 0 ? unused : separate, tags, random);
            selected.Add(choice);
            groups.Add(group(choice));
        }

        return selected.ToArray();
    }

    /// <summary>
    /// The order of draws below (origin, events, traits and their intensities, motivations and
    /// their priorities, quirks) is part of the output. Reordering or adding a draw changes every
    /// persona produced from the same seed.
    /// </summary>
    public static NpcPersona Generate(PersonaCatalog c, PersonaRequest request)
    {
        if (request == null
            || string.IsNullOrWhiteSpace(request.@namespace)
            || string.IsNullOrWhiteSpace(request.npcKey)
            || request.roleTags == null
            || request.traitCount < 3 || request.traitCount > 7
            || request.motivationCount < 1 || request.motivationCount > 4
            || request.quirkCount < 1 || request.quirkCount > 5
            || request.lifeEventCount < 3 || request.lifeEventCount > 7)
            throw new ArgumentException("Invalid persona request");

        // SingleOrDefault also throws if the catalog holds two age bands with this id.
        var age = c.ageBands.SingleOrDefault(a => a.id == request.ageBand)
                  ?? throw new ArgumentException("Unknown persona age band");
        // Tags are normalized, deduplicated and sorted ordinally, so the order and spelling
        // variants of roleTags do not change the fingerprint.
        var tags = request.roleTags.Select(Tag).Where(t => t != "").Distinct().OrderBy(t => t, StringComparer.Ordinal).ToArray();
        var ns = request.@namespace.Trim().ToLowerInvariant();
        var key = request.npcKey.Trim().ToLowerInvariant();

        // Every input that shapes the content goes into the fingerprint, including catalog and
        // determinism versions. Changing any of them reseeds the generator.
        var fingerprint = Hash(string.Join("|",
            c.personaSchemaId, c.catalogVersion, c.determinismVersion,
            request.seed.ToString(CultureInfo.InvariantCulture), ns, key, request.ageBand,
            string.Join(",", tags), request.traitCount, request.motivationCount,
            request.quirkCount, request.lifeEventCount));
        var random = new Random(fingerprint);

        // The persona id hashes only the identity version, seed, namespace and key. It stays the
        // same when tags, counts, age band or catalog version change, even though the content is
        // regenerated.
        var identity = Hash(string.Join("|",
            c.identityVersion, request.seed.ToString(CultureInfo.InvariantCulture), ns, key));
        var id = "npcp_v1_" + Base36(identity);
        var origin = Weighted(c.origins, tags, random);

        // Only events whose stage index is within the age band's maximum stage are eligible; a
        // stage missing from stageOrder has index -1 and always passes. Grouping by stage and
        // domain spreads the picks, and the result is then sorted by stage order and id.
        var eventDefs = Distinct(
                c.lifeEvents.Where(e => Array.IndexOf(c.stageOrder, e.stage) <= age.maximumLifeStage).ToArray(),
                request.lifeEventCount, tags, random, e => e.stage + ":" + e.domain)
            .OrderBy(e => Array.IndexOf(c.stageOrder, e.stage))
            .ThenBy(e => e.id, StringComparer.Ordinal)
            .ToArray();
        // Collects the trait ids that the chosen events point to. These bias trait selection.
        var forwardInfluence = eventDefs
            .SelectMany(e => e.traitAffinityIds)
            .Distinct()
            .ToArray();

        var traitDefs = new List<NpcTraitDefinition>();
        while (traitDefs.Count < request.traitCount)
        {
            // A trait is eligible only if it is not chosen yet and no conflict exists in either
            // direction with any chosen trait. If conflicts exhaust the pool, Weighted throws.
            var all = c.traits.Where(t =>
                traitDefs.All(s => s.id != t.id
                                   && !t.conflictsWith.Contains(s.id)
                                   && !s.conflictsWith.Contains(t.id))).ToArray();
            var influenced = all.Where(t => forwardInfluence.Contains(t.id)).ToArray();
            // The first trait is forced from the event-influenced set when that set is non-empty,
            // which ties at least one trait to the backstory.
            var candidates = traitDefs.Count == 0 && influenced.Length > 0 ? influenced : all;
            traitDefs.Add(Weighted(candidates, tags, random, forwardInfluence));
        }

        // Each trait's intensity is a draw from 55 to 95 taken in trait order. Its source events
        // are the chosen events that list it as an affinity.
        var traits = traitDefs.Select(d => new NpcTrait
        {
            id = Component(id, "trait", d.id),
            catalogId = d.id,
            title = d.title,
            description = d.description,
            domain = d.domain,
            intensity = 55 + random.Next(41),
            disclosureTier = d.disclosureTier,
            sourceEventIds = eventDefs
                .Where(e => e.traitAffinityIds.Contains(d.id))
                .Select(e => Component(id, "event", e.id)).ToArray()
        }).ToArray();
        // Sequence numbers are 1-based in the sorted event order. Influenced trait ids keep only
        // traits that were actually chosen, mapped to persona ids and sorted ordinally.
        var events = eventDefs.Select((d, i) => new NpcLifeEvent
        {
            id = Component(id, "event", d.id),
            catalogId = d.id,
            sequence = i + 1,
            headline = d.headline,
            publicSummary = d.publicSummary,
            privateMeaning = d.privateMeaning,
            stage = d.stage,
            domain = d.domain,
            emotionalTone = d.emotionalTone,
            disclosureTier = d.disclosureTier,
            influencedTraitIds = d.traitAffinityIds
                .Select(t => traits.FirstOrDefault(v => v.catalogId == t)?.id)
                .Where(identity => identity != null).Cast<string>()
                .OrderBy(identity => identity, StringComparer.Ordinal).ToArray()
        }).ToArray();

        // At most one motivation per domain until the domains run out. Priority draws range from
        // 60 to 100, and the final sort puts the highest priority first; ties keep the order of
        // selection.
        var motivationDefs = Distinct(c.motivations, request.motivationCount, tags, random, m => m.domain);
        var motivations = motivationDefs.Select(d => new NpcMotivation
        {
            id = Component(id, "motivation", d.id),
            catalogId = d.id,
            title = d.title,
            description = d.description,
            successPicture = d.successPicture,
            domain = d.domain,
            approach = d.approach,
            priority = 60 + random.Next(41),
            disclosureTier = d.disclosureTier
        }).OrderByDescending(m => m.priority).ToArray();

        var quirkDefs = new List<NpcQuirkDefinition>();
        var quirks = new List<NpcQuirk>();
        while (quirks.Count < request.quirkCount)
        {
            var available = c.quirks.Where(q => quirkDefs.All(s => s.id != q.id)).ToArray();
            var novel = available.Where(q => quirkDefs.All(s => s.domain != q.domain)).ToArray();
            // The extra weight is three times the quirk's best affinity with any chosen event.
            // Example: a shared domain plus one shared tag gives an affinity of 3, adding 9.
            var choice = Weighted(novel.Length > 0 ? novel : available, tags, random,
                extra: q => eventDefs.Max(e => Affinity(q, e)) * 3);
            // The source is the event with the highest affinity. OrderByDescending is stable, so
            // ties go to the earliest event in sorted order.
            var source = eventDefs.OrderByDescending(e => Affinity(choice, e)).First();
            quirkDefs.Add(choice);
            quirks.Add(new NpcQuirk
            {
                id = Component(id, "quirk", choice.id),
                catalogId = choice.id,
                title = choice.title,
                description = choice.description,
                trigger = choice.trigger,
                expression = choice.expression,
                domain = choice.domain,
                disclosureTier = choice.disclosureTier,
                sourceEventIds = new[] { Component(id, "event", source.id) }
            });
        }
        var originNode = new NpcOrigin
        {
            id = Component(id, "origin", origin.id),
            catalogId = origin.id,
            title = origin.title,
            publicSummary = origin.publicSummary,
            privateInfluence = origin.privateInfluence,
            disclosureTier = origin.disclosureTier
        };

        // Twelve behavior values start at a neutral 50 and are clamped to 0 to 100 only after
        // every contribution is added, so intermediate sums may leave that range.
        var acc = Enumerable.Repeat(50, 12).ToArray();
        // Adds each impact scaled by percent with integer division, which truncates toward zero.
        // Example: 20 at intensity 70 adds 14, and -15 at 55 adds -8.
        void addPercent(NpcBehavior behavior, int percent)
        {
            var v = behavior.Values();
            for (var n = 0; n < 12; n++) acc[n] += v[n] * percent / 100;
        }

        addPercent(origin.behaviorImpact, 100);
        // traitDefs and traits share indexes because traits was built by Select over traitDefs in
        // order.
        for (var index = 0; index < traits.Length; index++)
            addPercent(traitDefs[index].behaviorImpact, traits[index].intensity);
        // Motivations were re-sorted by priority, so each priority is found by catalog id rather
        // than by index.
        foreach (var d in motivationDefs)
            addPercent(d.behaviorImpact, motivations.First(m => m.catalogId == d.id).priority);
        foreach (var q in quirkDefs)
            addPercent(q.behaviorImpact, 100);
        foreach (var e in eventDefs)
            addPercent(e.behaviorImpact, 100);

        var behavior = NpcBehavior.From(acc.Select(n => Math.Clamp(n, 0, 100)).ToArray());
        // Taken from the highest-priority motivation, because the array is sorted descending.
        var aimPicture = motivations.First().successPicture;
        // Joins the origin, the first and last event headlines and the success picture. The first
        // letter of the picture is lowercased, and trailing periods are trimmed before exactly one
        // is added. An empty picture leaves the sentence ending in "effort to.".
        var throughLine =
            ("Life in " + origin.title.ToLowerInvariant() + " set the foundation, but no single event decides how this person responds. "
             + events.First().headline + " influenced an early response; later, "
             + events.Last().headline.ToLowerInvariant() + " changed what felt possible. The clearest through-line is an effort to "
             + (aimPicture.Length == 0 ? "" : char.ToLowerInvariant(aimPicture[0]) + aimPicture[1..])).TrimEnd('.') + ".";

        return new NpcPersona
        {
            schemaId = c.personaSchemaId,
            catalogVersion = c.catalogVersion,
            determinismVersion = c.determinismVersion,
            personaId = id,
            seedFingerprint = Base36(fingerprint),
            ageBand = request.ageBand,
            roleTags = tags,
            backstory = new NpcBackstory
            {
                origin = originNode,
                lifeEvents = events,
                throughLine = throughLine
            },
            traits = traits,
            motivations = motivations,
            quirks = quirks.ToArray(),
            behaviorWeights = behavior,
            disclosureProfile = Disclosure(behavior),
            psychology = Psychology(behavior, events, motivations)
        };
    }

    /// <summary>
    /// Integer blends of the weights. Example: honesty 60, sociability 50, empathy 70 and risk 40
    /// give openness 280/5 = 56. With cooperation 50, guardedness is 100 - (112+50)/3 = 100 - 54 =
    /// 46.
    /// </summary>
    static NpcDisclosure Disclosure(NpcBehavior w)
    {
        var openness = (w.honesty * 2 + w.sociability + w.empathy + w.riskTolerance) / 5;
        return new NpcDisclosure
        {
            openness = openness,
            guardedness = 100 - ((openness * 2 + w.cooperation) / 3),
            trustGain = (w.empathy + w.cooperation + w.patience) / 3,
            rumorResistance = (w.discipline + w.honesty + w.resilience) / 3,
            selfAwareness = (w.empathy + w.honesty + w.curiosity + w.patience) / 4
        };
    }

    /// <summary>
    /// OrderByDescending is stable, so items of equal rank keep their argument order and earlier
    /// entries win ties.
    /// </summary>
    static string[] Top(int count, params (int rank, string value)[] items)
    {
        return items.OrderByDescending(v => v.rank).Take(count).Select(v => v.value).ToArray();
    }

    static NpcPsychology Psychology(NpcBehavior w, NpcLifeEvent[] events, NpcMotivation[] motivations)
    {
        var pressures = new List<string>();
        var domains = events.Select(e => e.domain).ToArray();
        // Each pressure is added when the events include a matching domain or a weight crosses its
        // threshold.
        if (domains.Contains("CONFLICT") || w.honesty <= 40) pressures.Add("suspected betrayal or conflicting accounts");
        if (domains.Contains("FAMILY") || domains.Contains("LOSS")) pressures.Add("family separation or permanent loss");
        if (domains.Contains("ACHIEVEMENT") || w.ambition >= 68) pressures.Add("public disrespect or loss of standing");
        if (domains.Contains("HEALTH") || domains.Contains("DISASTER")) pressures.Add("physical vulnerability and uncertain safety");
        // Adds a single fallback, so a persona with no matches ends up with one pressure, not two.
        if (pressures.Count < 2) pressures.Add("being cornered without reliable information");

        var psychology = new NpcPsychology();
        // The first matching condition wins, so order decides overlaps. Example: loyalty 70,
        // empathy 50, sociability 30 and patience 60 give "guarded and slow to attach" even if
        // resilience is 40.
        psychology.attachmentStyle =
            w.loyalty >= 68 && w.empathy >= 60 ? "selectively secure"
            : w.sociability <= 35 && w.patience >= 55 ? "guarded and slow to attach"
            : w.loyalty >= 68 && w.resilience <= 45 ? "loyal but abandonment-sensitive"
            : w.sociability >= 65 ? "connection-seeking"
            : "independent with a small trust circle";
        psychology.conflictStyle =
            w.aggression >= 68 && w.patience <= 45 ? "direct and volatile"
            : w.aggression >= 62 ? "direct and controlled"
            : w.riskTolerance <= 35 ? "avoidant until cornered"
            : w.discipline >= 68 ? "procedural and evidence-focused"
            : "situational and bargaining-oriented";
        psychology.stressResponse =
            w.resilience <= 35 && w.riskTolerance >= 60 ? "acts before the full picture is clear"
            : w.riskTolerance <= 30 ? "scans for danger and delays commitment"
            : w.aggression >= 70 ? "tries to regain control through confrontation"
            : w.sociability >= 68 ? "seeks allies and talks through pressure"
            : "withdraws, watches, and protects options";
        psychology.copingStrategies = Top(3,
            (w.resilience, "breaks large problems into survivable next steps"),
            (w.sociability, "seeks conversation and practical support"),
            (w.discipline, "restores control through routine and preparation"),
            (w.curiosity, "reframes the problem and tests a new approach"),
            (w.loyalty, "leans on a small trusted circle"));
        // Up to two motivation titles come first, in priority order, followed by the two
        // highest-ranked value phrases, capped at four entries.
        psychology.coreValues = motivations.Take(2).Select(m => m.title.ToLowerInvariant())
            .Concat(Top(2,
                (w.loyalty, "loyalty to chosen people"),
                (w.empathy, "protecting vulnerable people"),
                (w.discipline, "competence and follow-through"),
                (w.honesty, "an honest and defensible record")))
            .Take(4).ToArray();
        // Each slot always yields one of two phrases, so trust builders and trust breakers both
        // hold exactly three entries.
        psychology.trustBuilders = new[]
        {
            w.discipline >= 58 ? "following through on specific promises" : "small favors with no hidden price",
            w.honesty >= 60 ? "saying what changed before someone else discovers it" : "giving clear choices and room to decide",
            w.empathy >= 60 ? "noticing harm before asking for loyalty" : "showing flexibility without public humiliation"
        };
        psychology.trustBreakers = new[]
        {
            domains.Contains("CONFLICT") ? "changing the story after gaining confidence" : "publicly denying a private agreement",
            domains.Contains("FAMILY") || domains.Contains("LOSS") ? "using family or grief as leverage" : "making loyalty tests in front of a crowd",
            w.ambition >= 65 ? "blocking advancement while pretending to mentor" : "pressuring for an immediate answer"
        };
        psychology.pressureTriggers = pressures.Take(4).ToArray();
        psychology.blindSpots = new[]
        {
            w.loyalty >= 70 ? "may excuse warning signs from someone already considered loyal" : "may underestimate how much others value loyalty",
            w.riskTolerance <= 30 ? "can mistake delay for safety after circumstances change" : w.riskTolerance >= 70 ? "can mistake urgency for proof that action is necessary" : "can overread mixed motives as a stable plan"
        };
        // Example: aggression 80 and loyalty 50 give a retaliation threshold of 100 - (560+150)/10
        // = 29. Disclosure threshold reuses the guardedness formula above.
        psychology.decisionProfile = new NpcDecisionProfile
        {
            impulseControl = (w.patience + w.discipline) / 2,
            authorityTrust = (w.discipline + w.cooperation) / 2,
            shameSensitivity = (w.aggression + (100 - w.resilience)) / 2,
            retaliationThreshold = 100 - (w.aggression * 7 + w.loyalty * 3) / 10,
            disclosureThreshold = (Disclosure(w).guardedness + (100 - w.honesty)) / 2,
            moralFlexibility = 100 - w.honesty,
            belongingNeed = (w.sociability + w.loyalty) / 2
        };
        return psychology;
    }

    public static NpcKnowledgeSnapshot Knowledge(PersonaCatalog c, NpcPersona persona, int level)
    {
        // The level must be a valid index into KnowledgeLevels.
        if (level < 0 || level > 6) throw new ArgumentOutOfRangeException(nameof(level));

        // An item shows only when the level meets both its tier's minimum and a fixed floor for
        // its category. Single throws if the tier id is missing or duplicated in the catalog.
        bool visible(string tier, int floor)
            => level >= Math.Max(c.tiers.Single(t => t.id == tier).minimumKnowledge, floor);

        // The floors are 2 for the origin, 4 for traits, 5 for motivations and quirks, and 6 for
        // life events.
        var origin = visible(persona.backstory.origin.disclosureTier, 2)
            ? persona.backstory.origin.Copy() : null;
        // The private influence and source-event links are blanked on the copies below the full
        // level 6.
        if (origin != null && level != 6) origin.privateInfluence = "";
        var traits = persona.traits.Where(t => visible(t.disclosureTier, 4)).Select(t => t.Copy()).ToArray();
        if (level != 6)
            foreach (var v in traits) v.sourceEventIds = Array.Empty<string>();
        var motivations = persona.motivations.Where(m => visible(m.disclosureTier, 5)).Select(m => m.Copy()).ToArray();
        var quirks = persona.quirks.Where(q => visible(q.disclosureTier, 5)).Select(q => q.Copy()).ToArray();
        if (level != 6)
            foreach (var v in quirks) v.sourceEventIds = Array.Empty<string>();
        var events = persona.backstory.lifeEvents.Where(e => visible(e.disclosureTier, 6)).Select(e => e.Copy()).ToArray();
        var p = persona.psychology;
        // Psychology is hidden below level 4. Coping strategies and trust lists appear at 5, while
        // pressures, blind spots and the decision profile appear only at 6.
        var psychology = level >= 4
            ? new NpcPsychologySnapshot
            {
                schemaId = p.schemaId,
                attachmentStyle = p.attachmentStyle,
                conflictStyle = p.conflictStyle,
                stressResponse = p.stressResponse,
                coreValues = (string[])p.coreValues.Clone(),
                copingStrategies = level >= 5 ? (string[])p.copingStrategies.Clone() : Array.Empty<string>(),
                trustBuilders = level >= 5 ? (string[])p.trustBuilders.Clone() : Array.Empty<string>(),
                trustBreakers = level >= 5 ? (string[])p.trustBreakers.Clone() : Array.Empty<string>(),
                pressureTriggers = level == 6 ? (string[])p.pressureTriggers.Clone() : Array.Empty<string>(),
                blindSpots = level == 6 ? (string[])p.blindSpots.Clone() : Array.Empty<string>(),
                decisionProfile = level == 6 ? p.decisionProfile.Copy() : null
            }
            : null;
        // The first applicable sentence wins. Traits need level 4 and quirks need 5, so at levels
        // 2 and 3 only the origin sentence or the final fallback can apply. The quirk sentence
        // appears only at 5 or above when no trait is visible.
        var summary = level == 0 ? "No reliable information has been learned about this person."
            : level == 1 ? "This person is recognized, but nothing reliable is known about their temperament or history."
            : traits.Length > 0 ? "Known cues: " + string.Join(", ", traits.Select(t => t.title.ToLowerInvariant())) + "."
            : quirks.Length > 0 ? "One visible habit has been observed: " + quirks[0].title.ToLowerInvariant() + "."
            : origin != null ? "They have shared that they come from " + origin.title.ToLowerInvariant() + "."
            : "This person has been seen, but their history and motives remain unknown.";
        return new NpcKnowledgeSnapshot
        {
            personaId = persona.personaId,
            knowledgeLevel = KnowledgeLevels[level],
            summary = summary,
            origin = origin,
            traits = traits,
            motivations = motivations,
            quirks = quirks,
            lifeEvents = events,
            backstoryThroughLine = level == 6 ? persona.backstory.throughLine : null,
            psychology = psychology
        };
    }
}
