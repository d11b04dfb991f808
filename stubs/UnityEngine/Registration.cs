// Stands in for the Unity runtime's type registration and assembly lifecycle, which the engine's generated module
// code (UnityEngine/ at the root, compiled into this assembly) calls. What is registered is recorded; a factory can be run.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class TypeManagerV2
    {
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        static readonly Dictionary<string, (Type type, IntPtr factory)> factories = new Dictionary<string, (Type, IntPtr)>();

        public static IReadOnlyDictionary<string, Type> Types => types;

        public static IReadOnlyCollection<string> Factories => factories.Keys;

        public static void RegisterType(RuntimeTypeHandle type, string name, int flags) => types[name] = Type.GetTypeFromHandle(type);

        public static void RegisterFactory(RuntimeTypeHandle type, string name, IntPtr factory, int flags)
            => factories[name] = (Type.GetTypeFromHandle(type), factory);

        /// <summary>Runs the factory registered under a name: a static, parameterless method returning object.</summary>
        public static unsafe object Create(string name) => ((delegate*<object>)(void*)factories[name].factory)();
    }

    /// <summary>Build-time stripping hint; no effect at run time.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    sealed class StubBodyIfTypeNotUsedAttribute : Attribute
    {
        public StubBodyIfTypeNotUsedAttribute(Type type) { }
    }

    /// <summary>When this assembly loads, as Unity's native loader does: initialise the module, then fire its on-load methods.</summary>
    static class ModuleLoad
    {
        [ModuleInitializer]
        internal static void Loaded()
        {
            __UnityModuleInitialization.Initialize();
            global::Unity.Scripting.LifecycleManagement.CodeGen.LifecycleMethodRegistration.Fire(
                typeof(global::Unity.Scripting.LifecycleManagement.OnAssemblyLoadedAttribute), typeof(ModuleLoad).Assembly);
        }
    }
}

namespace UnityEngine.Scripting { }

namespace UnityEngine.Bindings { }

namespace Unity.Scripting
{
    /// <summary>Linker "keep" marker; no effect at run time.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RequiredByAssemblyAttribute : Attribute { }
}

namespace Unity.Scripting.LifecycleManagement
{
    /// <summary>Marks a method to run after its assembly has loaded.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OnAssemblyLoadedAttribute : Attribute { }
}

namespace Unity.Scripting.LifecycleManagement.CodeGen
{
    /// <summary>Queues lifecycle callbacks until the lifecycle they belong to fires for their assembly.</summary>
    public static class LifecycleMethodRegistration
    {
        static readonly List<(Type lifecycle, Assembly assembly, string name, Action method)> queued
            = new List<(Type, Assembly, string, Action)>();

        public static void Register(Type lifecycle, Assembly assembly, string name, Action method)
            => queued.Add((lifecycle, assembly, name, method));

        internal static void Fire(Type lifecycle, Assembly assembly)
        {
            var due = queued.Where(entry => entry.lifecycle == lifecycle && entry.assembly == assembly).ToList();
            queued.RemoveAll(due.Contains);
            foreach (var entry in due) entry.method();
        }
    }
}

namespace Unity.U2D.Physics
{
    public struct PhysicsComposer
    {
        public struct Layer { }
    }

    public sealed class PhysicsCoreSettings2D { }

    public struct PhysicsLayers
    {
        public struct LayerNames { }
    }
}
