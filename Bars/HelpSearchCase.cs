using System;

namespace Bars
{
    /// <summary>A help query, the topic indexes native showed for it in order, and its no-match sentence.</summary>
    [Serializable] public sealed class HelpSearchCase
    {
        public string query;
        public int[] expectedTopics;
        public string noMatch;
    }
}
