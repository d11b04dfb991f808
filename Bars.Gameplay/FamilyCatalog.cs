/*
 * Holds the family-contact catalog and the contact, letter, state and outcome records; Validate
 * accepts only one fixed set of version, digests, costs and limits, and the Copy methods clone the
 * records.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
	[Serializable]
	public sealed class FamilyCatalog
	{
		public int schemaVersion; public int callCost; public int letterCost; public int maxContacts; public int maxLetters; public string sourceVersion; public string contentDigest; public SourceDigest[] sources;
		public void Validate(GameplayCatalog game)
		{
			// A null digest or null sources array also fails, since a null length never equals 64
			// or 1; any single mismatch, such as callCost 2, throws.
			if (schemaVersion != 1 || sourceVersion != game.sourceVersion || contentDigest?.Length != 64 || sources?.Length != 1 || sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || s.sha256?.Length != 64) || callCost != 3 || letterCost != 1 || maxContacts != 10 || maxLetters != 30) throw new ArgumentException("Unsupported family catalog");
		}
	}
	/// <summary>
	/// MemberwiseClone gives a full copy here, as every field is a string, int or bool.
	/// </summary>
	[Serializable] public sealed class FamilyContact { public string id,name,relation,note=""; public int closeness=40,means=40,lastContactDay; public bool inside; public FamilyContact Copy()=>(FamilyContact)MemberwiseClone(); }
	[Serializable] public sealed class FamilyLetter { public string id,contactId,text; public int day; public bool fromThem; public FamilyLetter Copy()=>(FamilyLetter)MemberwiseClone(); }
	/// <summary>
	/// Each contact and letter is cloned into new arrays, so changing the copy leaves the original
	/// state's items untouched.
	/// </summary>
	[Serializable] public sealed class FamilyState { public FamilyContact[] contacts=Array.Empty<FamilyContact>(); public FamilyLetter[] letters=Array.Empty<FamilyLetter>(); public int creditsReceived,callsMade,visitsHeld,refusals; public FamilyState Copy()=>new FamilyState{contacts=contacts.Select(c=>c.Copy()).ToArray(),letters=letters.Select(l=>l.Copy()).ToArray(),creditsReceived=creditsReceived,callsMade=callsMade,visitsHeld=visitsHeld,refusals=refusals}; }
	[Serializable] public sealed class FamilyOutcome { public bool applied; public FamilyState state; public FavourChange[] changes=Array.Empty<FavourChange>(); public string headline,notice; public int creditsDelta,staminaDelta; }
}
