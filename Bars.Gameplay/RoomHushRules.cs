namespace Bars.Gameplay;

using System;
using System.Linq;

/// <summary>
/// The bed never restarts on theatre: a hush cue rides over it while a held
/// incident plays, and the bed swells back. Only a fight lets the violence
/// layer through once the hush has settled.
/// </summary>
public static class RoomHushRules
{
    /// <summary>
    /// Each suffix names the cue for one non-bed phase; Path joins it to the room key to build an
    /// .ogg file path.
    /// </summary>
    public const string HushSuffix = ".hush";
    public const string HushedSuffix = ".hushed";
    public const string ReturnSuffix = ".return";
    public const string ViolencePool = "violence";
    public const long CrossfadeMillis = 150;

    /// <summary>
    /// A type must be in Hushing before Fights is consulted, so a fight type missing here would
    /// never yield Quiet.Fight.
    /// </summary>
    public static readonly string[] Hushing = { "npc-fight", "confrontation" };
    public static readonly string[] Fights = { "npc-fight" };
    public const int ViolenceGapMin = 800;
    public const int ViolenceGapMax = 2800;
    public const float ViolenceLevel = 1f;

    public enum Phase { Bed, Hush, Hushed, Return }
    public enum Quiet { None, Held, Fight }

    /// Whether and what is pending. An incident already answered reads as
    /// rest, and so does one past its live window.
    public static Quiet QuietFor(string? type, bool answered, long nowMillis, long liveUntilMillis)
    {
        // A null type is matched as "", which is not in Hushing, so it reads as None. The live
        // window is exclusive: at nowMillis == liveUntilMillis the incident has already lapsed.
        if (!Hushing.Contains(type ?? "") || answered || nowMillis >= liveUntilMillis) return Quiet.None;
        // type is non-null here because the Hushing check passed.
        return Fights.Contains(type!) ? Quiet.Fight : Quiet.Held;
    }

    /// Beats only speak while the bed plays.
    public static bool Punctuation(Phase phase) => phase == Phase.Bed;

    /// The state machine. A phase that cannot advance waits, so a pattern held
    /// through a cue simply moves on once the cue has ended.
    public static Phase Next(Phase phase, bool quiet, bool ended, bool transitions) => phase switch
    {
        Phase.Bed => quiet && transitions ? Phase.Hush : Phase.Bed,
        Phase.Hush => !ended ? Phase.Hush : quiet ? Phase.Hushed : Phase.Return,
        Phase.Hushed => quiet ? Phase.Hushed : Phase.Return,
        _ => !ended ? Phase.Return : quiet && transitions ? Phase.Hush : Phase.Bed,
    };

    /// The one source of violence while hushed, with its own level and erratic
    /// timing: only a pending fight, once the hush has settled.
    public static bool Violence(Phase phase, Quiet quiet) => phase == Phase.Hushed && quiet == Quiet.Fight;

    /// <summary>
    /// The bed itself has no cue file, so Phase.Bed yields null.
    /// </summary>
    public static string? Path(string bed, Phase phase)
    {
        // Return falls through the default arm of Next, so a phase added to the enum would be
        // treated as Return there, yet get no path here.
        string? suffix = phase switch { Phase.Hush => HushSuffix, Phase.Hushed => HushedSuffix, Phase.Return => ReturnSuffix, _ => null };
        return suffix == null ? null : "room-audio/" + RoomAudioRules.RoomKey(bed) + suffix + ".ogg";
    }
}
