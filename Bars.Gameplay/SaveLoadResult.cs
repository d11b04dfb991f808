namespace Bars.Gameplay
{
    /// <summary>A loaded career, and whether it came from the last-good backup because the primary could not be read.</summary>
    public sealed class SaveLoadResult
    {
        public CareerState state;
        public bool recoveredBackup;
    }
}
