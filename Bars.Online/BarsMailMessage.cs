namespace Bars.Online
{
    /// <summary>One letter. readAt and deliveredAt are null until the letter is read or has arrived.</summary>
    public sealed class BarsMailMessage
    {
        public string id = "";
        public string fromProfileId = "";
        public string toProfileId = "";
        public string subject = "";
        public string body = "";
        public string sentAt = "";
        public string deliveredAt;
        public string readAt;
        public bool instant;
        public int requestCredits;
        public bool canRespondToRequest;

        public bool InTransit => deliveredAt == null;
    }
}
