using System.Runtime.CompilerServices;

namespace PostSharp.Settings
{
    /// <summary>
    /// Runs the program's module initializer when its module loads, as the weaver does for a method marked
    /// <c>[ModuleInitializer]</c>: 122's <see cref="SettingsUIModule.Initialize"/> sets the settings services.
    /// </summary>
    internal static class ModuleStart
    {
        [ModuleInitializer]
        internal static void Initialize() => SettingsUIModule.Initialize();
    }
}
