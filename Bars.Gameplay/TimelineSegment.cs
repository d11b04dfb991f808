using System;

namespace Bars.Gameplay
{
    /// <summary>One contiguous stretch of the exchange: a move travelling into its contact,
    /// a defence's hold, or a beat between two moves.</summary>
    [Serializable]
    public sealed class TimelineSegment
    {
        public string side;
        public string clip;
        /// <summary>"travel" (a move's startup), "hold" (a defence's stance) or "react" (a beat).</summary>
        public string kind;
        /// <summary>The move index this segment carries, -1 on a reaction beat.</summary>
        public int move;
        /// <summary>Clip seconds where the segment begins, 0 on a beat.</summary>
        public float start;
        public float seconds;
        /// <summary>Seconds the clip holds at its last frame before the next segment, 0 mid-exchange.</summary>
        public float held;
    }
}
