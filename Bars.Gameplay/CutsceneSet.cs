/*
 * Defines the data shapes for the cutscene system: scene ids, the trigger that starts a scene, a
 * per-career ledger of what was seen, scenes made of cuts and timed shots, prop parts, colour
 * grades, and the commissary model table. CommissaryModels.Validate checks the table once, and
 * after that Find and Item look models up by item name or id. The prop-path rule in
 * CutscenePropPart is shared, so the model table and prop parts accept the same Resources paths.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    public static class CutsceneIds
    {
        public const string Intake = "intake";
        public const string IntakeMorning = "intake-morning";
        public const string Commissary = "first-commissary";
        public const string Shakedown = "shakedown";
        public const string Fight = "fight";
        public const string Hospital = "hospital";

        /// <summary>
        /// Lists the same six strings as the constants above, for code that needs to loop over
        /// every scene.
        /// </summary>
        public static readonly string[] All =
        {
            "intake", "intake-morning", "first-commissary", "shakedown", "fight", "hospital"
        };
    }

    [Serializable]
    public sealed class CutsceneTrigger
    {
        public string scene = "";
        public string roomId = "";
        public string endRoomId = "";
        public string otherId = "";
        public string otherName = "";
        public string otherRole = "";
        public int cellNumber;
        public string tierId = "";
        public string outcome = "neutral";
        public string[] items = Array.Empty<string>();
        public bool afterFight;
        [NonSerialized]
        public FightRecord fight;

        /// <summary>
        /// Adds each part only when it is set. For example, "fight" in "yard" ending in "medical"
        /// with "p7", cell 12 and item "shiv" gives "fight in yard to medical with p7 cell 12
        /// (neutral: shiv)", while a bare trigger gives "fight in yard (neutral)".
        /// </summary>
        public string Describe()
        {
            return scene + " in " + roomId + (endRoomId != roomId ? " to " + endRoomId : "") +
                (otherId != "" ? " with " + otherId : "") +
                (cellNumber > 0 ? " cell " + cellNumber : "") + " (" + outcome +
                (items.Length > 0 ? ": " + string.Join(", ", items) : "") + ")";
        }
    }

    [Serializable]
    public sealed class CutsceneLedger
    {
        public int schemaVersion = 1;
        public string careerId = "";
        public string[] seen = Array.Empty<string>();
        public string[] fought = Array.Empty<string>();
        public int shakedowns;
        public int fights;
        public int hospitals;

        /// <summary>
        /// The arrays are cloned so adding to the copy's seen or fought lists does not touch this
        /// ledger. The elements are strings, so sharing them is harmless.
        /// </summary>
        public CutsceneLedger Copy()
        {
            return new CutsceneLedger
            {
                schemaVersion = schemaVersion,
                careerId = careerId,
                seen = (string[])seen.Clone(),
                fought = (string[])fought.Clone(),
                shakedowns = shakedowns,
                fights = fights,
                hospitals = hospitals,
            };
        }
    }

    [Serializable]
    public sealed class CutsceneShot
    {
        public float seconds;
        public int n;
        public string shot = "";
        public string layer = "";
        public string stage = "";
        public string room = "from";
    }

    [Serializable]
    public sealed class CutsceneCutShots
    {
        public string cut = "";
        public CutsceneShot[] shots = Array.Empty<CutsceneShot>();
    }

    [Serializable]
    public sealed class CutsceneScene
    {
        public string id = "";
        public string title = "";
        public string fires = "";
        public string collapse = "";
        public CutsceneCutShots[] cuts = Array.Empty<CutsceneCutShots>();
    }

    [Serializable]
    public sealed class CommissaryModel
    {
        public string id = "";
        public string name = "";
        public string model = "";
        public float[] size = Array.Empty<float>();   // x, y, z — in metres
        public float[] turn = Array.Empty<float>();
    }

    [Serializable]
    public sealed class CommissaryModels
    {
        public int schemaVersion;
        public string note = "";
        public CommissaryModel[] models = Array.Empty<CommissaryModel>();

        /// <summary>
        /// Trims the name and compares it ignoring case, so " Tin Cup " finds "tin cup". A blank or
        /// null name returns null without searching.
        /// </summary>
        public CommissaryModel Find(string itemName)
        {
            string name = (itemName ?? "").Trim();
            return name.Length == 0 ? null : models.FirstOrDefault(m =>
                string.Equals(m.name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Matches the id exactly and case-sensitively, unlike Find.
        /// </summary>
        public CommissaryModel Item(string id)
        {
            return models.FirstOrDefault(m => m.id == id);
        }

        public void Validate()
        {
            if (schemaVersion != 1 || models == null)
                throw new ArgumentException("Commissary models: schema 1 and a list of models");
            foreach (var m in models)
            {
                if (m == null || string.IsNullOrWhiteSpace(m.id) || string.IsNullOrWhiteSpace(m.name))
                    throw new ArgumentException("A commissary model without an id or a name");
                if (!CutscenePropPart.IsResourcePath(m.model))
                    throw new ArgumentException("Commissary model " + m.id + ": not a plain Resources path");
                // Each length must lie in (0, 1] metres. Writing !(v > 0f) also rejects NaN, which
                // a plain v <= 0f test would let through.
                if (m.size == null || m.size.Length != 3 || m.size.Any(v => !(v > 0f) || v > 1f))
                    throw new ArgumentException("Commissary model " + m.id + ": its size is three lengths in metres");
                if (m.turn == null || m.turn.Length != 3)
                    throw new ArgumentException("Commissary model " + m.id + ": its turn is three angles");
            }
            // Ids must be unique exactly, but names must be unique after lowercasing. This keeps
            // the case-insensitive Find from ever having two candidates.
            if (models.Select(m => m.id).Distinct().Count() != models.Length)
                throw new ArgumentException("A commissary model id twice");
            if (models.Select(m => m.name.ToLowerInvariant()).Distinct().Count() != models.Length)
                throw new ArgumentException("A commissary item name twice");
        }
    }

    [Serializable]
    public sealed class CutscenePropPart
    {
        public string name = "";
        public string shape = "box";
        public string color = "#808080";
        public string model = "";        // a Resources path
        public float[] size = Array.Empty<float>();
        public float[] at = Array.Empty<float>();
        public float[] turn = Array.Empty<float>();
        public float alpha = 1f;
        public float smoothness = 0.2f;

        /// <summary>
        /// Allows 1 to 96 characters of letters, digits, '/', '_' or '-', with no slash at either
        /// end and no empty segment. Dots are not allowed, so extensions and ".." cannot appear.
        /// For example, "props/cup_tin" passes and "props//cup" fails. char.IsLetterOrDigit also
        /// accepts non-ASCII letters.
        /// </summary>
        public static bool IsResourcePath(string path)
        {
            return !string.IsNullOrEmpty(path) && path.Length <= 96
                && path.All(c => char.IsLetterOrDigit(c) || c == '/' || c == '_' || c == '-')
                && !path.StartsWith("/", StringComparison.Ordinal) && !path.EndsWith("/", StringComparison.Ordinal)
                && !path.Contains("//");
        }
    }

    [Serializable]
    public sealed class CutsceneProp
    {
        public string id = "";
        public string source = "";
        public CutscenePropPart[] parts = Array.Empty<CutscenePropPart>();
    }

    [Serializable]
    public sealed class CutsceneGrade
    {
        public string id = "";
        public string color = "#000000";
        public float alpha;
    }
}
