namespace Bars.Online
{
    /// <summary>The server's answer to a person action in the room; tactical is set only when a fight came before it.</summary>
    public sealed class BarsRoomActionResolution
    {
        public BarsLiveGameSummary game;
        public bool accepted;
        public string displayName;
        public string actionType;
        public BarsCombatResolution tactical;
        public string summary;
    }
}
