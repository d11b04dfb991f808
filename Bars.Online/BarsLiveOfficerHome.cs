using System;
using System.Linq;

namespace Bars.Online
{
    /// <summary>
    /// Which hour an officer is in: at home before a shift, at home after one, or at
    /// work. Only Officers have one; inmates live in the institution.
    /// </summary>
    public enum BarsLiveHomeWindow
    {
        None,
        Morning,
        Evening
    }

    /// <summary>
    /// The RUNTIME_OUTSIDE slice the server sends with every state the player reads.
    /// </summary>
    /// <remarks>
    /// Absent means the server predates the slice, not that it is empty: the caller
    /// keeps its gate shut rather than inventing conditions the server's moment
    /// planner may not offer.
    /// </remarks>
    public sealed class BarsLiveOfficerHome
    {
        /// <summary>None when the officer is not at home in either window.</summary>
        public BarsLiveHomeWindow window;

        /// <summary>The morning drive-in the server is willing to take this round.</summary>
        public bool canDriveIn;

        /// <summary>A rostered day off: dressing has nowhere to go this morning.</summary>
        public bool dayOffToday;

        public bool overtimeChosen;

        /// <summary>Suspension is attendance's consequence, not the alarm: there is no drive-in to refuse.</summary>
        public bool suspendedToday;

        /// <summary>Discharged: the position and the badge are gone, so is dressing.</summary>
        public bool careerEnded;

        public int day;
        public int momentIndex;
        public bool acted;

        /// <summary>The sentence the morning names when a drive-in is refused.</summary>
        public string noDriveIn;

        /// <summary>The place dressed for, if the state names one: the drive-in's address.</summary>
        public string post = "";
    }

    public static class BarsLiveOfficerHomeReader
    {
        /// <summary>
        /// The count is at moment 0 and the evening can only open at moment 4, the last one.
        /// </summary>
        public const int CountMoment = 0;
        public const int LastMoment = 4;

        /// <summary>
        /// A home a car cannot leave from: there is nothing to dress for at the door,
        /// and nowhere for a drive-in's outcome to come from.
        /// </summary>
        public static readonly string[] HeldConditions =
        {
            "Hospitalized",
            "In segregation"
        };

        public const string SuspendedNoDrive = "Suspended without pay today. Do not report.";
        public const string DayOffNoDrive = "A rostered day off: stay home, or sign up for overtime first.";

        static bool Flag(BarsJsonValue json, string key)
        {
            BarsJsonValue value;
            // Only a real JSON boolean true counts as set; a missing key, a string or a number
            // reads false.
            return json != null && json.TryGet(key, out value) && value.kind == BarsJsonKind.Boolean
                ? value.AsBoolean() == true : false;
        }

        /// <summary>A home with no window when the slice is absent.</summary>
        public static BarsLiveOfficerHome Read(BarsLiveGameSummary game)
        {
            var home = new BarsLiveOfficerHome();
            // Without a game the home has no window and every flag stays false.
            if (game == null) return home;
            home.day = game.day;
            home.momentIndex = game.momentIndex;
            home.acted = game.decisionWindow != null && game.decisionWindow.actedThisWindow;
            // The post is never null; an empty string means no place was named.
            home.post = game.workRequirement != null ? game.workRequirement.primaryLocationName ?? "" : "";

            BarsJsonValue slice = game.raw != null ? game.raw.OptObject("officerOutside") : null;
            // Day, moment and post are filled before this gate, so even a home with no window
            // carries them. Without the slice, or for anyone but an Officer, there is never a
            // window.
            if (slice == null || game.career == null || game.career.role != "Officer") return home;

            home.canDriveIn = Flag(slice, "canDriveIn");
            home.dayOffToday = Flag(slice, "dayOffToday");
            home.overtimeChosen = Flag(slice, "overtimeChosen");
            home.suspendedToday = Flag(slice, "suspendedToday");
            home.careerEnded = Flag(slice, "careerEnded");

            // A missing career status is taken as "ACTIVE". A discharge flag, any other status or
            // a recorded death closes the home.
            bool closed = home.careerEnded || (game.career.careerStatus ?? "ACTIVE") != "ACTIVE"
                || (game.life != null && game.life.deceased != null);
            BarsJsonValue vitals = game.raw.OptObject("vitals");
            string condition = vitals != null ? vitals.OptString("condition", "") : "";
            // A hospitalized or segregated officer gets no window, even if the server says the
            // window is open.
            if (closed || Array.IndexOf(HeldConditions, condition) >= 0) return home;

            // The morning comes from the server's flag alone. The evening opens only once the last
            // moment has been acted on.
            if (Flag(slice, "windowOpen")) home.window = BarsLiveHomeWindow.Morning;
            else if (game.momentIndex == LastMoment && home.acted) home.window = BarsLiveHomeWindow.Evening;

            if (home.window == BarsLiveHomeWindow.Morning && !home.canDriveIn)
            {
                // Any morning refusal that is not a suspension is worded as a day off, whatever
                // the server's reason.
                home.noDriveIn = home.suspendedToday ? SuspendedNoDrive : DayOffNoDrive;
            }
            return home;
        }
    }

