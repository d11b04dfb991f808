namespace Bars.Online {
// A decoded decision window. Every member is copied verbatim.
public sealed class BarsDecisionWindowSnapshot {
    public string id;
    public string deadlineAt;
    public string status;
    public string serverWindowId;
    public int roundNumber;
    public int durationSeconds;
    /// <summary>
    /// Nullable, so an absent epoch deadline stays distinct from zero.
    /// </summary>
    public long? deadlineEpochMillis;
    public bool actedThisWindow;
    public bool simultaneous;
}

// Three lines of copy for a failed decision window, filled in by the caller.
public sealed class BarsDecisionWindowFailureCopy {
    public string headline;
    public string narrative;
    public string followUp;
}

// What is shown for a decision window while it counts down.
public sealed class BarsDecisionWindowDisplay {
    public long? remainingSeconds;
    public string clockText;
    public string statusText;
    public string accessibilityText;
    public BarsDecisionWindowUrgency urgency;
    public float progress;
    /// <summary>
    /// Starts as an empty string, while the other text fields start null.
    /// </summary>
    public string nextWindowText = "";
}

}
