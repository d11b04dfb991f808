namespace UnityEngine
{
    /// <summary>
    ///   Auto-generated code to force native VM to build code wrappers.
    /// </summary>
    internal static class __UnityModuleInitialization
    {
        /// <summary>
        /// Entry point the assembly requires; it only queues Register to run when the assembly
        /// loads, it does not register types itself.
        /// </summary>
        [global::Unity.Scripting.RequiredByAssemblyAttribute]
        internal static void Initialize() => UnityEngine__PhysicsCore2DModule__SFR.RegisterLifecycleMethod();
    }
}
