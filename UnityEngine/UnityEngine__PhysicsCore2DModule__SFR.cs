/*
 * Registers three physics types with TypeManagerV2 when this assembly loads. One is registered by
 * type handle and string key alone. The other two are registered as factories, each paired with a
 * pointer to a static method that returns a new instance. Register runs the three calls in turn,
 * and RegisterLifecycleMethod attaches Register to this assembly's OnAssemblyLoadedAttribute
 * lifecycle event.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Scripting;
using UnityEngine.Bindings;

namespace UnityEngine
{
    /// <summary>
    ///   Auto-generated code to force native VM to build code wrappers.
    /// </summary>
    internal static class UnityEngine__PhysicsCore2DModule__SFR
    {
        /// <summary>
        /// Passes only the type handle, key and 0, with no creation method, unlike the two factory
        /// registrations below.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [StubBodyIfTypeNotUsed(typeof(global::Unity.U2D.Physics.PhysicsComposer.Layer))]
        private static void RegisterLayerType() => UnityEngine.TypeManagerV2.RegisterType(typeof(global::Unity.U2D.Physics.PhysicsComposer.Layer).TypeHandle, "UnityEngine__PhysicsCore2DModule____Unity__U2D__Physics__PhysicsComposer__Layer", 0);

        /// <summary>
        /// Returns object rather than the concrete type so that its address matches the delegate*
        /// &lt;object&gt; signature the factory registration expects.
        /// </summary>
        [StubBodyIfTypeNotUsed(typeof(global::Unity.U2D.Physics.PhysicsCoreSettings2D))]
        [global::Unity.Scripting.RequiredByAssemblyAttribute]
        private static object CreatePhysicsCoreSettings2D() => new global::Unity.U2D.Physics.PhysicsCoreSettings2D();

        /// <summary>
        /// Takes the managed function pointer to CreatePhysicsCoreSettings2D, casts it through
        /// void* to IntPtr for RegisterFactory, and needs unsafe for the pointer casts.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [StubBodyIfTypeNotUsed(typeof(global::Unity.U2D.Physics.PhysicsCoreSettings2D))]
        private static unsafe void RegisterPhysicsCoreSettings2DFactory() => UnityEngine.TypeManagerV2.RegisterFactory(typeof(global::Unity.U2D.Physics.PhysicsCoreSettings2D).TypeHandle, "UnityEngine__PhysicsCore2DModule____Unity__U2D__Physics__PhysicsCoreSettings2D", (System.IntPtr)(void*)(delegate* <object>)&CreatePhysicsCoreSettings2D, 0);

        [global::Unity.Scripting.RequiredByAssemblyAttribute]
        [StubBodyIfTypeNotUsed(typeof(global::Unity.U2D.Physics.PhysicsLayers.LayerNames))]
        private static object CreateLayerNames() => new global::Unity.U2D.Physics.PhysicsLayers.LayerNames();

        /// <summary>
        /// Uses the same pointer-cast pattern as the settings factory, keyed to LayerNames.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [StubBodyIfTypeNotUsed(typeof(global::Unity.U2D.Physics.PhysicsLayers.LayerNames))]
        private static unsafe void RegisterLayerNamesFactory() => UnityEngine.TypeManagerV2.RegisterFactory(typeof(global::Unity.U2D.Physics.PhysicsLayers.LayerNames).TypeHandle, "UnityEngine__PhysicsCore2DModule____Unity__U2D__Physics__PhysicsLayers__LayerNames", (System.IntPtr)(void*)(delegate* <object>)&CreateLayerNames, 0);

        [global::Unity.Scripting.RequiredByAssemblyAttribute]
        internal static void Register()
        {
            RegisterLayerType();
            RegisterPhysicsCoreSettings2DFactory();
            RegisterLayerNamesFactory();
        }

        /// <summary>
        /// The string names the registered method, and the Action delegate is what gets invoked on
        /// assembly load.
        /// </summary>
        internal static void RegisterLifecycleMethod() => global::Unity.Scripting.LifecycleManagement.CodeGen.LifecycleMethodRegistration.Register(typeof(global::Unity.Scripting.LifecycleManagement.OnAssemblyLoadedAttribute), typeof(UnityEngine__PhysicsCore2DModule__SFR).Assembly, "UnityEngine__PhysicsCore2DModule__SFR.Register()", (System.Action)Register);
    }
}
