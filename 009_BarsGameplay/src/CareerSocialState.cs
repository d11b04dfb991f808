using System;
using System.Linq;
using Zendador.Engine.Catalog.Npcs;
using Zendador.Engine.Catalog.Rooms;
using Zendador.Engine.Catalog.Topics;
using Zendador.Engine.Natural.Moods;
using Zendador.Engine.Persona.Drives;
using Zendador.Engine.Persona.Feelings;
using Zendador.Engine.Persona.Populations.Knowledge;
using Zendador.Engine.Persona.Social;
using Zendador.Engine.Character;
using Zendador.Engine.Text.Communication.Utterances;
using Zendador.Engine.Save;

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
