using System;
using System.Linq;

namespace Bars.Gameplay
{
    /// <summary>A stack of food held in the prisoner's own locker.</summary>
    [Serializable]
    public sealed class FoodStack
    {
        public string id;
        public int quantity;

        /// <summary>
        /// Safe as a shallow copy only because both fields are a string and an int.
        /// </summary>
        public FoodStack Copy() => (FoodStack)MemberwiseClone();
    }

    /// <summary>
    /// The day's commissary and meal service. Lives apart from
    /// the ledger -- its rule bag is pinned by sha256.
    /// </summary>
    [Serializable]
    public sealed class CareerRoutineState
    {
        /// <summary>
        /// Starts at day 1, not 0.
        /// </summary>
        public int mealDay = 1;
        public string[] completedMeals = Array.Empty<string>();
        /// <summary>Food held, travelling with the prisoner.</summary>
        public FoodStack[] food = Array.Empty<FoodStack>();
        public string catalogDigest;
        /// <summary>
        /// Carried over by the memberwise clone.
        /// </summary>
        public int priorMealCount;
        /// <summary>Nutrition scores of recent meals.</summary>
        public int[] recentMealScores = Array.Empty<int>();

        public CareerRoutineState Copy()
        {
            // After the memberwise clone, each array is replaced, so the copy shares no array or
            // stack with this state. A new reference field must be replaced here the same way.
            var c = (CareerRoutineState)MemberwiseClone();
            c.completedMeals = (string[])completedMeals.Clone();
            // Each stack is copied one by one, so a null in food throws.
            c.food = food.Select(f => f.Copy()).ToArray();
            c.recentMealScores = (int[])recentMealScores.Clone();
            return c;
        }
    }

    /// <summary>
    /// What the daily routine offers the prisoner: a meal and a chance to
    /// spend on food.
    /// </summary>
    public sealed class CareerRoutineView
    {
        public bool mealPending;
        public bool emergencyDelivery;
        public string mealLabel;
        /// <summary>When the meal may be eaten.</summary>
        public string serviceWindow;
        public int mealWave;
        public int lockerSpaceUsed;
        public int lockerCapacity;
        public DutyNow dutyNow;
        public FoodStack[] food;
        public int nutritionScore;
        /// <summary>The stop under the prisoner's feet.</summary>
        public string nextStopName;
        public string routeRule;
        public int stopsWalked;
        public int stopCount;
        public int routeMomentsRemaining;
    }
}
