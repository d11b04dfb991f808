namespace Bars.Gameplay
{

    public sealed partial class CareerSession
    {
    }
}
