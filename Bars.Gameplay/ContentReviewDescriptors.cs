using System;

namespace Bars.Gameplay
{
    /// <summary>
    /// One content descriptor shown with the game's age rating, with where it
    /// comes from and why it applies.
    /// </summary>
    [Serializable]
    public sealed class ContentDescriptor
    {
        /// <summary>
        /// The descriptor's identifier. Descriptor fields start as empty strings rather than null
        /// after construction.
        /// </summary>
        public string id = "";
        public string source = "";
        public string because = "";
    }

    /// <summary>
    /// A kind of event the world can record, and the descriptors it carries.
    /// </summary>
    [Serializable]
    public sealed class ContentEventKind
    {
        public string kind = "";
        public string[] carries = new string[0];
    }

    /// <summary>
    /// Event kinds grouped under one note, read by name as carrying no descriptor.
    /// </summary>
    [Serializable]
    public sealed class ContentCarryNothing
    {
        public string note = "";
        public string[] kinds = new string[0];
    }

    [Serializable]
    public sealed class ContentVersion
    {
        /// <summary>
        /// The two version numbers travel with the rating and the descriptor list they belong to.
        /// </summary>
        public int universeVersion;
        public int ledgerVocabularyVersion;
        public string rating = "";
        public string ratingDecidedBy = "";
        public string ratingNote = "";
        public ContentDescriptor[] descriptors = new ContentDescriptor[0];
        public ContentEventKind[] eventKinds = new ContentEventKind[0];
        /// <summary>
        /// Starts as an empty object rather than null.
        /// </summary>
        public ContentCarryNothing carryNothing = new ContentCarryNothing();
    }
}
