// Stands in for Unity's Time. Unity's frame loop is not rebuilt: the host sets deltaTime before each Update it sends.
namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Seconds the last frame took.</summary>
        public static float deltaTime { get; set; }
    }
}
