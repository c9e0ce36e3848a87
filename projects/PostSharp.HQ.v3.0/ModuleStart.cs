namespace PostSharp.HQ
{
    /// <summary>
    /// Runs 105's <see cref="ModuleInitializer.Initialize"/> when the module loads, as the weaver does for a method
    /// marked <c>[ModuleInitializer]</c>.
    /// </summary>
    internal static class ModuleStart
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize() => ModuleInitializer.Initialize();
    }
}
