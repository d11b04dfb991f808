/*
 * Holds a cutscene manifest and the rules for when its scenes play. CutsceneManifest is a
 * serializable tree of scenes, cuts, shots, prop recipes and colour grades. It offers id lookups
 * and a Validate pass that throws ArgumentException on the first broken shape rule. CutsceneRules
 * reads a ledger of what the player has already seen to pick a cut for a trigger, and Record
 * returns an updated ledger once that cut has played. Cut chooses a CutsceneCut, Shots turns it
 * into a scene's shot list, and Record, given the same cut, leaves the ledger as it was when the
 * cut is None.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// Fields start as empty strings and empty arrays. Validate is the gate for a loaded manifest,
    /// and the lookups below rely on the uniqueness rules it enforces.
    /// </summary>
    [Serializable]
    public sealed class CutsceneManifest
    {
        /// <summary>
        /// Validate accepts only the value 1 and rejects every other value.
        /// </summary>
        public int schemaVersion;
        public string source = "";
        public string note = "";
        /// <summary>
        /// Must be above zero for Validate to pass.
        /// </summary>
        public float stillSeconds;
        public CutsceneScene[] scenes = Array.Empty<CutsceneScene>();
        public CutsceneProp[] props = Array.Empty<CutsceneProp>();
        public CutsceneGrade[] grades = Array.Empty<CutsceneGrade>();

        /// <summary>
        /// Scene and Prop return null for an unknown id. The first match is taken, which matters
        /// only before Validate has ruled out duplicates.
        /// </summary>
        public CutsceneScene Scene(string id) => scenes.FirstOrDefault(s => s.id == id);
        public CutsceneProp Prop(string id) => props.FirstOrDefault(p => p.id == id);
        /// <summary>
        /// An unknown grade id falls back to the grade with id "neutral", which Validate requires
        /// exactly once. The result is null only if neither exists.
        /// </summary>
        public CutsceneGrade Grade(string id) =>
            grades.FirstOrDefault(g => g.id == id) ?? grades.FirstOrDefault(g => g.id == "neutral");

        /// <summary>
        /// Example: Shots("fight", CutsceneCut.Short) looks in scene "fight" for the cut named
        /// "short". A missing scene or cut gives an empty array rather than null.
        /// </summary>
        public CutsceneShot[] Shots(string scene, CutsceneCut cut)
        {
            // The lower-cased enum name must equal the string stored in the manifest, so the enum
            // members and the strings "full", "short" and "still" have to stay in step.
            // CutsceneCut.None becomes "none", which never names a valid cut, so it always yields
            // no shots.
            var name = cut.ToString().ToLowerInvariant();
            var found = Scene(scene)?.cuts.FirstOrDefault(c => c.cut == name);
            return found?.shots ?? Array.Empty<CutsceneShot>();
        }

        public void Validate()
        {
            // Schema version, still length and array presence are checked first so the loops below
            // can walk the arrays.
            if (schemaVersion != 1 || stillSeconds <= 0f || scenes == null || props == null || grades == null)
                throw new ArgumentException("Unsupported cutscene manifest");
            // Each id in CutsceneIds.All must match exactly one scene. The scene count must also
            // equal the length of that list.
            if (!CutsceneIds.All.All(id => scenes.Count(s => s.id == id) == 1) ||
                scenes.Length != CutsceneIds.All.Length)
                throw new ArgumentException("The cutscene manifest must hold each scene exactly once");
            foreach (var scene in scenes)
            {
                // A scene needs at least one cut, and one of its cuts must be "full".
                if (scene.cuts == null || scene.cuts.Length == 0 ||
                    scene.cuts.All(c => c.cut != "full"))
                    throw new ArgumentException("Every scene has a full cut: " + scene.id);
                foreach (var cut in scene.cuts)
                {
                    // Cut names are limited to the three strings Shots can produce from the enum
                    // apart from None. Every cut needs at least one shot.
                    if (!new[] { "full", "short", "still" }.Contains(cut.cut) ||
                        cut.shots == null || cut.shots.Length == 0)
                        throw new ArgumentException("Unknown or empty cut in " + scene.id);
                    for (var i = 0; i < cut.shots.Length; i++)
                    {
                        var s = cut.shots[i];
                        // Shots are numbered from 1 in array order, so numbers [1,2,3] pass while
                        // [1,3] fails at the second shot. Each shot lasts more than 0 and at most
                        // 10 seconds, names a stage and a layer, and is set in the "from" or "to"
                        // room.
                        if (s == null || s.n != i + 1 || s.seconds <= 0f || s.seconds > 10f ||
                            string.IsNullOrEmpty(s.stage) ||
                            (s.room != "from" && s.room != "to") ||
                            string.IsNullOrEmpty(s.layer))
                            throw new ArgumentException("Malformed shot " + (i + 1) + " of " +
                                scene.id + " " + cut.cut);
                    }
                    // One outward trip per scene: a shot may not come back to a
                    // room the scene has already left.
                    for (var i = 1; i < cut.shots.Length; i++)
                        if (cut.shots[i - 1].room == "to" && cut.shots[i].room == "from")
                            throw new ArgumentException("A scene cannot return to the room " +
                                "it left: " + scene.id);
                }
            }
            foreach (var prop in props)
            {
                // A prop needs an id, a source and at least one part. Each part has a 3-value size
                // with every value in (0, 3] and a 3-value position. Its shape is box, cylinder,
                // sphere or model, and its alpha lies in (0, 1]. A model path is present exactly
                // when the shape is model and must pass IsResourcePath. A turn is optional, but
                // when non-empty it holds 3 finite values within ±360.
                if (string.IsNullOrEmpty(prop.id) || string.IsNullOrEmpty(prop.source) ||
                    prop.parts == null || prop.parts.Length == 0 ||
                    prop.parts.Any(p => p == null || p.size == null || p.size.Length != 3 ||
                        p.at == null || p.at.Length != 3 ||
                        p.size.Any(v => v <= 0f || v > 3f) ||
                        p.shape != "box" && p.shape != "cylinder" && p.shape != "sphere" &&
                            p.shape != "model" ||
                        p.alpha <= 0f || p.alpha > 1f ||
                        (p.shape == "model") != !string.IsNullOrEmpty(p.model) ||
                        p.shape == "model" && !CutscenePropPart.IsResourcePath(p.model) ||
                        p.turn != null && p.turn.Length != 0 &&
                            (p.turn.Length != 3 ||
                             p.turn.Any(v => float.IsNaN(v) || float.IsInfinity(v) ||
                                 Math.Abs(v) > 360f))))
                    throw new ArgumentException("Malformed prop recipe: " + prop.id);
            }
            // Prop ids must be distinct. An empty id never reaches this check because the loop
            // above already rejects it.
            if (props.Select(p => p.id).Distinct().Count() != props.Length)
                throw new ArgumentException("Duplicate prop recipe");
            // Each of these four grade ids must appear exactly once. Other grade ids are not
            // constrained.
            foreach (var id in new[] { "clean", "paid", "caught", "neutral" })
                if (grades.Count(g => g.id == id) != 1)
                    throw new ArgumentException("Missing grade " + id);
        }
    }

    /// <summary>
    /// Which cut a scene gets.  A first meeting gets its establishing shots;
    /// repeats get a shorter cut.  Decided on the ledger of what the player
    /// has already seen, never wall time.
    /// </summary>
    public static class CutsceneRules
    {
        /// <summary>
        /// Bound on the fought list kept by Record. Once the list is full, the oldest opponent
        /// drops off first.
        /// </summary>
        public const int MaxFought = 999;

        /// <summary>
        /// Returns None for a null trigger or an unknown scene name. A null ledger counts as
        /// nothing seen, so every first-time scene opens in full.
        /// </summary>
        public static CutsceneCut Cut(CutsceneTrigger trigger, CutsceneLedger ledger)
        {
            if (trigger == null) return CutsceneCut.None;
            var seen = ledger?.seen ?? Array.Empty<string>();
            switch (trigger.scene)
            {
                case "intake":
                    return seen.Contains("intake") ? CutsceneCut.None : CutsceneCut.Full;
                case "intake-morning":
                    // Once, and only after the intake scene was seen.
                    return seen.Contains("intake") && !seen.Contains("intake-morning")
                        ? CutsceneCut.Full : CutsceneCut.None;
                case "first-commissary":
                    return seen.Contains("first-commissary") ? CutsceneCut.None : CutsceneCut.Full;
                case "shakedown":
                    // Shakedowns are counted, not named. The first plays Full, the second Short,
                    // and the third and every later one Still.
                    return (ledger?.shakedowns ?? 0) switch
                    {
                        0 => CutsceneCut.Full,
                        1 => CutsceneCut.Short,
                        _ => CutsceneCut.Still,
                    };
                case "fight":
                    var fought = ledger?.fought ?? Array.Empty<string>();
                    // A fight is Short only against an opponent already in the fought list,
                    // matched by OpponentKey. A new opponent gets Full.
                    return fought.Contains(OpponentKey(trigger))
                        ? CutsceneCut.Short : CutsceneCut.Full;
                case "hospital":
                    return CutsceneCut.Full; // Rare enough that it always opens.
                default:
                    return CutsceneCut.None;
            }
        }

        /// <summary>
        /// Works on a copy of the given ledger, or on a fresh ledger when it is null, and returns
        /// that copy. Only a played cut is recorded, so passing the result of Cut keeps the ledger
        /// in step with what was shown.
        /// </summary>
        public static CutsceneLedger Record(CutsceneLedger ledger, CutsceneTrigger trigger,
            CutsceneCut cut)
        {
            var result = (ledger ?? new CutsceneLedger()).Copy();
            // A None cut or a null trigger records nothing, so an intake that was skipped stays
            // eligible to play.
            if (trigger == null || cut == CutsceneCut.None) return result;
            // Once-only scenes are added to seen. Distinct stops a repeat from adding a second
            // entry.
            if (trigger.scene == "intake" || trigger.scene == "intake-morning" ||
                trigger.scene == "first-commissary")
                result.seen = result.seen.Append(trigger.scene).Distinct().ToArray();
            else if (trigger.scene == "shakedown") result.shakedowns += 1;
            else if (trigger.scene == "fight")
            {
                // Example: with fought [a, b, c], a fight against b makes the list [a, c, b]. Once
                // the list holds 999 keys, adding a new opponent drops a.
                result.fights += 1;
                // Recent opponents, deduplicated, most recent last, and bounded.
                result.fought = result.fought.Where(id => id != OpponentKey(trigger))
                    .Append(OpponentKey(trigger)).TakeLast(MaxFought).ToArray();
            }
            else if (trigger.scene == "hospital") result.hospitals += 1;
            return result;
        }

        /// <summary>
        /// Uses the id when one is present. Otherwise the "name:" prefix keeps a name-based key
        /// from ever equalling an id with the same text.
        /// </summary>
        public static string OpponentKey(CutsceneTrigger trigger) =>
            string.IsNullOrEmpty(trigger.otherId) ? "name:" + trigger.otherName : trigger.otherId;

        /// <summary>
        /// True for ids in the catalog's cell tier list, checked only when the catalog has cell
        /// rules. Also true for any id shaped segregation-…-range, checked regardless of the
        /// catalog. A null id is false.
        /// </summary>
        public static bool HoldsCells(GameplayCatalog c, string roomId)
        {
            // Every catalog cell range and every segregation range.
            return roomId != null && (c.HasCellRules && c.cells.tierIds.Contains(roomId) ||
                (roomId.StartsWith("segregation-", StringComparison.Ordinal) &&
                 roomId.EndsWith("-range", StringComparison.Ordinal)));
        }
    }
}
