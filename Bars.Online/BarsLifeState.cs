namespace Bars.Online
{
    /// <summary>The character's life as the server keeps it.</summary>
    public sealed class BarsLifeState
    {
        /// <summary>How the character died; null while alive.</summary>
        public string deceased;

        public bool Alive => deceased == null;
    }
}
