namespace Bars.Gameplay
{
    /// <summary>The lifecycle after a sanction, and one line for each resident it touched.</summary>
    public sealed class SanctionResult
    {
        public NpcLifecycleState state;
        public string[] notices;
    }
}
