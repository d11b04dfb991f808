using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>
    /// Interpersonal state: a small relationship sheet with the catalog
    /// roster. Lives next to the career ledger because the ledger's rule
    /// bag is pinned.
    /// </summary>
    [Serializable]
    public sealed class CareerSocialState
    {
        public ResidentRelationship[] relationships = Array.Empty<ResidentRelationship>();
        public string socialDigest;
        public long startedAtRevision;
        public int interactions;
        /// <summary>
        /// Relationships are copied one by one, so the copy can change them without touching this
        /// state; a null entry throws.
        /// </summary>
        public CareerSocialState Copy() => new CareerSocialState
        {
            socialDigest = socialDigest,
            startedAtRevision = startedAtRevision,
            interactions = interactions,
            relationships = relationships.Select(r => r.Copy()).ToArray()
        };
    }
}
