/*
 * Parses the game list and report reasons from JSON, filters out games the player has hidden, and
 * persists the hidden set as one pipe-separated string. Hidden games are identified by Key, the
 * trimmed lower-case address joined to the port, so the listed servers, Visible and the saved set
 * all meet in that same form. SaveHidden and LoadHidden form a round trip, each capping the set at
 * MaxHidden entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Online
{
    /// <summary>A game from the server list.</summary>
    [Serializable]
    public sealed class BarsListedServer
    {
        public string name = "";
        public string address = "";
        public int port;
        public string url = "";
        public string world = "";
        public string version = "";
        public int players;
        public int capacity;
        public int lastSeenSeconds;
        public bool passwordRequired;

        /// <summary>The key that hiding a game uses.</summary>
        public string Key => BarsServerList.Key(address, port);

        /// <summary>
        /// Capacity appears only when positive: 3 players with capacity 10 reads 3 of 10, while
        /// capacity 0 shows just 3.
        /// </summary>
        public string Summary =>
            name + " - " + world + " - " + players + (capacity > 0 ? " of " + capacity : "")
            + " on - " + (passwordRequired ? "password" : "open") + " - " + url;
    }

    [Serializable]
    public sealed class BarsServerReportReason
    {
        public string id = "";
        public string says = "";
    }

    /// <summary>Reading the list, hiding, and the report reasons.</summary>
    public static class BarsServerList
    {
        /// <summary>Our list.</summary>
        public static string OurList => Environment.GetEnvironmentVariable("BARS_SERVER_LIST") ?? "https://games.example/api/games/match";

        public const int MaxServers = 100;
        private const int MaxHidden = 200;

        public static string Key(string address, int port)
        {
            // A null address becomes empty. For example, address " Host.Example " with port 8080
            // gives host.example:8080.
            return (address ?? "").Trim().ToLowerInvariant() + ":" + port;
        }

        public static List<BarsListedServer> Servers(BarsJsonValue response)
        {
            var result = new List<BarsListedServer>();
            BarsJsonValue array = response?.OptArray("servers");
            if (array == null) return result;
            // Only the first MaxServers items are examined, and this happens before filtering, so
            // skipped entries leave fewer than 100 results.
            foreach (BarsJsonValue entry in array.Items.Take(MaxServers))
            {
                if (entry.kind != BarsJsonKind.Object) continue;
                string address = entry.OptString("address");
                int port = entry.OptInt("port");
                if (string.IsNullOrWhiteSpace(address) || port < 1 || port > 65535) continue;
                result.Add(new BarsListedServer
                {
                    name = entry.OptString("name"),
                    address = address,
                    port = port,
                    url = entry.OptString("url", "http://" + address + ":" + port),
                    world = entry.OptString("world"),
                    version = entry.OptString("version"),
                    players = entry.OptInt("players"),
                    capacity = entry.OptInt("capacity"),
                    lastSeenSeconds = entry.OptInt("lastSeenSeconds"),
                    passwordRequired = entry.OptBoolean("passwordRequired"),
                });
            }
            return result;
        }

        public static List<BarsServerReportReason> Reasons(BarsJsonValue response)
        {
            var result = new List<BarsServerReportReason>();
            BarsJsonValue array = response?.OptArray("reasons");
            if (array == null) return result;
            foreach (BarsJsonValue entry in array.Items)
            {
                if (entry.kind != BarsJsonKind.Object) continue;
                string id = entry.OptString("id");
                string says = entry.OptString("says");
                // A reason is kept only when both id and says are non-blank.
                if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(says))
                    result.Add(new BarsServerReportReason { id = id, says = says });
            }
            return result;
        }

        public static List<BarsListedServer> Visible(
            IEnumerable<BarsListedServer> servers, ICollection<string> hidden)
        {
            // A null server list gives an empty result, null entries are removed, and a null
            // hidden set hides nothing. Membership uses the hidden collection's own comparison.
            return (servers ?? Enumerable.Empty<BarsListedServer>())
                .Where(s => s != null && (hidden == null || !hidden.Contains(s.Key))).ToList();
        }

        public static string SaveHidden(IEnumerable<string> hidden)
        {
            // Blank keys and keys containing the pipe separator are dropped so the joined text
            // splits back into the same keys. After ordinal de-duplication and sorting, only the
            // first 200 in that order are kept.
            IEnumerable<string> keys = (hidden ?? Enumerable.Empty<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k) && !k.Contains('|'))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(k => k, StringComparer.Ordinal).Take(MaxHidden);
            return string.Join("|", keys);
        }

        public static HashSet<string> LoadHidden(string saved)
        {
            // Pieces are trimmed and kept only if they are longer than two characters and contain
            // a colon, matching the address:port form Key produces. Empty or null input yields an
            // empty set.
            return new HashSet<string>((saved ?? "").Split('|').Select(k => k.Trim())
                .Where(k => k.Length > 2 && k.Contains(':')).Take(MaxHidden),
                StringComparer.Ordinal);
        }
    }
}
