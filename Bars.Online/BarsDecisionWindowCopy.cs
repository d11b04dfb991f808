namespace Bars.Online
{
    /// <summary>
    /// The words shown when the server refuses a choice because the decision window moved on.
    /// </summary>
    public static class BarsDecisionWindowCopy
    {
        /// <summary>
        /// Copy for the codes after which the window is reread (BarsDecisionWindow.NeedsRefresh);
        /// null for any other code, whose own message is shown instead.
        /// </summary>
        public static BarsDecisionWindowFailureCopy FailureCopy(string code)
        {
            if (!BarsDecisionWindow.NeedsRefresh(code)) return null;
            switch (BarsOnlineContract.KotlinTrim(code).ToLowerInvariant())
            {
                case "action_window_already_used":
                    return new BarsDecisionWindowFailureCopy
                    {
                        headline = "You already acted in this window",
                        narrative = "Only one choice counts in each decision window; the one you filed stands.",
                        followUp = "Choose again when the next window opens."
                    };
                case "version_conflict":
                    return new BarsDecisionWindowFailureCopy
                    {
                        headline = "The institution moved on",
                        narrative = "Something changed before your choice arrived, so it was not filed. The room has been read again.",
                        followUp = "Look at the room and choose again."
                    };
                default:
                    return new BarsDecisionWindowFailureCopy
                    {
                        headline = "That window has closed",
                        narrative = "Your choice was meant for a decision window that is no longer open, so it was not filed.",
                        followUp = "Choose again in the window that is open now."
                    };
            }
        }
    }
}
