/*
 * Pairs a catalog id with its shown label, as for debrief stages.
 */
using System;

namespace Bars.Gameplay
{
    [Serializable]
    public sealed class CrewLabelInfo
    {
        public string id, label;
    }
}
