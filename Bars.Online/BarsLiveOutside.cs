using System;

namespace Bars.Online
{
    /// <summary>The morning's departure and what became of it.</summary>
    public sealed class BarsLiveOutsideMorning
    {
        public int day;
        public int minutes;
        public int marginMinutes;
        /// <summary>
        /// Whether the morning was actually played, as opposed to only being planned.
        /// </summary>
        public bool lived;
        public bool late;
        public string departureLabel = "";
        public string notice = "";
        public BarsLiveOutsideScreening[] screenings = Array.Empty<BarsLiveOutsideScreening>();
    }

    /// <summary>One way out of the house.</summary>
    public sealed class BarsLiveOutsideDeparture
    {
        /// <summary>Empty if the server gave none.</summary>
        public string id = "";

        public string label = "";

        /// <summary>What the leaving buys beyond its kind's own name: where the car is driven, or the ride that becomes one on the way to the gate.</summary>
        public string detail = "";

        /// <summary>How long before the gate the departure leaves; 0 where it does not depend on the kind.</summary>
        public int leaveMinutesBefore;

        /// <summary>The room forgone if there is no bed slept in that day; 0 where nothing was forgone.</summary>
        public int sleepCostMinutes;
    }

    /// <summary>One row of the outside list.</summary>
    public sealed class BarsLiveOutsideRow
    {
        public string id = "";
        public string name = "";
        public string kindLabel = "";
        public string material = "";
        public string line = "";
        public bool doorSees;
        public bool packable;
        public int payment;
    }

    /// <summary>One item the orders were screened for, and the sentence the server read off it.</summary>
    public sealed class BarsLiveOutsideScreening
    {
        /// <summary>True when the item got past the screening.</summary>
        public bool through;
        public string itemId = "";
        public string notice = "";
    }
}
