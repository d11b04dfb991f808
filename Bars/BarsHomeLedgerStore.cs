using System;
using System.IO;
using Bars.Gameplay;
using UnityEngine;

namespace Bars
{
    /// <summary>
    /// Keeps the house's ledger ("has the house been left this morning") in a sidecar file per career, so that it
    /// survives the game closing. A missing or unreadable file just starts an empty ledger, and a failed write is only
    /// logged.
    /// </summary>
    public static class BarsHomeLedgerStore
    {
        public static string PathFor(string root, string careerId)
        {
            return Path.Combine(root, "home", careerId + ".json");
        }

        public static HomeLedger Load(string root, string careerId)
        {
            // A null id becomes empty, which Save refuses, so a ledger without a career is never
            // written.
            HomeLedger fresh = new HomeLedger { careerId = careerId ?? "" };
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(careerId)) return fresh;
            try
            {
                string path = PathFor(root, careerId);
                // Anything over 4096 bytes is treated as damaged and never parsed.
                if (!File.Exists(path) || new FileInfo(path).Length > 4096L) return fresh;
                HomeLedger ledger = JsonUtility.FromJson<HomeLedger>(File.ReadAllText(path));
                // A file from another career, another schema version or with a negative day is
                // thrown away rather than trusted.
                return ledger != null && ledger.schemaVersion == 1 && ledger.careerId == careerId
                       && ledger.morningLeftDay >= 0 ? ledger : fresh;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[BarsHomePlace] the house's ledger could not be read and starts empty: " + exception.Message);
                return fresh;
            }
        }

        public static void Save(string root, HomeLedger ledger)
        {
            if (string.IsNullOrEmpty(root) || ledger == null || string.IsNullOrEmpty(ledger.careerId)) return;
            try
            {
                string path = PathFor(root, ledger.careerId);
                string temp = path + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a sibling temp file first means a crash mid-write leaves the old
                // ledger whole.
                File.WriteAllText(temp, JsonUtility.ToJson(ledger));
                // File.Move fails when the target exists, so an existing ledger is swapped in with
                // File.Replace.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[BarsHomePlace] the house's ledger could not be written; this morning may open at home again: " + exception.Message);
            }
        }

        /// <summary>Marks the house as left on the given day through <see cref="HomeRules.Leave"/> and writes the
        /// result to disk.</summary>
        public static void MarkLeft(string root, string careerId, int day)
        {
            Save(root, HomeRules.Leave(Load(root, careerId), careerId, day));
        }
    }
}
