using System;

namespace Bars
{
    /// <summary>One query of native's own help unit test, and whether it matched the test's fields.</summary>
    [Serializable] public sealed class HelpTestSearchCase
    {
        public string query;
        public bool expected;
    }
}
