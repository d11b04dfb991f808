using Bars.Gameplay;
using UnityEngine;

namespace Bars
{
    /// <summary>The career state as JSON, written and read by Unity's JsonUtility, for which the state is shaped.</summary>
    public sealed class BarsCareerCodec : ICareerCodec
    {
        public string Encode(CareerState state) => JsonUtility.ToJson(state);

        public CareerState Decode(string json) => JsonUtility.FromJson<CareerState>(json);
    }
}
