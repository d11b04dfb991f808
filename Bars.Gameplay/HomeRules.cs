/*
 * Decides when an officer's home screen is in its morning or evening window, and holds the game's
 * input bindings, sound choices, vibration patterns and several catalog record types. HomeRules
 * reads a CareerView and the morningLeftDay stored in a HomeLedger to pick Morning, Evening or
 * None. That window then filters which action kinds may run and selects the heading, line and
 * refusal text, and it moves the shown clock by the commute. Leave returns a new ledger marking
 * the morning as left, which closes the morning window for that day. BarsInputMap builds working
 * binding maps from fixed defaults, rebinds with a conflict test inside one input context, and
 * saves to and loads from a semicolon string. InstitutionSoundRules maps game events to sound keys
 * and captions, and InstitutionSoundCatalog.Validate checks each recipe's stock against its
 * sharpening tables.
 */
namespace Bars.Gameplay
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// What the home remembers for one career: the last day on which
    /// the morning at home was left for work.
    /// </summary>
    [Serializable]
    public sealed class HomeLedger
    {
        /// <summary>
        /// Leave builds a fresh ledger, so its result always carries 1 here whatever the value in
        /// the ledger passed in.
        /// </summary>
        public int schemaVersion = 1;

        /// <summary>The career this entry is about.</summary>
        public string careerId = "";

        /// <summary>The last day whose morning at home was left.
        /// 0 = not left yet.</summary>
        public int morningLeftDay;
    }

    /// <summary>
    /// Stateless: every method reads only its arguments and the constants here, so the caller owns
    /// the ledger and must store what Leave returns.
    /// </summary>
    public static class HomeRules
    {
        public const string Zone = "home";

        public const string Place = "home";

        /// <summary>The home's rooms.</summary>
        public const string FrontRoom = "home-front-room";
        public const string Kitchen = "home-kitchen";
        public const string Hall = "home-hall";
        public const string Bedroom = "home-bedroom";
        public const string Bathroom = "home-bathroom";
        public const string Driveway = "home-driveway";

        /// <summary>The second bedroom.</summary>
        public const string Bedroom2 = "home-bedroom-2";

        /// <summary>The third bedroom.</summary>
        public const string Bedroom3 = "home-bedroom-3";

        /// <summary>The laundry.</summary>
        public const string Laundry = "home-laundry";

        /// <summary>Before the day's first moment.</summary>
        public const int PreShiftMoment = -1;

        /// <summary>The COUNT moment, the day's first.</summary>
        public const int CountMoment = 0;

        /// <summary>The moment index once the day's moments are done.</summary>
        public const int DayComplete = 5;

        /// <summary>The commute between home and work, minutes.</summary>
        public const int CommuteMinutes = 54;

        /// <summary>The refusal for a suspended officer.</summary>
        public const string SuspendedNoDrive =
            "Suspended without pay today. Do not report.";

        /// <summary>A rostered day off: the shift is not theirs.</summary>
        public const string DayOffNoDrive =
            "A rostered day off: stay home.";

        public const string OrdersWait =
            "Your orders wait at the post: drive in to take them.";
        public const string CountAtHome =
            "The count is called at 06:00 all the same, and the day "
            + "goes on from it: answer it from home.";
        public const string CountAtHomeFiled =
            "This window's action is already used: the count is "
            + "answered from home when the next window opens.";

        /// <summary>The home's six ground rooms.</summary>
        public static readonly string[] Areas = new string[]
        {
            FrontRoom, Kitchen, Hall, Bedroom, Bathroom, Driveway
        };

        /// <summary>Every room of the home.</summary>
        public static readonly string[] AllAreas = new string[]
        {
            FrontRoom, Kitchen, Hall, Bedroom, Bathroom, Driveway,
            Bedroom2, Bedroom3, Laundry
        };

        /// <summary>True at the COUNT moment of a day whose morning at
        /// home has not been left yet.</summary>
        public static bool MorningOpen(int day, int momentIndex,
            int morningLeftDay) =>
            momentIndex == CountMoment && morningLeftDay < day;

        /// <summary>
        /// The checks run in order and the first match wins. A missing view or loop, or a
        /// non-officer role, gives None, and so do a deceased or closed estate, a lost job or an
        /// inactive long horizon, and any recovery or segregation turns. All of these are tested
        /// before the moment index is read.
        /// </summary>
        public static HomeWindow Window(CareerView view,
            int morningLeftDay)
        {
            if (view == null || view.loop == null
                || !HelpRules.IsOfficer(view.role))
            {
                return HomeWindow.None;
            }

            // A null estate passes this check.
            if (view.estate != null && (view.estate.deceased
                || view.estate.closed))
            {
                return HomeWindow.None;
            }

            // Only the exact text "no longer employed" counts here; a null longHorizon is treated
            // as active.
            if (view.loop.workExcuse == "no longer employed"
                || (view.longHorizon != null
                && !view.longHorizon.active))
            {
                return HomeWindow.None;
            }

            // Either counter above zero closes both windows, even at DayComplete.
            if (view.loop.recoveryTurns > 0
                || view.loop.segregationTurns > 0)
            {
                return HomeWindow.None;
            }

            // Evening is decided from the moment alone, ahead of the ledger, so the evening at
            // home opens whatever morningLeftDay holds.
            if (view.momentIndex == DayComplete)
            {
                return HomeWindow.Evening;
            }

            // Example: day 4 at moment 0 with morningLeftDay 3 gives Morning. Once Leave has
            // stored 4, the same view gives None, as does any moment from 1 to 4 or
            // PreShiftMoment.
            return MorningOpen(view.day, view.momentIndex, morningLeftDay)
                ? HomeWindow.Morning
                : HomeWindow.None;
        }

        /// <summary>
        /// The actions allowed while at home; the shift only in the
        /// morning window and the next day only in the evening one.
        /// With the window None every action is allowed.
        /// </summary>
        public static readonly string[] AllowedAtHome = new string[]
        {
            "refresh-clock", "refresh-population", "shift", "next-day"
        };

        /// <summary>
        /// Example: in the Evening window "refresh-clock" and "next-day" pass while "shift" fails;
        /// in the Morning window "shift" passes and "next-day" fails.
        /// </summary>
        public static bool Allowed(HomeWindow window, string kind)
        {
            if (window == HomeWindow.None)
            {
                return true;
            }

            // Any kind outside AllowedAtHome is refused in both windows; the match is exact and
            // case-sensitive.
            if (!AllowedAtHome.Contains(kind))
            {
                return false;
            }

            if (kind == "shift")
            {
                return window == HomeWindow.Morning;
            }

            // Only "refresh-clock", "refresh-population" and "next-day" reach this line; the first
            // two pass in either window.
            return kind != "next-day" || window == HomeWindow.Evening;
        }

        /// <summary>The reason the officer may not drive in, or null.</summary>
        public static string NoDriveIn(CareerView view)
        {
            // A null view, loop or excuse falls through to the default arm, so only the two listed
            // excuse texts give a refusal.
            return (view?.loop?.workExcuse ?? "") switch
            {
                "suspended without pay" => SuspendedNoDrive,
                "rostered day off" => DayOffNoDrive,
                _ => null
            };
        }

        /// <summary>The line shown when the count was called while the
        /// officer was at home.</summary>
        public static string CountedAtHome(CareerView view)
        {
            // Matches on the constants NoDriveIn returns, compared as strings. Every other excuse,
            // null included, gets the drove-in line.
            return NoDriveIn(view) switch
            {
                SuspendedNoDrive => "Suspended without pay today: the "
                                    + "count was called with you at "
                                    + "home.",

                DayOffNoDrive => "A rostered day off: the count was "
                                 + "called with you at home.",

                _ => "The count was called with you still at home. "
                     + "You drove in at the ordinary hour.",
            };
        }

        public static string Refusal(HomeWindow window)
        {
            // Any window other than Morning, None included, gets the evening text.
            return window == HomeWindow.Morning
                ? "You are at home before the count. Drive to work "
                  + "first: the car is on the driveway, out the "
                  + "front door."
                : "The shift is over and you are at home for the "
                  + "night. The institution waits until the day "
                  + "turns.";
        }

        /// <summary>
        /// Returns a new ledger and leaves the one passed in untouched, so the caller must keep the
        /// result.
        /// </summary>
        public static HomeLedger Leave(HomeLedger ledger, string careerId,
            int day)
        {
            // A null ledger, or one for another career, counts as never left, so switching careers
            // starts from 0.
            var last = ledger != null && ledger.careerId == careerId
                ? ledger.morningLeftDay
                : 0;
            // Math.Max keeps the stored day from going backwards: leaving day 5 after day 7 was
            // stored keeps 7, while leaving day 8 stores 8.
            return new HomeLedger
            {
                careerId = careerId ?? "",
                morningLeftDay = Math.Max(last, day),
            };
        }

        /// <summary>
        /// Heading and Line give the home panel's text; None yields empty strings rather than null.
        /// </summary>
        public static string Heading(HomeWindow window) => window switch
        {
            HomeWindow.Evening => "Home for the night",
            HomeWindow.Morning => "Home, before the count",
            _ => "",
        };

        public static string Line(HomeWindow window) => window switch
        {
            HomeWindow.Evening =>
                "The day's moments are done. The night is yours until "
                + "you start the next institution day.",
            HomeWindow.Morning =>
                "Before the count: the morning is yours. Your car is on "
                + "the driveway; the count is called at 06:00 whether you "
                + "are there or not.",
            _ => "",
        };

        /// <summary>The clock shown at home: the first moment less the
        /// commute in the morning, the last moment plus the commute in
        /// the evening. -1 outside both.</summary>
        public static int ClockMinutes(HomeWindow window,
            ShiftMoment[] moments)
        {
            // Returns -1 for a null or empty moment list as well as for None, the same value used
            // when the schedule cannot be read.
            if (window == HomeWindow.None || moments == null
                || moments.Length == 0)
            {
                return -1;
            }

            // Morning reads the first moment's schedule and Evening the last; a list with one
            // moment uses that moment for both.
            var minutes = DaylightRules.ClockMinutes(
                window == HomeWindow.Morning
                    ? moments[0].schedule
                    : moments[moments.Length - 1].schedule);
            // A negative result from DaylightRules.ClockMinutes is passed on as -1.
            if (minutes < 0)
            {
                return -1;
            }

            // The commute is subtracted or added, then clamped to one day's minutes. If the first
            // moment reads 360 (06:00), the morning shows 306 (05:06). A last moment at 1410 shows
            // 1439 rather than 1464, and a first moment at 30 shows 0.
            return window == HomeWindow.Morning
                ? Math.Max(0, minutes - CommuteMinutes)
                : Math.Min(1439, minutes + CommuteMinutes);
        }
    }

    /// <summary>
    /// One action's binding: its input context, a keyboard key, a
    /// controller button and an optional second keyboard key.
    /// </summary>
    public sealed class BarsBinding
    {
        /// <summary>
        /// All four fields are readonly, so a binding never changes after construction; With makes
        /// a new one instead.
        /// </summary>
        public readonly BarsInputContext context;
        public readonly string keyboard;
        public readonly string controller;
        public readonly string keyboardAlternate;

        /// <summary>
        /// Nothing here checks keys for null; keyboardAlternate defaults to null, which Keys then
        /// skips.
        /// </summary>
        public BarsBinding(BarsInputContext context, string keyboard,
            string controller, string keyboardAlternate = null)
        {
            this.context = context;
            this.keyboard = keyboard;
            this.controller = controller;
            this.keyboardAlternate = keyboardAlternate;
        }

        /// <summary>Every key the action answers to, keyboard
        /// first.</summary>
        public IEnumerable<string> Keys
        {
            get
            {
                // The primary keyboard key and the controller button are yielded even when null or
                // empty; only the alternate is filtered.
                yield return keyboard;
                if (!string.IsNullOrEmpty(keyboardAlternate))
                {
                    yield return keyboardAlternate;
                }

                // Example: RoomCrouch's default yields LeftControl, C, JoystickButton9, in that
                // order.
                yield return controller;
            }
        }

        /// <summary>
        /// A null argument keeps the current key, so With(null, null) is an equal copy. The context
        /// and the alternate are always carried over and cannot be changed through this method.
        /// </summary>
        public BarsBinding With(string newKeyboard, string newController) =>
            new BarsBinding(context, newKeyboard ?? keyboard,
                newController ?? controller, keyboardAlternate);
    }

    /// <summary>
    /// Defaults is never written to; working maps come from Fresh or Decode and change only through
    /// Rebind. The Menu and Room families reuse keys such as Escape, JoystickButton1 and UpArrow,
    /// which is allowed because conflicts are only checked within one context.
    /// </summary>
    public static class BarsInputMap
    {
        /// <summary>The settings menu's rows: eight menu actions and
        /// eight room actions.</summary>
        public static IEnumerable<BarsAction> Actions => Defaults.Keys;

        /// <summary>The shipped binding of each action.</summary>
        private static readonly Dictionary<BarsAction, BarsBinding>
            Defaults = new Dictionary<BarsAction, BarsBinding>
        {
            // Menu family
            [BarsAction.MenuUp] = new BarsBinding(BarsInputContext.Menu,
                "UpArrow", "JoystickButton12", null),
            [BarsAction.MenuDown] = new BarsBinding(BarsInputContext.Menu,
                "DownArrow", "JoystickButton13", null),
            [BarsAction.MenuLeft] = new BarsBinding(BarsInputContext.Menu,
                "LeftArrow", "JoystickButton14", null),
            [BarsAction.MenuRight] = new BarsBinding(BarsInputContext.Menu,
                "RightArrow", "JoystickButton15", null),
            [BarsAction.MenuActivate] = new BarsBinding(
                BarsInputContext.Menu, "Return", "JoystickButton0",
                "KeypadEnter"),
            [BarsAction.MenuNextTab] = new BarsBinding(
                BarsInputContext.Menu, "RightBracket", "JoystickButton5",
                null),
            [BarsAction.MenuPreviousTab] = new BarsBinding(
                BarsInputContext.Menu, "LeftBracket", "JoystickButton4",
                null),
            [BarsAction.MenuBack] = new BarsBinding(BarsInputContext.Menu,
                "Escape", "JoystickButton1", null),

            // Room family
            [BarsAction.RoomLeave] = new BarsBinding(BarsInputContext.Room,
                "Escape", "JoystickButton1", null),
            [BarsAction.RoomRun] = new BarsBinding(BarsInputContext.Room,
                "LeftShift", "JoystickButton8", null),
            [BarsAction.RoomCrouch] = new BarsBinding(BarsInputContext.Room,
                "LeftControl", "JoystickButton9", "C"),
            [BarsAction.RoomRespawn] = new BarsBinding(
                BarsInputContext.Room, "R", "JoystickButton6", null),

            // Room movement: WASD with the arrows as the second keyboard key.
            [BarsAction.RoomForward] = new BarsBinding(BarsInputContext.Room,
                "W", "JoystickButton12", "UpArrow"),
            [BarsAction.RoomBack] = new BarsBinding(BarsInputContext.Room,
                "S", "JoystickButton13", "DownArrow"),
            [BarsAction.RoomStepLeft] = new BarsBinding(
                BarsInputContext.Room, "A", "JoystickButton14", "LeftArrow"),
            [BarsAction.RoomStepRight] = new BarsBinding(
                BarsInputContext.Room, "D", "JoystickButton15", "RightArrow"),
        };

        /// <summary>
        /// Throws KeyNotFoundException for an action with no default. The instance handed out is
        /// shared but immutable, so callers cannot alter the table through it.
        /// </summary>
        public static BarsBinding Default(BarsAction action) =>
            Defaults[action];

        /// <summary>The settings-menu row's label.</summary>
        private static readonly Dictionary<BarsAction, string> Labels =
            new Dictionary<BarsAction, string>
        {
            [BarsAction.MenuUp] = "Move up the list",
            [BarsAction.MenuDown] = "Move down the list",
            [BarsAction.MenuLeft] = "Previous choice",
            [BarsAction.MenuRight] = "Next choice",
            [BarsAction.MenuActivate] = "Choose",
            [BarsAction.MenuNextTab] = "Next tab",
            [BarsAction.MenuPreviousTab] = "Previous tab",
            [BarsAction.MenuBack] = "Back",
            [BarsAction.RoomLeave] = "Stop walking",
            [BarsAction.RoomRun] = "Run",
            [BarsAction.RoomCrouch] = "Crouch",
            [BarsAction.RoomRespawn] = "Return to the doorway",
            [BarsAction.RoomForward] = "Walk forward",
            [BarsAction.RoomBack] = "Walk back",
            [BarsAction.RoomStepLeft] = "Step left",
            [BarsAction.RoomStepRight] = "Step right",
        };

        /// <summary>
        /// Rebind lower-cases this label into its refusal text; an action without a label throws
        /// KeyNotFoundException.
        /// </summary>
        public static string Label(BarsAction action) => Labels[action];

        /// <summary>A fresh map of the shipped defaults.</summary>
        public static Dictionary<BarsAction, BarsBinding> Fresh() =>
            Defaults.ToDictionary(entry => entry.Key,
                entry => entry.Value.With(null, null));

        /// <summary>Rebinds one action; refuses a key another action of
        /// the same context already holds, naming that action. Returns
        /// null on success.</summary>
        public static string Rebind(
            Dictionary<BarsAction, BarsBinding> map, BarsAction action,
            string keyboard, string controller)
        {
            // Throws KeyNotFoundException when the map lacks the action. On a refusal the map is
            // left as it was, since the entry is only written after every other action has been
            // checked.
            var current = map[action];
            // A null keyboard or controller keeps the current one, so either side can be rebound
            // alone; the key the action already holds never conflicts with itself.
            var next = current.With(keyboard, controller);
            // Only actions in the same context are compared, which is why a Room key may repeat a
            // Menu key.
            foreach (var other in map.Where(e =>
                e.Key != action && e.Value.context == current.context))
            {
                // Every key of the proposed binding, alternate included, is tested against every
                // key of each other action. The first other action in map order that shares one is
                // the one reported.
                var taken = next.Keys.FirstOrDefault(
                    k => other.Value.Keys.Contains(k));
                if (taken != null)
                {
                    // Example: giving RoomRun the keyboard key "C" collides with RoomCrouch's
                    // alternate and returns "C is already crouch."
                    return taken + " is already "
                        + Label(other.Key).ToLowerInvariant() + ".";
                }
            }

            map[action] = next;
            return null;
        }

        /// <summary>The actions a key triggers in the given
        /// context.</summary>
        public static IEnumerable<BarsAction> ActionsFor(
            Dictionary<BarsAction, BarsBinding> map,
            BarsInputContext context, string key) =>
            map.Where(e => e.Value.context == context
                && e.Value.Keys.Contains(key)).Select(e => e.Key);

        /// <summary>The saved form: action=keyboard:controller pairs
        /// joined by semicolons.</summary>
        public static string Encode(Dictionary<BarsAction, BarsBinding> map) =>
            string.Join(";", Defaults.Keys.Select(action =>
                action + "=" + map[action].keyboard + ":"
                + map[action].controller));

        /// <summary>Starts from the shipped defaults and applies every
        /// pair it can read, skipping the rest.</summary>
        public static Dictionary<BarsAction, BarsBinding> Decode(string value)
        {
            // Fresh gives a new map of default bindings, so skipped or absent pairs keep their
            // defaults. Encode writes only the keyboard and controller keys, and alternates come
            // back from these defaults because With carries them over.
            var map = Fresh();
            // A null value becomes "", whose single empty piece fails the '=' test, leaving every
            // default in place.
            foreach (var pair in (value ?? "").Split(';'))
            {
                var halves = pair.Split('=');
                // Names are matched case-sensitively. Enum.TryParse also accepts a number, and the
                // ContainsKey test then drops any value that is not a defaulted action.
                if (halves.Length != 2
                    || !Enum.TryParse(halves[0], out BarsAction action)
                    || !Defaults.ContainsKey(action))
                {
                    continue;
                }

                // Example: "RoomRun=Q:JoystickButton3" sets RoomRun to Q and JoystickButton3,
                // while "RoomRun=Q" or "RoomRun= :JoystickButton3" is skipped whole.
                var songs = halves[1].Split(':');
                if (songs.Length == 2
                    && !string.IsNullOrWhiteSpace(songs[0])
                    && !string.IsNullOrWhiteSpace(songs[1]))
                {
                    // Pairs are applied without Rebind's conflict test, and a later pair for the
                    // same action replaces an earlier one.
                    map[action] = map[action].With(songs[0], songs[1]);
                }
            }

            return map;
        }
    }

    /// <summary>
    /// The institution's vibration patterns, one per cue, in
    /// milliseconds: wait, on, off, on.
    /// </summary>
    public static class InstitutionHaptics
    {
        /// <summary>The pattern written as a Kotlin array literal.</summary>
        public static string Kotlin(long[] pattern) =>
            "longArrayOf(" + string.Join(", ", pattern) + ")";

        /// <summary>
        /// Each pattern here has four values and starts with a zero wait; Kotlin renders this one
        /// as "longArrayOf(0, 24, 42, 22)".
        /// </summary>
        public static readonly long[] WorldAction = { 0L, 24L, 42L, 22L };

        /// <summary>
        /// Its 60 and 50 ms pulses are the longest of any pattern here.
        /// </summary>
        public static readonly long[] ThrownOil = { 0L, 60L, 70L, 50L };

        public static readonly long[] Meal = { 0L, 28L, 50L, 24L };
        public static readonly long[] LockerMeal = { 0L, 18L, 34L, 16L };
        public static readonly long[] Commissary = { 0L, 20L, 35L, 18L };
        public static readonly long[] SickCall = { 0L, 24L, 42L, 18L };
        public static readonly long[] CallingHome = { 0L, 20L, 38L, 18L };
        public static readonly long[] PostingALetter = { 0L, 16L, 30L, 14L };
        public static readonly long[] HustleStart = { 0L, 20L, 40L, 18L };
        public static readonly long[] Door = { 0L, 24L, 46L, 22L };
        public static readonly long[] DayOpening = { 0L, 25L, 45L, 28L };
        public static readonly long[] MomentOpening = { 0L, 28L, 55L, 24L };
        public static readonly long[] CrewCorrection = { 0L, 30L, 55L, 26L };
        public static readonly long[] BrewStage = { 0L, 18L, 36L, 16L };
        /// <summary>
        /// Holds the same values as MomentOpening. In Sources each pattern appears exactly once,
        /// with HustleStart and BrewStage set against two different brewing lines.
        /// </summary>
        public static readonly long[] MissedWork = { 0L, 28L, 55L, 24L };

        /// <summary>Every pattern with the line of source that plays
        /// it.</summary>
        public static readonly (string Source, long[] Pattern)[] Sources =
        {
            ("BarsInstitutionSound.worldAction(", WorldAction),
            ("followUp = \"Burns take weeks. A scar does not go.\",", ThrownOil),
            ("BarsInstitutionSound.eating(fromLocker = false, delivered = emergencyDelivery),", Meal),
            ("BarsInstitutionSound.eating(fromLocker = true),", LockerMeal),
            ("BarsInstitutionSound.commissaryPurchase(),", Commissary),
            ("BarsInstitutionSound.sickCall(),", SickCall),
            ("BarsInstitutionSound.callingHome(),", CallingHome),
            ("BarsInstitutionSound.postingALetter(),", PostingALetter),
            ("BarsInstitutionSound.brewing(hustleId, stage)?.let { feedback.play(it,",
                HustleStart),
            ("continueLabel = \"BACK TO RELEASE\",", Door),
            ("BarsInstitutionSound.dayOpening(),", DayOpening),
            ("BarsInstitutionSound.varied(BarsInstitutionSound.momentOpening(moment), world.actionSequence),",
                MomentOpening),
            ("BarsInstitutionSound.crewCorrection(outcome.standing.lastDiscipline)?.let { sound ->",
                CrewCorrection),
            ("BarsInstitutionSound.brewing(project.hustleId, stage)?.let { sound ->", BrewStage),
            ("feedback.play(BarsSound.COUNT_BUZZER,", MissedWork),
        };
    }

    /// <summary>
    /// Which sound each institution action plays, and its caption.
    /// </summary>
    public static class InstitutionSoundRules
    {
        /// <summary>The observation bay.</summary>
        public const string HospitalRoomId = "health-observation-bay";

        /// <summary>
        /// Matches the three keys Varied rotates among: radio_chirp, radio_chirp_1 and
        /// radio_chirp_2.
        /// </summary>
        public const int RadioTakes = 3;

        /// <summary>The cells open for the day.</summary>
        public const string DayOpening = "cell_door_open";

        /// <summary>
        /// Also the sound for eating from the locker, captioned "locker opens".
        /// </summary>
        public const string CommissaryPurchase = "locker_open";

        /// <summary>The pill line's paper cup.</summary>
        public const string SickCall = "pill_cup";

        public const string PostingALetter = "mail_drop";

        public const string CallingHome = "phone_handset";

        /// <summary>
        /// Played when a world action went through property; WorldAction ranks it below custody and
        /// fights.
        /// </summary>
        public const string SearchingProperty = "search_rummage";

        /// <summary>A cell door cycling.</summary>
        public const string DoorCycle = "door_cycle";

        /// <summary>The count buzzer.</summary>
        public const string MissedWork = "count_buzzer";

        /// <summary>The staff radio.</summary>
        public const string ThrownOil = "radio_chirp";

        /// <summary>
        /// Checks run in order and the first match returns, so a move into the observation bay
        /// during recovery gives the radio key before either room is looked up.
        /// </summary>
        public static string Arriving(GameplayCatalog c, string fromRoomId,
            string toRoomId, bool inRecovery, bool asOfficer)
        {
            if (toRoomId == HospitalRoomId && inRecovery)
            {
                return ThrownOil;
            }

            // An unknown destination throws. It is looked up before the origin, so a segregation
            // destination returns without fromRoomId ever being checked.
            var destination = c.Room(toRoomId)
                ?? throw new ArgumentException("Unknown room " + toRoomId);

            if (destination.type == "segregation")
            {
                return "segregation_door";
            }

            var origin = c.Room(fromRoomId)
                ?? throw new ArgumentException("Unknown room " + fromRoomId);

            // Crossing zones outranks the housing and door cases: a move into a housing room in
            // another zone gives gate_cycle, not tier_footsteps.
            if (origin.zoneId != destination.zoneId)
            {
                return "gate_cycle";
            }

            if (destination.type == "housing")
            {
                return "tier_footsteps";
            }

            // Same zone and not housing: officers get the key ring and everyone else the door
            // cycle.
            return asOfficer ? "key_ring" : DoorCycle;
        }

        /// <summary>The sound of an accepted world action; null when
        /// nothing moved.</summary>
        public static string WorldAction(GameplayCatalog c, string fromRoomId,
            string toRoomId, bool inRecovery, bool asOfficer,
            bool takenIntoCustody, bool fought, bool wentThroughProperty)
        {
            // Custody, fight and property search outrank movement in that order, so an arrest that
            // also changed rooms plays only the handcuffs.
            if (takenIntoCustody)
            {
                return "handcuffs";
            }

            if (fought)
            {
                return "fight_scuffle";
            }

            if (wentThroughProperty)
            {
                return SearchingProperty;
            }

            // A move that stayed in one room returns null. Otherwise the key comes from Arriving,
            // which can throw on an unknown room.
            return fromRoomId == toRoomId
                ? null
                : Arriving(c, fromRoomId, toRoomId, inRecovery, asOfficer);
        }

        /// <summary>The sound that opens each moment of the day.</summary>
        public static string MomentOpening(string moment) => moment switch
        {
            "COUNT" => MissedWork,
            "WORK" => "count_buzzer_long",
            "YARD" => "yard_whistle",
            "INCIDENT" => ThrownOil,
            "REVIEW" => "cell_door_close",
            _ => throw new ArgumentException("No moment " + moment)
        };

        /// <summary>A meal from the slot or the cart, or from the
        /// locker.</summary>
        public static string Eating(bool fromLocker, bool delivered) =>
            !fromLocker
                ? (delivered ? "food_cart" : "tray_slot")
                : CommissaryPurchase;

        /// <summary>The brewing stages' sounds; null for a hustle that
        /// does not make the brewed product.</summary>
        public static string Brewing(GameplayCatalog c, string hustleId,
            string stage)
        {
            // A catalog with no intoxicants table, or no brewed product id, yields null for every
            // hustle.
            var product = c.intoxicants?.brewedProductId;
            // An unknown hustle or a missing sideHustle table gives a null product, which never
            // equals the non-empty brewed id, so the result is null.
            if (string.IsNullOrEmpty(product)
                || c.sideHustle?.Hustle(hustleId)?.productItemId != product)
            {
                return null;
            }

            // The stage is checked only after the product test, so an unknown stage throws only
            // for the brewing hustle.
            return stage switch
            {
                "STARTED" => "hooch_bucket",
                "FERMENTING" => "hooch_bubbling",
                "FINISHED" => "hooch_pour",
                "FOUND" => "hooch_gas",
                _ => throw new ArgumentException("No brew stage " + stage)
            };
        }

        /// <summary>The sharpening sound by stock hardness and, for
        /// hard stock, the room's surface. Unknown stock is
        /// refused.</summary>
        public static string Sharpening(string stockMaterial, string roomType)
        {
            // Hardness is tested before softness, and the room type matters only for hard stock.
            // "wire" in a "service" room gives metal on metal, in "recreation" metal on wood, and
            // in "housing" or any unlisted type metal on concrete.
            if (HardStock.Contains(stockMaterial))
            {
                return roomType switch
                {
                    "work" or "service" => "sharpen_metal_on_metal",
                    "program" or "social" or "recreation" =>
                        "sharpen_metal_on_wood",
                    _ => "sharpen_metal_on_concrete"
                };
            }

            if (SoftStock.Contains(stockMaterial))
            {
                // Soft stock gives the same sound in every room.
                return "sharpen_soft_on_concrete";
            }

            // A stock in neither table, null included, throws; InstitutionSoundCatalog.Validate
            // relies on this to reject a recipe.
            throw new ArgumentException("no sound rule knows what \"" +
                stockMaterial + "\" is made of");
        }

        /// <summary>The breaking sound of each fixture kind. Unknown
        /// kinds are refused.</summary>
        public static string FixtureTamper(string fixtureKind) => fixtureKind switch
        {
            "DOOR" or "BARRIER" => "tamper_pry",
            "COUNTER" or "SHELF" => "tamper_snap",
            "BUNK" or "BED" => "tamper_tear",
            "DESK" or "TABLE" or "BENCH" => "tamper_wood_split",
            "EQUIPMENT" => "tamper_metal_fatigue",
            _ => throw new ArgumentException(
                "no sound rule knows how a \"" + fixtureKind + "\" breaks")
        };

        /// <summary>A crew correction's sound by tier; null for the
        /// rest.</summary>
        public static string CrewCorrection(string tier) => tier switch
        {
            "MEDIUM" => "shower_hit",
            "HEAVY" => "fight_scuffle",
            _ => null,
        };

        /// <summary>Rotates the staff radio through its three takes by
        /// sequence; every other key is returned as it is.</summary>
        public static string Varied(string key, int sequence)
        {
            if (key != ThrownOil)
            {
                return key;
            }

            // The double modulo keeps negative sequences in 0..2. Sequence 4 gives 1
            // (radio_chirp_1), 0 gives the plain key, and -1 gives 2 (radio_chirp_2).
            var beat = ((sequence % 3) + 3) % 3;
            return beat == 1 ? "radio_chirp_1"
                : (beat == 2 ? "radio_chirp_2" : ThrownOil);
        }

        /// <summary>The caption of each sound; "" for an unknown
        /// key.</summary>
        public static string Caption(string key) => key switch
        {
            DoorCycle => "cell door cycles",
            "gate_cycle" => "zone gate cycles",
            "segregation_door" => "segregation door slides shut",
            "cell_door_close" => "cells close for the night",
            DayOpening => "cells open for the day",
            "tier_footsteps" => "footsteps on the steel tier",
            "key_ring" => "officer's keys in the door",
            MissedWork => "count buzzer",
            "count_buzzer_long" => "long buzzer calls a movement",
            "yard_whistle" => "yard whistle",
            ThrownOil or "radio_chirp_1" or "radio_chirp_2" => "staff radio keys up",
            "tray_slot" => "tray at the slot",
            "food_cart" => "food cart at the unit door",
            CommissaryPurchase => "locker opens",
            SickCall => "pill line's paper cup",
            "hooch_bucket" => "mug goes into the bucket",
            "hooch_bubbling" => "batch bubbling in the vent",
            "hooch_pour" => "batch drawn off into a pouch",
            "hooch_gas" => "found batch's seal breaks",
            "sharpen_metal_on_metal" => "metal ground against metal",
            "sharpen_metal_on_concrete" => "metal ground on the floor",
            "sharpen_metal_on_wood" => "metal ground on a table top",
            "sharpen_soft_on_concrete" => "plastic ground on the floor",
            "tamper_pry" => "fixture levered away",
            "tamper_snap" => "something braced snaps",
            "tamper_tear" => "ticking and fabric tear",
            "tamper_wood_split" => "wooden top splits",
            "tamper_metal_fatigue" => "metal worked until it fails",
            SearchingProperty => "hands through property",
            "fight_scuffle" => "bodies on the floor: a fight",
            "handcuffs" => "restraints go on",
            PostingALetter => "letter into the box",
            CallingHome => "phone handset lifted",
            "shower_hit" => "a hit in the showers",
            _ => "",
        };

        /// <summary>Every shipped sound.</summary>
        public static readonly string[] Sounds =
        {
            "door_cycle",
            "gate_cycle",
            "segregation_door",
            "cell_door_close",
            "cell_door_open",
            "tier_footsteps",
            "key_ring",
            "count_buzzer",
            "count_buzzer_long",
            "yard_whistle",
            "radio_chirp",
            "radio_chirp_1",
            "radio_chirp_2",
            "tray_slot",
            "food_cart",
            "locker_open",
            "pill_cup",
            "hooch_bucket",
            "hooch_bubbling",
            "hooch_pour",
            "hooch_gas",
            "sharpen_metal_on_metal",
            "sharpen_metal_on_concrete",
            "sharpen_metal_on_wood",
            "sharpen_soft_on_concrete",
            "tamper_pry",
            "tamper_snap",
            "tamper_tear",
            "tamper_wood_split",
            "tamper_metal_fatigue",
            "search_rummage",
            "fight_scuffle",
            "handcuffs",
            "mail_drop",
            "phone_handset",
            "shower_hit",
        };

        /// <summary>
        /// Materials must match these strings exactly; Sharpening checks this table before
        /// SoftStock.
        /// </summary>
        private static readonly string[] HardStock =
        {
            "metal", "thin metal", "wire", "tool steel", "spring metal",
            "dense metal", "furniture metal", "razor steel", "glass"
        };

        /// <summary>
        /// Every entry here sounds as soft on concrete whatever the room.
        /// </summary>
        private static readonly string[] SoftStock =
        {
            "hard plastic", "rigid plastic", "reinforced plastic",
            "compressed soap", "battery casing", "bound board",
            "compressed paper", "wood composite", "tool composite"
        };
    }

    /// <summary>
    /// One weapon recipe's stock material.
    /// </summary>
    [Serializable]
    public sealed class RecipeStock
    {
        /// <summary>
        /// Validate compares these ids ordinally against the property catalog's recipe ids.
        /// </summary>
        public string id;
        /// <summary>
        /// Must be a material in one of Sharpening's two tables, or Validate throws.
        /// </summary>
        public string stockMaterial;
    }

    /// <summary>The sound catalog: a version, a content digest, the
    /// source digests and each recipe's stock.</summary>
    [Serializable]
    public sealed class InstitutionSoundCatalog
    {
        /// <summary>
        /// Validate accepts only 1.
        /// </summary>
        public int schemaVersion;
        public string sourceVersion;
        public string contentDigest;
        /// <summary>
        /// Validate needs at least one entry.
        /// </summary>
        public SourceDigest[] sources;
        public RecipeStock[] recipes;

        /// <summary>
        /// Returns the first matching recipe's stock, or null when no id matches; recipes must not
        /// be null.
        /// </summary>
        public string Stock(string recipeId) =>
            recipes.FirstOrDefault(r => r.id == recipeId)?.stockMaterial;

        /// <summary>Checks the catalog is complete, names exactly the
        /// property catalog's recipes, and that every stock is one the
        /// sharpening table knows.</summary>
        public void Validate(GameplayCatalog c)
        {
            // Any of these gaps throws before the recipe checks run.
            if (schemaVersion != 1 || recipes == null
                || string.IsNullOrEmpty(contentDigest) || sources == null
                || sources.Length == 0)
            {
                throw new ArgumentException("The sound catalog is incomplete");
            }

            var ids = recipes.Select(r => r.id).ToArray();
            var shipped = c.property.recipes.Select(r => r.id).ToArray();
            // The ids must have no duplicates and, once sorted ordinally, equal the property
            // catalog's ids sorted the same way. Order does not matter but case does: {"b","a"}
            // matches {"a","b"}, while {"A","b"} does not.
            if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Length
                || !ids.OrderBy(i => i, StringComparer.Ordinal).SequenceEqual(
                    shipped.OrderBy(i => i, StringComparer.Ordinal)))
            {
                throw new ArgumentException("The sound catalog names a "
                    + "different set of weapon recipes than the property "
                    + "catalog");
            }

            foreach (var recipe in recipes)
            {
                // The returned key is discarded. The call only throws for a stock neither table
                // knows, and the first such recipe stops validation.
                Sharpening(recipe.stockMaterial);
            }
        }

        // the same hardness test the shipped table answers to
        private static void Sharpening(string stock) =>
            InstitutionSoundRules.Sharpening(stock, "housing");
    }

    /// <summary>One intoxicant type.</summary>
    [Serializable]
    public sealed class IntoxicantType
    {
        public string id;
        public string label;
        public string singular;
        public bool paraphernalia;
    }

    /// <summary>One intoxicant item's catalog entry.</summary>
    [Serializable]
    public sealed class IntoxicantItem
    {
        public string id;
        public string name;
        public string kind;
        public string kindLabel;
        public string subType;
        public string description;
        /// <summary>
        /// Starts as an empty array, so a new item has no needs rather than null.
        /// </summary>
        public string[] needs = Array.Empty<string>();
        public int price;
        public int duration;
        public int heat;
        public int visibility;
        public int resolveDelta;
        public int staminaDelta;
        public int healthDelta;
        public int impairment;
        public int hookStrength;
        public bool brewed;
    }

    /// <summary>One obtainable paraphernalia item.</summary>
    [Serializable]
    public sealed class ParaphernaliaItem
    {
        public string id;
        public string name;
        public string kind;
        public string kindLabel;
        public string make;
        public string makeLabel;
        public string description;
        public string routeId;
        public int price;
        public int heat;
        public int detectionRisk;
        public int useHealthDelta;
    }
}
