/*
 * Compiles a small library with mcs against the PostSharp runtime assembly, loads and executes a
 * project over it, then asks the project's annotation repository for every instance of the
 * library's TraceAttribute. The instances become a sorted list of 'method tag' strings, which is
 * compared with the expected list. The constructor registers the license manager and two system
 * services only when they are missing, so constructing the class once per test registers nothing
 * twice. The test works in its own temporary directory, which is removed in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Tasks;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // Multicasting: a library compiled at test time against the runtime library, with a multicast attribute on the
    // assembly (types by wildcard, an exclusion of higher priority) and on a type (members by wildcard); the project's
    // annotation repository gives the attribute on the methods it selects and on no other element (nor on the
    // compiler's closure).
    public class MulticastTests
    {
        /// <summary>
        /// Expected selection, traced: the assembly-level instance (tag 'assembly') reaches every
        /// method of Orders, including the property accessors get_Count and set_Count; the
        /// priority-1 exclusion removes SecretStore; App.Other.Util matches no pattern; the
        /// type-level instance (tag 'type') adds a second entry only on GetAll, which is kept
        /// because AllowMultiple is true. That gives the five expected entries.
        /// </summary>
        private const string library = @"
using PostSharp.Extensibility;

[assembly: App.Trace( AttributeTargetTypes = ""App.Services.*"", Tag = ""assembly"" )]
[assembly: App.Trace( AttributeTargetTypes = ""App.Services.Secret*"", AttributeExclude = true, AttributePriority = 1 )]

namespace App
{
    [MulticastAttributeUsage( MulticastTargets.Method, AllowMultiple = true )]
    public class TraceAttribute : MulticastAttribute
    {
        public string Tag;
    }
}

namespace App.Services
{
    [App.Trace( AttributeTargetMembers = ""Get*"", Tag = ""type"" )]
    public class Orders
    {
        public int Count { get; set; }
        public void GetAll() { }
        public void Put() { System.Action action = () => { }; action(); }
    }

    public class SecretStore
    {
        public void GetAll() { }
    }
}

namespace App.Other
{
    public class Util
    {
        public void Run() { }
    }
}
";

        public MulticastTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();

            if ( !SystemServiceLocator.TryGetService( out IRegistryService _ ) )
                PostSharp.Platform.NetFramework.NetFrameworkDefaultSystemServices.Initialize();

            if ( !SystemServiceLocator.TryGetService( out IStrongNameService _ ) )
                SystemServiceLocator.SetService<IStrongNameService>( new ManagedStrongNameService(), true );
        }

        [Fact]
        public void AttributeIsGivenOnTheMethodsItSelects()
        {
            // The GUID in "N" format makes the directory name unique, so concurrent runs never
            // share files.
            string directory = Path.Combine( Path.GetTempPath(), "engine-multicast-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( directory );

            try
            {
                string source = Path.Combine( directory, "App.cs" );
                string input = Path.Combine( directory, "App.dll" );
                File.WriteAllText( source, library );
                // Copied beside the source so that the relative reference -r:PostSharp.dll
                // resolves in the compiler's working directory.
                File.Copy( typeof(MulticastAttribute).Assembly.Location, Path.Combine( directory, "PostSharp.dll" ) );

                ProcessStartInfo startInfo = new ProcessStartInfo( "mcs", "-t:library -r:PostSharp.dll -out:App.dll App.cs" )
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = directory
                };

                using ( Process compiler = Process.Start( startInfo ) )
                {
                    // Both streams are joined into the assertion message, so a failed compile
                    // shows the compiler's diagnostics.
                    string compilerOutput = compiler.StandardOutput.ReadToEnd() + compiler.StandardError.ReadToEnd();
                    compiler.WaitForExit();
                    Assert.True( compiler.ExitCode == 0, compilerOutput );
                }

                ProjectInvocationParameters parameters = new ProjectInvocationParameters( new[] { "default" } );
                parameters.Properties["Input"] = input;
                parameters.Properties["Output"] = Path.Combine( directory, "out", "App.dll" );

                using ( Project project = new Project( parameters ) )
                {
                    // Load must succeed before Execute, and the repository is queried only after
                    // both have returned true.
                    Assert.True( project.Load() );
                    Assert.True( project.Execute() );

                    TypeDefDeclaration traceType = (TypeDefDeclaration) project.Module.FindType( "App.TraceAttribute" );
                    IEnumerator<IAnnotationInstance> annotations =
                        project.GetService<IAnnotationRepositoryService>().GetAnnotationsOfType( traceType, false, false );

                    List<string> targets = new List<string>();
                    while ( annotations.MoveNext() )
                    {
                        MetadataDeclaration target = annotations.Current.TargetElement;
                        // Every instance in the library sets Tag, so the named-argument lookup
                        // always has a value to read.
                        string tag = (string) annotations.Current.Value.NamedArguments["Tag"].Value.GetRuntimeValue();
                        // A target that is not a method is rendered with ToString, so an
                        // annotation on a type or on any other element still appears in the list
                        // and makes the comparison fail.
                        string name = target is MethodDefDeclaration method ? method.DeclaringType.Name + "." + method.Name : target.ToString();
                        targets.Add( name + " " + tag );
                    }

                    // Ordinal order makes the result independent of the repository's enumeration
                    // order. It places 'GetAll assembly' before 'GetAll type', and the uppercase
                    // 'P' of Put before the lowercase 'g' and 's' of the accessors.
                    targets.Sort( StringComparer.Ordinal );

                    Assert.Equal(
                        new[]
                        {
                            "App.Services.Orders.GetAll assembly", "App.Services.Orders.GetAll type", "App.Services.Orders.Put assembly",
                            "App.Services.Orders.get_Count assembly", "App.Services.Orders.set_Count assembly"
                        },
                        targets );
                }
            }
            finally
            {
                Directory.Delete( directory, true );
            }
        }
    }
}
