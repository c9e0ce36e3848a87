/*
 * Compiles a one-class library with mcs against the PostSharp aspect assembly, loads it into a
 * project, and adds two weaver plug-ins of equal user priority as analyze-phase tasks. After
 * execution, the test asks the project's plug-in manager for the weaver of each aspect type. Both
 * types must resolve to the bound weaver. The constructor prepares the process-wide license
 * manager and system services the project needs.
 */
using System;
using System.Diagnostics;
using System.IO;
using PostSharp.Aspects;
using PostSharp.Platform;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // Two user plug-ins (both of the user priority) bind a weaver each: the weavers of both are found.
    public class PlugInTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each setup step checks first and
        /// registers only what is still missing. This keeps repeated construction from initializing
        /// twice.
        /// </summary>
        public PlugInTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();

            if ( !SystemServiceLocator.TryGetService( out IRegistryService _ ) )
                PostSharp.Platform.NetFramework.NetFrameworkDefaultSystemServices.Initialize();

            if ( !SystemServiceLocator.TryGetService( out IStrongNameService _ ) )
                SystemServiceLocator.SetService<IStrongNameService>( new ManagedStrongNameService(), true );
        }

        /// <summary>
        /// Binds the method-boundary aspect interface to the weaver. `base.Initialize` runs before
        /// the binding is added, as in the other plug-in.
        /// </summary>
        private sealed class BoundaryPlugIn : AspectWeaverPlugIn
        {
            public BoundaryPlugIn() : base( StandardPriorities.User ) { }

            protected override void Initialize()
            {
                base.Initialize();
                this.BindAspectWeaver<IOnMethodBoundaryAspect, MethodLevelNullAspectWeaver>();
            }
        }

        private sealed class InterceptionPlugIn : AspectWeaverPlugIn
        {
            /// <summary>
            /// Uses the same priority as `BoundaryPlugIn`; that tie is the case the test checks.
            /// </summary>
            public InterceptionPlugIn() : base( StandardPriorities.User ) { }

            protected override void Initialize()
            {
                base.Initialize();
                this.BindAspectWeaver<IMethodInterceptionAspect, MethodLevelNullAspectWeaver>();
            }
        }

        [Fact]
        public void TwoPlugInsOfTheSamePriorityAreBothAsked()
        {
            // The GUID in "N" format gives a fresh directory on every run, so runs cannot see each
            // other's files. The `finally` block removes it.
            string directory = Path.Combine( Path.GetTempPath(), "engine-plugins-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( directory );

            try
            {
                // The public field gives `App.dll` a reference to the PostSharp assembly, which
                // the module's `FindType` lookups below go through.
                File.WriteAllText( Path.Combine( directory, "App.cs" ), "public class App { public PostSharp.Aspects.IAspect Aspect; }" );
                // mcs resolves `-r:PostSharp.dll` in its working directory, so the assembly must
                // sit beside `App.cs`.
                File.Copy( typeof(IAspect).Assembly.Location, Path.Combine( directory, "PostSharp.dll" ) );

                ProcessStartInfo startInfo = new ProcessStartInfo( "mcs", "-t:library -r:PostSharp.dll -out:App.dll App.cs" )
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory
                };

                using ( Process compiler = Process.Start( startInfo ) )
                {
                    // The output is read to its end before waiting for exit. It becomes the
                    // assertion message when compilation fails.
                    string compilerOutput = compiler.StandardOutput.ReadToEnd() + compiler.StandardError.ReadToEnd();
                    compiler.WaitForExit();
                    Assert.True( compiler.ExitCode == 0, compilerOutput );
                }

                ProjectInvocationParameters parameters = new ProjectInvocationParameters( new[] { "default" } );
                parameters.Properties["Input"] = Path.Combine( directory, "App.dll" );
                parameters.Properties["Output"] = Path.Combine( directory, "out", "App.dll" );

                using ( Project project = new Project( parameters ) )
                {
                    Assert.True( project.Load() );
                    // Both plug-ins are added after `Load` and before `Execute`, in the analyze
                    // phase.
                    project.AddTask( new BoundaryPlugIn(), TaskPhase.Analyze );
                    project.AddTask( new InterceptionPlugIn(), TaskPhase.Analyze );
                    Assert.True( project.Execute() );

                    PlugInManager plugIns = PlugInManager.Get( project );
                    // If the manager consulted only one plug-in per priority, one of these two
                    // lookups would not yield the bound weaver.
                    Assert.IsType<MethodLevelNullAspectWeaver>( plugIns.GetAspectWeaver( project.Module.FindType( typeof(OnMethodBoundaryAspect) ) ) );
                    Assert.IsType<MethodLevelNullAspectWeaver>( plugIns.GetAspectWeaver( project.Module.FindType( typeof(MethodInterceptionAspect) ) ) );
                }
            }
            finally
            {
                Directory.Delete( directory, true );
            }
        }
    }
}
