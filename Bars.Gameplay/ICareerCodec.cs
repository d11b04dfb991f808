/*
 * Contract for converting a CareerState to a string and back.
 */
namespace Bars.Gameplay
{
    public interface ICareerCodec
    {
        string Encode(CareerState state);
        CareerState Decode(string json);
    }
}
