/*
 * Runs when the package module loads and sets up process-wide services in a fixed order. It sets
 * the serialization binder, initializes the settings UI, and tags exception reports with a version
 * built from the package assembly's file version. It then installs the unhandled-exception
 * handler, records the package directory and points user settings at it. Finally it hooks assembly
 * resolution and initializes metrics. The resolve handler loads any requested assembly whose
 * simple name matches a DLL beside the package assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices.ComTypes;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Sdk.User;
using PostSharp.Serialization;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;

namespace PostSharp.VisualStudio.Package
{
    class PackageModule
    {      
        /// <summary>
        /// Gets the directory hosting the current PostSharp assembly.
        /// </summary>
        public static string PackageDirectory { get; private set; }

        [ModuleInitializer( 0 )]
        internal static void Initialize()
        {
            PortableFormatter.DefaultBinder = new VisualStudioSerializationBinder();
            SettingsUIModule.Initialize();

            // We explicitly set the version to assembly version (i.e. 5.0) instead of File version (i.e. 5.0.0.xxxx).
            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo( typeof(PostSharpPackage).Assembly.Location );
            // For a file version of 5.0.0.1234, this yields Version(5, 0, 0, 1234).
            Version version = new Version( fileVersion.FileMajorPart, fileVersion.FileMinorPart, fileVersion.FileBuildPart, fileVersion.FilePrivatePart );
            ExceptionPackager.SetApplicationInfo( "PostSharp VSX", version );

            UnhandledExceptionHandler.Initialize();

            PackageDirectory = Path.GetDirectoryName( typeof(PostSharpPackage).Assembly.Location );
            // Settings lookups use a single path, the PostSharp.Settings entry inside the package
            // directory.
            UserSettings.SetPostSharpProgramPaths( new string[] { Path.Combine( PackageDirectory, "PostSharp.Settings" ) } );

            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            // Reflection-only loads go through the same handler, so both kinds of load probe the
            // package directory.
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += OnAssemblyResolve;
            MetricsUtilities.Initialize();
        }

        private static System.Reflection.Assembly OnAssemblyResolve( object sender, ResolveEventArgs args )
        {
            string assemblyName = new System.Reflection.AssemblyName(args.Name).Name;
            string assemblyPath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName( typeof(PostSharpPackage).Assembly.Location ), 
                assemblyName + ".dll" );


            if ( !System.IO.File.Exists( assemblyPath ) )
            {
                // Returning null tells the runtime this handler cannot supply the assembly.
                return null;
            }
            else
            {
                return System.Reflection.Assembly.LoadFrom( assemblyPath );
            }
        }
    }
}
