using System;

namespace Bars.Gameplay
{
    /// <summary>A kind of matter brought to a crew's leader, and the rulings it allows.</summary>
    [Serializable]
    public sealed class CrewMatterKindInfo
    {
        public string id, label;
        public string[] rulings;
    }
}
