using System.Text.Json;
using Bars.Gameplay;

namespace Bars
{
    /// <summary>
    /// The career state as JSON: its public fields, with a null section or assignment kept as null,
    /// since the state's checks tell an absent section from an empty one.
    /// </summary>
    public sealed class BarsCareerCodec : ICareerCodec
    {
        static readonly JsonSerializerOptions Fields = new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true };

        public string Encode(CareerState state) => JsonSerializer.Serialize(state, Fields);

        public CareerState Decode(string json) => JsonSerializer.Deserialize<CareerState>(json, Fields);
    }
}