    public static class BarsLiveOfficerHomeText
    {
        /// <summary>Walking home with the bag unsent changes nothing, and the wait says so.</summary>
        public const string OrdersWait =
            "Your orders wait at the post: drive in to take them. If the window closes with you still at home, "
            + "it was the ordinary hour with nothing in the bag.";

        /// <summary>The life app's own sentence for standing at home.</summary>
        public const string AtHome = "You are at home.";
        public const string BackHome = "You are back at home.";
        public const string DroveToWork = "You drove to work.";
        public const string DroveHome = "The shift is over. You drove home.";

        /// <summary>Where the drive-to-work button comes from: nowhere else leaves.</summary>
        public const string CarIsOut =
            "Your car is on the driveway, out the front door. Walk to the driver's door to drive to work.";
        public const string AtTheCar = "You are at the car.";

        /// <summary>A home without the car cannot be turned back, only walked towards.</summary>
        public const string WalkToCar = "The car is on the driveway, out the front door: walk to the driver's door.";
        public const string DriveFromTheCar =
            "Drive in from the car: walk out of the front door to the driver's door, and drive to work from there.";

        public static string Heading(BarsLiveHomeWindow window)
        {
            switch (window)
            {
                case BarsLiveHomeWindow.Evening: return "Home for the night";
                case BarsLiveHomeWindow.Morning: return "Home, before the count";
                default: return "";
            }
        }

        public static string Line(BarsLiveHomeWindow window)
        {
            switch (window)
            {
                case BarsLiveHomeWindow.Evening:
                    return "The day's moments are done. The night is yours until the institution's clock turns the day.";
                case BarsLiveHomeWindow.Morning:
                    return "Before the count: the morning is yours. Your car is on the driveway; the count is called at "
                        + "06:00 whether you are there or not.";
                default: return "";
            }
        }

        /// <summary>The receipt keeps its words everywhere except where it would lie to an officer standing in his kitchen.</summary>
        public static string ReceiptLine(string receipt, bool home)
        {
            // Only this exact institution sentence is changed, and only while the officer is at
            // home.
            return home && receipt == "You are in the institution." ? AtHome : receipt;
        }

        /// <summary>What the morning names instead of the server's own refusal, which says nothing the page does not show already.</summary>
        public static string Refusal(BarsLiveOfficerHome home)
        {
            if (home == null || home.window == BarsLiveHomeWindow.None) return "";
            if (home.window == BarsLiveHomeWindow.Evening)
            {
                return "The shift is over and you are at home for the night. The institution waits until the day turns.";
            }
            // The refusal set by the reader comes first; with none, the officer is told to drive
            // in.
            return home.noDriveIn
                ?? "You are at home before the count. Drive to work first: the car is on the driveway, out the front door.";
        }

        public static string CountedAtHome(BarsLiveOfficerHome morning)
        {
            // These are reference comparisons against the reader's constants; because the reader
            // assigns those same constants, they match exactly.
            if (morning != null && morning.noDriveIn == BarsLiveOfficerHomeReader.SuspendedNoDrive) return
                "Suspended without pay today: the count was called with you at home.";
            if (morning != null && morning.noDriveIn == BarsLiveOfficerHomeReader.DayOffNoDrive) return
                "A rostered day off: the count was called with you at home.";
            return "The count was called with you still at home. You drove in at the ordinary hour.";
        }
    }
}
