using System;

namespace Bars.Gameplay
{
    /// <summary>
    /// Age and death, counted from the intake age and the day. A year passes every 30 days, as
    /// <see cref="WorldConditionRules.AgeAt"/> counts it for the chart, so both show the same age.
    /// </summary>
    public static class LifeRules
    {
        const int DaysPerYear = 30;

        public static int AgeAt(LifeCatalog life, int intakeAge, int startDay, int day)
            => WorldConditionRules.AgeAt(intakeAge, day - startDay + 1);

        /// <summary>The first day on which the age reaches the catalog's age of death.</summary>
        public static int DayOfDeath(LifeCatalog life, int intakeAge, int startDay)
            => startDay + Math.Max(0, life.deathAge - AgeAt(life, intakeAge, startDay, startDay)) * DaysPerYear;

        public static bool HasDied(LifeCatalog life, int intakeAge, int startDay, int day)
            => day >= DayOfDeath(life, intakeAge, startDay);

        public static int DaysToNextBirthday(LifeCatalog life, int intakeAge, int startDay, int day)
            => DaysPerYear - Math.Max(0, day - startDay) % DaysPerYear;

        public static string StageLabel(int age)
            => age < 30 ? "Young adult" : age < 45 ? "Adult" : age < 65 ? "Middle-aged" : "Older adult";
    }
}
