using System;
using Bars.Gameplay;

namespace Bars
{
    /// <summary>The native help and tutorial recorded as cases, for <see cref="BarsHelpVerification"/>.</summary>
    [Serializable] public sealed class HelpNativeCases
    {
        public int schemaVersion;
        public SourceDigest[] sources;
        public HelpTutorialCase[] tutorials;
        public HelpSearchCase[] searches;
        public string[] testFields;
        public HelpTestSearchCase[] testSearches;
    }
}
