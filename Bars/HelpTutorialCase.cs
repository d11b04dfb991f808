using System;
using Bars.Gameplay;

namespace Bars
{
    /// <summary>A role label, whether native reads it as an officer, and the tutorial it was shown.</summary>
    [Serializable] public sealed class HelpTutorialCase
    {
        public string roleLabel;
        public bool officer;
        public TutorialStep[] steps;
    }
}
