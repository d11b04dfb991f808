namespace Bars.Gameplay
{
    /// <summary>What a clip did to the triangles it was given, and how many vertices it added on the cut.</summary>
    public sealed class FaceOffClipCounts
    {
        public int dropped, kept, removedAbove, cut, newVertices;
    }
}
