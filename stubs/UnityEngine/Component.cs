// Stands in for Unity's Component and MonoBehaviour: a part of a GameObject. Unity finds a behaviour's messages
// (Awake, Update) by name; here the host sends them.
namespace UnityEngine
{
    public class Component
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        /// <summary>This object's components of type T, then its children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            // Every object here is active, so includeInactive changes nothing.
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform at, List<T> found) where T : class
        {
            found.AddRange(at.gameObject.components.OfType<T>());
            foreach (var child in at.children) Collect(child, found);
        }
    }

    public class MonoBehaviour : Component { }
}
