/*
 * Drives the PostSharp.targets compile step through real dotnet builds made by MSBuildRunner.
 * WriteProject gives a net10.0 library whose tools folder is either partial or absent. Those
 * builds fail where the compiler host would start, and the tests check what was prepared before
 * that point and the error raised. WriteProgram gives a net48 program with an aspect, built on a
 * fresh profile, to check an actual weave and the weaver's errors.
 */
using System.IO;
using Xunit;

namespace PostSharp.MSBuild.Tests
{
    /// <summary>
    /// The step after compilation: an SDK project that imports PostSharp.targets, built with `dotnet build`.
    /// </summary>
    public class CompileTests
    {
        /// <summary>
        /// An SDK project that only imports the targets; each test supplies its own properties on
        /// the command line.
        /// </summary>
        private static MSBuildRunner WriteProject()
        {
            var build = new MSBuildRunner();
            build.Write( "Lib.csproj", $@"<Project Sdk='Microsoft.NET.Sdk'>
  <PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>
  <Import Project='{MSBuildRunner.TargetsFile}' />
</Project>" );
            build.Write( "C.cs", "public class C { }" );
            return build;
        }

        [Fact]
        public void CompileStepRunsThroughBuildClientToTheHostStart()
        {
            var build = WriteProject();

            // A tools folder with the engine but without the compiler host, which no project builds yet.
            build.Write( "tools/netcoreapp2.1/PostSharp.Compiler.Engine.dll", "" );
            // The deps file names a .NETCoreApp 2.1 target with no libraries and the engine file
            // is empty; no host dll is written, so the build must fail at the host start.
            build.Write( "tools/netcoreapp2.1/PostSharp.Compiler.Hosting.CommandLine.deps.json",
                "{\"runtimeTarget\":{\"name\":\".NETCoreApp,Version=v2.1\"},\"targets\":{\".NETCoreApp,Version=v2.1\":{}},\"libraries\":{}}" );

            // The extra properties turn off ready-to-run, dependency restore and the project
            // assets file by the names the targets read.
            Assert.NotEqual( 0, build.Run( "build Lib.csproj -p:PostSharpToolsDirectory=tools -p:PostSharpReadyToRunDisabled=True " +
                                           "-p:PostSharpDependencyRestoreDisabled=True -p:PostSharpNoProjectAssetsFile=True" ) );

            var intermediate = build.PathOf( "obj/Debug/net10.0/PostSharp" );
            // Before the failure, the compiled Lib.dll has been placed in Before-PostSharp and
            // postsharp.config has been written with the language, so both steps come ahead of the
            // host start.
            Assert.True( File.Exists( Path.Combine( intermediate, "Before-PostSharp", "Lib.dll" ) ) );
            Assert.Contains( "<Property Name=\"Language\" Value=\"C#\" />", File.ReadAllText( Path.Combine( intermediate, "postsharp.config" ) ) );
            // The error names the host dll inside the intermediate PostSharp folder, so the client
            // looks for the host there and not in the tools folder.
            Assert.Contains( $"error : The application to execute does not exist: '{intermediate}/PostSharp.Compiler.Hosting.CommandLine.dll'", build.Output );
        }

        [Fact]
        public void CompileStepStartsTheHostFromAnIntermediateDirectoryWithASpace()
        {
            var build = WriteProject();
            build.Write( "tools/netcoreapp2.1/PostSharp.Compiler.Engine.dll", "" );
            build.Write( "tools/netcoreapp2.1/PostSharp.Compiler.Hosting.CommandLine.deps.json",
                "{\"runtimeTarget\":{\"name\":\".NETCoreApp,Version=v2.1\"},\"targets\":{\".NETCoreApp,Version=v2.1\":{}},\"libraries\":{}}" );

            // The quoted property keeps obj/with space/ as one argument, and the error path must
            // keep the space unbroken.
            Assert.NotEqual( 0, build.Run( "build Lib.csproj -p:PostSharpToolsDirectory=tools -p:PostSharpReadyToRunDisabled=True " +
                                           "-p:PostSharpDependencyRestoreDisabled=True -p:PostSharpNoProjectAssetsFile=True \"-p:IntermediateOutputPath=obj/with space/\"" ) );

            Assert.Contains( $"does not exist: '{build.PathOf( "obj/with space/PostSharp" )}/PostSharp.Compiler.Hosting.CommandLine.dll'", build.Output );
        }

        // A net48 console program that references the runtime library and holds an aspect; it imports the targets and
        // sets nothing else, so the client takes the .NET Framework tools laid out beside the targets.
        private static MSBuildRunner WriteProgram( string aspectBody )
        {
            var build = new MSBuildRunner();
            build.Write( "App.csproj", $@"<Project Sdk='Microsoft.NET.Sdk'>
  <PropertyGroup><TargetFramework>net48</TargetFramework><OutputType>Exe</OutputType></PropertyGroup>
  <ItemGroup><Reference Include='{MSBuildRunner.RuntimeLibrary}' /></ItemGroup>
  <Import Project='{MSBuildRunner.TargetsFile}' />
</Project>" );
            // Main is marked with A and prints body; the aspect text given by the caller is placed
            // inside the body of class A.
            build.Write( "Program.cs", "[System.Serializable] public class A : PostSharp.Aspects.OnMethodBoundaryAspect { " + aspectBody + " }\n" +
                                       "static class Program { [A] static int Main() { System.Console.WriteLine( \"body\" ); return 0; } }" );
            return build;
        }

        [Fact]
        public void AnAspectIsWovenInTheBuildUnderTheEvaluation()
        {
            var build = WriteProgram( "public override void OnEntry( PostSharp.Aspects.MethodExecutionArgs args ) { System.Console.WriteLine( \"entry \" + args.Method.Name ); }" );
            // The licensing tool must succeed before the build; its output becomes the message if
            // it does not.
            Assert.True( build.UseNewProfile( true ) == 0, build.Output );

            Assert.True( build.Run( "build App.csproj" ) == 0, build.Output );

            // Start replaces Output, so the comparison below sees only the program's own output,
            // with carriage returns removed.
            Assert.True( build.Start( "mono", "bin/Debug/net48/App.exe" ) == 0, build.Output );
            // OnEntry runs before the method body, so entry Main comes first.
            Assert.Equal( "entry Main\nbody", build.Output.Trim().Replace( "\r", "" ) );
        }

        // The weaver's errors end the build, logged as MSBuild errors with their code; nothing is written.
        [Theory]
        [InlineData( true, "public override bool CompileTimeValidate( System.Reflection.MethodBase method ) { PostSharp.Extensibility.Message.Write( " +
                           "PostSharp.Extensibility.MessageLocation.Of( method ), PostSharp.Extensibility.SeverityType.Error, \"MY001\", \"A cannot go on {0}.\", method.Name ); return false; }",
                     "error MY001: A cannot go on Main." )]
        [InlineData( false, "", "error PS0302: A requires a licence for Essentials" )]
        public void AnAspectErrorFailsTheBuild( bool startEvaluation, string aspectBody, string error )
        {
            // With the evaluation started, the first row's CompileTimeValidate writes MY001 and
            // returns false; without the evaluation, the empty aspect is refused with PS0302 for
            // want of a licence.
            var build = WriteProgram( aspectBody );
            Assert.True( build.UseNewProfile( startEvaluation ) == 0, build.Output );

            Assert.NotEqual( 0, build.Run( "build App.csproj" ) );

            Assert.Contains( ": " + error, build.Output );
            // No App.exe is left in the output folder after a weaver error.
            Assert.False( File.Exists( build.PathOf( "bin/Debug/net48/App.exe" ) ) );
        }

        [Fact]
        public void CompileStepWithoutToolsNamesTheMissingHost()
        {
            var build = WriteProject();

            // The tools folder is never created, so the client cannot find the host at all and
            // reports it by name.
            Assert.NotEqual( 0, build.Run( "build Lib.csproj -p:PostSharpToolsDirectory=tools" ) );

            Assert.Contains( "error : The compiler host PostSharp.Compiler.Hosting.CommandLine.dll was not found", build.Output );
        }
    }
}
