/*
 * Runs when the module loads, ordered by index: first the Visual Studio binder becomes the
 * portable formatter's default, so later deserialization resolves types through it; then settings
 * initialize.
 */
using System.CodeDom.Compiler;
using PostSharp.Aspects;

namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// PostSharp internals.
    /// </summary>
    internal class ModuleInitializers
    {
        [ModuleInitializer(0)]
        internal static void InitializeBinder()
        {
            PostSharp.Serialization.PortableFormatter.DefaultBinder = new VisualStudioSerializationBinder();
        }

        [ModuleInitializer(1)]
        internal static void InitializePostSharpSettings()
        {
            Settings.UiModuleInitializers.IntitializeIlMerged();
        }
    }
}
