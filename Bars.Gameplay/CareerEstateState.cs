/*
 * Holds a serializable flag for whether the career's estate is closed and who its named
 * beneficiary is, alongside a view class of the death, will and candidate data shown to the
 * player.
 */
namespace Bars.Gameplay
{
    [System.Serializable]
    public sealed class CareerEstateState
    {
        public string lifeDigest;
        public long startedAtRevision;
        public bool closed;
        /// <summary>
        /// MemberwiseClone makes a shallow copy. That is enough here because every field is a
        /// string, a long or a bool, with no mutable objects.
        /// </summary>
        public CareerEstateState Copy()
        {
            return (CareerEstateState)MemberwiseClone();
        }
        public string beneficiaryResidentId = "";
        public string beneficiaryResidentName = "";
        public string lastNotice = "";
    }
    public sealed class CareerEstateView
    {
        public bool deceased, closed, beneficiaryMissing, escaped;
        public int age, day, dayOfDeath, daysToNextBirthday, credits, presumedDeadOnDay;
        public string name, stage, willText, beneficiaryResidentId, beneficiaryName, lastNotice;
        /// <summary>
        /// carriedNames starts as an empty array, while itemNames starts null.
        /// </summary>
        public string[] carriedNames = System.Array.Empty<string>(), itemNames;
        public KnownResidentView[] candidates;
    }
}
