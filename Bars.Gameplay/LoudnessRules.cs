using System;
using System.Collections.Generic;

namespace Bars.Gameplay {
/// <summary>
/// Per-sound playback levels, derived from each clip's measured loudness against the room tone.
///
/// Every clip keeps its own shape and envelope. What this sets is only how loud that clip plays
/// against the room tone, expressed as a margin, and never louder than the clip itself.
/// </summary>
public static class LoudnessRules {
    // --- The target ---

    /// <summary>The bed's median loudness, -24.42 LUFS.</summary>
    public const double BedMedianLufs = -24.42;
    /// <summary>The playback chain's criterion.</summary>
    public const double TruePeakCeilingDbtp = -1.0;
    /// <summary>
    /// Kept at 0, so a mono clip's level changes nothing.
    /// </summary>
    public const double MonoOffsetLu = 0.0;

    // --- The margins over the room tone, by kind of sound ---

    /// <summary>An announcement.</summary>
    public const double SignalOverRoom = 10.0;
    /// <summary>A short world sound.</summary>
    public const double DoorOverRoom = 8.5;
    /// <summary>Detail.</summary>
    public const double HandlingOverRoom = 2.0;

    /// <summary>
    /// The room tone's level: the bed's median taken through one fixed gain.
    /// </summary>
    public static double RoomLufs => BedMedianLufs + Db(0.5299999713897705);

    /// <summary>A gain as a decibel figure.</summary>
    public static double Db(double gain) => 20.0 * Math.Log10(gain);

    /// <summary>
    /// <c>min(1, 10 ^ ((room + overRoom - measured) / 20), 10 ^ ((-1 - tp) / 20))</c>.
    /// </summary>
    public static double GainFor(double measured, double truePeak, double overRoom) =>
        Math.Min(1.0, Math.Min(Math.Pow(SignalOverRoom, (RoomLufs + overRoom - measured) / 20.0),
                 Math.Pow(SignalOverRoom, (TruePeakCeilingDbtp - truePeak) / 20.0)));

    /// <summary>
    /// One of the three margins. A whistle, a buzzer or a radio chirp is a signal; a door, locker,
    /// gate, cell door or tray slot is the door; the rest is handling.
    /// </summary>
    public enum Kind { Signal, Door, Handling }

    /// <summary>
    /// Sound names are matched exactly. Any name not listed is handled as handling.
    /// </summary>
    public static Kind KindOf(string sound) {
        switch (sound) {
            case "count_buzzer": case "yard_whistle":
            case "count_buzzer_long":
            case "radio_chirp": case "radio_chirp_1": case "radio_chirp_2":
                return Kind.Signal;
            case "locker_open": case "door_cycle": case "gate_cycle":
            case "segregation_door":
            case "cell_door_open": case "cell_door_close":
            case "tray_slot":
                return Kind.Door;
            default: return Kind.Handling;
        }
    }

    public static double OverRoom(Kind kind) {
        switch (kind) {
            case Kind.Signal: return SignalOverRoom;
            case Kind.Door: return DoorOverRoom;
            default: return HandlingOverRoom;
        }
    }

    /// <summary>The measured integrated loudness and true peak of each sound.</summary>
    public static readonly Dictionary<string, (double Integrated, double TruePeak)> Measured =
        new Dictionary<string, (double, double)>(StringComparer.Ordinal)
    {
        // Each pair is the integrated loudness (LUFS) and the true peak (dBTP) that GainFor is
        // fed.
        ["cell_door_close"] = (-48.13, -26.72),
        ["cell_door_open"] = (-43.96, -28.32),
        ["count_buzzer"] = (-11.29, -0.71),
        ["count_buzzer_long"] = (-20.82, -8.7),
        ["door_cycle"] = (-13.8, -0.81),
        ["fight_scuffle"] = (-25.66, -8.57),
        ["food_cart"] = (-29.02, -12.39),
        ["gate_cycle"] = (-34.27, -16.23),
        ["handcuffs"] = (-27.42, -3.79),
        ["hooch_bubbling"] = (-30.58, -10.11),
        ["hooch_bucket"] = (-27.51, -6.47),
        ["hooch_gas"] = (-18.43, -8.31),
        ["hooch_pour"] = (-27.82, -3.82),
        ["key_ring"] = (-22.58, -2.95),
        ["locker_open"] = (-33.61, -18.32),
        ["mail_drop"] = (-42.03, -16.73),
        ["phone_handset"] = (-23.19, -0.71),
        ["pill_cup"] = (-28.66, -4.35),
        ["radio_chirp"] = (-8.57, -5.18),
        ["radio_chirp_1"] = (-20.22, -0.94),
        ["radio_chirp_2"] = (-24.61, -17.59),
        ["search_rummage"] = (-32.52, -8.39),
        ["segregation_door"] = (-55.79, -34.09),
        ["sharpen_metal_on_concrete"] = (-29.11, -12.8),
        ["sharpen_metal_on_metal"] = (-18.33, -0.63),
        ["sharpen_metal_on_wood"] = (-41.63, -26.44),
        ["sharpen_soft_on_concrete"] = (-36.32, -13.19),
        ["shower_hit"] = (-18.71, -6.35),
        ["tamper_metal_fatigue"] = (-17.13, -0.53),
        ["tamper_pry"] = (-35.02, -12.39),
        ["tamper_snap"] = (-28.96, -0.99),
        ["tamper_tear"] = (-29.6, -12.63),
        ["tamper_wood_split"] = (-25.1, -0.8),
        ["tier_footsteps"] = (-22.01, -4.02),
        ["tray_slot"] = (-35.55, -13.17),
        ["yard_whistle"] = (-14.85, -9.72),
    };

    /// <summary>
    /// The playback gain for a registered sound. One the measurement did not reach keeps its
    /// bank volume rather than being guessed at.
    /// </summary>
    public static float LevelFor(string? sound) {
        // A sound that was never measured, or a null one, plays at full bank volume, 1.0.
        if (sound != null && Measured.TryGetValue(sound, out var measured))
            return (float)GainFor(measured.Integrated, measured.TruePeak, OverRoom(KindOf(sound)));
        return 1.0f;
    }
}
}
