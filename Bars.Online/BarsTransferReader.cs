/*
 * Reads the institutions offered for transfer from JSON, with capacity defaulting to
 * ResidentCapacity both as the class field value and when the member is absent.
 */
using System.Linq;

namespace Bars.Online
{
    public sealed class BarsInstitution
    {
        public string matchId, name, type, region, security, disclaimer;
        public int population, capacity = 1000;
    }

    public static class BarsTransferReader
    {
        public const int ResidentCapacity = 1000;

        public static BarsInstitution Institution(BarsJsonValue value) => new()
        {
            matchId = value.String("matchId"), name = value.String("name"),
            type = value.String("type"), region = value.String("region"),
            security = value.String("security"), population = value.OptInt("population"),
            capacity = value.OptInt("capacity", ResidentCapacity), disclaimer = value.OptString("disclaimer"),
        };

        /// <summary>
        /// A missing available array yields an empty array. Every item present goes through
        /// Institution without a kind check.
        /// </summary>
        public static BarsInstitution[] Options(BarsJsonValue transfers) =>
            transfers.OptArray("available")?.Items.Select(Institution).ToArray()
            ?? System.Array.Empty<BarsInstitution>();
    }
}
