namespace Bars.Gameplay
{
    /// <summary>The rumour ledger after a round of talk.</summary>
    public sealed class RumorSpread
    {
        public RoomRumor[] rumors;
    }
}
