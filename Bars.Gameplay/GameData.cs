/*
 * Holds serializable definition records for zones, rooms, assignments and ranks. It also holds a
 * room exposure catalog that Validate checks against a gameplay catalog. The catalog's Room lookup
 * caches a dictionary by id, and Validate clears that cache so the next lookup rebuilds it.
 * CarriedNameRules turns a character name into alternatives: a generational suffix or a changed
 * middle initial, each filtered by CharacterNames.IsValid. The rest are career state records with
 * Copy methods and display view classes.
 */
using System.Linq;
using System.Text;

namespace Bars.Gameplay
{
	[System.Serializable] public sealed class ZoneDefinition
	{
		public string id, name, type, security, favoredAxis;
	}

	[System.Serializable] public sealed class RoomDefinition
	{
		public string id, name, shortName, zoneId, type, security, favoredAxis;
		public int travelMinutes, capacity, zoneCapacity;
		public int mapColumn, mapRow;
		public string[] accessibleTo, connectedLocationIds;
	}

	[System.Serializable] public sealed class RoomExposure
	{
		public string id, exposureClass, supervision;
		public bool outOfSight;
		public int violencePercent, searchFindsPercent, bystandersWhoJoin;
		public int strongArmResistance;
	}

	[System.Serializable] public sealed class RoomExposureCatalog
	{
		public int schemaVersion, baseFightPerTenThousand, crowdThatHidesOnePerson;
		public string sourceVersion;
		public SourceDigest[] sources;
		public RoomExposure[] rooms;
		public int searchFindsPercent = 36;
		/// <summary>
		/// Left out of serialization; stays null until the first Room call builds it.
		/// </summary>
		[System.NonSerialized] private System.Collections.Generic.Dictionary<string, RoomExposure> byId;

		public RoomExposure Room(string roomId)
		{
			// A null id is looked up as the empty string, and an unknown id returns null. Building
			// the cache throws if two rooms share an id.
			return (byId ?? (byId = rooms.ToDictionary(r => r.id, System.StringComparer.Ordinal))).TryGetValue(roomId ?? "", out var room) ? room : null;
		}

		public void Validate(GameplayCatalog game)
		{
			// Cleared first so later lookups reflect the rooms array as it is now, not an earlier
			// cache.
			byId = null;
			// Any failed clause rejects the whole catalog. It needs exactly two sources, each with
			// a path and a 64-character sha256. The fixed tuning constants must match, and ids
			// must match game.rooms one to one. Each room must stay in range (violencePercent 0 to
			// 1000, strongArmResistance -100 to 100), and there must be at least six distinct
			// violencePercent values.
			if (schemaVersion != 1 ||
				sourceVersion != game.sourceVersion ||
				sources?.Length != 2 ||
				sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64) ||
				baseFightPerTenThousand != 550 ||
				crowdThatHidesOnePerson != 100 ||
				searchFindsPercent != 36 ||
				rooms == null ||
				rooms.Length != game.rooms.Length ||
				rooms.Any(r => r == null || game.Room(r.id) == null ||
					string.IsNullOrWhiteSpace(r.exposureClass) ||
					string.IsNullOrWhiteSpace(r.supervision) ||
					r.violencePercent < 0 || r.violencePercent > 1000 ||
					r.searchFindsPercent < 0 || r.searchFindsPercent > 100 ||
					r.bystandersWhoJoin < 0 || r.bystandersWhoJoin > 20 ||
					r.strongArmResistance < -100 || r.strongArmResistance > 100) ||
				rooms.Select(r => r.id).Distinct().Count() != rooms.Length ||
				game.rooms.Any(r => !rooms.Any(e => e.id == r.id)) ||
				rooms.Select(r => r.violencePercent).Distinct().Count() < 6)
				throw new System.ArgumentException("Unsupported room exposure catalog");
		}
	}

	[System.Serializable] public sealed class AssignmentDefinition
	{
		public string id, name, kind, role, location, description;
		public string primaryLocationId, qualificationAxis;
		public int minimumLevel, payBonus, minimumActions, qualificationScore;
		public string[] focusAxes, duties, locationIds;
	}

	[System.Serializable] public sealed class RankDefinition
	{
		public int level;
		public string name, authority;
		public string[] duties;
	}

	public static class CarriedNameRules
	{
		public const int EscapeAttributeBonus = 2;
		public const int AttributeMax = 18;
		public static string[] Options(string name)
		{
			// Splitting on whitespace runs and rejoining with single spaces makes "Ann  Lee" and
			// "Ann Lee" give the same ownName.
			var own = (name ?? "").Normalize(NormalizationForm.FormC)
				.Trim().Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
			var ownName = string.Join(" ", own);
			if (own.Length == 0 || !CharacterNames.IsValid(ownName)) return System.Array.Empty<string>();
			var last = own[own.Length - 1];
			var token = last.EndsWith(".", System.StringComparison.Ordinal) ? last.Substring(0, last.Length - 1) : last;
			var folded = token.ToLowerInvariant();
			// Takes the raw last token, so "III." with its period yields 0.
			int suffix = RomanValue(last);
			// Suffixes count only on names of three or more tokens. Jr maps to 2 so a junior
			// continues as III, Sr maps to 1, and a numeral keeps its value. For example, "Ann
			// Marie Lee IV" gives 4, while "Ann Lee" gives 0.
			int marker = own.Length < 3 ? 0 : folded == "jr" || folded == "junior" ? 2 : folded == "sr" || folded == "senior" ? 1 : suffix >= 2 ? suffix : 0;
			var preserved = marker > 0 ? own.Take(own.Length - 1).ToList() : own.ToList();
			var suffixes = marker > 0 ? new[] { last } : System.Array.Empty<string>();
			var options = new System.Collections.Generic.List<string>();
			// No suffix or Sr offers both Jr. and II; otherwise the next numeral is offered, so
			// "Ann Marie Lee Jr." gives "Ann Marie Lee III".
			if (marker <= 1)
			{
				options.Add(string.Join(" ", preserved.Append("Jr.")));
				options.Add(string.Join(" ", preserved.Append("II")));
			}
			else options.Add(string.Join(" ", preserved.Append(Roman(marker + 1))));
			// Only tokens strictly between the first and last are searched for an existing
			// initial; the removed suffix is appended again afterwards.
			if (preserved.Count >= 2)
			{
				int existing = -1;
				for (int i = 1; i < preserved.Count - 1; i++) if (IsInitial(preserved[i])) { existing = i; break; }
				char initial = InitialFor(ownName, existing >= 0 ? char.ToUpperInvariant(preserved[existing][0]) : '\0');
				var middle = preserved.ToList();
				// An existing initial is replaced; otherwise one is inserted before the last
				// token, turning "Ann Lee" into "Ann X. Lee" with X from InitialFor.
				if (existing >= 0) middle[existing] = initial + ".";
				else middle.Insert(middle.Count - 1, initial + ".");
				options.Add(string.Join(" ", middle.Concat(suffixes)));
			}
			var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
			// Keeps the first of any duplicates and drops options equal to the own name or
			// rejected as invalid.
			return options.Where(o => seen.Add(o) && o != ownName && CharacterNames.IsValid(o)).ToArray();
		}

		private static readonly (int value, string token)[] Numerals = {
			(1000,"M"),(900,"CM"),(500,"D"),(400,"CD"),(100,"C"),(90,"XC"),(50,"L"),(40,"XL"),(10,"X"),(9,"IX"),(5,"V"),(4,"IV"),(1,"I") };
		public static string Roman(int value)
		{
			if (value < 1 || value > 3999) throw new System.ArgumentOutOfRangeException(nameof(value));
			var builder = new System.Text.StringBuilder(); int remaining = value;
			// Greedy subtraction down the descending table: 1994 emits M, CM, XC, IV.
			foreach (var (v,t) in Numerals) for (; remaining >= v; remaining -= v) builder.Append(t);
			return builder.ToString();
		}
		private static int RomanValue(string token)
		{
			if (token.Length == 0 || token.Any(c => "IVXLCDM".IndexOf(c) < 0)) return 0;
			var values = token.Select(c => Numerals.First(n => n.token == c.ToString()).value).ToArray();
			int total = 0;
			// A value smaller than the next one is subtracted: "XIV" is 10 - 1 + 5 = 14.
			for (int i = 0; i < values.Length; i++) total += i + 1 < values.Length && values[i] < values[i + 1] ? -values[i] : values[i];
			// Round-tripping rejects non-canonical forms: "IIII" sums to 4, renders as "IV", and
			// so returns 0.
			return total >= 1 && total <= 3999 && Roman(total) == token ? total : 0;
		}
		private static bool IsInitial(string token) =>
			token.Length is 1 or 2 && token[0] is >= 'A' and <= 'Z' or >= 'a' and <= 'z' && (token.Length == 1 || token[1] == '.');
		// Deterministic, and never equal to the initial the name already carries.
		private static char InitialFor(string name, char current)
		{
			byte[] digest;
			using (var hash = System.Security.Cryptography.SHA256.Create()) digest = hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(name));
			// The first digest byte mod 26 picks the letter; on a clash it steps to the next
			// letter, wrapping Z to A.
			int value = digest[0] % 26;
			if ((char)('A' + value) == current) value = (value + 1) % 26;
			return (char)('A' + value);
		}
	}

	[System.Serializable]
	public sealed class CareerStaffConductState
	{
		public string staffConductDigest;
		public string lastNotice = "";
		public string propositionOfficerId = "";
		public string propositionOfficerName = "";
		public long startedAtRevision;
		public bool hasOpenProposition;
		public StaffConductState conduct = new StaffConductState();
		/// <summary>
		/// Strings are shared since they are immutable; the nested conduct goes through its own
		/// Copy instead of being assigned directly.
		/// </summary>
		public CareerStaffConductState Copy() => new CareerStaffConductState {
			staffConductDigest=staffConductDigest, lastNotice=lastNotice,
			propositionOfficerId=propositionOfficerId, propositionOfficerName=propositionOfficerName,
			startedAtRevision=startedAtRevision, hasOpenProposition=hasOpenProposition, conduct=conduct.Copy() };
	}

	public sealed class StaffApproachView { public string id, label; public int odds; }
	public sealed class StaffDeliveryView { public string itemId,name; public int price; public int needed; public bool reachable,held; }
	public sealed class StaffRelationView {
		public string officerId,label,standing;
		public int compromise,deliveries;
		public StaffDeliveryView[] items;
	}
	public sealed class CareerStaffConductView
	{
		public bool visible,propositionWaiting,reportOpen,officerPresent,officerBurned; public string summary,lastNotice,propositionOfficerLabel,officerId,officerLabel;
		public int credits,persuasion,heat,reportDays,reportDaysLeft,officerCompromise,officerFavours;
		public int propositionsReceived,propositionsRefused,propositionsReported,propositionsComplied;
		public StaffApproachView[] approaches; public StaffRelationView[] usable; public string[] recentLog;
	}

	[System.Serializable]
	public sealed class CareerYardState
	{
		public string yardDigest;
		public long startedAtRevision;
		public int lastLiftMoment = -1;
		public CareerYardState Copy() => new CareerYardState { yardDigest = yardDigest, startedAtRevision = startedAtRevision, lastLiftMoment = lastLiftMoment };
	}

	public sealed class CareerYardView
	{
		public bool visible, open;
		public int crowd, officers, cover, weightsStamina;
		public string summary = "";
	}
}
