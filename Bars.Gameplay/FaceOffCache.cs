using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Bars.Gameplay
{
	/// <summary>The kept-heads cache — the player's chosen finals, one revision of them,
	/// behind a manifest.</summary>
	/// <remarks>
	/// One revision at a time keeps its heads; older revisions are evicted. The layout:
	/// `{root}/{universeId}/manifest.txt` and `r{revision}/{body}/faceoff.glb` and
	/// `r{revision}/{body}/faceoff.entry.json`, the files written atomically, a file whose
	/// digest does not match is rejected, and a wrong-size file is never loaded.
	/// </remarks>
	public sealed class FaceOffCache
	{
		/// <summary>
		/// Universe ids are exactly "chr_" plus twelve lowercase hex digits, so they can never
		/// climb out of the root as a path.
		/// </summary>
		private static readonly Regex UniverseId = new Regex("^chr_[0-9a-f]{12}$", RegexOptions.CultureInvariant);
		/// <summary>
		/// A body is lowercase letters, an underscore, f or m, and two digits, which keeps it safe
		/// to use as one folder name.
		/// </summary>
		internal static readonly Regex BodyModel = new Regex("^[a-z]+_[fm][0-9]{2}$", RegexOptions.CultureInvariant);
		/// <summary>
		/// Digests are compared as strings, so only lowercase hex of 64 characters matches what
		/// Sha256 produces.
		/// </summary>
		private static readonly Regex Sha = new Regex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

		/// <summary>The manifest's first line.</summary>
		public const string ManifestHeader = "faceoff-cache-v1";

		private readonly string root;
		public FaceOffCache(string root)
		{
			this.root = root ?? throw new ArgumentNullException(nameof(root));
		}

		/// <summary>The lowercase hex SHA-256 of the bytes.</summary>
		public static string Sha256(byte[] data)
		{
			// The hex is built in lowercase so it compares equal to the digests the Sha pattern
			// accepts.
			using var sha = SHA256.Create();
			return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
		}

		private string Folder(string universeId)
		{
			// A null id is matched as an empty string, so it throws here instead of reaching
			// Path.Combine.
			if (!UniverseId.IsMatch(universeId ?? ""))
				throw new ArgumentException("A head's folder needs a universe id.");
			return Path.Combine(root, universeId);
		}

		/// <summary>The universe's current manifest, or null when there is none.</summary>
		private Manifest ReadManifest(string universeId)
		{
			string path = Path.Combine(Folder(universeId), "manifest.txt");
			if (!File.Exists(path)) return null;
			string[] lines = File.ReadAllLines(path);
			// A missing header or revision line reads as no manifest, so a foreign or truncated
			// file makes the cache look empty.
			if (lines.Length < 2 || lines[0] != ManifestHeader ||
				!lines[1].StartsWith("revision ", StringComparison.Ordinal)) return null;

			var manifest = new Manifest
			{
				revision = int.Parse(lines[1].Substring("revision ".Length)),
			};
			foreach (string line in lines.Skip(2))
			{
				string[] f = line.Split(' ');
				// Any malformed entry line discards the whole manifest; a partly read manifest is
				// never used.
				if (f.Length != 6 || f[0] != "entry") return null;
				manifest.entries.Add(new FaceOffPointer
				{
					body = f[1], glbBytes = long.Parse(f[2]), glbSha256 = f[3],
					entryBytes = long.Parse(f[4]), entrySha256 = f[5],
				});
			}
			return manifest;
		}

		private void WriteManifest(string universeId, Manifest m)
		{
			var text = new StringBuilder();
			text.Append(ManifestHeader).Append('\n');
			text.Append("revision ").Append(m.revision).Append('\n');
			// Entries are written in ordinal body order, so the same set always produces the same
			// file bytes.
			foreach (FaceOffPointer e in m.entries.OrderBy(e => e.body, StringComparer.Ordinal))
				text.Append("entry ").Append(e.body).Append(' ').Append(e.glbBytes)
					.Append(' ').Append(e.glbSha256).Append(' ').Append(e.entryBytes)
					.Append(' ').Append(e.entrySha256).Append('\n');
			WriteAtomic(Path.Combine(Folder(universeId), "manifest.txt"),
				Encoding.UTF8.GetBytes(text.ToString()));
		}

		/// <summary>Writes the file under a `.partial` name and renames it, so a crash
		/// leaves the old file or a `.partial` one and never a half-written one.</summary>
		private static void WriteAtomic(string path, byte[] data)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			string partial = path + ".partial";
			File.WriteAllBytes(partial, data);
			// The old file is deleted first because File.Move here does not overwrite an existing
			// target.
			if (File.Exists(path)) File.Delete(path);
			File.Move(partial, path);
		}

		private string EntryFolder(string universeId, int revision, string body)
		{
			// Revisions start at 1; a body outside the pattern is refused before it becomes a
			// folder name.
			if (!BodyModel.IsMatch(body ?? "") || revision < 1)
				throw new ArgumentException("An entry's folder needs a body model and a revision.");
			return Path.Combine(Folder(universeId), "r" + revision, body);
		}

		/// <summary>Stores a verified pack — returns null, or a named problem.</summary>
		public string Store(string universeId, int revision, FaceOffPointer pointer,
			byte[] glb, byte[] entryJson, Func<string, FaceOffEntry> parseEntry)
		{
			if (pointer == null || glb == null || entryJson == null) return "nothing to store";
			if (!Sha.IsMatch(pointer.glbSha256 ?? "") || !Sha.IsMatch(pointer.entrySha256 ?? ""))
				return "the pointer has no digests";
			// Length is checked before hashing, so a wrong-size file is turned away without
			// computing its digest.
			if (glb.Length != pointer.glbBytes || Sha256(glb) != pointer.glbSha256)
				return "the GLB is not the one the server named";
			if (entryJson.Length != pointer.entryBytes || Sha256(entryJson) != pointer.entrySha256)
				return "the entry file is not the one the server named";

			FaceOffEntry entry;
			try
			{
				// Any exception from the caller's parser or from Validate is returned as a named
				// problem instead of escaping.
				entry = parseEntry(Encoding.UTF8.GetString(entryJson));
				entry.Validate();
			}
			catch (Exception e)
			{
				return "the entry file does not read: " + e.Message;
			}
			// The entry must agree with the pointer as well; a matching entry file that names
			// another GLB is still refused.
			if (entry.glb.sha256 != pointer.glbSha256 || entry.glb.bytes != glb.Length)
				return "the entry file names another GLB";
			if (entry.body.model != pointer.body)
				return "the entry is for another body";

			Manifest current = ReadManifest(universeId);
			// An older revision never replaces a newer one; storing revision 3 while 5 is kept is
			// refused.
			if (current != null && current.revision > revision)
				return "a newer revision is already kept";
			if (current != null && current.revision < revision)
			{
				// A newer revision drops every lower folder and starts an empty manifest, so heads
				// from revision 4 do not carry into 5.
				EvictRevisionsBelow(universeId, revision);
				current = null;
			}
			if (current == null) current = new Manifest { revision = revision };

			string folder = EntryFolder(universeId, revision, pointer.body);
			// Both files are written before the manifest, so the manifest never names a head whose
			// files are not yet on disk.
			WriteAtomic(Path.Combine(folder, "faceoff.glb"), glb);
			WriteAtomic(Path.Combine(folder, "faceoff.entry.json"), entryJson);
			// Storing the same body again replaces its pointer instead of adding a duplicate.
			current.entries.RemoveAll(e => e.body == pointer.body);
			current.entries.Add(new FaceOffPointer
			{
				body = pointer.body, glbBytes = glb.Length, glbSha256 = pointer.glbSha256,
				entryBytes = entryJson.Length, entrySha256 = pointer.entrySha256,
			});
			WriteManifest(universeId, current);
			return null;
		}

		/// <summary>Removes every revision folder below the given one.</summary>
		private void EvictRevisionsBelow(string universeId, int revision)
		{
			string folder = Folder(universeId);
			if (!Directory.Exists(folder)) return;
			foreach (string dir in Directory.GetDirectories(folder))
			{
				string name = Path.GetFileName(dir);
				if (name.StartsWith("r", StringComparison.Ordinal) &&
					int.TryParse(name.Substring(1), out int r) && r < revision)
					Directory.Delete(dir, true);
			}
		}

		/// <summary>The kept pack for one body — its file bytes and its entry.</summary>
		/// <param name="reason">Why there is no pack.</param>
		public FaceOffCached Load(string universeId, string body, out string reason)
		{
			reason = null;
			Manifest manifest = ReadManifest(universeId);
			if (manifest == null) { reason = "no head is kept for this character"; return null; }
			FaceOffPointer pointer = manifest.entries.FirstOrDefault(x => x.body == body);
			if (pointer == null) { reason = "no head is kept for the body " + body; return null; }
			// Only the manifest's revision is looked in; folders of other revisions are never
			// read.
			string folder = EntryFolder(universeId, manifest.revision, body);
			string glbPath = Path.Combine(folder, "faceoff.glb");
			string entryPath = Path.Combine(folder, "faceoff.entry.json");
			if (!File.Exists(glbPath) || !File.Exists(entryPath))
			{
				reason = "the kept files are missing";
				return null;
			}
			byte[] glb = File.ReadAllBytes(glbPath);
			byte[] entry = File.ReadAllBytes(entryPath);
			// Files are checked against the manifest on every load, so damage on disk is reported
			// and never handed on.
			if (glb.Length != pointer.glbBytes || Sha256(glb) != pointer.glbSha256)
			{
				reason = "the kept GLB is damaged";
				return null;
			}
			if (entry.Length != pointer.entryBytes || Sha256(entry) != pointer.entrySha256)
			{
				reason = "the kept entry file is damaged";
				return null;
			}
			return new FaceOffCached
			{
				universeId = universeId, body = body, revision = manifest.revision,
				glb = glb, entryJson = Encoding.UTF8.GetString(entry),
			};
		}

		/// <summary>
		/// Settles the kept set against the revision and renderable ids named this session.
		/// A null `revision` evicts the whole universe; a different revision evicts the kept
		/// one; otherwise every body not in `bodies` (case-sensitive) is removed. Returns
		/// what was removed.
		/// </summary>
		public List<string> Reconcile(string universeId, int? revision, IEnumerable<string> bodies)
		{
			var removed = new List<string>();
			Manifest current = ReadManifest(universeId);
			if (current == null)
			{
				// With no readable manifest, a null revision still removes the folder, so leftover
				// files do not stay.
				if (revision == null) Evict(universeId);
				return removed;
			}
			if (revision == null)
			{
				removed.AddRange(current.entries.Select(e => "r" + current.revision + "/" + e.body));
				Evict(universeId);
				return removed;
			}
			// Any other revision, older or newer, evicts everything kept; only the exact revision
			// keeps its heads.
			if (current.revision != revision.Value)
			{
				removed.AddRange(current.entries.Select(e => "r" + current.revision + "/" + e.body));
				Evict(universeId);
				return removed;
			}
			// A null body list keeps nothing, so every kept head of this revision is removed.
			var keep = new HashSet<string>(bodies ?? Array.Empty<string>());
			// The list is copied first because entries are removed from it inside the loop.
			foreach (FaceOffPointer e in current.entries.Where(e => !keep.Contains(e.body)).ToList())
			{
				removed.Add("r" + current.revision + "/" + e.body);
				string folder = EntryFolder(universeId, current.revision, e.body);
				if (Directory.Exists(folder)) Directory.Delete(folder, true);
				current.entries.Remove(e);
			}
			// The manifest is rewritten only when something was removed.
			if (removed.Count > 0) WriteManifest(universeId, current);
			return removed;
		}

		/// <summary>Remembers the current universe for the next launch.</summary>
		public void Remember(string universeId)
		{
			// Called only to check the id, so a malformed one throws before current.txt is
			// written.
			Folder(universeId);
			WriteAtomic(Path.Combine(root, "current.txt"), Encoding.UTF8.GetBytes(universeId + "\n"));
		}

		/// <summary>The universe the last launch remembered, or null.</summary>
		public string Current()
		{
			string path = Path.Combine(root, "current.txt");
			if (!File.Exists(path)) return null;
			string id = File.ReadAllText(path).Trim();
			// A file holding anything other than a valid id reads as no remembered universe.
			return UniverseId.IsMatch(id) ? id : null;
		}

		/// <summary>The renderable ids with a kept head in the current revision.</summary>
		public string[] KeptBodies(string universeId)
		{
			Manifest manifest = ReadManifest(universeId);
			return manifest == null ? Array.Empty<string>()
				: manifest.entries.Select(e => e.body).OrderBy(b => b, StringComparer.Ordinal).ToArray();
		}

		/// <summary>Removes a whole universe's cached heads. Returns the count of removed
		/// files; a universe with no folder returns 0.</summary>
		public int Evict(string universeId)
		{
			string folder = Folder(universeId);
			if (!Directory.Exists(folder)) return 0;
			// The files are counted before the delete, because they cannot be counted afterwards.
			int count = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length;
			Directory.Delete(folder, true);
			return count;
		}

		/// <summary>The cache's total size in bytes.</summary>
		public long Bytes()
		{
			return Directory.Exists(root)
				? Directory.GetFiles(root, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)
				: 0;
		}

		private sealed class Manifest
		{
			public int revision;
			public readonly List<FaceOffPointer> entries = new List<FaceOffPointer>();
		}
	}
}
