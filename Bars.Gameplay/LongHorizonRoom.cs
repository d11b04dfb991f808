using System;

namespace Bars.Gameplay
{
    /// <summary>Which lifetime work a room allows: retirement planning, legal study, filing, escape work.</summary>
    [Serializable]
    public sealed class LongHorizonRoom
    {
        public string id;
        public bool planning, legal, filing, escapeWork;
    }
}
