namespace Bars.Gameplay
{
    /// <summary>What a lifetime action did: the new goals and what the career pays or gains for it.</summary>
    public sealed class LongHorizonResult
    {
        public LongHorizonState state;
        public bool applied, cellMove;
        public string headline, narrative;
        public int staminaDelta, disciplineDelta;
    }
}
