using System;

namespace Bars.Gameplay
{
    /// <summary>A kind of order, and how hard the crew comes down on a member who refuses it (LIGHT, MEDIUM, HEAVY).</summary>
    [Serializable]
    public sealed class CrewOrderKindInfo
    {
        public string id, label, infractionIfRefused;
    }
}
