using PostSharp.Aspects;
using PostSharp.Settings;
using PostSharp.Serialization;

namespace PostSharp.VisualStudio.Package
{
    internal class ModuleInitializers
    {
        [ModuleInitializer( 0 )]
        internal static void InitializeBinder()
        {
            // Initialize PortableFormatter in the menu assembly because all other assemblies may reference
            // the same version, which may result in an error "A singleton instance of PortableFormatter is already defined" if the two
            // assemblies statically link to the same version of PostSharp (for example PostSharp 4.: PostSharp.Core.dll and the NuGet reference PostSharp.dll)
            PortableFormatter.DefaultBinder = new VisualStudioSerializationBinder();
        }

        [ModuleInitializer( 1 )]
        internal static void InitializePostSharpSettings()
        {
            UiModuleInitializers.IntitializeIlMerged();
        }
    }
}
