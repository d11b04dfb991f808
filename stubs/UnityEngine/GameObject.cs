// Stands in for Unity's GameObject: a transform and the components added to it. Unity's frame loop is not
// rebuilt, so AddComponent does not send Awake: the host sends it by name, as Unity would.
namespace UnityEngine
{
    public sealed class GameObject
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject() { transform = Attach(new Transform()); }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }
}
