// Stands in for Unity's inspector attributes: markers only, as in Unity.
namespace UnityEngine
{
    /// <summary>A private field kept as scene data, and read and written by JsonUtility.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }
}
