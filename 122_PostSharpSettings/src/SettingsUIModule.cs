/*
 * Runs at module load to install the settings services used by the UI, skipping all setup when
 * PostSharp itself is running in the process. The services are initialized with the directory of
 * the assembly containing ProgramUi before being published as the shared instance.
 */
using System.Linq;

namespace PostSharp.Settings
{
    public static class SettingsUIModule
    {
        [PostSharp.Aspects.ModuleInitializer( 0 )]
        public static void Initialize()
        {
            if ( PostSharp.Extensibility.PostSharpEnvironment.IsPostSharpRunning )
            {
                return;
            }

            var settingsServices = new PostSharpIL.PostSharpSettingsServices();
            settingsServices.Initialize( new[] { System.IO.Path.GetDirectoryName( typeof( ProgramUi ).Assembly.Location ) } );
            Abstractions.SettingsServices.Instance = settingsServices;

            Sdk.User.ExceptionPackager.SetApplicationInfo( "PostSharp.Setting.UI", Sdk.ApplicationInfo.Version );

            if (string.Equals(System.Diagnostics.Process.GetCurrentProcess().ProcessName, "XDesProc", System.StringComparison.OrdinalIgnoreCase))
            {
                System.AppDomain.CurrentDomain.AssemblyResolve += OnCurrentDomainAssemblyResolve;
            }
        }

        private static System.Reflection.Assembly? OnCurrentDomainAssemblyResolve(object sender, System.ResolveEventArgs args)
        {
            var name = new System.Reflection.AssemblyName(args.Name);

            // Answers only from assemblies already loaded in this domain, matching the requested
            // name with ReferenceMatchesDefinition, and returns null when none matches so
            // resolution still fails.
            return System.AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => 
                System.Reflection.AssemblyName.ReferenceMatchesDefinition( name, assembly.GetName()));
        }
    }
}
